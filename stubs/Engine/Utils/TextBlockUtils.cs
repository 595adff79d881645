// Stand-in for the engine's text block file helpers: reads a text block file through the virtual file system.
using System.IO;
using Engine.FileSystem;

namespace Engine.Utils
{
	public static class TextBlockUtils
	{
		/// <summary>
		/// Returns null and an error text when the file is missing or not a valid text block.
		/// </summary>
		public static TextBlock LoadFromVirtualFile( string path, out string errorString )
		{
			if( !VirtualFile.Exists( path ) )
			{
				errorString = string.Format( "File not found \"{0}\".", path );
				return null;
			}

			string text;
			using( StreamReader reader = new StreamReader( VirtualFile.Open( path ) ) )
				text = reader.ReadToEnd();

			TextBlock block = TextBlock.Parse( text, out errorString );
			if( block == null )
				errorString = string.Format( "Parsing file \"{0}\" failed: {1}", path, errorString );
			return block;
		}

		/// <summary>
		/// Logs the error (without stopping) and returns null when the file can't be read.
		/// </summary>
		public static TextBlock LoadFromVirtualFile( string path )
		{
			string errorString;
			TextBlock block = LoadFromVirtualFile( path, out errorString );
			if( block == null )
				Log.Error( errorString );
			return block;
		}
	}
}
