// Stand-in for the engine's virtual files and directories: real files under the folders VirtualFileSystem resolves to.
using System.IO;

namespace Engine.FileSystem
{
	public static class VirtualFile
	{
		public static bool Exists( string path )
		{
			return File.Exists( VirtualFileSystem.GetRealPathByVirtual( path ) );
		}

		/// <summary>
		/// Opens the file for reading; throws when it does not exist.
		/// </summary>
		public static Stream Open( string path )
		{
			return File.OpenRead( VirtualFileSystem.GetRealPathByVirtual( path ) );
		}
	}

	public static class VirtualDirectory
	{
		public static bool Exists( string path )
		{
			return Directory.Exists( VirtualFileSystem.GetRealPathByVirtual( path ) );
		}

		/// <summary>
		/// The virtual paths of the files in the directory that match the pattern.
		/// </summary>
		public static string[] GetFiles( string path, string searchPattern )
		{
			string[] files = Directory.GetFiles( VirtualFileSystem.GetRealPathByVirtual( path ), searchPattern );
			for( int n = 0; n < files.Length; n++ )
				files[ n ] = VirtualFileSystem.GetVirtualPathByReal( files[ n ] );
			return files;
		}
	}
}
