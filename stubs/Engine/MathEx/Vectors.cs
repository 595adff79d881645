// Stand-in for the engine's vector types: plain float/int vectors with the arithmetic, parsing and formatting the map module calls.
using System;
using System.ComponentModel;
using System.Globalization;

namespace Engine.MathEx
{
	static class Fmt
	{
		public static string F( float v ) { return v.ToString( "R", CultureInfo.InvariantCulture ); }
		public static float[] Floats( string text, int count )
		{
			string[] s = text.Split( new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries );
			if( s.Length != count )
				throw new FormatException( string.Format( "Cannot parse \"{0}\": {1} numbers expected.", text, count ) );
			float[] r = new float[ count ];
			for( int n = 0; n < count; n++ )
				r[ n ] = float.Parse( s[ n ], CultureInfo.InvariantCulture );
			return r;
		}
	}

	[TypeConverter( typeof( MathExConverter<Vec2> ) )]
	public struct Vec2
	{
		public float X, Y;
		public static readonly Vec2 Zero = new Vec2( 0, 0 );

		public Vec2( float x, float y ) { X = x; Y = y; }
		public static Vec2 operator +( Vec2 a, Vec2 b ) { return new Vec2( a.X + b.X, a.Y + b.Y ); }
		public static Vec2 operator -( Vec2 a, Vec2 b ) { return new Vec2( a.X - b.X, a.Y - b.Y ); }
		public static Vec2 operator *( Vec2 a, float s ) { return new Vec2( a.X * s, a.Y * s ); }
		public static Vec2 operator /( Vec2 a, Vec2 b ) { return new Vec2( a.X / b.X, a.Y / b.Y ); }
		public static Vec2 operator /( Vec2 a, float s ) { return new Vec2( a.X / s, a.Y / s ); }
		public static Vec2 operator /( float s, Vec2 a ) { return new Vec2( s / a.X, s / a.Y ); }
		public static bool operator ==( Vec2 a, Vec2 b ) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=( Vec2 a, Vec2 b ) { return !( a == b ); }
		public override bool Equals( object o ) { return o is Vec2 && this == (Vec2)o; }
		public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() * 31; }
		public float this[ int i ] { get { return i == 0 ? X : Y; } set { if( i == 0 ) X = value; else Y = value; } }
		public float Length() { return (float)Math.Sqrt( X * X + Y * Y ); }
		public float LengthSqr() { return X * X + Y * Y; }
		public float Normalize() { float l = Length(); if( l != 0 ) { X /= l; Y /= l; } return l; }
		public static float Dot( Vec2 a, Vec2 b ) { return a.X * b.X + a.Y * b.Y; }
		public static Vec2 Parse( string text ) { float[] f = Fmt.Floats( text, 2 ); return new Vec2( f[ 0 ], f[ 1 ] ); }
		public override string ToString() { return Fmt.F( X ) + " " + Fmt.F( Y ); }
	}

	[TypeConverter( typeof( MathExConverter<Vec3> ) )]
	public struct Vec3
	{
		public float X, Y, Z;
		public static readonly Vec3 Zero = new Vec3( 0, 0, 0 );
		public static readonly Vec3 XAxis = new Vec3( 1, 0, 0 );
		public static readonly Vec3 YAxis = new Vec3( 0, 1, 0 );
		public static readonly Vec3 ZAxis = new Vec3( 0, 0, 1 );

		public Vec3( float x, float y, float z ) { X = x; Y = y; Z = z; }
		public static Vec3 operator +( Vec3 a, Vec3 b ) { return new Vec3( a.X + b.X, a.Y + b.Y, a.Z + b.Z ); }
		public static Vec3 operator -( Vec3 a, Vec3 b ) { return new Vec3( a.X - b.X, a.Y - b.Y, a.Z - b.Z ); }
		public static Vec3 operator -( Vec3 a ) { return new Vec3( -a.X, -a.Y, -a.Z ); }
		public static Vec3 operator *( Vec3 a, Vec3 b ) { return new Vec3( a.X * b.X, a.Y * b.Y, a.Z * b.Z ); }
		public static Vec3 operator *( Vec3 a, float s ) { return new Vec3( a.X * s, a.Y * s, a.Z * s ); }
		public static Vec3 operator /( Vec3 a, Vec3 b ) { return new Vec3( a.X / b.X, a.Y / b.Y, a.Z / b.Z ); }
		public static Vec3 operator /( Vec3 a, float s ) { return new Vec3( a.X / s, a.Y / s, a.Z / s ); }
		public static Vec3 operator /( float s, Vec3 a ) { return new Vec3( s / a.X, s / a.Y, s / a.Z ); }
		public static bool operator ==( Vec3 a, Vec3 b ) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=( Vec3 a, Vec3 b ) { return !( a == b ); }
		public override bool Equals( object o ) { return o is Vec3 && this == (Vec3)o; }
		public bool Equals( Vec3 v, float epsilon )
		{
			return Math.Abs( X - v.X ) <= epsilon && Math.Abs( Y - v.Y ) <= epsilon && Math.Abs( Z - v.Z ) <= epsilon;
		}
		public override int GetHashCode() { return ( X.GetHashCode() * 31 + Y.GetHashCode() ) * 31 + Z.GetHashCode(); }
		public float this[ int i ]
		{
			get { return i == 0 ? X : ( i == 1 ? Y : Z ); }
			set { if( i == 0 ) X = value; else if( i == 1 ) Y = value; else Z = value; }
		}
		public float Length() { return (float)Math.Sqrt( X * X + Y * Y + Z * Z ); }
		public float LengthSqr() { return X * X + Y * Y + Z * Z; }
		public float LengthFast() { return Length(); }
		public Vec3 GetNormalizeFast() { return GetNormalize(); }
		public float Normalize() { float l = Length(); if( l != 0 ) { X /= l; Y /= l; Z /= l; } return l; }
		public Vec3 GetNormalize() { Vec3 v = this; v.Normalize(); return v; }
		public Vec2 ToVec2() { return new Vec2( X, Y ); }
		public static float Dot( Vec3 a, Vec3 b ) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
		public static Vec3 Cross( Vec3 a, Vec3 b ) { return new Vec3( a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X ); }
		public static Vec3 Lerp( Vec3 a, Vec3 b, float t ) { return a + ( b - a ) * t; }
		public static void Lerp( ref Vec3 a, ref Vec3 b, float t, out Vec3 r ) { r = a + ( b - a ) * t; }
		public static void Add( ref Vec3 a, ref Vec3 b, out Vec3 r ) { r = new Vec3( a.X + b.X, a.Y + b.Y, a.Z + b.Z ); }
		public static void Multiply( ref Vec3 a, ref Vec3 b, out Vec3 r ) { r = new Vec3( a.X * b.X, a.Y * b.Y, a.Z * b.Z ); }
		public static Vec3 Parse( string text ) { float[] f = Fmt.Floats( text, 3 ); return new Vec3( f[ 0 ], f[ 1 ], f[ 2 ] ); }
		public override string ToString() { return Fmt.F( X ) + " " + Fmt.F( Y ) + " " + Fmt.F( Z ); }
	}

	[TypeConverter( typeof( MathExConverter<Vec4> ) )]
	public struct Vec4
	{
		public float X, Y, Z, W;
		public static readonly Vec4 Zero = new Vec4( 0, 0, 0, 0 );

		public Vec4( float x, float y, float z, float w ) { X = x; Y = y; Z = z; W = w; }
		public Vec4( Vec3 v, float w ) { X = v.X; Y = v.Y; Z = v.Z; W = w; }
		public static Vec4 operator +( Vec4 a, Vec4 b ) { return new Vec4( a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W ); }
		public static Vec4 operator -( Vec4 a, Vec4 b ) { return new Vec4( a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W ); }
		public static Vec4 operator *( Vec4 a, float s ) { return new Vec4( a.X * s, a.Y * s, a.Z * s, a.W * s ); }
		public static bool operator ==( Vec4 a, Vec4 b ) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
		public static bool operator !=( Vec4 a, Vec4 b ) { return !( a == b ); }
		public override bool Equals( object o ) { return o is Vec4 && this == (Vec4)o; }
		public override int GetHashCode() { return ToVec3().GetHashCode() * 31 + W.GetHashCode(); }
		public Vec3 ToVec3() { return new Vec3( X, Y, Z ); }
		public float Length() { return (float)Math.Sqrt( X * X + Y * Y + Z * Z + W * W ); }
		public float Normalize() { float l = Length(); if( l != 0 ) { X /= l; Y /= l; Z /= l; W /= l; } return l; }
		public static Vec4 Parse( string text ) { float[] f = Fmt.Floats( text, 4 ); return new Vec4( f[ 0 ], f[ 1 ], f[ 2 ], f[ 3 ] ); }
		public override string ToString() { return Fmt.F( X ) + " " + Fmt.F( Y ) + " " + Fmt.F( Z ) + " " + Fmt.F( W ); }
	}

	public struct Vec2i
	{
		public int X, Y;
		public static readonly Vec2i Zero = new Vec2i( 0, 0 );

		public Vec2i( int x, int y ) { X = x; Y = y; }
		public static bool operator ==( Vec2i a, Vec2i b ) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=( Vec2i a, Vec2i b ) { return !( a == b ); }
		public override bool Equals( object o ) { return o is Vec2i && this == (Vec2i)o; }
		public override int GetHashCode() { return X * 31 + Y; }
		public Vec2 ToVec2() { return new Vec2( X, Y ); }
		public override string ToString() { return X.ToString( CultureInfo.InvariantCulture ) + " " + Y.ToString( CultureInfo.InvariantCulture ); }
	}

	[TypeConverter( typeof( MathExConverter<Vec3i> ) )]
	public struct Vec3i
	{
		public int X, Y, Z;
		public static readonly Vec3i Zero = new Vec3i( 0, 0, 0 );

		public Vec3i( int x, int y, int z ) { X = x; Y = y; Z = z; }
		public static bool operator ==( Vec3i a, Vec3i b ) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=( Vec3i a, Vec3i b ) { return !( a == b ); }
		public override bool Equals( object o ) { return o is Vec3i && this == (Vec3i)o; }
		public override int GetHashCode() { return ( X * 31 + Y ) * 31 + Z; }
		public Vec3 ToVec3() { return new Vec3( X, Y, Z ); }
		public static Vec3i Parse( string text ) { float[] f = Fmt.Floats( text, 3 ); return new Vec3i( (int)f[ 0 ], (int)f[ 1 ], (int)f[ 2 ] ); }
		public override string ToString()
		{
			return X.ToString( CultureInfo.InvariantCulture ) + " " + Y.ToString( CultureInfo.InvariantCulture ) + " " + Z.ToString( CultureInfo.InvariantCulture );
		}
	}
}
