// Stand-in for the engine's angle and direction types: Degree, Radian and SphereDir (horizontal/vertical angles in radians).
using System;
using System.ComponentModel;
using System.Globalization;

namespace Engine.MathEx
{
	[TypeConverter( typeof( MathExConverter<Degree> ) )]
	public struct Degree
	{
		float value;

		public Degree( float value ) { this.value = value; }
		public static explicit operator Degree( float v ) { return new Degree( v ); }
		public static implicit operator float( Degree d ) { return d.value; }
		public static bool operator ==( Degree a, Degree b ) { return a.value == b.value; }
		public static bool operator !=( Degree a, Degree b ) { return a.value != b.value; }
		public override bool Equals( object o ) { return o is Degree && this == (Degree)o; }
		public override int GetHashCode() { return value.GetHashCode(); }
		public Radian InRadians() { return new Radian( value * MathFunctions.PI / 180 ); }
		public static Degree Parse( string text ) { return new Degree( float.Parse( text.Trim(), CultureInfo.InvariantCulture ) ); }
		public override string ToString() { return Fmt.F( value ); }
	}

	public struct Radian
	{
		float value;

		public Radian( float value ) { this.value = value; }
		public static implicit operator float( Radian r ) { return r.value; }
		public override string ToString() { return Fmt.F( value ); }
	}

	// A direction as angles: Horizontal around Z from the X axis, Vertical up from the XY plane.
	[TypeConverter( typeof( MathExConverter<SphereDir> ) )]
	public struct SphereDir
	{
		public float Horizontal, Vertical;

		public SphereDir( float horizontal, float vertical ) { Horizontal = horizontal; Vertical = vertical; }
		public static bool operator ==( SphereDir a, SphereDir b ) { return a.Horizontal == b.Horizontal && a.Vertical == b.Vertical; }
		public static bool operator !=( SphereDir a, SphereDir b ) { return !( a == b ); }
		public override bool Equals( object o ) { return o is SphereDir && this == (SphereDir)o; }
		public override int GetHashCode() { return new Vec2( Horizontal, Vertical ).GetHashCode(); }
		public static SphereDir Parse( string text ) { Vec2 v = Vec2.Parse( text ); return new SphereDir( v.X, v.Y ); }
		public override string ToString() { return new Vec2( Horizontal, Vertical ).ToString(); }
	}
}
