using System;
using System.Security.Principal;

namespace Quanotra.CresusUpdater
{
	public static class ProcessHelper
	{
		/// <summary>
		/// Whether the current user belongs to the Administrators role.
		/// </summary>
		public static bool IsUserRunningAsAdmin()
		{
			var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		public static bool Is64BitOperatingSystem()
		{
			return Environment.Is64BitOperatingSystem;
		}
	}
}
