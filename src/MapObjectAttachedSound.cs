/*
 * Plays a named 3D sound at its owner's position. Typed sounds are created on Spawn and typeless
 * ones on SetOwner; StartPlaySoundIfNeed then opens a channel while owner and object are visible,
 * and TransformChanged moves it. UpdateSoundAfterDestroying notices a channel that has stopped by
 * itself and sets deleteSound, which keeps the sound from starting again until SetSoundName clears
 * it. A typeless sound asks to be destroyed once it holds no channel.
 */
using Engine.FileSystem;
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.Renderer;
using Engine.SoundSystem;
using Engine.UISystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// An attached sound object.
	/// </summary>
	public sealed class MapObjectAttachedSound : MapObjectAttachedObject
	{
		string soundName = "";
		bool soundLoop;
		float volume = 1;
		float priority = .5f;
		float minDistance = 1;
		float pitch = 1;

		Sound sound;
		VirtualChannel sound_channel;

		/// <summary>
		/// Set once a channel was found stopped on its own; it blocks StartPlaySoundIfNeed from
		/// opening a new channel.
		/// </summary>
		bool deleteSound;

		//

		public MapObjectAttachedSound() { }
		internal MapObjectAttachedSound( bool isMapObjectSlave ) : base( isMapObjectSlave ) { }

		internal override void Attach( MapObjectTypeAttachedObject type, MapGeometry.TextBlockFilter map, MapObject owner )
		{
			base.Attach( type, map, owner );
			MapObjectTypeAttachedSound typeSound = (MapObjectTypeAttachedSound)type;
			Priority = typeSound.Priority;
			Volume = typeSound.Volume;
			Pitch = typeSound.Pitch;
			MinDistance = typeSound.MinDistance;
			// Sounds taken from a type entry always loop.
			SetSoundName( typeSound.SoundName, true );
		}

		public void SetSoundName( string soundName, bool loop )
		{
			// Any playing channel is stopped first, looping or not, so the old sound never plays
			// alongside the new one.
			if( sound_channel != null )
			{
				sound_channel.Stop();
				sound_channel = null;
			}

			this.soundName = soundName;
			soundLoop = loop;
			// Clearing the finished flag allows the new sound to play. A sound already created (on
			// Spawn or SetOwner) is created again from the new name.
			deleteSound = false;
			if( sound != null )
				sound = SoundWorld.Instance.SoundCreate( soundName, loop ? SoundMode.Mode3D | SoundMode.Loop : SoundMode.Mode3D );

			StartPlaySoundIfNeed();
		}

		public string SoundName
		{
			get { return soundName; }
		}

		public float Volume
		{
			get { return volume; }
			set
			{
				volume = value;
				// Each setter first checks for a finished channel, so a stopped one is dropped
				// instead of being updated.
				UpdateSoundAfterDestroying();
				if( sound_channel != null )
					sound_channel.Volume = volume;
			}
		}

		public float Priority
		{
			get { return priority; }
			set
			{
				priority = value;
				UpdateSoundAfterDestroying();
				if( sound_channel != null )
					sound_channel.Priority = priority;
			}
		}

		public float Pitch
		{
			get { return pitch; }
			set
			{
				pitch = value;
				UpdateSoundAfterDestroying();
				if( sound_channel != null )
					sound_channel.Pitch = pitch;
			}
		}

		public float MinDistance
		{
			get { return minDistance; }
			set
			{
				minDistance = value;
				UpdateSoundAfterDestroying();
				if( sound_channel != null )
					sound_channel.MinDistance = minDistance;
			}
		}

		//

		internal override void Spawn()
		{
			base.Spawn();

			// A typeless sound was created in SetOwner already.
			if( TypeObject != null && !string.IsNullOrEmpty( soundName ) )
			{
				// The assert expects no sound to exist yet when Spawn runs.
				System.Diagnostics.Trace.Assert( sound == null, "sound == null" );

				SoundMode sMode = SoundMode.Mode3D;
				if( soundLoop )
					sMode |= SoundMode.Loop;

				// Create a 3D sound.
				sound = SoundWorld.Instance.SoundCreate( soundName, sMode );
				if( sound != null )
					StartPlaySoundIfNeed();
			}
		}

		internal override void SetOwner( MapObject mapObj )
		{
			base.SetOwner( mapObj );

			if( TypeObject == null && !string.IsNullOrEmpty( soundName ) )
			{
				System.Diagnostics.Trace.Assert( sound == null, "sound == null" );

				SoundMode sMode = SoundMode.Mode3D;
				if( soundLoop )
					sMode |= SoundMode.Loop;

				// Create a 3D sound.
				sound = SoundWorld.Instance.SoundCreate( soundName, sMode );
				if( sound != null )
					StartPlaySoundIfNeed();
			}
		}

		internal override void RemoveOwner( bool removeQuickly )
		{
			// Only looping sounds are stopped on removal; a one-shot channel is left to finish.
			if( soundLoop && sound_channel != null )
			{
				sound_channel.Stop();
				sound_channel = null;
			}

			base.RemoveOwner( removeQuickly );
		}

		internal override void TransformChanged()
		{
			base.TransformChanged();

			UpdateSoundAfterDestroying();

			if( sound_channel != null )
			{
				Vec3 pos;
				Quat rot;
				Vec3 scl;
				GetGlobalTransform( out pos, out rot, out scl );

				sound_channel.Position = pos;
			}
		}

		void StartPlaySoundIfNeed()
		{
			if( sound == null )
				return;

			// Hiding owner or object stops a looping channel while a one-shot one keeps playing; a
			// later show opens a new channel unless the sound has already finished.
			if( Owner != null && Owner.Visible && Visible )
			{
				if( sound_channel == null && !deleteSound )
				{
					//start playing sound
					sound_channel = SoundWorld.Instance.SoundPlay( sound,
						EngineApp.Instance.DefaultSoundChannelGroup, Priority, true );

					// The channel's volume, distance, position and pitch are all set before Pause
					// is set to false.
					if( sound_channel != null )
					{
						sound_channel.Volume = volume;
						sound_channel.MinDistance = minDistance;

						Vec3 pos;
						Quat rot;
						Vec3 scl;
						GetGlobalTransform( out pos, out rot, out scl );

						sound_channel.Position = pos;
						sound_channel.Pitch = pitch;
						sound_channel.Pause = false;
					}
				}
			}
			else
			{
				if( soundLoop && sound_channel != null )
				{
					sound_channel.Stop();
					sound_channel = null;
				}
			}
		}

		void UpdateSoundAfterDestroying()
		{
			if( sound_channel != null && sound_channel.IsStopped() )
			{
				sound_channel = null;
				deleteSound = true;
			}
		}

		internal override void UpdateVisibility()
		{
			base.UpdateVisibility();
			StartPlaySoundIfNeed();
		}

		/// <summary>
		/// Gets the <see cref="VirtualChannel"/>.
		/// </summary>
		public VirtualChannel Channel
		{
			get { return sound_channel; }
		}

		internal override bool DestroyByTimeReceived()
		{
			// A typeless sound returns true as soon as it holds no channel, including when none
			// could be started.
			if( TypeObject == null )
			{
				UpdateSoundAfterDestroying();
				if( sound_channel == null )
					return true;
			}

			return base.DestroyByTimeReceived();
		}
	}
}
