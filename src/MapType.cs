using Engine.EntitySystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Defines a <see cref="EntityType"/> of map dynamic and static level objects.
	/// </summary>
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class MapType : EntityType
	{
		public MapType()
		{
			// Map instances are network-synchronized and may be left without a name.
			NetworkType = EntityNetworkTypes.Synchronized;
			AllowEmptyName = true;
		}
	}
}
