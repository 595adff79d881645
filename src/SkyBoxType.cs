using Engine.Renderer;
using Engine.EntitySystem;

namespace Engine.MapSystem
{
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class SkyBoxType : MapGeneralObjectType
	{
		public SkyBoxType()
		{
			//only one instance of a sky box
			UniqueEntityInstance = true;

			AllowEmptyName = true;
		}
	}
}
