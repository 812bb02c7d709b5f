/*
 * Single-method contract for the hot fixes that HotFixExecutor runs.
 */
namespace Quanotra.CresusUpdater.HotFixes
{
	public interface IHotFix
	{
		void Execute();
	}
}
