// Stand-in for the engine's colour: four floats (1 = full), parsed and written as space-separated numbers.
using System;
using System.ComponentModel;

namespace Engine.MathEx
{
	[TypeConverter( typeof( ColorValueConverter ) )]
	public struct ColorValue
	{
		public float Red, Green, Blue, Alpha;

		public ColorValue( float red, float green, float blue ) : this( red, green, blue, 1 ) { }
		public ColorValue( float red, float green, float blue, float alpha ) { Red = red; Green = green; Blue = blue; Alpha = alpha; }
		public ColorValue( Vec3 v ) : this( v.X, v.Y, v.Z, 1 ) { }
		public ColorValue( Vec4 v ) : this( v.X, v.Y, v.Z, v.W ) { }

		public static ColorValue operator *( ColorValue a, float s ) { return new ColorValue( a.Red * s, a.Green * s, a.Blue * s, a.Alpha * s ); }
		public static bool operator ==( ColorValue a, ColorValue b ) { return a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue && a.Alpha == b.Alpha; }
		public static bool operator !=( ColorValue a, ColorValue b ) { return !( a == b ); }
		public override bool Equals( object o ) { return o is ColorValue && this == (ColorValue)o; }
		public override int GetHashCode() { return ToVec4().GetHashCode(); }
		public Vec4 ToVec4() { return new Vec4( Red, Green, Blue, Alpha ); }

		// "r g b" or "r g b a"; alpha defaults to 1.
		public static ColorValue Parse( string text )
		{
			string[] s = text.Split( new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries );
			if( s.Length == 3 )
				return new ColorValue( Vec3.Parse( text ) );
			return new ColorValue( Vec4.Parse( text ) );
		}
		public override string ToString() { return ToVec4().ToString(); }
	}
}
