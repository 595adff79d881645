using System;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.EntitySystem;
using Engine.SoundSystem;
using Engine.MathEx;
using Engine.Renderer;
using Engine.Utils;

namespace Engine.MapSystem
{
	/// <summary>
	/// Defines a static sound point in a map.
	/// </summary>
	public class StaticSound : MapObject
	{
		[FieldSerialize( "soundName" )]
		string soundName = "";
		[FieldSerialize( "volume" )]
		float volume = 1;
		[FieldSerialize( "priority" )]
		float priority = .5f;
		[FieldSerialize( "pitch" )]
		float pitch = 1;
		[FieldSerialize( "minDistance" )]
		float minDistance = 1;
		[FieldSerialize( "stream" )]
		bool stream;
		[FieldSerialize( "replayDelay" )]
		float replayDelay;

		//

		[TypeField]
		StaticSoundType _type = null;

		//

		Sound currentSound;
		VirtualChannel currentVC;
		float timeLeftUntilReplay;

		//

		/// <summary>
		/// For internal use.
		/// </summary>
		public StaticSound()
		{
		}

		/// <summary>
		/// Gets the entity type.
		/// </summary>
		public new StaticSoundType Type
		{
			get { return _type; }
		}

		protected override void OnPostCreate2( bool loaded )
		{
			base.OnPostCreate2( loaded );

			CreateSound();

			//set the timer
			AddTimer();
		}

		protected override void OnDestroy()
		{
			DestroySound();
			base.OnDestroy();
		}

		protected override void OnSetTransform( ref Vec3 pos, ref Quat rot, ref Vec3 scl )
		{
			base.OnSetTransform( ref pos, ref rot, ref scl );

			if( currentVC != null )
				currentVC.Position = pos;
		}

		protected override void OnCalculateMapBounds( ref Bounds bounds )
		{
			base.OnCalculateMapBounds( ref bounds );

			// Replaces whatever the base produced with a fixed box of 0.25 around the position.
			bounds = new Bounds( Position );
			bounds.Expand( .25f );
		}

		void DoTimerAction( bool noCheckIsStopped )
		{
			//play replay cycled sound
			if( replayDelay != 0 )
			{
				//wait for play
				if( timeLeftUntilReplay > 0 )
				{
					// When the countdown reaches zero or below, it is set to exactly 0 and the
					// sound is created again.
					timeLeftUntilReplay -= TickDelta;
					if( timeLeftUntilReplay <= 0 )
					{
						timeLeftUntilReplay = 0;
						CreateSound();
					}
				}

				//check on end of sound reached
				if( currentVC != null )
					if( currentVC.IsStopped() )
					{
						DestroySound();
						// When a one-shot sound ends, its channel is released and a full delay
						// begins.
						timeLeftUntilReplay = replayDelay;
					}

				//cycled sound
				if( currentVC != null && !currentVC.IsStopped() )
				{
					if( ( currentVC.CurrentSound.Mode & SoundMode.Loop ) != 0 )
					{
						//cycled sound end time is reached or forced cycling
						if( currentVC.Time >= currentVC.CurrentSound.Length - TickDelta * .5f || noCheckIsStopped )
							CreateSound();
					}
				}
			}
			else
			{
				//current sound finished
				if( currentVC != null && currentVC.IsStopped() )
					CreateSound();
			}
		}

		protected override void OnTick()
		{
			base.OnTick();
			DoTimerAction( false );
		}

		internal protected override void OnRenderFrame()
		{
			base.OnRenderFrame();

			//wave playing as Stream always must refresh. Need call it in rendering because normal calling in
			//ticking stops when map closed.
			if( EntitySystemWorld.Instance.WorldSimulationType == WorldSimulationTypes.Editor )
				DoTimerAction( true );
		}

