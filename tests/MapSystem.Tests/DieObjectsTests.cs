/*
 * Checks what an object leaves behind when it dies. A map with one bomb is loaded and the bomb is
 * deleted; the objects its type lists are collected through the DieObjectCreate event, while
 * IsAllowToCreateDieObject can refuse entries by alias. The first test follows each created effect
 * through ticks until the map disposes of it. The second adds entries in code to a loaded type and
 * deletes forty fresh objects of it, to show that each death creates only one group.
 */
using System.Collections.Generic;
using Engine.EntitySystem;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.Renderer;
using Engine.SoundSystem;
using Xunit;

namespace MapSystem.Tests
{
	public class DieObjectsTests
	{
		[Fact]
		public void DeletedObjectCreatesItsDieEffectsAndTheMapDisposesThem()
		{
			TestWorld.LoadMap( "Die", "type = TestMap\nuin = 1\nentity\n{\n\ttype = DieBomb\n\tuin = 2\n\tname = bomb\n" +
				"\tposition = 5 0 0\n\tscale = 2 2 2\n}\n" );
			MapObject bomb = TestWorld.Find<MapObject>( "bomb" );
			// The trail is taken before deletion, since the owner can no longer be found after the
			// tick that removes it.
			RibbonTrail trail = ( (MapObjectAttachedRibbonTrail)bomb.AttachedObjects[ 0 ] ).RibbonTrail;
			List<object> created = new List<object>();
			// Effects are recorded in creation order, and the casts below rely on that order being
			// mesh, then particle, then sound.
			bomb.DieObjectCreate += delegate( MapObject owner, MapObjectCreateObject createObject, object obj )
			{
				created.Add( obj );
			};
			bomb.IsAllowToCreateDieObject += delegate( MapObject owner, MapObjectCreateObject createObject, ref bool allow )
			{
				allow = createObject.Alias != "vetoed";
			};

			bomb.SetShouldDelete();
			TestWorld.Ticks( 1 );
			Assert.Null( TestWorld.Find<MapObject>( "bomb" ) );
			// Three effects remain once the handler above has refused any entry aliased "vetoed".
			Assert.Equal( 3, created.Count );
			SceneNode mesh = (SceneNode)created[ 0 ];
			SceneNode particle = (SceneNode)created[ 1 ];
			VirtualChannel sound = (VirtualChannel)created[ 2 ];

			// Each effect stands where the owner stood, the offset scaled as the owner was.
			Assert.True( mesh.Position.Equals( new Vec3( 7, 0, 0 ), .001f ) );
			Assert.Equal( new Vec3( 2, 2, 2 ), mesh.Scale );
			Assert.Equal( new Vec3( 5, 0, 0 ), particle.Position );
			Assert.Equal( new Vec3( 5, 0, 0 ), sound.Position );

			// A free sound plays once; the map disposes the rest when their time is up.
			SoundWorld.Instance.Update( .3f );
			Assert.True( sound.IsStopped() );
			// Fourteen ticks after the death the mesh and the trail are still alive. Two ticks
			// later both are gone, while the particle lasts past sixteen ticks and is gone by
			// forty-six.
			TestWorld.Ticks( 13 );
			Assert.Contains( mesh, SceneManager.Instance.SceneNodes );
			Assert.False( trail.IsDisposed() );
			TestWorld.Ticks( 2 );
			Assert.DoesNotContain( mesh, SceneManager.Instance.SceneNodes );
			Assert.True( trail.IsDisposed() );
			Assert.Empty( trail.Nodes );
			Assert.Contains( particle, SceneManager.Instance.SceneNodes );
			TestWorld.Ticks( 30 );
			Assert.DoesNotContain( particle, SceneManager.Instance.SceneNodes );
		}

		[Fact]
		public void OneRandomGroupOfAllTheEntriesIsCreated()
		{
			TestWorld.LoadMap( "Die", "type = TestMap\nuin = 1\n" );
			MapObjectType type = (MapObjectType)EntityTypes.Instance.GetByName( "DieGroups" );
			// Entries added by code: a group above the loaded ones, an attached sound and an attached mesh.
			MapObjectCreateMesh group2 = new MapObjectCreateMesh();
			group2.MeshName = "Parts/Shard.mesh";
			group2.Group = 2;
			// Group 2 is the highest group in use, so the counts array needs three slots, for
			// groups 0 to 2.
			type.DieObjects.Add( group2 );
			MapObjectCreateSound attachedSound = new MapObjectCreateSound();
			attachedSound.SoundName = "Parts/Beep.wav";
			attachedSound.AttachToOwner = true;
			attachedSound.MinDistance = 5;
			type.DieObjects.Add( attachedSound );
			MapObjectCreateMesh attachedMesh = new MapObjectCreateMesh();
			attachedMesh.MeshName = "Parts/Shard.mesh";
			attachedMesh.AttachToOwner = true;
			type.DieObjects.Add( attachedMesh );

			int[] counts = new int[ 3 ];
			for( int n = 0; n < 40; n++ )
			{
				MapObject obj = (MapObject)Entities.Instance.Create( type, Map.Instance );
				obj.PostCreate();
				List<MapObjectCreateObject> created = new List<MapObjectCreateObject>();
				obj.DieObjectCreate += delegate( MapObject owner, MapObjectCreateObject createObject, object createdObject )
				{
					created.Add( createObject );
					if( createObject == attachedSound )
						Assert.Equal( 5, ( (VirtualChannel)createdObject ).MinDistance );
					if( createObject == attachedMesh )
						Assert.False( ( (SceneNode)createdObject ).MovableObjects[ 0 ].CastShadows );
				};
				// The die objects are created inside SetShouldDelete itself, because created is
				// read right after it with no tick in between. An empty list would make created[0]
				// throw.
				obj.SetShouldDelete();
				counts[ created[ 0 ].Group ]++;
				Assert.True( created.TrueForAll( delegate( MapObjectCreateObject c ) { return c.Group == created[ 0 ].Group; } ) );
			}
			// Every group must be picked at least once in forty deaths. If the three were equally
			// likely, one group would be missed about three times in ten million runs, since 3 ×
			// (2/3)^40 ≈ 2.7e-7.
			Assert.DoesNotContain( 0, counts );
		}
	}
}
