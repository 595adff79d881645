// Stand-in for the engine's archive (package) manager: the stand-in reads loose files only, so no archive holds a file.
namespace Engine.FileSystem.Archives
{
	public class Archive
	{
		string fileName;

		public Archive( string fileName )
		{
			this.fileName = fileName;
		}

		public string FileName
		{
			get { return fileName; }
		}
	}

	public class ArchiveManager
	{
		static ArchiveManager instance = new ArchiveManager();

		public struct FileInfo
		{
			Archive archive;

			public FileInfo( Archive archive )
			{
				this.archive = archive;
			}

			public Archive Archive
			{
				get { return archive; }
			}
		}

		public static ArchiveManager Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Always false: no archives are mounted.
		/// </summary>
		public bool GetFileInfo( string virtualFileName, out FileInfo fileInfo )
		{
			fileInfo = new FileInfo();
			return false;
		}
	}
}
