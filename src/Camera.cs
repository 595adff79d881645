/*
 * Defines a map object that holds a serialized field-of-view value for a camera placed on the map.
 * The value is only stored and returned. Zero is its default.
 */
#region Using directives
using System;
using System.ComponentModel;
using Engine;
using Engine.EntitySystem;
using Engine.UISystem;
using Engine.Utils;
using Engine.MathEx;
using Engine.FileSystem;
using Engine.Renderer;
using Engine.PhysicsSystem;
using Engine.SoundSystem;
#endregion

namespace Engine.MapSystem
{
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class MapCameraType : MapObjectType
	{
	}

	public class MapCamera : MapObject
	{
		[FieldSerialize( "fov" )]
		Degree fov;

		/// <summary>
		/// Hides the base Type with a cast, so reading it throws if the entity's type is not a
		/// MapCameraType.
		/// </summary>
		[TypeField]
		new public MapCameraType Type
		{
			get { return (MapCameraType)base.Type; }
		}

		/// <summary>
		/// Camera FOV.
		/// </summary>
		[DefaultValue( typeof( Degree ), "0" )]
		[Description( "The FOV of camera." )]
		public Degree Fov
		{
			get { return fov; }
			set { fov = value; }
		}

		protected override string OnGetEditorShowInformation()
		{
			return "Press \"C\" for demonstration";
		}
	}
}
