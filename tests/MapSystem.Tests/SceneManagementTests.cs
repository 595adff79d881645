using System.Collections.Generic;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.Renderer;
using Xunit;

namespace MapSystem.Tests
{
	public class SceneManagementTests
	{
		static string Entity( int uin, string type, string name, string position, string more = "" )
		{
			return "entity\n{\n\ttype = " + type + "\n\tuin = " + uin + "\n\tname = " + name + "\n\tposition = " +
				position + "\n" + more + "}\n";
		}

		static bool Drawn( string staticMeshName )
		{
			RendererWorld.Instance.RenderFrame( .1f );
			StaticMeshObject obj = TestWorld.Find<StaticMesh>( staticMeshName ).GetStaticMeshObjects()[ 0 ].StaticMeshObject;
			return RendererWorld.Instance.DefaultCamera.VisibleStaticMeshObjects.Contains( obj );
		}

		// Zone A joins zone B by a portal; zone C lies behind A's closed side, still inside the camera's frustum.
		[Fact]
		public void CameraInAZoneSeesThroughPortalsOnly()
		{
			TestWorld.LoadMap( "Zones", "type = TestMap\nuin = 1\n" +
				Entity( 2, "Zone", "A", "0 0 0", "\tscale = 10.5 10 10\n" ) +
				Entity( 3, "Zone", "B", "10 0 0", "\tscale = 10.5 10 10\n" ) +
				Entity( 4, "Zone", "C", "0 10 0", "\tscale = 10 10 10\n" ) +
				Entity( 5, "Portal", "AB", "5 0 0", "\tscale = 1 4 4\n" ) +
				Entity( 6, "Occluder", "wall", "2 0 0", "\tscale = 1 6 6\n\tactive = False\n" ) +
				Entity( 7, "StaticMesh", "inB", "10 0 0", "\tmeshName = Box.mesh\n" ) +
				Entity( 8, "StaticMesh", "inC", "4 7 0", "\tmeshName = Box.mesh\n" ) );
			Camera camera = RendererWorld.Instance.DefaultCamera;
			camera.Position = new Vec3( -4, 0, 0 );
			camera.Direction = new Vec3( 1, 0, 0 );

			Assert.True( TestWorld.Find<Portal>( "AB" ).IsValid() );
			Assert.True( Drawn( "inB" ) );
			Assert.False( Drawn( "inC" ) );

			// An active occluder in front of the portal hides what lies behind it.
			TestWorld.Find<Occluder>( "wall" ).Active = true;
			Assert.False( Drawn( "inB" ) );

			// A camera that opts out of the portal system gets standard frustum culling.
			camera.AllowZonesAndPortalsSceneManagement = false;
			Assert.True( Drawn( "inB" ) );
			Assert.True( Drawn( "inC" ) );
			camera.AllowZonesAndPortalsSceneManagement = true;
		}
	}
}
