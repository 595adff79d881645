using Engine.MapSystem;
using Engine.MathEx;
using Engine.SoundSystem;
using Xunit;

namespace MapSystem.Tests
{
	public class StaticSoundTests
	{
		// Sounds/Hum.wav lasts 0.1 seconds.
		static string SoundMap( string fields )
		{
			return "type = TestMap\nuin = 1\nentity\n{\n\ttype = StaticSound\n\tuin = 2\n\tname = Sound\n" +
				"\tsoundName = Sounds/Hum.wav\n\tposition = 1 2 3\n" + fields + "}\n";
		}

		// A positioned looping sound: 3D, placed, and its volume, pitch and position change while it plays.
		[Fact]
		public void LoopingSoundPlaysWithLiveSettings()
		{
			TestWorld.LoadMap( "Sound", SoundMap( "\tvolume = 0.5\n\tminDistance = 4\n" ) );
			StaticSound sound = TestWorld.Find<StaticSound>( "Sound" );
			VirtualChannel channel = Assert.Single( SoundWorld.Instance.Channels );
			Assert.Equal( SoundMode.Mode3D | SoundMode.Loop, channel.CurrentSound.Mode );
			Assert.Equal( new Vec3( 1, 2, 3 ), channel.Position );
			Assert.Equal( .5f, channel.Volume );
			Assert.Equal( 4, channel.MinDistance );
			Assert.False( channel.Pause );

			sound.Volume = .25f;
			sound.Pitch = 2;
			sound.Position = new Vec3( 5, 5, 5 );
			SoundWorld.Instance.Update( 1 );
			TestWorld.Ticks( 1 );
			Assert.Same( channel, Assert.Single( SoundWorld.Instance.Channels ) );
			Assert.Equal( .25f, channel.Volume );
			Assert.Equal( 2, channel.Pitch );
			Assert.Equal( new Vec3( 5, 5, 5 ), channel.Position );
		}

		// With a replay delay the sound plays once, and again when the delay after its end is over.
		[Fact]
		public void SoundReplaysAfterItsDelay()
		{
			TestWorld.LoadMap( "SoundReplay", SoundMap( "\treplayDelay = 0.5\n" ) );
			Assert.Equal( SoundMode.Mode3D, Assert.Single( SoundWorld.Instance.Channels ).CurrentSound.Mode );
			SoundWorld.Instance.Update( .2f );
			TestWorld.Ticks( 15 );
			Assert.Empty( SoundWorld.Instance.Channels );
			TestWorld.Ticks( 2 );
			Assert.Single( SoundWorld.Instance.Channels );
		}
	}
}
