#region Using Directives

using System.Drawing.Design;
using Engine.Renderer;
using Engine.MathEx;
using Engine.EntitySystem;

#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents the named sun type,defining a sun entity type.
	/// </summary>
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class SunType : LightType
	{
	}
}
