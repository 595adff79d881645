/*
 * Loads small maps and renders frames to show that map-level settings and environment entities end
 * up in the scene manager, the default camera and the default viewport. One theory runs the same
 * checks in the game and in the editor. The shadow test swaps in a host whose callback copies the
 * map's technique into the scene. The compositor test follows a manager entity's list onto a
 * viewport. The tests work through shared singletons such as SceneManager.Instance and
 * RendererWorld.Instance, so the host and the extra compositor set here are put back before each
 * test ends.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Engine;
using Engine.EntitySystem;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.Renderer;
using Xunit;

namespace MapSystem.Tests
{
	public class EnvironmentTests
	{
		// The game's host: hands the map's shadow settings to the scene when the map asks.
		class ShadowHost : RenderingLowLevelMethods
		{
			public override void OnSceneManagementUpdateShadowSettings()
			{
				// Each call copies the map's current technique, so the scene values asserted below
				// show exactly when the map asks.
				SceneManager.Instance.ShadowTechnique = Map.Instance.ShadowTechnique;
			}
		}

		// Fog, sky box, sky dome, ambient light and camera settings of the map reach the scene, in
		// the game and in the editor, and changes reach it at the next frame.
		[Theory]
		[InlineData( WorldSimulationTypes.Single, EngineApp.ApplicationTypes.Simulation )]
		[InlineData( WorldSimulationTypes.Editor, EngineApp.ApplicationTypes.MapEditor )]
		public void MapEnvironmentReachesTheScene( WorldSimulationTypes simulationType, EngineApp.ApplicationTypes applicationType )
		{
			TestWorld.LoadMap( "Environment", "type = TestMap\nuin = 1\nambientLight = 0.1 0.2 0.3\n" +
				"cameraProjectionType = Orthographic\ncameraOrthoWindowHeight = 50\n" +
				"entity\n{\n\ttype = Fog\n\tuin = 2\n\tname = Fog\n\tmode = Linear\n\tlinearStart = 10\n\tlinearEnd = 90\n}\n" +
				"entity\n{\n\ttype = SkyBox\n\tuin = 3\n\ttextureName = Sky/Clouds.jpg\n}\n" +
				"entity\n{\n\ttype = SkyDome\n\tuin = 4\n}\n", simulationType, applicationType );
			Camera camera = RendererWorld.Instance.DefaultCamera;
			// The camera is moved before the frame so the sky dome check below can compare node
			// positions with it.
			camera.Position = new Vec3( 1, 2, 3 );
			RendererWorld.Instance.RenderFrame( .1f );

			SceneManager scene = SceneManager.Instance;
			Assert.Equal( new ColorValue( .1f, .2f, .3f ), scene.AmbientLight );
			Assert.Equal( ProjectionTypes.Orthographic, camera.ProjectionType );
			Assert.Equal( 50, camera.OrthoWindowHeight );
			Assert.Equal( FogMode.Linear, scene.FogMode );
			Assert.Equal( 90, scene.FogEnd );
			// The sky box material's first texture carries a face suffix: "Sky/Clouds.jpg" becomes
			// "Sky/Clouds_fr.jpg".
			Assert.Equal( "Sky/Clouds_fr.jpg", MaterialTextures( scene.SkyBoxMaterials[ 0 ] )[ 0 ] );
			Assert.Equal( new string[] { SkyDome.Instance.Diffuse1Map.Texture, SkyDome.Instance.Diffuse2Map.Texture },
				MaterialTextures( SkyDome.Instance._GetMaterial().Name ) );
			// The sky dome's node follows the camera and is scaled to the midpoint of the clip
			// range. With near at 1 and far at 1000, for example, that scale would be 500.5.
			Assert.Contains( camera.VisibleSceneNodes, delegate( SceneNode node )
				{ return node.Position == camera.Position && node.Scale.X == ( camera.NearClipDistance + camera.FarClipDistance ) / 2; } );

			Fog.Instance.Mode = FogMode.Exp;
			SkyBox.Instance.TextureName = "Sky/Stars.jpg";
			RendererWorld.Instance.RenderFrame( .1f );
			Assert.Equal( FogMode.Exp, scene.FogMode );
			Assert.Equal( "Sky/Stars_fr.jpg", MaterialTextures( scene.SkyBoxMaterials[ 0 ] )[ 0 ] );
			// A second sky, such as a preview in the type editor, leaves the map's skies in place.
			SkyBox skyBox = SkyBox.Instance;
			SkyDome skyDome = SkyDome.Instance;
			// Each preview is created and marked deleted at once. After the tick removes them, the
			// map's own skies must still be the current instances and the sky box materials must
			// remain.
			foreach( string typeName in new string[] { "SkyBox", "SkyDome" } )
			{
				Entity preview = Entities.Instance.Create( typeName, Map.Instance );
				preview.PostCreate();
				preview.SetDeleted();
			}
			TestWorld.Ticks( 1 );
			Assert.Same( skyBox, SkyBox.Instance );
			Assert.Same( skyDome, SkyDome.Instance );
			Assert.NotNull( scene.SkyBoxMaterials );
			// The editor's property grid states the default the property has.
			PropertyDescriptor density = new EntityCustomTypeDescriptor( Fog.Instance ).GetProperties()[ "ExpDensity" ];
			// The description must contain "default is " followed by the DefaultValue attribute's
			// value, so this check follows the attribute if the default changes.
			Assert.Contains( "default is " + ( (DefaultValueAttribute)density.Attributes[ typeof( DefaultValueAttribute ) ] ).Value, density.Description );
		}

		static string[] MaterialTextures( string materialName )
		{
			List<string> names = new List<string>();
			foreach( TextureUnitState state in MaterialManager.Instance.GetByName( materialName ).Techniques[ 0 ].Passes[ 0 ].TextureUnitStates )
				names.Add( state.TextureName );
			return names.ToArray();
		}

		// The map's shadow settings reach the scene through the host; a changed technique first
		// switches shadows off for three frames.
		[Fact]
		public void ShadowSettingsReachTheSceneThroughTheHost()
		{
			// The host is installed before the map loads, so the first frame already applies its
			// technique. The finally block restores a plain RenderingLowLevelMethods for other
			// tests.
			RendererWorld.Instance.LowLevelMethods = new ShadowHost();
			try
			{
				TestWorld.LoadMap( "Shadows", "type = TestMap\nuin = 1\nshadowTechnique = TextureAdditive\n" );
				RendererWorld.Instance.RenderFrame( .1f );
				Assert.Equal( ShadowTechniques.TextureAdditive, SceneManager.Instance.ShadowTechnique );
				Map.Instance.ShadowTechnique = ShadowTechniques.StencilModular;
				for( int n = 0; n < 3; n++ )
				{
					RendererWorld.Instance.RenderFrame( .1f );
					Assert.Equal( ShadowTechniques.None, SceneManager.Instance.ShadowTechnique );
				}
				RendererWorld.Instance.RenderFrame( .1f );
				Assert.Equal( ShadowTechniques.StencilModular, SceneManager.Instance.ShadowTechnique );
			}
			finally
			{
				RendererWorld.Instance.LowLevelMethods = new RenderingLowLevelMethods();
			}
		}

		// The map's compositors go on the game camera's viewport in list order (HDR first); a
		// disabled one is switched off, then removed; others' compositors stay.
		[Fact]
		public void CompositorManagerAppliesItsCompositorsToViewports()
		{
			TestWorld.LoadMap( "Compositors", "type = TestMap\nuin = 1\nentity\n{\n\ttype = MapCompositorManager\n\tuin = 2\n" +
				"\titems\n\t{\n\t\titem\n\t\t{\n\t\t\tname = Blur\n\t\t}\n\t\titem\n\t\t{\n\t\t\tname = HDR\n\t\t}\n" +
				"\t\titem\n\t\t{\n\t\t\tname = Glow\n\t\t\tenabled = False\n\t\t}\n\t}\n}\n" );
			Viewport viewport = RendererWorld.Instance.DefaultViewport;
			// This compositor is added outside the map. It must stay first through all of the
			// manager's changes, and it is removed at the end because the default viewport
			// outlives this test.
			viewport.AddCompositor( "Custom", -1 );
			RendererWorld.Instance.RenderFrame( .1f );
			// Glow is absent because it loads disabled. HDR comes before Blur even though Blur is
			// listed first.
			Assert.Equal( new string[] { "Custom", "HDR", "Blur" }, Compositors( viewport ) );

			MapCompositorManager.Instance.GetItem( "Glow" ).Enabled = true;
			MapCompositorManager.Instance.GetItem( "Blur" ).Enabled = false;
			RendererWorld.Instance.RenderFrame( .1f );
			// Enabling Glow inserts it after HDR. Disabling Blur keeps its instance but switches
			// it off, until RemoveDisabledCompositorInstances drops it.
			Assert.Equal( new string[] { "Custom", "HDR", "Glow", "Blur" }, Compositors( viewport ) );
			Assert.False( viewport.GetCompositorInstance( "Blur" ).Enabled );
			MapCompositorManager.Instance.RemoveDisabledCompositorInstances();
			Assert.Equal( new string[] { "Custom", "HDR", "Glow" }, Compositors( viewport ) );

			MapCompositorManager.Instance.SetDeleted();
			TestWorld.Ticks( 1 );
			// Deleting the manager removes only the compositors it added.
			Assert.Equal( new string[] { "Custom" }, Compositors( viewport ) );
			viewport.RemoveCompositor( "Custom" );
		}

		static string[] Compositors( Viewport viewport )
		{
			List<string> names = new List<string>();
			foreach( CompositorInstance instance in viewport.CompositorInstances )
				names.Add( instance.Compositor.Name );
			return names.ToArray();
		}
	}
}
