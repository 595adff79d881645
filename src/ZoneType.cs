#region Using Directives

using System.Drawing.Design;
using Engine.MathEx;
using Engine.EntitySystem;

#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents the named zone type,defining a zone entity type.
	/// </summary>
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class ZoneType : MapObjectType
	{
	}
}
