// Stand-in for the engine's sound system: creates sounds from files, plays them on channels that keep
// the values set on them, and advances play time when the host calls Update. Nothing is heard.
using System;
using System.IO;
using System.Collections.Generic;
using Engine.MathEx;
using Engine.FileSystem;

namespace Engine.SoundSystem
{
	[Flags]
	public enum SoundMode
	{
		Mode3D = 1,
		Loop = 2,
		Stream = 4,
	}

	public class Sound
	{
		internal Sound( string name, SoundMode mode, float length )
		{
			Name = name;
			Mode = mode;
			Length = length;
		}

		public string Name { get; private set; }
		public SoundMode Mode { get; private set; }
		// In seconds.
		public float Length { get; private set; }
	}

	public class ChannelGroup
	{
	}

	public class VirtualChannel
	{
		bool stopped;

		internal VirtualChannel( Sound sound, ChannelGroup group, float priority, bool pause )
		{
			CurrentSound = sound;
			Group = group;
			Priority = priority;
			Pause = pause;
		}

		public Sound CurrentSound { get; private set; }
		public ChannelGroup Group { get; private set; }
		public float Priority { get; set; }
		public Vec3 Position { get; set; }
		public float Volume { get; set; } = 1;
		public float Pitch { get; set; } = 1;
		public float MinDistance { get; set; } = 1;
		public bool Pause { get; set; }
		// Play position in seconds.
		public float Time { get; internal set; }

		public void Stop()
		{
			stopped = true;
		}

		public bool IsStopped()
		{
			return stopped;
		}
	}

	public class SoundWorld
	{
		static SoundWorld instance;
		List<VirtualChannel> channels = new List<VirtualChannel>();
		// Sounds created so far by name and mode: each is read from its file once.
		Dictionary<string, Sound> sounds = new Dictionary<string, Sound>();

		// The host creates the world; it becomes the instance.
		public SoundWorld()
		{
			instance = this;
		}

		public static SoundWorld Instance
		{
			get { return instance; }
		}

		public float DistanceFactor { get; private set; } = 1;
		public float RolloffFactor { get; private set; } = 1;

		// The channels that have not stopped, as of the last Update.
		public IList<VirtualChannel> Channels
		{
			get { return channels.AsReadOnly(); }
		}

		public void Set3DSettings( float distanceFactor, float rolloffFactor )
		{
			DistanceFactor = distanceFactor;
			RolloffFactor = rolloffFactor;
		}

		// Null when the file does not exist. The length is read from a WAV header; other formats are
		// not decoded and get length 0. A sound already created with the same name and mode is given back.
		public Sound SoundCreate( string name, SoundMode mode )
		{
			Sound sound;
			if( name != null && sounds.TryGetValue( name + "|" + mode, out sound ) )
				return sound;
			if( string.IsNullOrEmpty( name ) || !VirtualFile.Exists( name ) )
				return null;
			float length = 0;
			using( BinaryReader reader = new BinaryReader( VirtualFile.Open( name ) ) )
			{
				int byteRate = 0;
				if( reader.BaseStream.Length >= 12 && new string( reader.ReadChars( 4 ) ) == "RIFF" )
				{
					reader.ReadBytes( 8 );
					while( reader.BaseStream.Position + 8 <= reader.BaseStream.Length )
					{
						string id = new string( reader.ReadChars( 4 ) );
						int size = reader.ReadInt32();
						if( id == "fmt " )
						{
							reader.ReadBytes( 8 );
							byteRate = reader.ReadInt32();
							reader.ReadBytes( size - 12 );
						}
						else if( id == "data" && byteRate != 0 )
						{
							length = (float)size / byteRate;
							break;
						}
						else
							reader.ReadBytes( size );
					}
				}
			}
			sound = new Sound( name, mode, length );
			sounds[ name + "|" + mode ] = sound;
			return sound;
		}

		public VirtualChannel SoundPlay( Sound sound, ChannelGroup group, float priority, bool paused )
		{
			VirtualChannel channel = new VirtualChannel( sound, group, priority, paused );
			channels.Add( channel );
			return channel;
		}

		// Advances unpaused channels by the time step times their pitch: a looping sound wraps, any
		// other stops at its end.
		public void Update( float timeStep )
		{
			foreach( VirtualChannel channel in channels )
			{
				if( channel.IsStopped() || channel.Pause )
					continue;
				channel.Time += timeStep * channel.Pitch;
				if( channel.Time >= channel.CurrentSound.Length )
				{
					if( ( channel.CurrentSound.Mode & SoundMode.Loop ) != 0 && channel.CurrentSound.Length > 0 )
						channel.Time %= channel.CurrentSound.Length;
					else
						channel.Stop();
				}
			}
			channels.RemoveAll( delegate( VirtualChannel c ) { return c.IsStopped(); } );
		}
	}
}
