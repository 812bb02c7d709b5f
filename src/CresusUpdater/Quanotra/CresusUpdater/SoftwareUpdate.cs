using System;
using System.Linq;
using Microsoft.Win32;

namespace Quanotra.CresusUpdater
{
    /// <summary>
    /// A <see cref="SoftwareUpdate"/> object is used to check if a software
    /// product is up to date and to notify about possible updates.
    /// </summary>
    public class SoftwareUpdate
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SoftwareUpdate"/> class.
        /// </summary>
        /// <param name="record">
        /// The software record.
        /// </param>
        /// <param name="callback">
        /// The callback.
        /// </param>
		public SoftwareUpdate(SoftwareRecord record, Action<SoftwareUpdate> callback)
			: this (GetRegistryPath (record.UrlName), record.UrlName, GetRegistryInstallID(record.UrlName), callback)
		{
			// The chained constructor, including its call to CheckUpdate, has already run when
			// this field is set.
			this.record = record;
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="SoftwareUpdate"/> class.
        /// </summary>
        /// <param name="registryPath">
        /// The registry path.
        /// </param>
        /// <param name="softUrlName">
        /// Name of the soft URL.
        /// </param>
		/// <param name="registryInstallID">
		/// The ID key under the registry path.
		/// </param>
        /// <param name="callback">
        /// The callback.
        /// </param>
        public SoftwareUpdate(string registryPath, string softUrlName, string registryInstallID, Action<SoftwareUpdate> callback)
        {
            // Unknown product names give an empty path. No check then runs and VersionChecker
            // stays null.
            if (string.IsNullOrEmpty (registryPath))
            {
                return;
            }

            // The product path goes under the local machine Quanotra key, e.g. "Cresus\Setup" for
            // "Compta".
            this.registryPath = @"HKEY_LOCAL_MACHINE\Software\Quanotra\" + registryPath;
			this.registryInstallIDKey = registryInstallID;
            // The update service name carries a "Cresus_" prefix, e.g. "Compta" becomes
            // "Cresus_Compta".
            this.softUrlName = "Cresus_" + softUrlName;

            this.callback = callback;
            this.CheckUpdate ();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the version checker.
        /// </summary>
        /// <value>
        /// The version checker.
        /// </value>
        public VersionChecker VersionChecker
        {
            get
            {
                return this.checker;
            }
        }

        /// <summary>
        /// Gets the software record.
        /// </summary>
        /// <value>
        /// The software record.
        /// </value>
        public SoftwareRecord SoftwareRecord
        {
            get
            {
                return record;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Checks for update.
        /// </summary>
        public void CheckUpdate()
        {
            string installedVersion = this.GetInstalledVersion ();

            // Registry.GetValue gives null when the key is absent and "" when the Version value is
            // absent. In either case no check starts.
            if (string.IsNullOrEmpty (installedVersion))
            {
                return;
            }

            if (installedVersion.Contains (" "))
            {
                // Only the text before the first space is sent, e.g. "11.2.3 x" gives "11.2.3".
                // CheckIfDemoVersion treats that space as the demo marker.
                installedVersion = installedVersion.Split (' ')[0];
            }

            this.checker = VersionChecker.CheckUpdate (this.softUrlName, installedVersion);
            // The callback runs on every VersionInformationChanged, not just once.
            this.checker.VersionInformationChanged += (sender, e) => this.callback (this);
        }

		/// <summary>
		/// Gets the installed version from the registry.
		/// </summary>
		public string GetInstalledVersion()
		{
			return (string) Registry.GetValue (this.registryPath, "Version", "");
		}

		public string GetInstallID()
		{
			// Products without an install ID key get "" without a registry read. A missing value
			// reads as "...".
			if (string.IsNullOrEmpty (this.registryInstallIDKey))
			{
				return "";
			}
			
			return (string) Registry.GetValue (this.registryPath, this.registryInstallIDKey, "...");
		}

        /// <summary>
        /// Checks if the demo version is installed.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the demo version is installed; otherwise, <c>false</c>.
        /// </returns>
        public bool CheckIfDemoVersion()
        {
            string version = this.GetInstalledVersion ();

            return (!string.IsNullOrEmpty (version) && version.Contains (" "));
        }

		private static string GetRegistryPath(string urlName)
		{
			// Matching here is case-sensitive, unlike GetRegistryInstallID, which lowercases the
			// name first.
			switch (urlName)
			{
				case "AV":
					return @"Crésus Achats Ventes\Setup";

				case "Compta":
					return @"Cresus\Setup";

				case "Doc":
					return @"Cresus Documents\Setup";

				case "ETran":
					return @"Cresus FTX\Setup";

				case "Fact":
					return @"Cresus Facturation\Setup";

				case "Graphe":
					return @"Cresus Graphe\Setup";

				case "PE":
					return @"Cresus Gestion PE\Setup";

				case "NMC":
					return @"CresusNMC\Setup";

				case "Sal":
					return @"Cresus Salaires\Setup";

				default:
					return "";
			}
		}

		private static string GetRegistryInstallID(string urlName)
		{
			switch (urlName.ToLowerInvariant ())
			{
				case "av":
				case "compta":
				case "etran":
				case "fact":
				case "nmc":
				case "sal":
					return "InstallID";

				case "doc":
				case "graphe":
				case "pe":
					return "ID";

				default:
					// Pas d'ID d'installation pour les autres produits
					return "";
			}
		}
        #endregion

        #region Variables

        readonly string registryPath;

		readonly string registryInstallIDKey;

        readonly string softUrlName;

        readonly Action<SoftwareUpdate> callback;

        readonly SoftwareRecord record;

		VersionChecker checker;
        #endregion

    }
}
