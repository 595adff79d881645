/*
 * A camera path point that stores its own field of view. A value of zero makes the owning curve
 * use the map's FOV. Setting Fov rebuilds the owner's FOV curve immediately.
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
	public class MapCameraCurvePointType : MapCurvePointType
	{
	}

	public class MapCameraCurvePoint : MapCurvePoint
	{
		[FieldSerialize( "fov" )]
		Degree fov;

		[TypeField]
		new public MapCameraCurvePointType Type
		{
			get { return (MapCameraCurvePointType)base.Type; }
		}

		/// <summary>
		/// Camera FOV.
		/// </summary>
		[DefaultValue( typeof( Degree ), "0" )]
		[Description( "The FOV of camera." )]
		public Degree Fov
		{
			get { return fov; }
			set
			{
				fov = value;

				// The owner is cast to MapCameraCurve, so this point must belong to a camera
				// curve.
				if( Owner != null )
					( (MapCameraCurve)Owner ).UpdateCurveFov();
			}
		}

		protected override string OnGetEditorShowInformation()
		{
			return "Press \"C\" for demonstration";
		}
	}
}
