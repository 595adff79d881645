// Stand-in for the engine's geometric primitives: spheres, capsules, rays, lines, planes, camera frusta, rectangles and ranges.
using System;
using System.ComponentModel;

namespace Engine.MathEx
{
	public enum ProjectionTypes { Perspective, Orthographic }

	public struct Sphere
	{
		public Vec3 Origin;
		public float Radius;

		public Sphere( Vec3 origin, float radius ) { Origin = origin; Radius = radius; }
		public bool IsContainsPoint( Vec3 p ) { return ( p - Origin ).LengthSqr() <= Radius * Radius; }
		public bool IsIntersectsBounds( Bounds b ) { return b.GetPointDistanceSqr( Origin ) <= Radius * Radius; }
		public Bounds ToBounds() { Vec3 r = new Vec3( Radius, Radius, Radius ); return new Bounds( Origin - r, Origin + r ); }
	}

	public struct Capsule
	{
		// End points are the centres of the two caps.
		public Vec3 Point1, Point2;
		public float Radius;
	}

	public struct Ray
	{
		// Direction is not normalized: its length is the reach of the ray, and hit scales are fractions of it.
		public Vec3 Origin, Direction;

		public Ray( Vec3 origin, Vec3 direction ) { Origin = origin; Direction = direction; }
		public Vec3 GetPointOnRay( float scale ) { return Origin + Direction * scale; }
		public override string ToString() { return Origin.ToString() + " " + Direction.ToString(); }
	}

	public struct Line
	{
		public Vec3 Start, End;

		public Line( Vec3 start, Vec3 end ) { Start = start; End = end; }
	}

	// Plane Normal . p = D; GetDistance is signed, positive on the side the normal points to.
	public struct Plane
	{
		public enum Side { Negative, NoSide, Positive, BothSides }

		public float A, B, C, D;

		public Plane( Vec3 normal, float distance ) { A = normal.X; B = normal.Y; C = normal.Z; D = distance; }
		public Vec3 Normal { get { return new Vec3( A, B, C ); } set { A = value.X; B = value.Y; C = value.Z; } }

		// The normal is Cross( b - a, c - a ) normalized: counterclockwise points face the viewer.
		public static Plane FromPoints( Vec3 a, Vec3 b, Vec3 c )
		{
			Vec3 n = Vec3.Cross( b - a, c - a );
			n.Normalize();
			return new Plane( n, Vec3.Dot( n, a ) );
		}

		public float GetDistance( Vec3 p ) { return A * p.X + B * p.Y + C * p.Z - D; }
		public Side GetSide( Vec3 p )
		{
			float d = GetDistance( p );
			return d > 0 ? Side.Positive : ( d < 0 ? Side.Negative : Side.NoSide );
		}
		// Side of a volume of the given projected radius around center.
		public Side GetSide( Vec3 center, float radius )
		{
			float d = GetDistance( center );
			return d > radius ? Side.Positive : ( d < -radius ? Side.Negative : Side.BothSides );
		}

		// Fraction along start->end where the segment crosses the plane; false when it does not cross.
		public bool LineIntersection( Vec3 start, Vec3 end, out float scale )
		{
			float d1 = GetDistance( start ), d2 = GetDistance( end );
			scale = 0;
			if( ( d1 > 0 && d2 > 0 ) || ( d1 < 0 && d2 < 0 ) || d1 == d2 )
				return false;
			scale = d1 / ( d1 - d2 );
			return true;
		}
		public bool LineIntersection( ref Vec3 start, ref Vec3 end, out float scale ) { return LineIntersection( start, end, out scale ); }

		// Fraction of ray.Direction where the ray meets the plane (scale >= 0).
		public bool RayIntersection( Ray ray, out float scale )
		{
			float dn = Vec3.Dot( Normal, ray.Direction );
			scale = 0;
			if( dn == 0 )
				return false;
			scale = -GetDistance( ray.Origin ) / dn;
			return scale >= 0;
		}

	}

	// A camera view volume. HalfWidth/HalfHeight: half the view size at distance 1 (perspective: tan( fov / 2 ) * aspect and
	// tan( fov / 2 )) or half the view window (orthographic). Planes: near, far, then the four sides; each positive outside.
	public struct Frustum
	{
		public ProjectionTypes ProjectionType;
		public Vec3 Origin, Direction, Up;
		public float HalfWidth, HalfHeight, NearDistance, FarDistance;

		public Frustum( ProjectionTypes projectionType, Vec3 origin, Vec3 direction, Vec3 up, float halfWidth, float halfHeight,
			float nearDistance, float farDistance )
		{
			ProjectionType = projectionType;
			Origin = origin;
			Direction = direction.GetNormalize();
			Up = up;
			HalfWidth = halfWidth;
			HalfHeight = halfHeight;
			NearDistance = nearDistance;
			FarDistance = farDistance;
		}

		public Vec3 Right { get { return Vec3.Cross( Direction, Up ).GetNormalize(); } }

