// Stand-in for the engine's textures, pixel buffers and image files: pixels are byte arrays; nothing is drawn into them.
// Image files are written in one plain layout: width, height, pixel format, then the surfaces (length and bytes).
using System;
using System.Collections.Generic;
using System.IO;
using Engine.MathEx;
using Engine.FileSystem;

namespace Engine.Renderer
{
	/// <summary>
	/// Keeps textures in a case-insensitive name table on TextureManager.Instance: a Texture enters
	/// it under its name when constructed, and Dispose or Unload removes it. Load returns a texture
	/// already in the table. Otherwise it reads width, height and format from the file's first
	/// three 32-bit integers, and leaves them zero and Unknown when the file is shorter. GetBuffer
	/// creates pixel buffers on first request, keyed by face and mipmap, and each mip level halves
	/// the size but never goes below 1. ImageManager.Write puts a surface count ahead of the
	/// surfaces, and DDS images are written through it with their format mapped onto DXT1, DXT3 or
	/// DXT5.
	/// </summary>
	public enum PixelFormat { Unknown, L8, R8G8B8, R8G8B8A8, X8R8G8B8, FLOAT16_RGBA, DXT1, DXT3, DXT5 }

	public class Texture
	{
		public enum Type { Type2D, Cubic }

		[Flags]
		public enum Usage { Static = 1, Dynamic = 2, WriteOnly = 4, StaticWriteOnly = 5, AutoMipmap = 256, RenderTarget = 512 }

		Dictionary<int, HardwarePixelBuffer> buffers = new Dictionary<int, HardwarePixelBuffer>();

		internal Texture( string name, Type type, Vec2i size, PixelFormat format )
		{
			Name = name;
			TextureType = type;
			Size = size;
			Format = format;
			TextureManager.Instance.textures[ name ] = this;
		}

		public string Name { get; private set; }
		public Type TextureType { get; private set; }
		public Vec2i Size { get; private set; }
		public PixelFormat Format { get; private set; }

		public HardwarePixelBuffer GetBuffer( int face = 0, int mipmap = 0 )
		{
			HardwarePixelBuffer buffer;
			if( !buffers.TryGetValue( face * 100 + mipmap, out buffer ) )
			{
				buffer = new HardwarePixelBuffer( new Vec2i( Math.Max( 1, Size.X >> mipmap ), Math.Max( 1, Size.Y >> mipmap ) ), Format );
				buffers.Add( face * 100 + mipmap, buffer );
			}
			return buffer;
		}

		public void Touch()
		{
		}

		public int GetSizeInBytes()
		{
			return HardwarePixelBuffer.GetSizeInBytes( Size, Format ) * ( TextureType == Type.Cubic ? 6 : 1 );
		}

		public void Dispose()
		{
			TextureManager.Instance.textures.Remove( Name );
		}
	}

	public class TextureManager
	{
		public static readonly TextureManager Instance = new TextureManager();

		internal Dictionary<string, Texture> textures = new Dictionary<string, Texture>( StringComparer.OrdinalIgnoreCase );
		int uniqueCounter;

		public Texture Create( string name, Texture.Type type, Vec2i size, int depth, int numMipmaps, PixelFormat format,
			Texture.Usage usage )
		{
			return new Texture( name, type, size, format );
		}

		// Null when the file does not exist; the size and format come from a file in the plain image layout.
		public Texture Load( string name )
		{
			Texture texture;
			if( textures.TryGetValue( name, out texture ) )
				return texture;
			if( !VirtualFile.Exists( name ) )
				return null;
			Vec2i size = Vec2i.Zero;
			PixelFormat format = PixelFormat.Unknown;
			try
			{
				using( BinaryReader reader = new BinaryReader( VirtualFile.Open( name ) ) )
				{
					size = new Vec2i( reader.ReadInt32(), reader.ReadInt32() );
					format = (PixelFormat)reader.ReadInt32();
				}
			}
			catch( EndOfStreamException )
			{
			}
			return new Texture( name, Texture.Type.Type2D, size, format );
		}

		public void Unload( string name )
		{
			textures.Remove( name );
		}

