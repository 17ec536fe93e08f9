namespace WebDedip_vASP
{
	public sealed class DedipFileManager
	{
		private static readonly DedipFileManager instance = new DedipFileManager();

		// Explicit static constructor to tell C# compiler
		// not to mark type as beforefieldinit
		static DedipFileManager(){}
		private DedipFileManager(){}
		public static DedipFileManager GetInstance() { return instance; }

		public static bool SaveFile()
		{
			return true;
		}

		public static void DownloadFile()
		{
            
		}

		public static void DeleteFile()
		{
			
		}
	}
}
