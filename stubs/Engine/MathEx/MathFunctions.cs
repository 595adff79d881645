// Stand-in for the engine's float math helpers and geometric utility functions.
using System;

namespace Engine.MathEx
{
	public static class MathFunctions
	{
		public const float PI = (float)Math.PI;
		public const float Epsilon = 1e-6f;

		public static float Sin( float v ) { return (float)Math.Sin( v ); }
		public static float Sin16( float v ) { return (float)Math.Sin( v ); }
		public static float Cos16( float v ) { return (float)Math.Cos( v ); }
		public static float Tan( float v ) { return (float)Math.Tan( v ); }
		public static float ACos( float v ) { return (float)Math.Acos( Clamp( v, -1, 1 ) ); }
		public static float Sqrt( float v ) { return (float)Math.Sqrt( v ); }
		public static float Sqr( float v ) { return v * v; }
		public static float Clamp( float v, float min, float max ) { return v < min ? min : ( v > max ? max : v ); }
		public static void Clamp( ref float v, float min, float max ) { v = Clamp( v, min, max ); }
	}

	public static class MathUtils
	{
		// Angle in radians between two vectors.
		public static float GetVectorsAngle( Vec3 a, Vec3 b )
		{
			float l = a.Length() * b.Length();
			return l == 0 ? 0 : MathFunctions.ACos( Vec3.Dot( a, b ) / l );
		}
		public static float GetVectorsAngle( Vec2 a, Vec2 b )
		{
			float l = a.Length() * b.Length();
			return l == 0 ? 0 : MathFunctions.ACos( Vec2.Dot( a, b ) / l );
		}

		public static bool IsDegenerateTriangle( Vec3 a, Vec3 b, Vec3 c )
		{
			return Vec3.Cross( b - a, c - a ).LengthSqr() < MathFunctions.Epsilon * MathFunctions.Epsilon;
		}

		// Hit of the ray segment (origin .. origin + direction) with either face of the triangle.
		public static bool IntersectTriangleRay( Vec3 a, Vec3 b, Vec3 c, Ray ray )
		{
			float scale;
			return IntersectTriangleRay( a, b, c, ray, out scale );
		}
		public static bool IntersectTriangleRay( Vec3 a, Vec3 b, Vec3 c, Ray ray, out float scale )
		{
			scale = 0;
			Vec3 e1 = b - a, e2 = c - a, p = Vec3.Cross( ray.Direction, e2 );
			float det = Vec3.Dot( e1, p );
			if( Math.Abs( det ) < 1e-12f )
				return false;
			Vec3 t = ray.Origin - a;
			float u = Vec3.Dot( t, p ) / det;
			if( u < 0 || u > 1 )
				return false;
			Vec3 q = Vec3.Cross( t, e1 );
			float v = Vec3.Dot( ray.Direction, q ) / det;
			if( v < 0 || u + v > 1 )
				return false;
			scale = Vec3.Dot( e2, q ) / det;
			return scale >= 0 && scale <= 1;
		}

		// Crossings of the segment start..end with a circle: returns their count (0..2) and their fractions along the segment.
		public static int IntersectCircleLine( Vec2 center, float radius, Vec2 start, Vec2 end, out float enter, out float exit )
		{
			enter = exit = 0;
			Vec2 d = end - start, f = start - center;
			float a = Vec2.Dot( d, d ), b = 2 * Vec2.Dot( f, d ), c = Vec2.Dot( f, f ) - radius * radius;
			float disc = b * b - 4 * a * c;
			if( a == 0 || disc < 0 )
				return 0;
			float s = (float)Math.Sqrt( disc ), t1 = ( -b - s ) / ( 2 * a ), t2 = ( -b + s ) / ( 2 * a );
			int count = 0;
			if( t1 >= 0 && t1 <= 1 )
			{
				enter = t1;
				count++;
			}
			if( t2 >= 0 && t2 <= 1 )
			{
				if( count == 0 )
					enter = t2;
				else
					exit = t2;
				count++;
			}
			return count;
		}
	}
}
