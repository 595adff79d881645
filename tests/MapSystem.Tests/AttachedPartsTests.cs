using System;
using System.IO;
using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.PhysicsSystem;
using Engine.Renderer;
using Engine.Utils;
using Xunit;

namespace MapSystem.Tests
{
	public class AttachedPartsTests
	{
		// A PartsBox (every kind of part, Data/Types/Parts.type) whose mesh part has lightmap data
		// in the map, and a PartsRig (parts on a body and on a bone slot).
		const string mapText = "type = TestMap\nuin = 1\nentity\n{\n\ttype = PartsBox\n\tuin = 2\n\tname = box\n" +
			"\tposition = 10 0 0\n\ttypeAttachedObjects\n\t{\n\t\titem\n\t\t{\n\t\t\tlightmapData\n\t\t\t{\n" +
			"\t\t\t\titem\n\t\t\t\t{\n\t\t\t\t\ttextureNumber = 3\n\t\t\t\t\ttexCoordScale = 0.5 0.25\n\t\t\t\t}\n" +
			"\t\t\t}\n\t\t}\n\t}\n}\nentity\n{\n\ttype = PartsRig\n\tuin = 3\n\tname = rig\n}\n";

		static T Part<T>( string name, string alias ) where T : MapObjectAttachedObject
		{
			return (T)TestWorld.Find<MapObject>( name ).GetAttachedObjectByAlias( alias );
		}

		static TextBlock Child( TextBlock block, params string[] path )
		{
			foreach( string name in path )
				block = block.FindChild( name );
			return block;
		}

		[Fact]
		public void TypePartsLoadSaveAndAreFoundByAlias()
		{
			TestWorld.LoadMap( "Parts", mapText );
			MapObject box = TestWorld.Find<MapObject>( "box" );

			// Every part of the type, each found by its alias.
			Assert.Equal( new Type[] { typeof( MapObjectAttachedMesh ), typeof( MapObjectAttachedLight ),
				typeof( MapObjectAttachedParticle ), typeof( MapObjectAttachedSound ), typeof( MapObjectAttachedHelper ),
				typeof( MapObjectAttachedBillboard ), typeof( MapObjectAttachedGui ), typeof( MapObjectAttachedMapObject ),
				typeof( MapObjectAttachedRibbonTrail ) }, Array.ConvertAll( box.AttachedObjects, delegate( MapObjectAttachedObject o ) { return o.GetType(); } ) );
			foreach( MapObjectAttachedObject part in box.AttachedObjects )
				Assert.Same( part, box.GetAttachedObjectByAlias( part.Alias ) );

			// The settings come from the type file.
			RenderLight light = Part<MapObjectAttachedLight>( "box", "lamp" ).RenderLight;
			Assert.Equal( RenderLightType.Spot, light.Type );
			Assert.Equal( new Vec3( 2, 1, 0 ), new Vec3( light.DiffuseColor.Red, light.DiffuseColor.Green, light.DiffuseColor.Blue ) );
			Assert.Equal( 25, light.AttenuationFar );
			Assert.Equal( "Parts/Beep.wav", Part<MapObjectAttachedSound>( "box", "hum" ).Channel.CurrentSound.Name );
			Assert.Equal( new ColorValue( 1, 1, 0 ), Part<MapObjectAttachedBillboard>( "box", "glow" ).BillboardSet.Billboards[ 0 ].Color );
			Assert.Equal( 2, Part<MapObjectAttachedGui>( "box", "screen" ).ControlManager.GuiRenderer.AspectRatio );
			Assert.Equal( "PartsChild", Part<MapObjectAttachedMapObject>( "box", "child" ).MapObject.Type.Name );
			Assert.Equal( .5f, Part<MapObjectAttachedRibbonTrail>( "box", "trail" ).RibbonTrail.Chains[ 0 ].InitialWidth );

			// Code detaches a part and attaches its own.
			MapObjectAttachedObject tip = box.GetAttachedObjectByAlias( "tip" );
			box.Detach( tip );
			Assert.Null( box.GetAttachedObjectByAlias( "tip" ) );
			MapObjectAttachedHelper mine = new MapObjectAttachedHelper();
			mine.Alias = "mine";
			box.Attach( mine );
			Assert.Same( box, box.GetAttachedObjectByAlias( "mine" ).Owner );

			// The mesh part's lightmap data goes back into the saved map.
			MapSystemWorld.MapSave( "Maps/Test/PartsSaved.map" );
			TextBlock saved = TextBlockUtils.LoadFromVirtualFile( "Maps/Test/PartsSaved.map" ).FindChild( "entity" );
			TextBlock item = Child( saved, "typeAttachedObjects", "item", "lightmapData", "item" );
			Assert.Equal( "3", item.GetAttribute( "textureNumber" ) );
			Assert.Equal( "0.5 0.25", item.GetAttribute( "texCoordScale" ) );

			// The type saves, and its copy loads and saves the same parts.
			Assert.True( EntityTypes.Instance.SaveTypeToFile( box.Type, "user:PartsBox.type" ) );
			TextBlock type = TextBlockUtils.LoadFromVirtualFile( "user:PartsBox.type" );
			File.WriteAllText( VirtualFileSystem.GetRealPathByVirtual( "user:PartsBoxCopy.type" ),
				type.DumpToString().Replace( "type PartsBox", "type PartsBoxCopy" ) );
			Assert.True( EntityTypes.Instance.LoadTypesFromFile( "user:PartsBoxCopy.type" ) );
			EntityTypes.Instance.SaveTypeToFile( EntityTypes.Instance.GetByName( "PartsBoxCopy" ), "user:PartsBoxCopy.type" );
			Assert.Equal( "2", Child( type.Children[ 0 ], "attachedObjects", "light" ).GetAttribute( "diffusePower" ) );
			Assert.Equal( Child( type.Children[ 0 ], "attachedObjects" ).DumpToString(),
				Child( TextBlockUtils.LoadFromVirtualFile( "user:PartsBoxCopy.type" ).Children[ 0 ], "attachedObjects" ).DumpToString() );
		}

