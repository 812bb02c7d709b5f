namespace Quanotra.CresusUpdater
{
	/// <summary>
	/// The words WebReader puts before the error of each connection attempt.
	/// </summary>
	public static class ErrorMessages
	{
		public const string WithoutProxy = "Without proxy:";
		public const string WithProxy = "With proxy:";
	}
}
