using System;
using System.IO;
using System.Threading.Tasks;

namespace ELREVIA.Installer.Utils
{
	public static class FileUtils
	{
		/// <summary>
		/// Files are deleted one after another, each with its own retries.
		/// </summary>
		public static async Task DeleteFiles(params string[] files)
		{
			foreach (var file in files)
			{
				await DeleteFile(file);
			}
		}

		public static async Task DeleteFile(string file)
		{
			if (string.IsNullOrEmpty(file))
			{
				return;
			}

			// Retry loop in case that Windows did not release the file before installation
			// This has occured on some ELREVIA Development System installations where a temp file was not released on time
			for (int i = 0; i < 10; i++)
			{
				try
				{
					File.Delete(file);
				}
				catch
				{
					await Task.Delay(250);
				}
			}
		}
	}
}