		// Corners: 0..3 on the near plane, 4..7 on the far plane, each as top-right, top-left, bottom-left, bottom-right
		// (counterclockwise as seen from the camera, so Plane.FromPoints( Origin, p[ n ], p[ n + 1 ] ) faces out).
		public void ToPoints( ref Vec3[] points )
		{
			if( points == null || points.Length < 8 )
				points = new Vec3[ 8 ];
			Vec3 right = Right, up = Vec3.Cross( right, Direction );
			for( int i = 0; i < 2; i++ )
			{
				float dist = i == 0 ? NearDistance : FarDistance;
				float k = ProjectionType == ProjectionTypes.Perspective ? dist : 1;
				Vec3 c = Origin + Direction * dist, x = right * ( HalfWidth * k ), y = up * ( HalfHeight * k );
				points[ i * 4 + 0 ] = c + x + y;
				points[ i * 4 + 1 ] = c - x + y;
				points[ i * 4 + 2 ] = c - x - y;
				points[ i * 4 + 3 ] = c + x - y;
			}
		}
		public Vec3[] ToPoints() { Vec3[] p = null; ToPoints( ref p ); return p; }

		public Plane[] GetPlanes()
		{
			Vec3[] p = ToPoints();
			Plane[] planes = new Plane[ 6 ];
			planes[ 0 ] = Plane.FromPoints( p[ 0 ], p[ 1 ], p[ 2 ] );
			planes[ 1 ] = Plane.FromPoints( p[ 4 ], p[ 7 ], p[ 6 ] );
			for( int n = 0; n < 4; n++ )
				planes[ 2 + n ] = Plane.FromPoints( p[ n ], p[ 4 + n ], p[ 4 + ( n + 1 ) % 4 ] );
			return planes;
		}

		public bool IsContainsPoint( Vec3 p )
		{
			foreach( Plane plane in GetPlanes() )
				if( plane.GetDistance( p ) > 0 )
					return false;
			return true;
		}
		// Conservative: false only when the volume is wholly outside one plane.
		public bool IsIntersectsBounds( Bounds b ) { return IsIntersectsBox( new Box( b ) ); }
		public bool IsIntersectsBox( Box b )
		{
			foreach( Plane plane in GetPlanes() )
				if( b.GetPlaneSide( plane ) == Plane.Side.Positive )
					return false;
			return true;
		}
	}

	public struct Rect
	{
		public float Left, Top, Right, Bottom;
		public static readonly Rect Zero = new Rect( 0, 0, 0, 0 );
		public static readonly Rect Cleared = new Rect( float.MaxValue, float.MaxValue, float.MinValue, float.MinValue );

		public Rect( float left, float top, float right, float bottom ) { Left = left; Top = top; Right = right; Bottom = bottom; }
		public Vec2 LeftTop { get { return new Vec2( Left, Top ); } }
		public Vec2 RightBottom { get { return new Vec2( Right, Bottom ); } }
		public bool IsCleared() { return Left > Right; }
		public void Add( Vec2 p )
		{
			Left = Math.Min( Left, p.X ); Top = Math.Min( Top, p.Y ); Right = Math.Max( Right, p.X ); Bottom = Math.Max( Bottom, p.Y );
		}
		public static Rect operator -( Rect r, Vec2 v ) { return new Rect( r.Left - v.X, r.Top - v.Y, r.Right - v.X, r.Bottom - v.Y ); }
		public void Add( Rect r )
		{
			Add( r.LeftTop );
			Add( r.RightBottom );
		}
		public bool IsContainsPoint( Vec2 p ) { return p.X >= Left && p.X <= Right && p.Y >= Top && p.Y <= Bottom; }
		public static bool operator ==( Rect a, Rect b ) { return a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom; }
		public static bool operator !=( Rect a, Rect b ) { return !( a == b ); }
		public override bool Equals( object o ) { return o is Rect && this == (Rect)o; }
		public override int GetHashCode() { return new Vec4( Left, Top, Right, Bottom ).GetHashCode(); }
		public override string ToString() { return new Vec4( Left, Top, Right, Bottom ).ToString(); }
	}

	[TypeConverter( typeof( MathExConverter<Range> ) )]
	public struct Range
	{
		public float Minimum, Maximum;

		public Range( float minimum, float maximum ) { Minimum = minimum; Maximum = maximum; }
		public float Size() { return Maximum - Minimum; }
		public static bool operator ==( Range a, Range b ) { return a.Minimum == b.Minimum && a.Maximum == b.Maximum; }
		public static bool operator !=( Range a, Range b ) { return !( a == b ); }
		public override bool Equals( object o ) { return o is Range && this == (Range)o; }
		public override int GetHashCode() { return new Vec2( Minimum, Maximum ).GetHashCode(); }
		public static Range Parse( string text ) { Vec2 v = Vec2.Parse( text ); return new Range( v.X, v.Y ); }
		public override string ToString() { return new Vec2( Minimum, Maximum ).ToString(); }
	}
}
