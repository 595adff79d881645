// Stand-in for the engine's virtual file system: virtual paths resolve against one real data folder set by the host.
using System.IO;

namespace Engine.FileSystem
{
	/// <summary>
	/// A virtual path is relative to the data folder ("Maps/Demo/Demo.map"; backslashes or
	/// slashes). A path starting with "user:" is relative to the user folder instead.
	/// </summary>
	public static class VirtualFileSystem
	{
		const string userPrefix = "user:";
		static string dataDirectory;
		static string userDirectory;

		/// <summary>
		/// Called by the host before anything is loaded. The user folder (for caches) defaults to
		/// the "User" subfolder of the data folder.
		/// </summary>
		public static void Init( string dataDirectory, string userDirectory = null )
		{
			VirtualFileSystem.dataDirectory = Path.GetFullPath( dataDirectory );
			VirtualFileSystem.userDirectory = Path.GetFullPath( userDirectory ?? Path.Combine( dataDirectory, "User" ) );
		}

		/// <summary>
		/// True for a deployed package: no caches are built then.
		/// </summary>
		public static bool Deployed { get; set; }

		public static bool IsUserDirectoryPath( string path )
		{
			return path.StartsWith( userPrefix );
		}

		public static string GetRealPathByVirtual( string path )
		{
			string root = dataDirectory;
			if( IsUserDirectoryPath( path ) )
			{
				root = userDirectory;
				path = path.Substring( userPrefix.Length );
			}
			return Path.Combine( root, path.Replace( '\\', Path.DirectorySeparatorChar ).Replace( '/',
				Path.DirectorySeparatorChar ) );
		}

		static string GetRelativePath( string root, string fullPath )
		{
			root += Path.DirectorySeparatorChar;
			return fullPath.StartsWith( root ) ? fullPath.Substring( root.Length ).Replace( '\\', '/' ) : null;
		}

		/// <summary>
		/// The virtual path (with slashes) of a real file, or null when it lies outside both folders.
		/// </summary>
		public static string GetVirtualPathByReal( string realPath )
		{
			string fullPath = Path.GetFullPath( realPath );
			string path = GetRelativePath( userDirectory, fullPath );
			if( path != null )
				return userPrefix + path;
			return GetRelativePath( dataDirectory, fullPath );
		}
	}
}
