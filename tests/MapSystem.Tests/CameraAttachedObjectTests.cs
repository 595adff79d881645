/*
 * Loads a map holding one camera-attached weapon, adds a second camera with its own viewport and
 * renders two frames, moving the default camera from (1 2 3) to (5 5 5) between them. It then
 * checks, camera by camera, the group of item data the weapon keeps for it. Finally it disposes
 * the second camera and renders again, to see that camera's group dropped.
 */
using Engine.MapSystem;
using Engine.MathEx;
using Engine.Renderer;
using Xunit;

namespace MapSystem.Tests
{
	public class CameraAttachedObjectTests
	{
		// Each camera gets its own mesh, particle and billboard, placed at the item's offset from
		// the camera and drawn only by that camera, the billboard in the fade's colour and the sky
		// mesh scaled to the clip distances; a disposed camera's copies go.
		[Fact]
		public void ItemsFollowEachCamera()
		{
			TestWorld.LoadMap( "CameraAttached", "type = TestMap\nuin = 1\nentity\n{\n\ttype = CamWeapon\n\tuin = 2\n\tname = Weapon\n}\n" );
			CameraAttachedObject weapon = TestWorld.Find<CameraAttachedObject>( "Weapon" );
			Camera camera = RendererWorld.Instance.DefaultCamera;
			camera.Position = new Vec3( 1, 2, 3 );
			Camera second = SceneManager.Instance.CreateCamera( "Second" );
			second.Position = new Vec3( 10, 0, 0 );
			Viewport viewport = new RenderTarget().AddViewport( second );
			RendererWorld.Instance.RenderFrame( .1f );
			camera.Position = new Vec3( 5, 5, 5 );
			// The second frame checks that the items track a moved camera: the default camera's
			// mesh must now sit at (6 5 5), not at (2 2 3).
			RendererWorld.Instance.RenderFrame( .1f );

			foreach( Camera c in new Camera[] { camera, second } )
			{
				CameraAttachedObject.CameraItemDataGroup group = weapon.GetGroupByCamera( c );
				// The casts read the group's items by index: mesh, particle, billboard, then a
				// second mesh at index 3 that is scaled by the clip distances.
				CameraAttachedObject.CameraMeshItemData mesh = (CameraAttachedObject.CameraMeshItemData)group.ItemDatas[ 0 ];
				CameraAttachedObject.CameraParticleItemData particle = (CameraAttachedObject.CameraParticleItemData)group.ItemDatas[ 1 ];
				CameraAttachedObject.CameraBillboardItemData billboard = (CameraAttachedObject.CameraBillboardItemData)group.ItemDatas[ 2 ];
				Assert.Equal( c.Position + new Vec3( 1, 0, 0 ), mesh.SceneNode.Position );
				Assert.Equal( new Vec3( 2, 2, 2 ), mesh.SceneNode.Scale );
				Assert.Equal( c.Position + new Vec3( 0, 1, 0 ), particle.SceneNode.Position );
				Assert.Equal( c.Position + new Vec3( 0, 0, 1 ), billboard.SceneNode.Position );
				Assert.Equal( new Vec2( 2, 2 ), billboard.BillboardSet.DefaultSize );
				CameraAttachedObject.BillboardItem billboardItem = (CameraAttachedObject.BillboardItem)billboard.Item;
				Assert.Equal( billboardItem.Color * .4f, billboard.BillboardSet.Billboards[ 0 ].Color );
				// The expected scale is (1 1 2) times the mean of each camera's own near and far
				// clip distances, so the two cameras may expect different scales.
				Assert.Equal( new Vec3( 1, 1, 2 ) * ( ( c.NearClipDistance + c.FarClipDistance ) / 2 ),
					( (CameraAttachedObject.CameraMeshItemData)group.ItemDatas[ 3 ] ).SceneNode.Scale );
				foreach( Camera other in new Camera[] { camera, second } )
				{
					// other == c holds only for the camera that owns the group, so each node must
					// be among that camera's visible nodes and absent from the other camera's.
					Assert.Equal( other == c, other.VisibleSceneNodes.Contains( mesh.SceneNode ) );
					Assert.Equal( other == c, other.VisibleSceneNodes.Contains( particle.SceneNode ) );
					Assert.Equal( other == c, other.VisibleSceneNodes.Contains( billboard.SceneNode ) );
				}
			}

			viewport.Dispose();
			second.Dispose();
			// The second camera's group is gone only after this frame; the one group left belongs
			// to the default camera.
			RendererWorld.Instance.RenderFrame( .1f );
			Assert.Null( weapon.GetGroupByCamera( second ) );
			Assert.Single( weapon.GetAllDataGroups() );
		}
	}
}
