using System.Collections.Generic;
using System.IO;
using Engine;
using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.Renderer;
using Xunit;
using Output = Engine.MapSystem.StaticLightingManager.CalculationOutputLightmap;

namespace MapSystem.Tests
{
	public class StaticLightingTests
	{
		const string map = "type = TestMap\nuin = 1\n" +
			"entity\n{\n\ttype = StaticLightingManager\n\tuin = 2\n\tpixelsPerUnit = 10\n\tlightmapsFileFormat = R8G8B8_PNG\n\tirradianceVolume = True\n}\n" +
			"entity\n{\n\ttype = Light\n\tuin = 3\n\tname = lamp\n\tposition = 0 0 5\n\tallowStaticLighting = True\n}\n" +
			"entity\n{\n\ttype = StaticMesh\n\tuin = 4\n\tname = lit\n\tposition = 0 0 0\n\tmeshName = LitBox\n\treceiveStaticShadows = True\n}\n" +
			"entity\n{\n\ttype = LitCrate\n\tuin = 5\n\tname = crate\n\tposition = 4 1 1\n}\n";

		// Loads the map in the editor, with a box mesh whose texture coordinates are marked as its lightmap unwrap.
		static StaticLightingManager LoadInEditor()
		{
			TestWorld.Start();
			Mesh box = MeshManager.Instance.Load( "Box.mesh" );
			Mesh litBox = MeshManager.Instance.CreateManual( "LitBox" );
			SubMesh subMesh = litBox.CreateSubMesh();
			subMesh.VertexData = box.SubMeshes[ 0 ].VertexData;
			subMesh.IndexData = box.SubMeshes[ 0 ].IndexData;
			subMesh.UnwrappedTexCoordIndex = 0;
			litBox.SetBoundsAndRadius( box.Bounds, 1 );
			TestWorld.LoadMap( "Lighting", map, WorldSimulationTypes.Editor, EngineApp.ApplicationTypes.MapEditor );
			return StaticLightingManager.Instance;
		}

		// Plays the editor's baker: the given lightmaps, the mesh in the right half of lightmap 0, and a 2x1x1 irradiance
		// volume (cells 3x3x6, three lights of 3 bytes each) whose second cell has the lamp at full power.
		static List<StaticLightingManager.CalculationInputMeshObject> Bake( StaticLightingManager manager, params Output[] lightmaps )
		{
			List<StaticLightingManager.CalculationInputMesh> meshes;
			List<StaticLightingManager.CalculationInputMeshObject> meshObjects;
			List<string> errors;
			manager._GetDataForCalculation( out meshes, out meshObjects, out errors );
			Assert.Empty( errors );
			StaticLightingManager.CalculationOutputMeshObject placed = new StaticLightingManager.CalculationOutputMeshObject( meshObjects[ 0 ] );
			placed.TexCoordPosition = new Vec2i( 512, 0 );
			placed.TexCoordSize = new Vec2i( 512, 1024 );
			byte[][] volume = { new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 255, 0, 0, 0, 0, 0, 0 } };
			manager._ApplyDataAfterCalculation( new List<Output>( lightmaps ),
				new List<StaticLightingManager.CalculationOutputMeshObject> { placed }, Vec3.Zero, new Vec3i( 2, 1, 1 ), volume,
				new StaticLightingManager.IrradianceVolumeLightIndexItem[] { new StaticLightingManager.IrradianceVolumeLightIndexItem(),
				new StaticLightingManager.IrradianceVolumeLightIndexItem( TestWorld.Find<Light>( "lamp" ) ) } );
			return meshObjects;
		}

		static StaticMeshObject Lit()
		{
			return TestWorld.Find<StaticMesh>( "lit" ).GetStaticMeshObjects()[ 0 ].StaticMeshObject;
		}

		[Fact]
		public void BakedLightingReachesMeshesAndLoadsBackInTheGame()
		{
			StaticLightingManager manager = LoadInEditor();
			// The static mesh's and the crate's six unit faces each fill six unit squares of the unwrap: 10 pixels per unit.
			List<StaticLightingManager.CalculationInputMeshObject> meshObjects = Bake( manager, new Output( new Vec2i( 2, 2 ), new byte[ 12 ] ) );
			Assert.Equal( new Vec2i( 10, 10 ), meshObjects[ 0 ].LightmapSize );
			Assert.Equal( new Vec2i( 10, 10 ), meshObjects[ 1 ].LightmapSize );
			Vec4 placement = new Vec4( .5f, 0, .5f, 1 );
			Assert.NotNull( Lit().Lightmap );
			Assert.Equal( placement, Lit().LightmapTexCoordTransform );
			MapSystemWorld.MapSave( "Maps/Test/LightingBaked.map" );

			TestWorld.Start();
			Assert.True( MapSystemWorld.LoadMapAsync( "Maps/Test/LightingBaked.map" ) );
			Assert.Equal( new Vec2i( 2, 2 ), Lit().Lightmap.Size );
			Assert.Equal( placement, Lit().LightmapTexCoordTransform );

			// The crate stands in the volume's second cell: drawn, it gets that cell's lights.
			Camera camera = RendererWorld.Instance.DefaultCamera;
			camera.Position = new Vec3( 4, -8, 1 );
			camera.Direction = new Vec3( 0, 1, 0 );
			RendererWorld.Instance.RenderFrame( .1f );
			_IrradianceVolumeCellLightsInfo lights =
				( (MapObjectAttachedMesh)TestWorld.Find<MapObject>( "crate" ).AttachedObjects[ 0 ] ).SceneNode.IrradianceVolumeLights;
			Assert.Equal( new Vec3( 4.5f, 1.5f, 3 ), lights.CellCenter );
			Assert.Equal( TestWorld.Find<Light>( "lamp" )._GetRenderLight()._GetRealObject(), lights.Lights[ 0 ] );
			Assert.Equal( 1, lights.Powers[ 0 ] );
		}

		[Fact]
		public void EditorKeepsOnlyUsableBakeResults()
		{
			// An irradiance volume without lightmaps counts as calculated, so static lighting can be switched off and on.
			StaticLightingManager manager = LoadInEditor();
			Bake( manager );
			manager.Enable = false;
			manager.Enable = true;
			Assert.True( manager.Enable );

			// A volume file that fails to read leaves no volume in the editor, as a missing file does.
			MapSystemWorld.MapSave( "Maps/Test/LightingVolume.map" );
			File.WriteAllText( VirtualFileSystem.GetRealPathByVirtual( "Maps/Test/StaticLightingManager/IrradianceVolume.data" ), "bad" );
			TestWorld.Start( WorldSimulationTypes.Editor, EngineApp.ApplicationTypes.MapEditor );
			Assert.True( MapSystemWorld.LoadMapAsync( "Maps/Test/LightingVolume.map" ) );
			Assert.False( StaticLightingManager.Instance.IsCalculated() );

			// While the render device is lost no lightmap texture can be made: the mesh is built without one.
			manager = LoadInEditor();
			RenderSystem.Instance._SetDeviceLost( true );
			try
			{
				Bake( manager, new Output( new Vec2i( 2, 2 ), new byte[ 12 ] ) );
			}
			finally
			{
				RenderSystem.Instance._SetDeviceLost( false );
			}
			Assert.Null( Lit().Lightmap );
		}
	}
}
