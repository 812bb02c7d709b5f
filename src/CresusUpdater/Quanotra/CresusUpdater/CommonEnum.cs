/*
 * Declares result codes numbered from zero, with WebServiceError set to 10, and two warning modes.
 */
namespace Quanotra.CresusUpdater
{
	public enum ReturnCode
	{
		OK,
		NoMoreLicenses,
		NoUserID,
		NoLicense,
		ProtocollError,
		NoLicenseFile,
		QueryError,
		DataBaseConnexionError,
		DatabaseSelectionError,
		WebServiceError = 10,
	}
}

namespace Quanotra.CresusUpdater
{
	public enum WarnMode
	{
		WarnAgain,
		WarnOnlyOnNewUpdates
	}
}