		public string GetUniqueName( string prefix )
		{
			string name;
			do
				name = prefix + ( uniqueCounter++ ).ToString();
			while( textures.ContainsKey( name ) );
			return name;
		}
	}

	public class HardwarePixelBuffer : HardwareBuffer
	{
		RenderTexture renderTarget;
		PixelFormat format;
		Vec2i size;

		internal HardwarePixelBuffer( Vec2i size, PixelFormat format )
		{
			this.size = size;
			this.format = format;
			data = new byte[ GetSizeInBytes( size, format ) ];
		}

		internal static int GetSizeInBytes( Vec2i size, PixelFormat format )
		{
			int blocks = ( ( size.X + 3 ) / 4 ) * ( ( size.Y + 3 ) / 4 );
			switch( format )
			{
			case PixelFormat.L8: return size.X * size.Y;
			case PixelFormat.R8G8B8: return size.X * size.Y * 3;
			case PixelFormat.FLOAT16_RGBA: return size.X * size.Y * 8;
			case PixelFormat.DXT1: return blocks * 8;
			case PixelFormat.DXT3:
			case PixelFormat.DXT5: return blocks * 16;
			}
			return size.X * size.Y * 4;
		}

		public PixelBox GetCurrentLock()
		{
			return new PixelBox( this, format, size.X );
		}

		public void BlitToMemory( PixelBox destination )
		{
			Buffer.BlockCopy( data, 0, destination.buffer.data, 0, Math.Min( data.Length, destination.buffer.data.Length ) );
		}

		public RenderTexture GetRenderTarget()
		{
			if( renderTarget == null )
				renderTarget = new RenderTexture( this );
			return renderTarget;
		}
	}

	public class PixelBox
	{
		internal HardwarePixelBuffer buffer;

		internal PixelBox( HardwarePixelBuffer buffer, PixelFormat format, int rowPitch )
		{
			this.buffer = buffer;
			Format = format;
			RowPitch = rowPitch;
		}

		public PixelFormat Format { get; private set; }
		// In pixels.
		public int RowPitch { get; private set; }

		public void WriteData( int offset, byte[] data )
		{
			Buffer.BlockCopy( data, 0, buffer.data, offset, Math.Min( data.Length, buffer.data.Length - offset ) );
		}
	}

	public static class ImageManager
	{
		public static bool Save( string fileName, byte[] data, Vec2i size, int depth, PixelFormat format, int numFaces,
			int numMipmaps, out string error )
		{
			error = null;
			using( FileStream stream = new FileStream( fileName, FileMode.Create ) )
				Write( stream, size, format, new byte[][] { data } );
			return true;
		}

		internal static void Write( Stream stream, Vec2i size, PixelFormat format, byte[][] surfaces )
		{
			BinaryWriter writer = new BinaryWriter( stream );
			writer.Write( size.X );
			writer.Write( size.Y );
			writer.Write( (int)format );
			writer.Write( surfaces.Length );
			foreach( byte[] surface in surfaces )
			{
				writer.Write( surface.Length );
				writer.Write( surface );
			}
			writer.Flush();
		}
	}

	public static class DDSFormat
	{
		public class DDSImage
		{
			public enum FormatTypes { DXT1, DXT3, DXT5 }

			public class Surface
			{
				public Surface( Vec2i size, byte[] blocks )
				{
					Size = size;
					Blocks = blocks;
				}

				public Vec2i Size { get; private set; }
				public byte[] Blocks { get; private set; }
			}

			// Surfaces are the mipmap levels, largest first.
			public DDSImage( FormatTypes format, Surface[] surfaces )
			{
				Format = format;
				Surfaces = surfaces;
			}

			public FormatTypes Format { get; private set; }
			public Surface[] Surfaces { get; private set; }
		}

		public static class DDSImageManager
		{
			public static void WriteFile( Stream stream, DDSImage image )
			{
				ImageManager.Write( stream, image.Surfaces[ 0 ].Size, PixelFormat.DXT1 + (int)image.Format,
					Array.ConvertAll( image.Surfaces, delegate( DDSImage.Surface s ) { return s.Blocks; } ) );
			}
		}
	}
}
