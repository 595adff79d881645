// Stand-in for the engine's file checksum: a 32-bit FNV-1a hash of a virtual file's bytes.
using System.IO;
using Engine.FileSystem;

namespace Engine.Utils
{
	public static class FileChecksum
	{
		/// <summary>
		/// Throws when the file can't be opened.
		/// </summary>
		public static uint CalculateVirtualFileChecksum( string virtualFileName )
		{
			uint hash = 2166136261;
			using( Stream stream = VirtualFile.Open( virtualFileName ) )
			{
				int b;
				while( ( b = stream.ReadByte() ) != -1 )
					hash = ( hash ^ (uint)b ) * 16777619;
			}
			return hash;
		}
	}
}
