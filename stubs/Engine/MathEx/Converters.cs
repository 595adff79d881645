// Stand-in for the engine's TypeConverters of math types: text <-> value through the types' Parse/ToString.
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.Reflection;

namespace Engine.MathEx
{
	public class MathExConverter<T> : TypeConverter
	{
		public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType )
		{
			return sourceType == typeof( string ) || base.CanConvertFrom( context, sourceType );
		}
		public override object ConvertFrom( ITypeDescriptorContext context, CultureInfo culture, object value )
		{
			string s = value as string;
			return s != null ? Parse( s ) : base.ConvertFrom( context, culture, value );
		}
		public override object ConvertTo( ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType )
		{
			return destinationType == typeof( string ) && value is T ? value.ToString() : base.ConvertTo( context, culture, value, destinationType );
		}
		protected virtual object Parse( string s )
		{
			return typeof( T ).GetMethod( "Parse", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof( string ) }, null )
				.Invoke( null, new object[] { s } );
		}
	}

	// Default values are written in bytes ("255 255 255") or in floats ("0.2 0.2 0.2"): any component over 1 means bytes.
	public class ColorValueConverter : MathExConverter<ColorValue>
	{
		protected override object Parse( string s )
		{
			ColorValue c = ColorValue.Parse( s );
			if( c.Red > 1 || c.Green > 1 || c.Blue > 1 || c.Alpha > 1 )
			{
				bool noAlpha = s.Split( new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries ).Length == 3;
				c = new ColorValue( c.Red / 255, c.Green / 255, c.Blue / 255, noAlpha ? 1 : c.Alpha / 255 );
			}
			return c;
		}
	}

	// Three numbers are Euler angles in degrees (rotation about X, then Y, then Z); four are the quaternion itself.
	public class QuatConverter : MathExConverter<Quat>
	{
		protected override object Parse( string s )
		{
			if( s.Split( new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries ).Length != 3 )
				return Quat.Parse( s );
			Vec3 a = Vec3.Parse( s ) * ( MathFunctions.PI / 180 );
			return Quat.FromAxisAngle( Vec3.ZAxis, a.Z ) * Quat.FromAxisAngle( Vec3.YAxis, a.Y ) * Quat.FromAxisAngle( Vec3.XAxis, a.X );
		}
	}

	// Property-grid editors of single floats and of Vec2 values: the grid's own text editing.
	public class SingleValueEditor : UITypeEditor { }
	public class Vec2ValueEditor : UITypeEditor { }
}
