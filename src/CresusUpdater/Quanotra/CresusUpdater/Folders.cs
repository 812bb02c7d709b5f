using System;
using System.IO;

namespace Quanotra.CresusUpdater
{
	/// <summary>
	/// The "Quanotra" folders under the user's and the machine's application data.
	/// </summary>
	public static class Folders
	{
		public static string GetLocalAppData()
		{
			return Folders.GetQuanotraFolder(Environment.SpecialFolder.LocalApplicationData);
		}

		public static string GetCommonAppData()
		{
			return Folders.GetQuanotraFolder(Environment.SpecialFolder.CommonApplicationData);
		}

		public static string GetAppData()
		{
			return Folders.GetQuanotraFolder(Environment.SpecialFolder.ApplicationData);
		}

		/// <summary>
		/// Creates the folder if it does not exist yet.
		/// </summary>
		public static void Ensure(string path)
		{
			Directory.CreateDirectory(path);
		}

		private static string GetQuanotraFolder(Environment.SpecialFolder folder)
		{
			return Path.Combine(Environment.GetFolderPath(folder), "Quanotra");
		}
	}
}
