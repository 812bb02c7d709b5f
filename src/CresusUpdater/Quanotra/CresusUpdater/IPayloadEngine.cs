/*
 * Contract for an engine given a parent process and path, then run.
 */
namespace Quanotra.CresusUpdater
{
	public interface IPayloadEngine
	{
		void SetParentProcess(System.Diagnostics.Process process, string path);
		void Execute();
	}
}
