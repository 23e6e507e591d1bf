// Stand-in for the Unrar library that the program was built against (not to be had here):
// only the member that TaskManager.ReleaseFile calls, handing the work on to SharpCompress.
using System;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;

namespace Unrar
{
	public class UnRarOperator
	{
		/// <summary>
		/// 把rar文件中的所有文件解压到目录
		/// </summary>
		public static void ExtractToDirectory(string rarFile, string directory, bool overwrite)
		{
			Directory.CreateDirectory(directory);
			ExtractionOptions options = new ExtractionOptions();
			options.ExtractFullPath = true;
			options.Overwrite = overwrite;
			using (RarArchive archive = RarArchive.Open(rarFile))
			{
				foreach (RarArchiveEntry entry in archive.Entries)
				{
					if (!entry.IsDirectory)
					{
						entry.WriteToDirectory(directory, options);
					}
				}
			}
		}
	}
}
