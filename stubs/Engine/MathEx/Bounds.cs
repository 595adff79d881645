// Stand-in for the engine's bounding volumes: axis-aligned bounds and oriented boxes with the tests the map module runs.
using System;
using System.ComponentModel;

namespace Engine.MathEx
{
	[TypeConverter( typeof( MathExConverter<Bounds> ) )]
	public struct Bounds
	{
		public Vec3 Minimum, Maximum;
		public static readonly Bounds Zero = new Bounds( Vec3.Zero, Vec3.Zero );
		public static readonly Bounds Cleared = new Bounds( new Vec3( float.MaxValue, float.MaxValue, float.MaxValue ),
			new Vec3( float.MinValue, float.MinValue, float.MinValue ) );

		public Bounds( Vec3 minimum, Vec3 maximum ) { Minimum = minimum; Maximum = maximum; }
		public Bounds( Vec3 point ) { Minimum = point; Maximum = point; }
		public static bool operator ==( Bounds a, Bounds b ) { return a.Minimum == b.Minimum && a.Maximum == b.Maximum; }
		public static bool operator !=( Bounds a, Bounds b ) { return !( a == b ); }
		public static Bounds operator +( Bounds b, Vec3 v ) { return new Bounds( b.Minimum + v, b.Maximum + v ); }
		public override bool Equals( object o ) { return o is Bounds && this == (Bounds)o; }
		public override int GetHashCode() { return Minimum.GetHashCode() * 31 + Maximum.GetHashCode(); }

		public bool IsCleared() { return Minimum.X > Maximum.X; }
		public Vec3 GetCenter() { return ( Minimum + Maximum ) * .5f; }
		public Vec3 GetSize() { return Maximum - Minimum; }
		public float GetRadius() { return GetSize().Length() * .5f; }
		public void Add( Vec3 p )
		{
			Minimum = new Vec3( Math.Min( Minimum.X, p.X ), Math.Min( Minimum.Y, p.Y ), Math.Min( Minimum.Z, p.Z ) );
			Maximum = new Vec3( Math.Max( Maximum.X, p.X ), Math.Max( Maximum.Y, p.Y ), Math.Max( Maximum.Z, p.Z ) );
		}
		public void Add( Bounds b ) { Add( b.Minimum ); Add( b.Maximum ); }
		public void Add( ref Bounds b ) { Add( b ); }
		public void Expand( float d ) { Expand( new Vec3( d, d, d ) ); }
		public void Expand( Vec3 d ) { Minimum -= d; Maximum += d; }

		public bool IsContainsPoint( Vec3 p )
		{
			return p.X >= Minimum.X && p.Y >= Minimum.Y && p.Z >= Minimum.Z && p.X <= Maximum.X && p.Y <= Maximum.Y && p.Z <= Maximum.Z;
		}
		public bool IsIntersectsBounds( Bounds b )
		{
			return b.Maximum.X >= Minimum.X && b.Maximum.Y >= Minimum.Y && b.Maximum.Z >= Minimum.Z &&
				b.Minimum.X <= Maximum.X && b.Minimum.Y <= Maximum.Y && b.Minimum.Z <= Maximum.Z;
		}
		public float GetPointDistanceSqr( Vec3 p )
		{
			Vec3 c = new Vec3( Math.Max( Minimum.X, Math.Min( p.X, Maximum.X ) ), Math.Max( Minimum.Y, Math.Min( p.Y, Maximum.Y ) ),
				Math.Max( Minimum.Z, Math.Min( p.Z, Maximum.Z ) ) );
			return ( p - c ).LengthSqr();
		}
		public float GetPointDistance( Vec3 p ) { return (float)Math.Sqrt( GetPointDistanceSqr( p ) ); }

		public Plane.Side GetPlaneSide( ref Plane plane )
		{
			Vec3 center = GetCenter(), half = Maximum - center, n = plane.Normal;
			return plane.GetSide( center, Math.Abs( n.X * half.X ) + Math.Abs( n.Y * half.Y ) + Math.Abs( n.Z * half.Z ) );
		}
		public Plane.Side GetPlaneSide( Plane plane ) { return GetPlaneSide( ref plane ); }

		// Slab test. scale1/scale2: fractions of ray.Direction where the line enters and leaves; true when that span
		// meets the ray segment 0..1.
		public bool RayIntersection( Ray ray, out float scale1, out float scale2 )
		{
			scale1 = float.MinValue;
			scale2 = float.MaxValue;
			for( int i = 0; i < 3; i++ )
			{
				float o = ray.Origin[ i ], d = ray.Direction[ i ];
				if( d == 0 )
				{
					if( o < Minimum[ i ] || o > Maximum[ i ] )
						return false;
					continue;
				}
				float t1 = ( Minimum[ i ] - o ) / d, t2 = ( Maximum[ i ] - o ) / d;
				scale1 = Math.Max( scale1, Math.Min( t1, t2 ) );
				scale2 = Math.Min( scale2, Math.Max( t1, t2 ) );
			}
			return scale1 <= scale2 && scale2 >= 0 && scale1 <= 1;
		}
		// The first point of the ray segment inside the bounds.
		public bool RayIntersection( Ray ray, out float scale )
		{
			float scale2;
			bool ret = RayIntersection( ray, out scale, out scale2 );
			scale = Math.Max( scale, 0 );
			return ret;
		}


		public static Bounds Parse( string text )
		{
			float[] f = Fmt.Floats( text, 6 );
			return new Bounds( new Vec3( f[ 0 ], f[ 1 ], f[ 2 ] ), new Vec3( f[ 3 ], f[ 4 ], f[ 5 ] ) );
		}
		public override string ToString() { return Minimum.ToString() + " " + Maximum.ToString(); }
	}

