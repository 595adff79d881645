/*
 * A curve entity that interpolates position and orientation through a list of points ordered by
 * time. The curve is itself its own first point. Other MapCurvePoint entities join through their
 * Owner property or through CreatePoint. UpdateCache can reassign times by a fixed step, sorts the
 * points by time, and rebuilds position, forward and up curves plus bounds from the points not
 * excluded in the editor. It then calls OnUpdateCurve so subclasses can build more. Evaluation
 * samples those curves by time or by a 0..1 coefficient. In the editor, OnRender draws the points
 * and the curve.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Engine;
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.Utils;
using Engine.Renderer;

namespace Engine.MapSystem
{
	/// <summary>
	/// Derives from the point type because a curve is also its own first point. PointType is the
	/// entity type CreatePoint instantiates.
	/// </summary>
	public class MapCurveType : MapCurvePointType
	{
		[FieldSerialize( "pointType" )]
		MapCurvePointType pointType;

		public MapCurveType()
		{
		}

		public MapCurvePointType PointType
		{
			get { return pointType; }
			set { pointType = value; }
		}
	}

	public class MapCurve : MapCurvePoint
	{
		public enum CurveTypes
		{
			UniformCubicSpline,
			Bezier,
		}

		[FieldSerialize( "curveType" )]
		CurveTypes curveType = CurveTypes.UniformCubicSpline;
		[FieldSerialize( "points" )]
		List<MapCurvePoint> points = new List<MapCurvePoint>();

		/// <summary>
		/// A wrapper over the same list, so it always reflects the current points.
		/// </summary>
		ReadOnlyCollection<MapCurvePoint> pointsAsReadOnly;

		/// <summary>
		/// Filled in UpdateCache: positions, forward vectors and up vectors respectively.
		/// </summary>
		Curve curveP;
		Curve curveR;
		Curve curveF;

		/// <summary>
		/// Bounds of the included point positions, used to skip drawing when the camera cannot see
		/// them.
		/// </summary>
		Bounds bounds;

		[FieldSerialize( "automaticTimeStep" )]
		[DefaultValue( 1.0f )]
		float automaticTimeStep = 1.0f;

		/// <summary>
		/// Set by points created or destroyed in the editor, and consumed by the next OnRender.
		/// </summary>
		internal bool updateCurveOnRenderFrame;

		[TypeField]
		new public MapCurveType Type
		{
			get { return (MapCurveType)base.Type; }
		}

		public MapCurve()
		{
			pointsAsReadOnly = points.AsReadOnly();
		}

		[DefaultValue( CurveTypes.UniformCubicSpline )]
		[Description( "The curve type." )]
		public CurveTypes CurveType
		{
			get { return curveType; }
			set
			{
				curveType = value;
				UpdateCache();
			}
		}

		protected override void OnCreate()
		{
			base.OnCreate();

			// The curve owns itself and starts as the first entry of its own point list.
			owner = this;
			points.Add( this );//add self
		}

		protected override void OnPostCreate( bool loaded )
		{
			base.OnPostCreate( loaded );

			// Points is serialized, so an empty list after loading is reported and the cache is
			// left unbuilt.
			if( points.Count == 0 )
			{
				Log.Error( "MapCurve: Point count = 0" );
				return;
			}

			UpdateCache();
		}

		/// <summary>
		/// Called when curve was changed.
		/// </summary>
		protected virtual void OnUpdateCurve()
		{
		}

		/// <summary>
		/// Despite its name, this sorts ascending by Time.
		/// </summary>
		static int ReverseComparison( MapCurvePoint p1, MapCurvePoint p2 )
		{
			if( p1.Time < p2.Time )
				return -1;
			if( p1.Time > p2.Time )
				return 1;
			return 0;
		}

		/// <summary>
		/// Assigning point.Time calls Owner.UpdateCache, which would recurse; the flag makes those
		/// nested calls return at once.
		/// </summary>
		bool updatingAutomatic;

		internal void UpdateCache()
		{
			if( updatingAutomatic )
				return;

			//automatic time points appoinment
			if( AutomaticTimeStep != 0 )
			{
				updatingAutomatic = true;
				// Times follow the current list order: a step of 1 over three points gives 0, 1
				// and 2.
				float time = 0;
				for( int n = 0; n < points.Count; n++ )
				{
					MapCurvePoint point = points[ n ];
					point.Time = time;
					time += AutomaticTimeStep;
				}
				updatingAutomatic = false;
			}

			// Sorting by time keeps the list, the time range and the curves consistent when times
			// were set by hand.
			if( points.Count > 1 )
				ListUtils.SelectionSort( points, ReverseComparison );

			curveP = null;
			curveR = null;
			curveF = null;

			switch( curveType )
			{
			case CurveTypes.UniformCubicSpline:
				curveP = new UniformCubicSpline();
				curveR = new UniformCubicSpline();
				curveF = new UniformCubicSpline();
				break;
			case CurveTypes.Bezier:
				curveP = new BezierCurve();
				curveR = new BezierCurve();
				curveF = new BezierCurve();
				break;
			default:
				Log.Error( "MapCurve: Invalid curve type \"{0}\".", curveType );
				return;
			}

			bounds = Bounds.Cleared;

			for( int n = 0; n < points.Count; n++ )
			{
				var point = points[ n ];

				if( !point.IsEditorExcludedFromWorld() )
				{
					curveP.AddValue( point.Time, point.Position );
					Vec3 forward, up;
					Quat rot = point.Rotation;
					rot.GetForward( out forward );
					// Forward and up are interpolated as separate vector curves, and
					// CalculateCurveRotationByTime rebuilds a rotation from them.
					point.Rotation.GetUp( out up );
					curveR.AddValue( point.Time, forward );
					curveF.AddValue( point.Time, up );

					bounds.Add( point.Position );
				}
			}

			OnUpdateCurve();
		}

		protected override void OnRelatedEntityDelete( Entity entity )
		{
			base.OnRelatedEntityDelete( entity );

			// Ignored during whole-world deletion. Otherwise a deleted point is dropped and the
			// curve rebuilt.
			if( !World.Instance.IsSetDeleted )
			{
				var point = entity as MapCurvePoint;
				if( point != null )
				{
					if( points.Remove( point ) )
						UpdateCache();
				}
			}
		}

		protected internal override void OnRender( Camera camera )
		{
			base.OnRender( camera );

			if( !EntitySystemWorld.Instance.IsEditor() )
				return;
			if( !EditorLayer.Visible )
				return;

			// Applies the rebuild deferred by point creation or destruction.
			if( updateCurveOnRenderFrame )
			{
				UpdateCache();
				updateCurveOnRenderFrame = false;
			}

			//generate actual points
			List<MapCurvePoint> actualPoints = points;
			if( EntitySystemWorld.Instance.IsEditor() )
			{
				actualPoints = new List<MapCurvePoint>( points.Count );
				for( int n = 0; n < points.Count; n++ )
				{
					MapCurvePoint point = points[ n ];
					if( !point.IsEditorExcludedFromWorld() )
						actualPoints.Add( point );
				}
			}

			// Draws the straight segments between points only when there are more than two;
			// exactly two show just the curve.
			if( camera.IsIntersectsFast( bounds ) && actualPoints.Count >= 2 )
			{
				//connect lines with line for 2 points
				if( actualPoints.Count != 2 )
				{
					camera.DebugGeometry.Color = new ColorValue( 0, 0, 1, .5f );

					Vec3 last = actualPoints[ 0 ].Position;
					for( int n = 1; n < actualPoints.Count; n++ )
					{
						Vec3 current = actualPoints[ n ].Position;
						camera.DebugGeometry.AddLine( last, current );
						last = current;
					}
				}

				//draw curve
				if( curveP != null )
				{
					Range curveTimeRange = GetCurveTimeRange();

					// With a range of 0..4 and five points, the step is 4 / 20 / 5 = 0.04, or
					// about 100 segments. Stopping half a step early avoids a tiny extra segment
					// caused by float error.
					float step = curveTimeRange.Size() / 20.0f / actualPoints.Count;

					Vec3 last = curveP.CalculateValueByTime( curveTimeRange.Minimum );
					camera.DebugGeometry.Color = new ColorValue( 1, 1, 0 );
					for( float n = curveTimeRange.Minimum; n < curveTimeRange.Maximum - step * .5f; n += step )
					{
						Vec3 current = curveP.CalculateValueByTime( n + step );
						camera.DebugGeometry.AddLine( last, current );
						last = current;
					}
				}
			}
		}

		internal void AddPointInternal( MapCurvePoint point )
		{
			// The relationship makes deletion of either side reach OnRelatedEntityDelete.
			AddRelationship( point );
			points.Add( point );
			UpdateCache();
		}

		internal void RemovePointInternal( MapCurvePoint point )
		{
			RemoveRelationship( point );
			points.Remove( point );
			UpdateCache();
		}

		/// <summary>
		/// The new point's time is midway to the next point, for example 1.5 between times 1 and 2,
		/// or one past afterPoint when it is last. It is inserted directly into the list, and its
		/// PostCreate flags the rebuild in the editor.
		/// </summary>
		public MapCurvePoint CreatePoint( MapCurvePoint afterPoint )
		{
			if( Type.PointType == null )
			{
				Log.Warning( "MapCurve: PointType = null" );
				return null;
			}

			MapCurvePoint newPoint = (MapCurvePoint)Entities.Instance.Create( Type.PointType, Map.Instance );

			int idx = points.IndexOf( afterPoint ) + 1;
			if( idx < points.Count )
				newPoint.Time = ( afterPoint.Time + points[ idx ].Time ) / 2.0f;
			else
				newPoint.Time = afterPoint.Time + 1;
			newPoint.Position = afterPoint.Position + new Vec3( 2, 0, 0 );
			newPoint.Rotation = afterPoint.Rotation;
			newPoint.Scale = afterPoint.Scale;
			newPoint.EditorLayer = afterPoint.EditorLayer;
			newPoint.owner = this;

			AddRelationship( newPoint );
			points.Insert( idx, newPoint );

			newPoint.PostCreate();

			return newPoint;
		}

		/// <summary>
		/// In the editor the range spans the first and last non-excluded points, otherwise the
		/// first and last list entries. Both depend on the list being sorted by time.
		/// </summary>
		public Range GetCurveTimeRange()
		{
			if( EntitySystemWorld.Instance.IsEditor() )
			{
				MapCurvePoint firstPoint = null;
				MapCurvePoint lastPoint = null;

				for( int n = 0; n < points.Count; n++ )
				{
					if( !points[ n ].IsEditorExcludedFromWorld() )
					{
						firstPoint = points[ n ];
						break;
					}
				}
				for( int n = points.Count - 1; n >= 0; n-- )
				{
					if( !points[ n ].IsEditorExcludedFromWorld() )
					{
						lastPoint = points[ n ];
						break;
					}
				}

				return new Range( firstPoint.Time, lastPoint.Time );
			}

			return new Range( points[ 0 ].Time, points[ points.Count - 1 ].Time );
		}

		/// <summary>
		/// Gets curve last point Time.
		/// </summary>
		/// <returns>Curve last point Time.</returns>
		[LogicSystemBrowsable( true )]
		public float GetCurveMaxTime()
		{
			return points[ points.Count - 1 ].Time;
		}

		[LogicSystemBrowsable( true )]
		public Vec3 CalculateCurvePointByTime( float time )
		{
			if( curveP == null )
				return Position;

			return curveP.CalculateValueByTime( time );
		}

		public Vec3 CalculateCurvePointByCoefficient( float coefficient )
		{
			if( curveP == null )
				return Position;
			Range curveRange = GetCurveTimeRange();
			// Maps the coefficient linearly: a range of 2..6 with a coefficient of 0.25 gives time
			// 3.
			float time = curveRange.Minimum + ( curveRange.Maximum - curveRange.Minimum ) * coefficient;
			return CalculateCurvePointByTime( time );
		}

		public Quat CalculateCurveRotationByTime( float time )
		{
			if( curveR == null || curveF == null )
				return Rotation;

			Vec3 forward = curveR.CalculateValueByTime( time );
			Vec3 up = curveF.CalculateValueByTime( time );

			// A zero vector cannot be normalized, so the curve's own rotation is returned instead.
			if( forward == Vec3.Zero || up == Vec3.Zero )
				return Rotation;

			forward.Normalize();
			// Builds an orthonormal basis: left is up × forward, then up is recomputed from
			// forward × left, giving X forward, Y left and Z up.
			Vec3 left = Vec3.Cross( up, forward );
			left.Normalize();

			up = Vec3.Cross( forward, left );
			up.Normalize();

			Mat3 matrix = new Mat3( forward, left, up );
			Quat q;
			matrix.ToQuat( out q );
			q.Normalize();

			return q;
		}

		public Quat CalculateCurveRotationByCoefficient( float coefficient )
		{
			if( curveR == null || curveF == null )
				return Rotation;
			Range curveRange = GetCurveTimeRange();
			float time = curveRange.Minimum + ( curveRange.Maximum - curveRange.Minimum ) * coefficient;
			return CalculateCurveRotationByTime( time );
		}

		/// <summary>
		/// Gets or sets the step at automatic appointment of time to points.
		/// </summary>
		/// <remarks>
		/// If this value is equal 0 automatic appointment is switched off.
		/// </remarks>
		[DefaultValue( 1.0f )]
		[Description( "The step at automatic appointment of time to points. If this value is equal 0 automatic appointment is switched off." )]
		public float AutomaticTimeStep
		{
			get { return automaticTimeStep; }
			set
			{
				automaticTimeStep = value;
				UpdateCache();
			}
		}

		/// <summary>
		/// Gets the read only collection containing the curve points.
		/// </summary>
		[Browsable( false )]
		public ReadOnlyCollection<MapCurvePoint> Points
		{
			get { return pointsAsReadOnly; }
		}
	}
}
