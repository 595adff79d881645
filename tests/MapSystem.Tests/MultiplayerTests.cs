using System.Reflection;
using Engine.EntitySystem;
using Engine.MapSystem;
using Xunit;

namespace MapSystem.Tests
{
	public class MultiplayerTests
	{
		[Fact]
		public void ClientGetsMapNameAndAttachedObjectUINs()
		{
			TestWorld.LoadMap( "Multiplayer", "type = TestMap\nuin = 1\nentity\n{\n\ttype = MpOwner\n\tuin = 2\n\tname = owner\n}\n",
				WorldSimulationTypes.ServerAndClient );
			Map serverMap = Map.Instance;
			string loaded = null;
			Map.Client_MapLoadingDelegate end = delegate { loaded = Map.Instance.VirtualFileName; };
			Map.Client_MapLoadingEnd += end;
			try
			{
				// The loop-back client gets the map name and loads that map.
				EntitySystemWorld.Instance.ConnectClient();
				TestWorld.Ticks( 1 );
			}
			finally
			{
				Map.Client_MapLoadingEnd -= end;
			}
			Assert.Equal( "Maps/Test/Multiplayer.map", loaded );
			Assert.NotSame( serverMap, Map.Instance );

			// The owner created with it sends its child's UIN in the slot of its part.
			TestWorld.Ticks( 1 );
			MapObject owner = TestWorld.Find<MapObject>( "owner" );
			MapObject child = ( (MapObjectAttachedMapObject)owner.GetAttachedObjectByAlias( "child" ) ).MapObject;
			FieldInfo field = typeof( MapObject ).GetField( "typeAttachedObjectsNetworkUIN", BindingFlags.Instance |
				BindingFlags.NonPublic );
			Assert.Equal( new uint[] { 0, child.NetworkUIN }, (uint[])field.GetValue( owner ) );
		}
	}
}
