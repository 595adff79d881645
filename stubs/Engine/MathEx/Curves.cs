// Stand-in for the engine's curves: Vec3 values keyed by time, evaluated by a cubic spline or a Bezier curve.
using System;
using System.Collections.Generic;

namespace Engine.MathEx
{
	public abstract class Curve
	{
		protected List<float> times = new List<float>();
		protected List<Vec3> values = new List<Vec3>();

		// Keeps the values in time order.
		public void AddValue( float time, Vec3 value )
		{
			int index = times.Count;
			while( index > 0 && times[ index - 1 ] > time )
				index--;
			times.Insert( index, time );
			values.Insert( index, value );
		}

		// Index of the last key at or before time, clamped to 0..Count-2.
		protected int GetSegment( float time )
		{
			int i = 0;
			while( i < times.Count - 2 && times[ i + 1 ] <= time )
				i++;
			return i;
		}

		public Vec3 CalculateValueByTime( float time )
		{
			if( values.Count == 0 )
				return Vec3.Zero;
			if( values.Count == 1 || time <= times[ 0 ] )
				return values[ 0 ];
			if( time >= times[ times.Count - 1 ] )
				return values[ values.Count - 1 ];
			return OnCalculateValueByTime( time );
		}
		protected abstract Vec3 OnCalculateValueByTime( float time );
	}

	// Passes through every key (Catmull-Rom form); between two keys the parameter runs uniformly with time.
	public class UniformCubicSpline : Curve
	{
		protected override Vec3 OnCalculateValueByTime( float time )
		{
			int i = GetSegment( time ), last = values.Count - 1;
			float u = ( time - times[ i ] ) / ( times[ i + 1 ] - times[ i ] );
			Vec3 p0 = values[ Math.Max( i - 1, 0 ) ], p1 = values[ i ], p2 = values[ i + 1 ], p3 = values[ Math.Min( i + 2, last ) ];
			return ( p1 * 2 + ( p2 - p0 ) * u + ( p0 * 2 - p1 * 5 + p2 * 4 - p3 ) * ( u * u ) +
				( p1 * 3 - p0 - p2 * 3 + p3 ) * ( u * u * u ) ) * .5f;
		}
	}

	// One Bezier curve with the keys as control points; time maps linearly from the first key's time to the last's.
	public class BezierCurve : Curve
	{
		protected override Vec3 OnCalculateValueByTime( float time )
		{
			float t = ( time - times[ 0 ] ) / ( times[ times.Count - 1 ] - times[ 0 ] );
			Vec3[] p = values.ToArray();
			for( int level = p.Length - 1; level > 0; level-- )
				for( int n = 0; n < level; n++ )
					p[ n ] = Vec3.Lerp( p[ n ], p[ n + 1 ], t );
			return p[ 0 ];
		}
	}
}
