/*
 * Type class for Portal with no members; the attribute set to false forbids basing new types on
 * it.
 */
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.FileSystem;
using Engine.Utils;
using Engine.MapSystem;

namespace Engine.MapSystem
{
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class PortalType : MapObjectType
	{
		public PortalType()
		{
		}
	}
}
