/*
 * Extends the map curve into a camera path whose field of view is interpolated over time along
 * with position and orientation. UpdateCurveFov builds a one-dimensional curve from the points'
 * FOV values, stored in the X component of a Vec3, and uses the map's FOV for any point whose
 * value is zero. It runs whenever the base curve rebuilds and whenever this curve's FOV changes.
 * CalculateCameraPositionByTime also rebuilds it lazily when the map FOV no longer matches the
 * cached one, then samples the base position and rotation curves together with the FOV curve.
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
	public class MapCameraCurveType : MapCurveType
	{
	}

	public class MapCameraCurve : MapCurve
	{
		[FieldSerialize( "fov" )]
		Degree fov;

		Curve curveFov;
		/// <summary>
		/// Map FOV at the last rebuild, checked on each evaluation so that zero-FOV points follow a
		/// changed map FOV.
		/// </summary>
		float curveMapFovCached;

		[TypeField]
		new public MapCameraCurveType Type
		{
			get { return (MapCameraCurveType)base.Type; }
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
				UpdateCurveFov();
			}
		}

		protected override string OnGetEditorShowInformation()
		{
			return "Press \"C\" for demonstration";
		}

		internal void UpdateCurveFov()
		{
			curveMapFovCached = (float)(Degree)Map.Instance.Fov;

			curveFov = null;

			switch( CurveType )
			{
			case CurveTypes.UniformCubicSpline:
				curveFov = new UniformCubicSpline();
				break;
			case CurveTypes.Bezier:
				curveFov = new BezierCurve();
				break;
			default:
				Log.Error( "MapCameraCurve: Invalid curve type \"{0}\"", CurveType );
				return;
			}

			// Points also contains the curve itself, which is why the one entry that is not a
			// MapCameraCurvePoint is cast to MapCameraCurve.
			for( int n = 0; n < Points.Count; n++ )
			{
				var point = Points[ n ];

				if( !point.IsEditorExcludedFromWorld() )
				{
					Degree fov;

					var pointT = point as MapCameraCurvePoint;
					if( pointT != null )
						fov = pointT.Fov;
					else
						fov = ( (MapCameraCurve)point ).Fov;

					// Zero means "use the map FOV": a point with FOV 0 on a map with FOV 90
					// contributes 90 to the curve.
					if( fov == 0 )
						fov = Map.Instance.Fov;

					curveFov.AddValue( point.Time, new Vec3( (float)fov, 0, 0 ) );
				}
			}
		}

		protected override void OnUpdateCurve()
		{
			base.OnUpdateCurve();

			UpdateCurveFov();
		}

		public void CalculateCameraPositionByTime( float time, out Vec3 position, out Vec3 forward, out Vec3 up, out Degree fov )
		{
			//for Map.Instance.Fov.
			if( (Degree)curveMapFovCached != Map.Instance.Fov )
				UpdateCurveFov();

			position = CalculateCurvePointByTime( time );
			var rot = CalculateCurveRotationByTime( time );
			rot.GetForward( out forward );
			rot.GetUp( out up );
			// Only the X component carries the interpolated FOV.
			fov = (Degree)curveFov.CalculateValueByTime( time )[ 0 ];
		}
	}
}