		[Fact]
		public void PartsFollowOwnerRunOutAndHide()
		{
			TestWorld.LoadMap( "Parts", mapText );
			MapObject box = TestWorld.Find<MapObject>( "box" );
			MapObject rig = TestWorld.Find<MapObject>( "rig" );
			MapObjectAttachedParticle smoke = Part<MapObjectAttachedParticle>( "box", "smoke" );
			MapObjectAttachedSound hum = Part<MapObjectAttachedSound>( "box", "hum" );
			Vec3 pos;
			Quat rot;
			Vec3 scl;

			// Moving and turning the owner carries the parts with their offsets.
			box.SetTransform( new Vec3( 20, 0, 0 ), Quat.FromAxisAngle( Vec3.ZAxis, MathFunctions.PI / 2 ), new Vec3( 1, 1, 1 ) );
			Assert.True( Part<MapObjectAttachedMesh>( "box", "body" ).SceneNode.Position.Equals( new Vec3( 20, 0, 1 ), .001f ) );
			box.GetAttachedObjectByAlias( "tip" ).GetGlobalTransform( out pos, out rot, out scl );
			Assert.True( pos.Equals( new Vec3( 17, 0, 0 ), .001f ) );
			Assert.True( hum.Channel.Position.Equals( new Vec3( 20, 0, 0 ), .001f ) );
			Assert.True( Part<MapObjectAttachedMapObject>( "box", "child" ).MapObject.Position.Equals( new Vec3( 20, 0, 5 ), .001f ) );

			// Parts on a body and on a bone slot follow them.
			rig.Position = new Vec3( 0, 5, 0 );
			rig.GetAttachedObjectByAlias( "onBody" ).GetGlobalTransform( out pos, out rot, out scl );
			Assert.True( pos.Equals( new Vec3( 1, 5, 1 ), .001f ) );
			rig.GetAttachedObjectByAlias( "inHand" ).GetGlobalTransform( out pos, out rot, out scl );
			Assert.True( pos.Equals( new Vec3( 0, 5, 2 ), .001f ) );

			// The particle starts emitting after its StartTime; a part with a RemainingTime runs out.
			box.GetAttachedObjectByAlias( "tip" ).RemainingTime = .3f;
			RendererWorld.Instance.RenderFrame( .1f );
			Assert.False( smoke.ParticleSystem.Emitters[ 0 ].Enable );
			TestWorld.Ticks( 8 );
			Assert.NotNull( box.GetAttachedObjectByAlias( "tip" ) );
			TestWorld.Ticks( 2 );
			Assert.Null( box.GetAttachedObjectByAlias( "tip" ) );
			RendererWorld.Instance.RenderFrame( .1f );
			Assert.False( smoke.ParticleSystem.Emitters[ 0 ].Enable );
			TestWorld.Ticks( 6 );
			RendererWorld.Instance.RenderFrame( .1f );
			Assert.True( smoke.ParticleSystem.Emitters[ 0 ].Enable );

			// Hiding the owner hides its parts.
			box.Visible = false;
			rig.Visible = false;
			TestWorld.Ticks( 1 );
			Assert.False( Part<MapObjectAttachedMesh>( "box", "body" ).SceneNode.Visible );
			Assert.False( Part<MapObjectAttachedLight>( "box", "lamp" ).RenderLight.Visible );
			Assert.Null( hum.Channel );
			Assert.False( smoke.ParticleSystem.Emitters[ 0 ].Enable );
			Assert.False( Part<MapObjectAttachedBillboard>( "box", "glow" ).SceneNode.Visible );
			Assert.False( Part<MapObjectAttachedMapObject>( "box", "child" ).MapObject.Visible );
			Assert.False( Part<MapObjectAttachedRibbonTrail>( "box", "trail" ).RibbonTrail.ParentSceneNode.Visible );
			Assert.False( Part<MapObjectAttachedBillboard>( "rig", "glow" ).SceneNode.Visible );
		}

