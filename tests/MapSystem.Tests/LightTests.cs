/*
 * Loads maps that each hold one light or sun, then reads back the render light and billboard each
 * creates. It checks that loaded values, later property changes and visibility flags all reach
 * them. The culture check loads an old-format light under a culture that writes decimals with a
 * comma. The sun test runs in the game and in the editor, and needs a rendered frame before its
 * billboard is placed.
 */
using System.Globalization;
using System.Threading;
using Engine;
using Engine.EntitySystem;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.Renderer;
using Xunit;

namespace MapSystem.Tests
{
	public class LightTests
	{
		[Fact]
		public void LightSettingsReachItsRenderLight()
		{
			// The rotation is 90 degrees about Z, which turns the light's forward X axis into the
			// Y axis asserted below.
			TestWorld.LoadMap( "Light", "type = TestMap\nuin = 1\nentity\n{\n\ttype = Light\n\tuin = 2\n\tname = Lamp\n" +
				"\tlightType = Point\n\tdiffuseColor = 1 0.5 0\n\tdiffusePower = 2\n\tattenuationFar = 20\n\tcastShadows = False\n" +
				"\tposition = 1 2 3\n\trotation = 0 0 0.7071068 0.7071068\n}\n" );
			Light light = TestWorld.Find<Light>( "Lamp" );
			RenderLight renderLight = light._GetRenderLight();
			Assert.Equal( RenderLightType.Point, renderLight.Type );
			// The diffuse colour is multiplied by the power, alpha included: 1 0.5 0 with alpha 1,
			// times 2, gives 2 1 0 2.
			Assert.Equal( new ColorValue( 2, 1, 0, 2 ), renderLight.DiffuseColor );
			Assert.Equal( 20, renderLight.AttenuationFar );
			Assert.False( renderLight.CastShadows );
			Assert.Equal( new Vec3( 1, 2, 3 ), renderLight.Position );
			Assert.True( Vec3.YAxis.Equals( renderLight.Direction, .001f ) );

			// Changes made after loading reach the same render light with no reload.
			light.SpotlightOuterAngle = new Degree( 60 );
			light.Position = new Vec3( 5, 5, 5 );
			Assert.Equal( new Degree( 60 ), renderLight.SpotlightOuterAngle );
			Assert.Equal( new Vec3( 5, 5, 5 ), renderLight.Position );
			light.Visible = false;
			Assert.False( renderLight.Visible );
			light.Visible = true;
			// Turning off dynamic lighting hides the render light even while the light itself is
			// visible.
			light.AllowDynamicLighting = false;
			Assert.False( renderLight.Visible );

			// The attenuation terms of the old light format are written with a point, whatever the culture.
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// German culture writes decimals with a comma, so the point-written attenuation text
			// must still read correctly under it. The finally block puts the culture back.
			Thread.CurrentThread.CurrentCulture = new CultureInfo( "de-DE" );
			try
			{
				TestWorld.LoadMap( "OldLight", "type = TestMap\nuin = 1\nentity\n{\n\ttype = Light\n\tuin = 2\n\tname = Lamp\n" +
					"\tattenuationQuadric = 0.25\n}\n" );
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
			Assert.Equal( .25f, TestWorld.Find<Light>( "Lamp" )._GetRenderLight().FFPAttenuationQuadric );
		}

		// The sun is always directional; its billboard sits near the far clip distance in the
		// direction the light comes from, sized by the far distance, in the game and in the editor.
		[Theory]
		[InlineData( WorldSimulationTypes.Single, EngineApp.ApplicationTypes.Simulation )]
		[InlineData( WorldSimulationTypes.Editor, EngineApp.ApplicationTypes.MapEditor )]
		public void SunBillboardFollowsTheCamera( WorldSimulationTypes simulationType, EngineApp.ApplicationTypes applicationType )
		{
			// The file asks for a point light, yet the sun must still come out directional. Its
			// rotation is 45 degrees about Y.
			TestWorld.LoadMap( "Sun", "type = TestMap\nuin = 1\nentity\n{\n\ttype = Sun\n\tuin = 2\n\tname = Sun\n" +
				"\tlightType = Point\n\trotation = 0 0.3826834 0 0.9238795\n\tbillboardColor = 1 0.5 0\n\tbillboardPower = 2\n" +
				"\tbillboardSize = 0.5\n}\n", simulationType, applicationType );
			Sun sun = TestWorld.Find<Sun>( "Sun" );
			Assert.Equal( RenderLightType.Directional, sun._GetRenderLight().Type );
			Camera camera = RendererWorld.Instance.DefaultCamera;
			camera.Position = new Vec3( 1, 2, 3 );
			RendererWorld.Instance.RenderFrame( .1f );

			SceneNode node = sun._GetBillboardSceneNode();
			Assert.Contains( node, camera.VisibleSceneNodes );
			// The billboard sits 950 units from the camera, opposite the sun's forward direction,
			// which is the side the light comes from.
			Assert.True( ( camera.Position - sun.Rotation.GetForward() * 950 ).Equals( node.Position, .01f ) );
			Assert.Equal( new Vec2( 250, 250 ), ( (BillboardSet)node.MovableObjects[ 0 ] ).DefaultSize );
			Pass pass = sun._GetBillboardMaterial().BaseMaterial.Techniques[ 0 ].Passes[ 0 ];
			// Billboard colour times power: 1 0.5 0 times 2 gives 2 1 0.
			Assert.Equal( new ColorValue( 2, 1, 0 ), pass.Diffuse );
			Assert.Equal( sun.BillboardTexture, pass.TextureUnitStates[ 0 ].TextureName );
		}
	}
}
