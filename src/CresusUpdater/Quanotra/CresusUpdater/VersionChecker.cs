using System;
using System.Net;

namespace Quanotra.CresusUpdater
{
    /// <summary>
    /// A <see cref="VersionChecker"/> object asks the update server for the
    /// newest version of a software product, without blocking the caller.
    /// </summary>
    public class VersionChecker
    {
        /// <summary>
        /// Starts the check for the specified software and returns at once;
        /// <see cref="VersionInformationChanged"/> is raised when the server answered.
        /// </summary>
        /// <param name="softwareName">
        /// The name of the software on the update server, e.g. "Cresus_Compta".
        /// </param>
        /// <param name="currentVersion">
        /// The installed version.
        /// </param>
        /// <returns>
        /// The version checker.
        /// </returns>
        public static VersionChecker CheckUpdate(string softwareName, string currentVersion)
        {
            var checker = new VersionChecker ();
            checker.CurrentVersion = currentVersion;

            var client = new WebClient ();
            client.DownloadStringCompleted += checker.HandleDownloadStringCompleted;
            client.DownloadStringAsync (new Uri (string.Concat ("https://www.quanotra.example/updates?software=", Uri.EscapeDataString (softwareName), "&version=", Uri.EscapeDataString (currentVersion))));

            return checker;
        }

        /// <summary>
        /// Gets the version that was checked.
        /// </summary>
        public string CurrentVersion { get; private set; }

        /// <summary>
        /// Gets the newest version known to the update server, once it answered.
        /// </summary>
        public string NewerVersion { get; private set; }

        /// <summary>
        /// Occurs when the update server's answer arrived.
        /// </summary>
        public event EventHandler VersionInformationChanged;

        private void HandleDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            ((WebClient) sender).Dispose ();

            if (e.Error != null || e.Cancelled)
            {
                System.Diagnostics.Trace.WriteLine ("Exception: " + (e.Error == null ? "cancelled" : e.Error.Message));
                return;
            }

            this.NewerVersion = e.Result.Trim ();

            var handler = this.VersionInformationChanged;
            if (handler != null)
            {
                handler (this, EventArgs.Empty);
            }
        }
    }
}
