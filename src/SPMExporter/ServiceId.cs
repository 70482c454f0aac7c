/*
 * Maps each storage target to a fixed integer id and a name; negative ids mean no cloud, and the
 * names match those given to CloudFactory.Create and reported by the connected cloud.
 */
namespace SPMExporter
{
	public static class ServiceId
	{
		public const int None = -1;
		public const int FileExport = -2;
		public const int Dropbox = 0;
		public const int Telekom = 1;
		public const int Microsoft = 2;
		public const int Google = 3;
		public const int Magenta = 4;
        public const int Dropbox2 = 5;

        /// <summary>
        /// An unknown id yields an empty string, which callers treat as invalid.
        /// </summary>
        public static string GetName(int iServiceId)
		{
			switch (iServiceId){
                case None: return "NONE";
                case FileExport: return "FILEEXPORT";
                case Dropbox: return "Dropbox";
                case Telekom: return "Telekom";
                case Microsoft: return "Microsoft";
                case Google: return "Google";
                case Magenta: return "Magenta";
                case Dropbox2: return "Dropbox2";
                default: return "";
            }
		}
	}
}
