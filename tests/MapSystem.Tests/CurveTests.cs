using Engine.EntitySystem;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.Renderer;
using Xunit;

namespace MapSystem.Tests
{
	public class CurveTests
	{
		// A curve of type curveType whose points are written out of time order: the curve itself
		// at time 0, P4 at time 4, P2 at time 2; each point turns further about Z. The curve is
		// related to its points, so that it learns of their deletion.
		static string CurveMap( string curveType, string pointType, string fields )
		{
			return "type = TestMap\nuin = 1\n" +
				"entity\n{\n\ttype = " + curveType + "\n\tuin = 2\n\tname = Curve\n\trelationships = 3 4\n\towner = 2\n\tautomaticTimeStep = 0\n" + fields +
				"\tpoints\n\t{\n\t\titem\n\t\t{\n\t\t\tvalue = 2\n\t\t}\n\t\titem\n\t\t{\n\t\t\tvalue = 4\n\t\t}\n" +
				"\t\titem\n\t\t{\n\t\t\tvalue = 3\n\t\t}\n\t}\n}\n" +
				"entity\n{\n\ttype = " + pointType + "\n\tuin = 3\n\tname = P2\n\towner = 2\n\ttime = 2\n\tposition = 10 0 0\n" +
				"\trotation = 0 0 0.7071068 0.7071068\n}\n" +
				"entity\n{\n\ttype = " + pointType + "\n\tuin = 4\n\tname = P4\n\towner = 2\n\ttime = 4\n\tposition = 10 10 0\n" +
				"\trotation = 0 0 1 0\n" + fields + "}\n";
		}

		[Fact]
		public void CurveKeepsPointsInTimeOrderAndGivesPositionAndRotation()
		{
			TestWorld.LoadMap( "Curve", CurveMap( "MapCurve", "MapCurvePoint", "" ) );
			MapCurve curve = TestWorld.Find<MapCurve>( "Curve" );
			MapCurvePoint p2 = TestWorld.Find<MapCurvePoint>( "P2" );
			MapCurvePoint p4 = TestWorld.Find<MapCurvePoint>( "P4" );
			Assert.Equal( new MapCurvePoint[] { curve, p2, p4 }, curve.Points );
			Assert.Equal( new Range( 0, 4 ), curve.GetCurveTimeRange() );
			Assert.Equal( p2.Position, curve.CalculateCurvePointByTime( 2 ) );
			Assert.Equal( p4.Position, curve.CalculateCurvePointByCoefficient( 1 ) );
			Assert.True( p2.Rotation.Equals( curve.CalculateCurveRotationByCoefficient( .5f ), .001f ) );
			Vec3 between = curve.CalculateCurvePointByTime( 3 );
			Assert.True( between.X > 9 && between.Y > 0 && between.Y < 10 );

			p4.Time = 1;
			Assert.Equal( new MapCurvePoint[] { curve, p4, p2 }, curve.Points );
			Assert.Equal( p4.Position, curve.CalculateCurvePointByTime( 1 ) );
			p2.SetDeleted();
			TestWorld.Ticks( 1 );
			Assert.Equal( new MapCurvePoint[] { curve, p4 }, curve.Points );
		}

		// The camera curve's FOV runs through its points; a point without its own FOV takes the map's.
		[Fact]
		public void CameraCurveGivesFovByTime()
		{
			TestWorld.LoadMap( "CameraCurve", CurveMap( "MapCameraCurve", "MapCameraCurvePoint", "\tfov = 40\n" ) );
			MapCameraCurve curve = TestWorld.Find<MapCameraCurve>( "Curve" );
			Vec3 position, forward, up;
			Degree fov;
			curve.CalculateCameraPositionByTime( 2, out position, out forward, out up, out fov );
			Assert.Equal( Map.Instance.Fov, fov );
			Assert.Equal( new Vec3( 10, 0, 0 ), position );
			Assert.True( Vec3.YAxis.Equals( forward, .001f ) );
			curve.CalculateCameraPositionByTime( 4, out position, out forward, out up, out fov );
			Assert.Equal( new Degree( 40 ), fov );
			Map.Instance.Fov = new Degree( 50 );
			curve.CalculateCameraPositionByTime( 2, out position, out forward, out up, out fov );
			Assert.Equal( new Degree( 50 ), fov );
		}

		// The editor's preview of the curve starts at the first point's time, here below 0.
		[Fact]
		public void EditorPreviewStartsAtTheFirstPoint()
		{
			TestWorld.LoadMap( "CurvePreview", CurveMap( "MapCurve", "MapCurvePoint", "" ), WorldSimulationTypes.Editor,
				Engine.EngineApp.ApplicationTypes.MapEditor );
			MapCurve curve = TestWorld.Find<MapCurve>( "Curve" );
			curve.Time = -2;
			Camera camera = RendererWorld.Instance.DefaultCamera;
			camera.Position = new Vec3( 5, -30, 10 );
			camera.Direction = new Vec3( 0, 1, -.3f );
			RendererWorld.Instance.RenderFrame( .1f );
			// Two lines join the three points, then the curve's segments follow.
			Assert.Equal( curve.Position, camera.DebugGeometry.Lines[ 2 ].Start );
		}

		// A curve that holds only itself stays at its own place, and the editor draws no curve for it.
		[Fact]
		public void CurveOfOnePointStaysAtItsPlace()
		{
			TestWorld.LoadMap( "OnePoint", "type = TestMap\nentity\n{\n\ttype = MapCurve\n\tname = Curve\n\tposition = 1 2 3\n}\n",
				WorldSimulationTypes.Editor, Engine.EngineApp.ApplicationTypes.MapEditor );
			MapCurve curve = TestWorld.Find<MapCurve>( "Curve" );
			Assert.Equal( new Range( 0, 0 ), curve.GetCurveTimeRange() );
			Assert.Equal( curve.Position, curve.CalculateCurvePointByCoefficient( .5f ) );
			Assert.True( curve.Rotation.Equals( curve.CalculateCurveRotationByTime( 3 ), .001f ) );
			Camera camera = RendererWorld.Instance.DefaultCamera;
			camera.Position = new Vec3( 1, -10, 3 );
			camera.Direction = Vec3.YAxis;
			RendererWorld.Instance.RenderFrame( .1f );
			Assert.Empty( camera.DebugGeometry.Lines );
		}
	}
}
