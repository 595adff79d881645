/*
 * Type object for Light that adds nothing to MapObjectType and cannot be derived from.
 */
using System.Drawing.Design;

using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.Renderer;
using Engine.MathEx;
using Engine.Utils;

namespace Engine.MapSystem
{
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class LightType : MapObjectType
	{
	}
}
