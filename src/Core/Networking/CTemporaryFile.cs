using System;
using System.IO;
using Brimeto.Core;

namespace Core.Networking
{
	// A scratch file for data too large to keep in memory.
	public class CTemporaryFile
	{
		// Opens a read/write stream over a new temporary file. The file is deleted when the
		// stream is closed.
		public static Result Create(out Stream oStream)
		{
			try
			{
				string sPath = Path.GetTempFileName();
				oStream = new FileStream(sPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 8192, FileOptions.DeleteOnClose);
				return Result.Success;
			}
			catch (System.Exception oException)
			{
				oStream = null;
				return Result.FromException(oException);
			}
		}
	}
}
