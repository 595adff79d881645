/*
 * Round-trips maps through text. A shared map text holding settings, a two-level layer tree and
 * one box is loaded and checked, then changed, saved and loaded again; a second save must match
 * the first apart from UINs. Further tests cover per-part lightmap data across a save and load,
 * and files that must load no map. SavedText reads Maps/Test/Saved.map, the file every save here
 * writes to.
 */
using System.IO;
using System.Text.RegularExpressions;
using Engine;
using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.Renderer;
using Xunit;

namespace MapSystem.Tests
{
	public class MapLoadSaveTests
	{
		/// <summary>
		/// The box's rotation 0 0 0.6 0.8 is a unit quaternion, since 0.6² + 0.8² = 1. Its layer
		/// path runs from Root Layer through Props to Small.
		/// </summary>
		const string mapText = "type = TestMap\nuin = 1\nambientLight = 0.5 0.4 0.3\nshadowTechnique = TextureAdditive\n" +
			"shadowFarDistance = 55\nrootEditorLayer\n{\n\tlayer\n\t{\n\t\tname = Props\n\t\tallowEdit = False\n" +
			"\t\tlayer\n\t\t{\n\t\t\tname = Small\n\t\t}\n\t}\n}\n" +
			"entity\n{\n\ttype = PlacementBox\n\tuin = 2\n\tname = box\n\tposition = 1 2 3\n\trotation = 0 0 0.6 0.8\n" +
			"\tscale = 2 2 2\n\teditorLayer = Root Layer\\Props\\Small\n}\n";

		[Fact]
		public void LoadsMapAndObjectsWithSavedValues()
		{
			Map map = TestWorld.LoadMap( "Load", mapText );
			Assert.Equal( new ColorValue( 0.5f, 0.4f, 0.3f ), map.AmbientLight );
			Assert.Equal( ShadowTechniques.TextureAdditive, map.ShadowTechnique );
			Assert.Equal( 55, map.ShadowFarDistance );
			// Props is loaded with allowEdit False and must keep that value.
			Assert.False( map.RootEditorLayer.Children[ 0 ].AllowEdit );

			MapObject box = TestWorld.Find<MapObject>( "box" );
			Assert.Equal( new Vec3( 1, 2, 3 ), box.Position );
			Assert.Equal( new Quat( 0, 0, 0.6f, 0.8f ), box.Rotation );
			Assert.Equal( new Vec3( 2, 2, 2 ), box.Scale );
			Assert.Equal( "Small", box.EditorLayer.Name );
			Assert.Equal( 1, box.EditorLayer.MapObjectCount );
			bool found = false;
			// A point-sized bounds at the box's position must find the box through the map's
			// spatial query.
			map.GetObjects( new Bounds( new Vec3( 1, 2, 3 ) ), delegate( MapObject obj ) { found |= obj == box; } );
			Assert.True( found );
		}

		[Fact]
		public void SavedMapLoadsBackWithTheSameValues()
		{
			Map map = TestWorld.LoadMap( "Save", mapText, WorldSimulationTypes.Editor, EngineApp.ApplicationTypes.MapEditor );
			map.ShadowTechnique = ShadowTechniques.ParallelSplit;
			// The new layer becomes the root's second child, after Props.
			Map.EditorLayer hidden = new Map.EditorLayer( map.RootEditorLayer );
			hidden.Name = "Hidden";
			hidden.Visible = false;
			MapObject box = TestWorld.Find<MapObject>( "box" );
			box.EditorLayer = hidden;
			box.Position = new Vec3( 4, 5, 6 );
			MapSystemWorld.MapSave( "Maps/Test/Saved.map" );
			// The first save's text is kept so it can be compared with a save of the reloaded map.
			string saved = SavedText();

			Assert.True( MapSystemWorld.LoadMapAsync( "Maps/Test/Saved.map" ) );
			map = Map.Instance;
			Assert.Equal( ShadowTechniques.ParallelSplit, map.ShadowTechnique );
			Assert.Equal( 2, map.RootEditorLayer.Children.Count );
			Assert.Equal( "Small", map.RootEditorLayer.Children[ 0 ].Children[ 0 ].Name );
			Assert.False( map.RootEditorLayer.Children[ 1 ].Visible );
			box = TestWorld.Find<MapObject>( "box" );
			Assert.Same( map.RootEditorLayer.Children[ 1 ], box.EditorLayer );
			Assert.Equal( new Vec3( 4, 5, 6 ), box.Position );

			MapSystemWorld.MapSave( "Maps/Test/Saved.map" );
			// Saving the reloaded map must write the same text, apart from UIN values.
			Assert.Equal( saved, SavedText() );
		}

		[Fact]
		public void PartValuesLoadBackIntoTheirOwnParts()
		{
			// A game has no editor-only part; the lit part's lightmap data must survive its save and load.
			TestWorld.LoadMap( "Parts", "type = TestMap\nuin = 1\nentity\n{\n\ttype = PlacementParts\n\tuin = 2\n" +
				"\ttypeAttachedObjects\n\t{\n\t\titem\n\t\t{\n\t\t}\n\t\titem\n\t\t{\n\t\t\tlightmapData\n\t\t\t{\n" +
				"\t\t\t\titem\n\t\t\t\t{\n\t\t\t\t\ttextureNumber = 3\n\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n}\n" );
			MapSystemWorld.MapSave( "Maps/Test/Saved.map" );
			Assert.True( MapSystemWorld.LoadMapAsync( "Maps/Test/Saved.map" ) );
			// A second save after the load shows whether the lightmap value went back into the
			// second part and was written again.
			MapSystemWorld.MapSave( "Maps/Test/Saved.map" );
			Assert.Contains( "textureNumber = 3", SavedText() );
		}

		// The saved file without the UINs, which a new load gives out again.
		static string SavedText()
		{
			// The pattern blanks every "uin = N" and "logicSystemManager = N", so a line "\tuin =
			// 12" keeps only its tab.
			return Regex.Replace( File.ReadAllText( TestWorld.DataDirectory + "/Maps/Test/Saved.map" ),
				"(uin|logicSystemManager) = \\d+", "" );
		}

		// A file that is no text block, or whose root is no map, loads no map.
		[Fact]
		public void BadMapFilesLoadNoMap()
		{
			TestWorld.Start();
			string realFileName = VirtualFileSystem.GetRealPathByVirtual( "Maps/Test/Bad.map" );
			Directory.CreateDirectory( Path.GetDirectoryName( realFileName ) );
			// An opening brace with no closing one is not a valid text block.
			File.WriteAllText( realFileName, "type = TestMap\n{\n" );
			Assert.False( MapSystemWorld.LoadMapAsync( "Maps/Test/Bad.map" ) );
			// This is a valid block, but its type is not a map.
			File.WriteAllText( realFileName, "type = LogicSystemManager\n" );
			Assert.False( MapSystemWorld.LoadMapAsync( "Maps/Test/Bad.map" ) );
			// Neither failed load leaves a map behind.
			Assert.Null( Map.Instance );
		}
	}
}
