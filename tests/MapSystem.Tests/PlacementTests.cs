/*
 * Places objects through Entities.Instance.Create and PostCreate, then checks how they move and
 * are found. It covers interpolation when a frame falls between ticks, every spatial query of the
 * map, transforms pulled from physics bodies, and the editor's ray selection.
 */
using System.Collections.Generic;
using Engine;
using Engine.EntitySystem;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.PhysicsSystem;
using Engine.Renderer;
using Xunit;

namespace MapSystem.Tests
{
	public class PlacementTests
	{
		/// <summary>
		/// Position and filter groups are set between Create and PostCreate.
		/// </summary>
		static MapObject Place( string type, Vec3 position, Map.FilterGroups filterGroups = 0 )
		{
			MapObject obj = (MapObject)Entities.Instance.Create( type, Map.Instance );
			obj.Position = position;
			obj.FilterGroups = filterGroups;
			obj.PostCreate();
			return obj;
		}

		[Fact]
		public void PlacedObjectsMoveAndAreFoundByEveryQuery()
		{
			Map map = TestWorld.LoadMap( "Placement", "type = TestMap\nuin = 1\n" );
			MapObject near = Place( "PlacementBox", new Vec3( 10, 0, 0 ) );
			MapObject far = Place( "PlacementBox", new Vec3( 50, 5, 0 ), Map.FilterGroups.Group2 );
			int changes = 0;
			near.TransformChange += delegate( MapObject obj ) { changes++; };

			// Moved in a tick, drawn half a tick later: the frame shows it half way.
			while( Entities.Instance.TickTime < RendererWorld.Instance.FrameRenderTime )
				TestWorld.Ticks( 1 );
			near.SetTransform( new Vec3( 20, 5, 0 ), new Quat( 0, 0, 1, 0 ), new Vec3( 3, 3, 3 ) );
			// The frame time passed is the gap from the last frame to half a tick past the current
			// tick.
			RendererWorld.Instance.RenderFrame( Entities.Instance.TickTime + Entity.TickDelta / 2 -
				RendererWorld.Instance.FrameRenderTime );
			Assert.Equal( 1, changes );
			// Half way from (10, 0, 0) to (20, 5, 0) is (15, 2.5, 0).
			Assert.True( near.GetInterpolatedPosition().Equals( new Vec3( 15, 2.5f, 0 ), .001f ) );
			// Half way from no turn to 180 degrees about Z is 90 degrees, the quaternion (0, 0,
			// 0.7071, 0.7071).
			Assert.True( near.GetInterpolatedRotation().Equals( new Quat( 0, 0, .7071068f, .7071068f ), .001f ) );
			// The interpolated scale is half way from 1 to 3, which is 2, while Scale itself
			// already holds the new value.
			Assert.True( near.GetInterpolatedScale().Equals( new Vec3( 2, 2, 2 ), .001f ) );
			Assert.Equal( new Vec3( 3, 3, 3 ), near.Scale );

			List<MapObject> found = new List<MapObject>();
			Map.GetObjectsDelegate add = delegate( MapObject obj ) { found.Add( obj ); };
			map.GetObjects( new Bounds( new Vec3( 19, 4, -1 ), new Vec3( 21, 6, 1 ) ), add );
			map.GetObjects( new Sphere( new Vec3( 20, 5, 1 ), 2 ), add );
			map.GetObjects( new Box( new Vec3( 35, 5, 0 ), new Vec3( 16, 1, 1 ), Mat3.Identity ), add );
			map.GetObjects( new Bounds( new Vec3( 0, -20, -1 ), new Vec3( 60, 20, 1 ) ), Map.FilterGroups.Group2, add );
			map.GetObjects( new Ray( new Vec3( 0, 5, 0 ), new Vec3( 100, 0, 0 ) ), delegate( MapObject obj, float scale )
				{ found.Add( obj ); return true; } );
			// By query: the bounds and the sphere find near. The box, spanning X 19 to 51, finds
			// near and far. The Group2 query finds only far, though its bounds hold both. The ray
			// along Y 5 finds near, then far.
			Assert.Equal( new MapObject[] { near, near, near, far, far, near, far }, found );

			// A camera at the origin looking along X: both objects are left of the centre, the near one more.
			Camera camera = SceneManager.Instance.CreateCamera( "PlacementTests" );
			camera.Direction = Vec3.XAxis;
			found.Clear();
			// The left 40% of the screen holds near, which sits further left of centre, but not
			// far.
			map.GetObjectsByScreenRectangle( camera, new Rect( 0, 0, .4f, 1 ), add );
			camera.FarClipDistance = 30;
			// With the far clip at 30, the frustum reaches near at X 20 but not far at X 50.
			map.GetObjects( FrustumUtils.GetFrustumByCamera( camera ), false, add );
			Assert.Equal( new MapObject[] { near, near }, found );
		}

		[Fact]
		public void PhysicsMovesObjectsKeepingTheirOffsetAndScale()
		{
			TestWorld.LoadMap( "Physics", "type = TestMap\nuin = 1\n" );

			// The type's body sits 1 along X, turned 90 degrees; the physics library moves it up 5.
			MapObject declared = Place( "PlacementBody", new Vec3( 10, 0, 0 ) );
			Body body = declared.PhysicsModel.Bodies[ 0 ];
			body.Position += new Vec3( 0, 0, 5 );
			// The flag marks the body as moved by the physics library, so the tick copies its
			// transform back to the object.
			body._TransformHasChangedByLibrary = true;
			TestWorld.Ticks( 1 );
			// The body's own offset and turn are taken out, so the object rises by 5 and ends with
			// no rotation.
			Assert.True( declared.Position.Equals( new Vec3( 10, 0, 5 ), .001f ) );
			Assert.True( declared.Rotation.Equals( Quat.Identity, .001f ) );

			// A model built in code allows scaling; physics moves the bodies, not the scale.
			MapObject built = Place( "PlacementBox", new Vec3( 0, 0, 0 ) );
			built.Scale = new Vec3( 2, 2, 2 );
			built.CreatePhysicsModel();
			built.PhysicsModel.CreateBody().Position = new Vec3( 0, 0, 3 );
			// Only the body's position moves the object; the scale of 2 is kept.
			built.UpdatePositionAndRotationByPhysics( true );
			Assert.Equal( new Vec3( 0, 0, 3 ), built.Position );
			Assert.Equal( new Vec3( 2, 2, 2 ), built.Scale );
		}

		[Fact]
		public void EditorPicksAMeshAtItsWorldPoint()
		{
			TestWorld.LoadMap( "Pick", "type = TestMap\nuin = 1\n", WorldSimulationTypes.Editor,
				EngineApp.ApplicationTypes.MapEditor );
			MapObject obj = Place( "PlacementMesh", new Vec3( 10, 0, 0 ) );
			Vec3 pos;
			float priority = 0;
			// The ray starts 5 units from the object along -Y and runs 10 units through its
			// centre.
			Assert.True( obj._DoGetEditorSelectionByRay( new Ray( new Vec3( 10, -5, 0 ), new Vec3( 0, 10, 0 ) ), out pos,
				ref priority ) );
			Assert.True( ( pos - obj.Position ).Length() < 1 );
		}
	}
}
