// Replacement for the SubFileSystem library, which is not in this repository: time stamps are
// the seconds since 1970-01-01 UTC, as int.
using System;

namespace Galvira.SubFileSystem
{
	public static class SubUtil
	{
		static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static int GetTimeStamp()
		{
			return ConvertDateTime(DateTime.UtcNow);
		}

		public static Guid GenerateGUID()
		{
			return Guid.NewGuid();
		}

		public static DateTime ConvertTimeStamp(int nTimeStamp)
		{
			return EPOCH.AddSeconds(nTimeStamp);
		}

		public static int ConvertDateTime(DateTime tDateTime)
		{
			return (int)(tDateTime.ToUniversalTime() - EPOCH).TotalSeconds;
		}
	}
}
