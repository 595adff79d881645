// Stand-in for the engine's matrices: column-vector 3x3 and 4x4 matrices (M * v), products, inverses and conversions.
using System;

namespace Engine.MathEx
{
	public struct Mat3
	{
		// Columns: the images of the X, Y and Z axes.
		public Vec3 Item0, Item1, Item2;
		public static readonly Mat3 Identity = new Mat3( Vec3.XAxis, Vec3.YAxis, Vec3.ZAxis );

		public Mat3( Vec3 x, Vec3 y, Vec3 z ) { Item0 = x; Item1 = y; Item2 = z; }
		public Vec3 this[ int i ]
		{
			get { return i == 0 ? Item0 : ( i == 1 ? Item1 : Item2 ); }
			set { if( i == 0 ) Item0 = value; else if( i == 1 ) Item1 = value; else Item2 = value; }
		}
		public static Vec3 operator *( Mat3 m, Vec3 v ) { return m.Item0 * v.X + m.Item1 * v.Y + m.Item2 * v.Z; }
		public static Mat3 operator *( Mat3 a, Mat3 b ) { return new Mat3( a * b.Item0, a * b.Item1, a * b.Item2 ); }
		public static void Multiply( ref Mat3 a, ref Mat3 b, out Mat3 r ) { r = a * b; }
		public static Mat3 FromScale( Vec3 s ) { return new Mat3( new Vec3( s.X, 0, 0 ), new Vec3( 0, s.Y, 0 ), new Vec3( 0, 0, s.Z ) ); }
		public static void FromScale( ref Vec3 s, out Mat3 r ) { r = FromScale( s ); }

		public Mat3 GetTranspose()
		{
			return new Mat3( new Vec3( Item0.X, Item1.X, Item2.X ), new Vec3( Item0.Y, Item1.Y, Item2.Y ), new Vec3( Item0.Z, Item1.Z, Item2.Z ) );
		}

		public Quat ToQuat() { Quat q; ToQuat( out q ); return q; }
		public void ToQuat( out Quat q )
		{
			float m00 = Item0.X, m11 = Item1.Y, m22 = Item2.Z, trace = m00 + m11 + m22;
			if( trace > 0 )
			{
				float s = (float)Math.Sqrt( trace + 1 ) * 2;
				q = new Quat( ( Item1.Z - Item2.Y ) / s, ( Item2.X - Item0.Z ) / s, ( Item0.Y - Item1.X ) / s, s / 4 );
			}
			else if( m00 > m11 && m00 > m22 )
			{
				float s = (float)Math.Sqrt( 1 + m00 - m11 - m22 ) * 2;
				q = new Quat( s / 4, ( Item1.X + Item0.Y ) / s, ( Item2.X + Item0.Z ) / s, ( Item1.Z - Item2.Y ) / s );
			}
			else if( m11 > m22 )
			{
				float s = (float)Math.Sqrt( 1 + m11 - m00 - m22 ) * 2;
				q = new Quat( ( Item1.X + Item0.Y ) / s, s / 4, ( Item2.Y + Item1.Z ) / s, ( Item2.X - Item0.Z ) / s );
			}
			else
			{
				float s = (float)Math.Sqrt( 1 + m22 - m00 - m11 ) * 2;
				q = new Quat( ( Item2.X + Item0.Z ) / s, ( Item2.Y + Item1.Z ) / s, s / 4, ( Item0.Y - Item1.X ) / s );
			}
		}
	}

	public struct Mat4
	{
		// Columns; Item3 holds the translation.
		public Vec4 Item0, Item1, Item2, Item3;
		public static readonly Mat4 Identity = new Mat4( Mat3.Identity, Vec3.Zero );

		public Mat4( Mat3 m, Vec3 translation )
		{
			Item0 = new Vec4( m.Item0, 0 ); Item1 = new Vec4( m.Item1, 0 ); Item2 = new Vec4( m.Item2, 0 ); Item3 = new Vec4( translation, 1 );
		}
		public float this[ int column, int row ]
		{
			get { Vec4 c = Col( column ); return row == 0 ? c.X : ( row == 1 ? c.Y : ( row == 2 ? c.Z : c.W ) ); }
			set
			{
				Vec4 c = Col( column );
				if( row == 0 ) c.X = value; else if( row == 1 ) c.Y = value; else if( row == 2 ) c.Z = value; else c.W = value;
				if( column == 0 ) Item0 = c; else if( column == 1 ) Item1 = c; else if( column == 2 ) Item2 = c; else Item3 = c;
			}
		}
		Vec4 Col( int i ) { return i == 0 ? Item0 : ( i == 1 ? Item1 : ( i == 2 ? Item2 : Item3 ) ); }
		public static Vec4 operator *( Mat4 m, Vec4 v ) { return m.Item0 * v.X + m.Item1 * v.Y + m.Item2 * v.Z + m.Item3 * v.W; }
		public static Vec3 operator *( Mat4 m, Vec3 v )
		{
			Vec4 r = m * new Vec4( v, 1 );
			return r.ToVec3() / r.W;
		}
		public static Vec3 operator *( Vec3 v, Mat4 m ) { return m * v; }
		// The origin moves as a point, the direction as a vector.
		public static Ray operator *( Mat4 m, Ray r )
		{
			Vec3 o = m * r.Origin;
			return new Ray( o, m * ( r.Origin + r.Direction ) - o );
		}
		public Mat3 ToMat3() { return new Mat3( Item0.ToVec3(), Item1.ToVec3(), Item2.ToVec3() ); }

		public Mat4 GetInverse()
		{
			// Gauss-Jordan elimination with partial pivoting on [ M | I ].
			float[ , ] a = new float[ 4, 8 ];
			for( int r = 0; r < 4; r++ )
			{
				for( int c = 0; c < 4; c++ )
					a[ r, c ] = this[ c, r ];
				a[ r, 4 + r ] = 1;
			}
			for( int c = 0; c < 4; c++ )
			{
				int p = c;
				for( int r = c + 1; r < 4; r++ )
					if( Math.Abs( a[ r, c ] ) > Math.Abs( a[ p, c ] ) )
						p = r;
				for( int k = 0; k < 8; k++ )
				{
					float t = a[ c, k ]; a[ c, k ] = a[ p, k ]; a[ p, k ] = t;
				}
				float d = a[ c, c ];
				for( int k = 0; k < 8; k++ )
					a[ c, k ] /= d;
				for( int r = 0; r < 4; r++ )
				{
					if( r == c )
						continue;
					float f = a[ r, c ];
					for( int k = 0; k < 8; k++ )
						a[ r, k ] -= f * a[ c, k ];
				}
			}
			Mat4 result = new Mat4();
			for( int r = 0; r < 4; r++ )
				for( int c = 0; c < 4; c++ )
					result[ c, r ] = a[ r, 4 + c ];
			return result;
		}
	}
}
