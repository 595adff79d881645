using Engine;
using Engine.EntitySystem;
using Engine.MapSystem;
using Xunit;

namespace MapSystem.Tests
{
	public class EditorLayerTests
	{
		static string Box( string name, string layer )
		{
			return "entity\n{\n\ttype = PlacementBox\n\tname = " + name + "\n\teditorLayer = " + layer + "\n}\n";
		}

		[Fact]
		public void LayersHideLockAndHandTheirObjectsUp()
		{
			// The editor loads a layer tree; "Gone" names no layer, so that object stays on the root.
			Map map = TestWorld.LoadMap( "Layers", "type = TestMap\nrootEditorLayer\n{\n\tlayer\n\t{\n\t\tname = A\n" +
				"\t\tlayer\n\t\t{\n\t\t\tname = B\n\t\t}\n\t}\n}\n" + Box( "b1", "Root Layer\\A\\B" ) +
				Box( "b2", "Root Layer\\A\\B" ) + Box( "a1", "Root Layer\\A" ) + Box( "gone", "Root Layer\\Gone" ),
				WorldSimulationTypes.Editor, EngineApp.ApplicationTypes.MapEditor );
			Map.EditorLayer root = map.RootEditorLayer, a = root.Children[ 0 ], b = a.Children[ 0 ];
			MapObject b1 = TestWorld.Find<MapObject>( "b1" ), a1 = TestWorld.Find<MapObject>( "a1" );
			Assert.Same( root, TestWorld.Find<MapObject>( "gone" ).EditorLayer );
			Assert.Equal( new int[] { 1, 1, 2 }, new int[] { root.MapObjectCount, a.MapObjectCount, b.MapObjectCount } );

			// A hidden layer hides its objects and can't be edited; allowing edits shows it again.
			b.Visible = false;
			Assert.False( b.AllowEdit || b1.Visible );
			b.AllowEdit = true;
			Assert.True( b.Visible && b1.Visible );

			// An object moved to a new layer C under A counts there.
			Map.EditorLayer c = new Map.EditorLayer( a );
			c.Name = "C";
			c.Visible = false;
			a1.EditorLayer = c;
			Assert.False( a1.Visible );
			Assert.Equal( new int[] { 0, 1 }, new int[] { a.MapObjectCount, c.MapObjectCount } );

			// Removing A removes B and C and hands every object up to the root, shown as the root is.
			a.Remove();
			Assert.Empty( root.Children );
			Assert.Equal( 4, root.MapObjectCount );
			Assert.Same( root, a1.EditorLayer );
			Assert.Same( root, b1.EditorLayer );
			Assert.True( a1.Visible );
		}

		// A layer with an empty name keeps its objects through save and load and shows as "(Empty name)".
		[Fact]
		public void EmptyNamedLayerKeepsItsObjects()
		{
			Map map = TestWorld.LoadMap( "EmptyLayer", "type = TestMap\n" + Box( "b", "Root Layer" ),
				WorldSimulationTypes.Editor, EngineApp.ApplicationTypes.MapEditor );
			TestWorld.Find<MapObject>( "b" ).EditorLayer = new Map.EditorLayer( map.RootEditorLayer );
			MapSystemWorld.MapSave( "Maps/Test/EmptyLayerSaved.map" );
			Assert.True( MapSystemWorld.LoadMapAsync( "Maps/Test/EmptyLayerSaved.map" ) );
			Map.EditorLayer layer = Map.Instance.RootEditorLayer.Children[ 0 ];
			Assert.Same( layer, TestWorld.Find<MapObject>( "b" ).EditorLayer );
			Assert.Equal( "(Empty name)", layer.ToString() );
		}
	}
}
