// Stand-in for the engine's quaternion: rotation arithmetic, interpolation, conversion and parsing used by the map module.
using System;
using System.ComponentModel;

namespace Engine.MathEx
{
	[TypeConverter( typeof( QuatConverter ) )]
	public struct Quat
	{
		public float X, Y, Z, W;
		public static readonly Quat Identity = new Quat( 0, 0, 0, 1 );

		public Quat( float x, float y, float z, float w ) { X = x; Y = y; Z = z; W = w; }
		public Quat( Vec3 v, float w ) { X = v.X; Y = v.Y; Z = v.Z; W = w; }

		public static Quat operator *( Quat a, Quat b )
		{
			return new Quat(
				a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
				a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
				a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
				a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z );
		}
		public static Vec3 operator *( Quat q, Vec3 v )
		{
			Vec3 u = new Vec3( q.X, q.Y, q.Z );
			Vec3 t = Vec3.Cross( u, v ) * 2;
			return v + t * q.W + Vec3.Cross( u, t );
		}
		public static Vec3 operator *( Vec3 v, Quat q ) { return q * v; }
		public static Quat operator *( Quat a, float s ) { return new Quat( a.X * s, a.Y * s, a.Z * s, a.W * s ); }
		public static Quat operator +( Quat a, Quat b ) { return new Quat( a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W ); }
		public static Quat operator -( Quat a ) { return new Quat( -a.X, -a.Y, -a.Z, -a.W ); }
		public static bool operator ==( Quat a, Quat b ) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
		public static bool operator !=( Quat a, Quat b ) { return !( a == b ); }
		public override bool Equals( object o ) { return o is Quat && this == (Quat)o; }
		public bool Equals( Quat q, float epsilon )
		{
			return Math.Abs( X - q.X ) <= epsilon && Math.Abs( Y - q.Y ) <= epsilon && Math.Abs( Z - q.Z ) <= epsilon && Math.Abs( W - q.W ) <= epsilon;
		}
		public override int GetHashCode() { return new Vec4( X, Y, Z, W ).GetHashCode(); }

		public static void Multiply( ref Quat q, ref Vec3 v, out Vec3 r ) { r = q * v; }
		public static float Dot( Quat a, Quat b ) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W; }
		public float Length() { return (float)Math.Sqrt( Dot( this, this ) ); }
		public float Normalize()
		{
			float l = Length();
			if( l != 0 ) { X /= l; Y /= l; Z /= l; W /= l; }
			return l;
		}
		public Quat GetInverse()
		{
			float d = Dot( this, this );
			return new Quat( -X / d, -Y / d, -Z / d, W / d );
		}
		public Vec3 GetForward() { return this * Vec3.XAxis; }
		public void GetForward( out Vec3 v ) { v = this * Vec3.XAxis; }
		public void GetUp( out Vec3 v ) { v = this * Vec3.ZAxis; }

		public static Quat FromAxisAngle( Vec3 axis, float radians )
		{
			axis.Normalize();
			float s = (float)Math.Sin( radians * .5f );
			return new Quat( axis * s, (float)Math.Cos( radians * .5f ) );
		}

		public static Quat Slerp( Quat a, Quat b, float t )
		{
			float cos = Dot( a, b );
			if( cos < 0 ) { b = -b; cos = -cos; }
			float ka = 1 - t, kb = t;
			if( cos < .9999f )
			{
				float angle = (float)Math.Acos( cos );
				float sin = (float)Math.Sin( angle );
				ka = (float)Math.Sin( ( 1 - t ) * angle ) / sin;
				kb = (float)Math.Sin( t * angle ) / sin;
			}
			Quat r = a * ka + b * kb;
			r.Normalize();
			return r;
		}

		public static void Slerp( ref Quat a, ref Quat b, float t, out Quat r ) { r = Slerp( a, b, t ); }

		public Mat3 ToMat3() { Mat3 m; ToMat3( out m ); return m; }
		public void ToMat3( out Mat3 m )
		{
			float xx = X * X, yy = Y * Y, zz = Z * Z, xy = X * Y, xz = X * Z, yz = Y * Z, wx = W * X, wy = W * Y, wz = W * Z;
			m = new Mat3(
				new Vec3( 1 - 2 * ( yy + zz ), 2 * ( xy + wz ), 2 * ( xz - wy ) ),
				new Vec3( 2 * ( xy - wz ), 1 - 2 * ( xx + zz ), 2 * ( yz + wx ) ),
				new Vec3( 2 * ( xz + wy ), 2 * ( yz - wx ), 1 - 2 * ( xx + yy ) ) );
		}

		public static Quat Parse( string text ) { float[] f = Fmt.Floats( text, 4 ); return new Quat( f[ 0 ], f[ 1 ], f[ 2 ], f[ 3 ] ); }
		public override string ToString() { return new Vec4( X, Y, Z, W ).ToString(); }
	}
}
