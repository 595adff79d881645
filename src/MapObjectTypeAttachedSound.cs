/*
 * Holds the type-level settings of a sound attached to a map object type: sound name, volume,
 * priority, pitch and minimum attenuation distance. OnLoad reads each attribute only when it is
 * present. OnSave writes each one only when it differs from its field initializer, so unsaved
 * values reload as defaults. OnPreloadResources creates the sound ahead of time when a name is
 * set.
 */
using System.Drawing.Design;
using System.ComponentModel;
using Engine.Utils;
using Engine.SoundSystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Defines a class representing an object attached based on <see cref="MapObjectTypeAttachedSound"/>.
	/// </summary>
	public sealed class MapObjectTypeAttachedSound : MapObjectTypeAttachedObject
	{
		string soundName = "";
		float volume = 1.0f;
		float priority = 0.5f;
		float pitch = 1.0f;
		float minDistance = 1.0f;

		///////////////////////////////////////////////

		public MapObjectTypeAttachedSound( MapSystemWorld.MapObjectAttachedObjectClassItem classItem,
			MapObjectType owner ) : base( classItem, owner )
		{
		}

		/// <summary>
		/// The sound file name.
		/// </summary>
		[Description( "The sound file name." )]
		[Category( "Sound" )]
		[Editor( typeof( EditorSoundUITypeEditor ), typeof( UITypeEditor ) )]
		public string SoundName
		{
			get { return soundName; }
			set { soundName = value; }
		}

		/// <summary>
		/// The sound volume.
		/// </summary>
		[Description( "The sound volume." )]
		[DefaultValue( 1.0f )]
		[Category( "Sound" )]
		public float Volume
		{
			get { return volume; }
			set
			{
				// A value outside 0 to 1 inclusive is rejected with a warning and the previous
				// value is kept; for example, setting 1.5 on a default instance leaves volume at
				// 1.0.
				if( value < 0 || value > 1 )
				{
					Log.Warning( "Invalid value. Need from 0.0 to 1.0 inclusive." );
					return;
				}
				volume = value;
			}
		}

		/// <summary>
		/// The priority of playing. Default is 0.5.
		/// </summary>
		[Description( "The priority of playing. Default is 0.5." )]
		[Category( "Sound" )]
		[DefaultValue( 0.5f )]
		public float Priority
		{
			get { return priority; }
			set
			{
				// Applies the same 0 to 1 rule as Volume: an out-of-range value only logs a
				// warning and changes nothing.
				if( value < 0 || value > 1 )
				{
					Log.Warning( "Invalid value. Need from 0.0 to 1.0 inclusive." );
					return;
				}
				priority = value;
			}
		}

		/// <summary>
		/// The sound pitch.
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
		/// The minimum distance, which is the distance from the listener at which sounds in this buffer begin to be attenuated.
		/// </summary>
		[Description( "The minimum distance, which is the distance from the listener at which sounds in this buffer begin to be attenuated." )]
		[Category( "Sound" )]
		[DefaultValue( 1.0f )]
		public float MinDistance
		{
			get { return minDistance; }
			set { minDistance = value; }
		}

		///////////////////////////////////////////////

		internal override bool OnLoad( MapObjectType owner, TextBlock block )
		{
			if( !base.OnLoad( owner, block ) )
				return false;

			// Fields are assigned directly, so the range checks in the Volume and Priority setters
			// don't apply to loaded values; a missing attribute keeps the initializer value.
			if( block.IsAttributeExist( "soundName" ) )
				soundName = block.GetAttribute( "soundName" );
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

		internal override bool OnSave( TextBlock block )
		{
			// Each comparison uses the same value as its field initializer, so a default is left
			// out of the block and comes back from the initializer on the next load.
			if( !string.IsNullOrEmpty( soundName ) )
				block.SetAttribute( "soundName", soundName );
			if( volume != 1 )
				block.SetAttribute( "volume", volume.ToString() );
			if( priority != 0.5f )
				block.SetAttribute( "priority", priority.ToString() );
			if( pitch != 1 )
				block.SetAttribute( "pitch", pitch.ToString() );
			if( minDistance != 1 )
				block.SetAttribute( "minDistance", minDistance.ToString() );

			// The base class writes its own data after this type's attributes.
			return base.OnSave( block );
		}

		public override string ToString()
		{
			// Shows the sound name in editor lists; with no name set, only the "Sound: " prefix
			// appears.
			return "Sound: " + soundName;
		}

		internal override void OnPreloadResources()
		{
			// Base preloading runs first; the sound itself is created only when SoundName is
			// non-empty.
			base.OnPreloadResources();

			//preload sound (the part plays it as a looping 3D sound)
			if( !string.IsNullOrEmpty( SoundName ) )
				SoundWorld.Instance.SoundCreate( SoundName, SoundMode.Mode3D | SoundMode.Loop );
		}
	}
}
