using System.Collections.Generic;

namespace Quanotra.CresusUpdater.HotFixes
{
	public static class HotFixExecutor
	{
		// This class will discover the potential hot fixes and execute them. Any crash will be
		// ignored; therefore the hot fixes may be in trouble but will not break the updater in any way.
		
		public static void Execute()
		{
			// Each fix runs in isolation. An exception skips only that fix.
			foreach (var hotFix in GetHotFixes())
			{
				try
				{
					hotFix.Execute();
				}
				catch
				{
					// We are keeping the updater safe
				}
			}
		}

		private static IEnumerable<IHotFix> GetHotFixes()
		{
			// Fixes run in the order yielded here, every time Execute is called.
			yield return new CresusSafeSettingsHotFix();
		}
	}
}
