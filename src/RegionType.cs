/*
 * Type class for Region, linked through Region's __type field.
 */
using Engine.EntitySystem;

namespace Engine.MapSystem
{
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class RegionType : MapObjectType
	{
	}
}