		[Fact]
		public void PartsChangedByCodeLetGoOfTheOldAndStartTheNew()
		{
			TestWorld.LoadMap( "Parts", mapText );
			MapObject box = TestWorld.Find<MapObject>( "box" );

			// A sound part given another sound plays the new one.
			MapObjectAttachedSound hum = Part<MapObjectAttachedSound>( "box", "hum" );
			hum.SetSoundName( "Parts/Boop.wav", true );
			Assert.Equal( "Parts/Boop.wav", hum.Channel.CurrentSound.Name );

			// A mesh part left without a mesh has no collision body.
			MapObjectAttachedMesh mesh = new MapObjectAttachedMesh();
			mesh.MeshName = "Parts/Box.mesh";
			mesh.Collision = true;
			box.Attach( mesh );
			Assert.NotNull( mesh.CollisionBody );
			mesh.MeshName = "";
			Assert.Null( mesh.CollisionBody );

			// A mesh part moved to another map object takes its mesh along, to the new owner's place.
			MapObject rig = TestWorld.Find<MapObject>( "rig" );
			MapObjectAttachedMesh moved = new MapObjectAttachedMesh();
			moved.MeshName = "Parts/Box.mesh";
			box.Attach( moved );
			box.Detach( moved );
			rig.Attach( moved );
			Assert.Same( rig, moved.MeshObject.UserData );
			Assert.Same( rig, MapObject.GetMapObjectBySceneNode( moved.SceneNode ) );
			Assert.Equal( rig.Position, moved.SceneNode.Position );

			// A burst that waits for its StartTime goes off once the time has passed.
			MapObjectAttachedParticle burst = new MapObjectAttachedParticle();
			burst.ParticleName = "Parts/Burst.particle";
			burst.StartTime = .2f;
			box.Attach( burst );
			RendererWorld.Instance.RenderFrame( .1f );
			Assert.Equal( 0, burst.ParticleSystem.ParticleCount );
			TestWorld.Ticks( 7 );
			RendererWorld.Instance.RenderFrame( .1f );
			RendererWorld.Instance.RenderFrame( .1f );
			Assert.NotEqual( 0, burst.ParticleSystem.ParticleCount );
		}

		[Fact]
		public void TypePreloadLoadsTheSoundItsPartsPlay()
		{
			TestWorld.LoadMap( "Parts", "type = TestMap\nuin = 1\n" );
			string file = VirtualFileSystem.GetRealPathByVirtual( "Parts/Preload.wav" );
			File.Copy( VirtualFileSystem.GetRealPathByVirtual( "Parts/Beep.wav" ), file, true );
			EntityTypes.Instance.GetByName( "PartsPreload" ).PreloadResources();
			File.Delete( file );

			MapObject obj = (MapObject)Entities.Instance.Create( "PartsPreload", Map.Instance );
			obj.PostCreate();
			Assert.NotNull( ( (MapObjectAttachedSound)obj.AttachedObjects[ 0 ] ).Channel );
		}

		[Fact]
		public void BonesLinkToBodiesUnderNonUniformScale()
		{
			// The rig is turned a quarter round X; its mesh part is stretched 3 times along Z, so the
			// hand bone (0 0 2) stands on body b1 (0 0 6), not on b2 (0 0 2).
			TestWorld.LoadMap( "Parts", "type = TestMap\nuin = 1\nentity\n{\n\ttype = PartsLinked\n\tuin = 2\n\tname = rig\n" +
				"\trotation = 0.707106769 0 0 0.707106769\n}\n" );
			MapObject rig = TestWorld.Find<MapObject>( "rig" );
			// b1 moves one unit along the rig's Z: the hand follows it to 7/3 in the stretched mesh.
			Body b1 = rig.PhysicsModel.GetBody( "b1" );
			b1.Position = b1.Position + rig.Rotation * new Vec3( 0, 0, 1 );
			RendererWorld.Instance.RenderFrame( .1f );
			Bone hand = ( (MapObjectAttachedMesh)rig.AttachedObjects[ 0 ] ).MeshObject.Skeleton.GetBone( "hand" );
			Assert.True( hand.Position.Equals( new Vec3( 0, 0, 7f / 3 ), .001f ) );
		}

		// A part block name that names no kind of part fails the whole type.
		[Fact]
		public void UnknownPartBlockFailsTheType()
		{
			TestWorld.Start();
			string realFileName = VirtualFileSystem.GetRealPathByVirtual( "user:Unknown.type" );
			Directory.CreateDirectory( Path.GetDirectoryName( realFileName ) );
			File.WriteAllText( realFileName, "type UnknownPartBox\n{\n\tclass = MapObject\n\tattachedObjects\n\t{\n" +
				"\t\thelper\n\t\t{\n\t\t\talias = tip\n\t\t}\n\t\tbanana\n\t\t{\n\t\t}\n\t}\n}\n" );
			Assert.False( EntityTypes.Instance.LoadTypesFromFile( "user:Unknown.type" ) );
			Assert.Null( EntityTypes.Instance.GetByName( "UnknownPartBox" ) );
		}
	}
}