	public struct Box
	{
		public Vec3 Center, Extents;
		// Columns are the box's local X, Y and Z axes.
		public Mat3 Axis;

		public Box( Vec3 center, Vec3 extents, Mat3 axis ) { Center = center; Extents = extents; Axis = axis; }
		public Box( Bounds b ) { Center = b.GetCenter(); Extents = b.Maximum - Center; Axis = Mat3.Identity; }

		public static Box operator *( Box b, Mat4 m )
		{
			Mat3 r = m.ToMat3() * b.Axis;
			Vec3 s = new Vec3( r.Item0.Length(), r.Item1.Length(), r.Item2.Length() );
			return new Box( m * b.Center, b.Extents * s, new Mat3( r.Item0 / s.X, r.Item1 / s.Y, r.Item2 / s.Z ) );
		}

		public void Expand( float d ) { Extents += new Vec3( d, d, d ); }

		// Corner order: 0..3 go round the -Z face (-x-y, +x-y, +x+y, -x+y in local axes), 4..7 are the same over the +Z face.
		// Faces built from corners (0,1,2), (7,6,5), (2,6,7), (0,4,5), (1,5,6), (7,4,0) by Plane.FromPoints point inward.
		public void ToPoints( ref Vec3[] points )
		{
			if( points == null || points.Length < 8 )
				points = new Vec3[ 8 ];
			Vec3 x = Axis.Item0 * Extents.X, y = Axis.Item1 * Extents.Y, z = Axis.Item2 * Extents.Z;
			points[ 0 ] = Center - x - y - z;
			points[ 1 ] = Center + x - y - z;
			points[ 2 ] = Center + x + y - z;
			points[ 3 ] = Center - x + y - z;
			for( int n = 0; n < 4; n++ )
				points[ n + 4 ] = points[ n ] + z * 2;
		}

		public Bounds ToBounds()
		{
			Vec3 e = new Vec3(
				Math.Abs( Axis.Item0.X * Extents.X ) + Math.Abs( Axis.Item1.X * Extents.Y ) + Math.Abs( Axis.Item2.X * Extents.Z ),
				Math.Abs( Axis.Item0.Y * Extents.X ) + Math.Abs( Axis.Item1.Y * Extents.Y ) + Math.Abs( Axis.Item2.Y * Extents.Z ),
				Math.Abs( Axis.Item0.Z * Extents.X ) + Math.Abs( Axis.Item1.Z * Extents.Y ) + Math.Abs( Axis.Item2.Z * Extents.Z ) );
			return new Bounds( Center - e, Center + e );
		}

		public bool IsContainsPoint( Vec3 p )
		{
			Vec3 d = p - Center;
			return Math.Abs( Vec3.Dot( d, Axis.Item0 ) ) <= Extents.X && Math.Abs( Vec3.Dot( d, Axis.Item1 ) ) <= Extents.Y &&
				Math.Abs( Vec3.Dot( d, Axis.Item2 ) ) <= Extents.Z;
		}

		// Separating axis test between two oriented boxes.
		public bool IsIntersectsBox( Box b )
		{
			Vec3[] axes = new Vec3[ 15 ];
			for( int i = 0; i < 3; i++ )
			{
				axes[ i ] = Axis[ i ];
				axes[ 3 + i ] = b.Axis[ i ];
				for( int j = 0; j < 3; j++ )
					axes[ 6 + i * 3 + j ] = Vec3.Cross( Axis[ i ], b.Axis[ j ] );
			}
			Vec3 d = b.Center - Center;
			foreach( Vec3 a in axes )
			{
				if( a.LengthSqr() < 1e-10f )
					continue;
				if( Math.Abs( Vec3.Dot( d, a ) ) > ProjectedRadius( a ) + b.ProjectedRadius( a ) )
					return false;
			}
			return true;
		}
		public bool IsIntersectsBox( ref Box b ) { return IsIntersectsBox( b ); }
		public bool IsIntersectsBounds( Bounds b ) { return IsIntersectsBox( new Box( b ) ); }

		float ProjectedRadius( Vec3 n )
		{
			return Math.Abs( Vec3.Dot( Axis.Item0, n ) ) * Extents.X + Math.Abs( Vec3.Dot( Axis.Item1, n ) ) * Extents.Y +
				Math.Abs( Vec3.Dot( Axis.Item2, n ) ) * Extents.Z;
		}

		public float GetPointDistanceSqr( Vec3 p )
		{
			Vec3 d = p - Center, o = Vec3.Zero;
			for( int i = 0; i < 3; i++ )
			{
				float v = Vec3.Dot( d, Axis[ i ] ), e = Extents[ i ];
				o[ i ] = v > e ? v - e : ( v < -e ? v + e : 0 );
			}
			return o.LengthSqr();
		}

		// Fractions along the ray where it enters and leaves the box (the line through the ray; false when it misses).
		public bool RayIntersection( Ray ray, out float scale1, out float scale2 )
		{
			Mat3 inv = Axis.GetTranspose();
			Bounds local = new Bounds( -Extents, Extents );
			Ray localRay = new Ray( inv * ( ray.Origin - Center ), inv * ray.Direction );
			return local.RayIntersection( localRay, out scale1, out scale2 );
		}

		public Plane.Side GetPlaneSide( ref Plane plane ) { return plane.GetSide( Center, ProjectedRadius( plane.Normal ) ); }
		public Plane.Side GetPlaneSide( Plane plane ) { return GetPlaneSide( ref plane ); }
	}
}
