/*
 * Describes a 3D sound to play for a map object: its file name, volume, priority, pitch and
 * minimum attenuation distance. The Volume and Priority setters reject values outside 0 to 1 with
 * a logged warning and keep the old value. Load reads each attribute only when present, and Save
 * writes only values that differ from the field defaults. CreateObject either plays a free sound
 * at the owner's computed position or attaches a MapObjectAttachedSound to the owner, and returns
 * the channel in both cases.
 */
#region Using Directives

using System.ComponentModel;
using System.Drawing.Design;

using Engine;
using Engine.Utils;
using Engine.MathEx;
using Engine.SoundSystem;

#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Create sound object.
	/// </summary>
	public sealed class MapObjectCreateSound : MapObjectCreateObject
	{
		string soundName = "";

		float volume = 1;
		/// <summary>
		/// 0.5 matches the value Save compares against and the DefaultValue attribute, so a default
		/// priority is never written.
		/// </summary>
		float priority = .5f;

		float pitch = 1;
		float minDistance = 1;

		///////////////////////////////////////////////

		/// <summary>
		/// Gets or sets the sound file name.
		/// </summary>
		[Category( "Sound" )]
		[Editor( typeof( EditorSoundUITypeEditor ), typeof( UITypeEditor ) )]
		[Description( "The sound file name." )]
		public string SoundName
		{
			get { return soundName; }
			set { soundName = value; }
		}

		/// <summary>
		/// Gets or sets the sound volume.
		/// </summary>
		/// <remarks>
		/// The volume is expected from [0, 1].
		/// </remarks>
		[DefaultValue( 1.0f )]
		[Description( "The sound volume." )]
		[Category( "Sound" )]
		public float Volume
		{
			get { return volume; }
			set
			{
				// For example, setting 1.5 logs a warning and leaves volume at its previous value,
				// 1 by default.
				if( value < 0 || value > 1 )
				{
					Log.Warning( "Invalid value. Need from 0.0 to 1.0 inclusive." );
					return;
				}
				volume = value;
			}
		}

		/// <summary>
		/// Gets or sets the priority of playing.
		/// </summary>
		/// <remarks>
		/// The priority is expected from [0, 1]. The default is <b>0.5</b>.
		/// </remarks>
		[Description( "The priority of playing. Default is 0.5." )]
		[DefaultValue( 0.5f )]
		[Category( "Sound" )]
		public float Priority
		{
			get { return priority; }
			set
			{
				if( value < 0 || value > 1 )
				{
					Log.Warning( "Invalid value. Need from 0.0 to 1.0 inclusive." );
					return;
				}
				priority = value;
			}
		}

		/// <summary>
		/// Gets or sets the sound pitch.
		/// </summary>
		[Description( "The sound pitch." )]
		[Category( "Sound" )]
		[DefaultValue( 1.0f )]
		public float Pitch
		{
			get { return pitch; }
			set { pitch = value; }
		}

		/// <summary>
		/// Gets or sets the minimum distance.
		/// </summary>
		/// <remarks>
		/// Which is the distance from the listener at which sounds in this buffer begin to be attenuated.
		/// </remarks>
		[Category( "Sound" )]
		[Description( "The minimum distance, which is the distance from the listener at which sounds in this buffer begin to be attenuated." )]
		[DefaultValue( 1.0f )]
		public float MinDistance
		{
			get { return minDistance; }
			set { minDistance = value; }
		}

		///////////////////////////////////////////////

		internal override bool Load( TextBlock block )
		{
			if( !base.Load( block ) )
				return false;

			if( block.IsAttributeExist( "soundName" ) )
				soundName = block.GetAttribute( "soundName" );

			// The parsed value goes straight to the field, not through Volume, so the 0 to 1 check
			// does not apply to loaded values. The same holds for priority.
			if( block.IsAttributeExist( "volume" ) )
				volume = float.Parse( block.GetAttribute( "volume" ) );

			if( block.IsAttributeExist( "priority" ) )
				priority = float.Parse( block.GetAttribute( "priority" ) );

			if( block.IsAttributeExist( "pitch" ) )
				pitch = float.Parse( block.GetAttribute( "pitch" ) );

			if( block.IsAttributeExist( "minDistance" ) )
				minDistance = float.Parse( block.GetAttribute( "minDistance" ) );

			return true;
		}

		internal override bool Save( TextBlock block )
		{
			// An empty sound name is omitted, and Load then keeps the field's empty default.
			if( !string.IsNullOrEmpty( soundName ) )
				block.SetAttribute( "soundName", soundName );

			if( volume != 1 )
				block.SetAttribute( "volume", volume.ToString() );

			if( priority != .5f )
				block.SetAttribute( "priority", priority.ToString() );

			if( pitch != 1 )
				block.SetAttribute( "pitch", pitch.ToString() );

			if( minDistance != 1 )
				block.SetAttribute( "minDistance", minDistance.ToString() );

			return base.Save( block );
		}

		/// <summary>
		/// Return text which represents this object.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return "Sound: " + soundName;
		}

		///////////////////////////////////////////////

		internal override string IsAllowCreateObjectType()
		{
			// This is the child block name the collection writes and looks up to rebuild a sound
			// entry.
			return "sound";
		}

		/// <summary>
		/// There is no IsAllowCreateObject override, so the base returns true and an entry with an
		/// empty sound name still reaches this method.
		/// </summary>
		internal override object CreateObject( MapObject owner )
		{
			if( !AttachToOwner )
			{
				//create Sound
				Sound sound = SoundWorld.Instance.SoundCreate( soundName, SoundMode.Mode3D );
				// A failed SoundCreate returns null without the warning the mesh and particle
				// entries log.
				if( sound == null )
					return null;

				// All channel settings below are applied before Pause is cleared at the end.
				VirtualChannel channel = SoundWorld.Instance.SoundPlay( 
					sound, EngineApp.Instance.DefaultSoundChannelGroup, priority, true );

				// If SoundPlay gives no channel, null is returned and none of the settings are
				// applied.
				if( channel != null )
				{
					channel.Volume = volume;
					channel.MinDistance = minDistance;

					Vec3 position;
					Quat rotation;
					Vec3 scale;
					// Only the position is used; the computed rotation and scale have no effect on
					// a free sound.
					CalculatePositionRotationScale( owner, out position, out rotation, out scale );
					channel.Position = position;

					channel.Pitch = pitch;
					channel.Pause = false;
				}

				return channel;
			}
			else
			{
				MapObjectAttachedSound attachedObject = new MapObjectAttachedSound();
				attachedObject.PositionOffset = Position;
				attachedObject.RotationOffset = Rotation;
				attachedObject.ScaleOffset = Scale;
				attachedObject.RemainingTime = LifeTime;
				attachedObject.Volume = Volume;
				attachedObject.Priority = Priority;
				attachedObject.Pitch = Pitch;
				attachedObject.MinDistance = MinDistance;
				attachedObject.SetSoundName( SoundName, false );
				owner.Attach( attachedObject );

				// The channel is read after Attach, and CreateObjects passes it on to its
				// CreateObject handlers.
				return attachedObject.Channel;
			}
		}

		internal override void PreloadResources()
		{
			base.PreloadResources();

			// Preloading creates the sound object and discards the returned value.
			if( !string.IsNullOrEmpty( SoundName ) )
				SoundWorld.Instance.SoundCreate( SoundName, SoundMode.Mode3D );
		}
	}
}
