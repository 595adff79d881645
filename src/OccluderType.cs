/*
 * Type class for Occluder with no members of its own; the attribute set to false marks it as not
 * usable as a base for new types.
 */
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.Renderer;
using Engine.FileSystem;
using Engine.Utils;
using Engine.MapSystem;

namespace Engine.MapSystem
{
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class OccluderType : MapObjectType
	{
		public OccluderType()
		{
		}
	}
}