		/// <summary>
		/// Gets or sets the sound file name.
		/// </summary>
		[Description( "The sound file name." )]
		[Editor( typeof( EditorSoundUITypeEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		public string SoundName
		{
			get { return soundName; }
			set
			{
				if( soundName == value )
					return;
				soundName = value;

				CreateSound();
			}
		}

		/// <summary>
		/// Gets or sets the volume amount to use with sound.
		/// </summary>
		[DefaultValue( 1.0f )]
		[LogicSystemBrowsable( true )]
		[Description( "The sound volume." )]
		public float Volume
		{
			get { return volume; }
			set
			{
				// Values outside 0 to 1 are rejected with a warning, and the old volume is kept.
				if( value < 0 || value > 1 )
				{
					Log.Warning( "Invalid value. Need from 0.0 to 1.0 inclusive." );
					return;
				}

				volume = value;

				if( currentVC != null )
					currentVC.Volume = volume;
			}
		}

		/// <summary>
		/// Gets or sets the priority of playing. Default is 0.5.
		/// </summary>
		[Description( "The priority of playing. Default is 0.5." )]
		[LogicSystemBrowsable( true )]
		[DefaultValue( 0.5f )]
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

				if( currentVC != null )
					currentVC.Priority = priority;
			}
		}

		/// <summary>
		/// Gets or sets the pitch amount to use with sound.
		/// </summary>
		[Description( "The sound pitch." )]
		[LogicSystemBrowsable( true )]
		[DefaultValue( 1.0f )]
		public float Pitch
		{
			get { return pitch; }
			set
			{
				pitch = value;

				if( currentVC != null )
					currentVC.Pitch = pitch;
			}
		}

		/// <summary>
		/// Gets or sets the minimum distance, which is the distance from the listener at which sounds 
		/// in this buffer begin to be attenuated.
		/// </summary>
		[DefaultValue( 1.0f )]
		[LogicSystemBrowsable( true )]
		[Description( "The minimum distance, which is the distance from the listener at which sounds in this buffer begin to be attenuated." )]
		public float MinDistance
		{
			get { return minDistance; }
			set
			{
				minDistance = value;

				if( currentVC != null )
					currentVC.MinDistance = minDistance;
			}
		}

		/// <summary>
		/// Gets or sets a value which indicates that the sound will playing as a stream.
		/// </summary>
		[Description( "A value which indicates that the sound will playing as a stream." )]
		[LogicSystemBrowsable( true )]
		[DefaultValue( false )]
		public bool Stream
		{
			get { return stream; }
			set
			{
				if( stream == value )
					return;
				stream = value;

				CreateSound();
			}
		}

		[DefaultValue( 0.0f )]
		[LogicSystemBrowsable( true )]
		public float ReplayDelay
		{
			get { return replayDelay; }
			set
			{
				if( replayDelay == value )
					return;
				// Negative delays are stored as 0.
				if( value < 0 )
					value = 0;
				replayDelay = value;

				// A pending wait is capped at the new delay.
				if( timeLeftUntilReplay > replayDelay )
					timeLeftUntilReplay = replayDelay;

				// The small positive wait makes the next tick's countdown reach zero and start the
				// sound. A value of exactly 0 would never trigger it.
				if( replayDelay > 0 && currentVC == null && timeLeftUntilReplay == 0 )
					timeLeftUntilReplay = .0001f;
				// Switching to looping with nothing playing starts the sound at once.
				if( replayDelay == 0 && currentVC == null )
					CreateSound();
			}
		}

		void CreateSound()
		{
			// Any previous channel is stopped first, so at most one channel plays per object.
			DestroySound();

			if( !string.IsNullOrEmpty( SoundName ) )
			{
				// A replay delay of zero means a looping sound. Otherwise the sound plays once and
				// is replayed after the delay.
				SoundMode mode = SoundMode.Mode3D;

				if( replayDelay == 0 )
					mode |= SoundMode.Loop;

				if( stream )
					mode |= SoundMode.Stream;

				currentSound = SoundWorld.Instance.SoundCreate( soundName, mode );

				if( currentSound != null )
				{
					// The sound starts with the last argument set to true and is unpaused only
					// after position, volume, distance and pitch are applied. This way it starts
					// with these values.
					currentVC = SoundWorld.Instance.SoundPlay( currentSound,
						EngineApp.Instance.DefaultSoundChannelGroup, Priority, true );

					if( currentVC != null )
					{
						currentVC.Position = Position;
						currentVC.Volume = volume;
						currentVC.MinDistance = minDistance;
						currentVC.Pitch = pitch;
						currentVC.Pause = false;
					}
				}
			}
		}

		void DestroySound()
		{
			if( currentVC != null )
			{
				currentVC.Stop();
				currentVC = null;
			}

			currentSound = null;
		}

		/// <summary>
		/// Returns a value indicating that is allowed to change scale of object.
		/// </summary>
		/// <param name="reason">Reason which is not allowed to change scale.</param>
		/// <returns>The value indicating whether the scale of object can be changed.</returns>
		public override bool IsAllowToChangeScale( out string reason )
		{
			reason = null;
			// Scale can never be changed. No reason text is given.
			return false;
		}
	}
}
