using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quanotra.CresusUpdater;

namespace CresusUpdater 
{
    /// <summary>
    /// The <c>UpdateEngine</c> class keeps the software records of all known
    /// products and the user's warning mode, and persists them in the user
    /// settings file.
    /// </summary>
    public class UpdateEngine
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateEngine"/> class.
        /// </summary>
        public UpdateEngine()
        {
            this.records = new Dictionary<string, SoftwareRecord> ();

            //	Build the path in the user directory:
            string appUser  = Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData);
            string appQuanotra = Path.Combine (appUser, "Quanotra");
            this.settingsPath = Path.Combine (appQuanotra, "CresusUpdater.settings");

            //	Ensure that the directory exists:
            try
            {
                // Without this folder File.WriteAllLines in SaveSettings cannot create the file.
                // If the folder cannot be created, the process ends with exit code 1 before any
                // settings are read.
                if (Directory.Exists (appQuanotra) == false)
                {
                    Directory.CreateDirectory (appQuanotra);
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine ("Exception: " + ex.Message);
                System.Environment.Exit (1);
            }

            // settingsPath must already be assigned when this runs.
            this.LoadSettings ();
        }

        /// <summary>
        /// Gets or sets the warning mode.
        /// </summary>
        /// <value>
        /// The warning mode.
        /// </value>
        public WarnMode WarnMode
        {
            get
            {
                return this.warnMode;
            }
            set
            {
                this.warnMode = value;
            }
        }

        /// <summary>
        /// Loads the update settings.
        /// </summary>
        public void LoadSettings()
        {
            //	Load the settings from the file in the user data directory:
            try
            {
                // A missing file leaves no records and the default warning mode.
                if (File.Exists (this.settingsPath))
                {
                    string[] lines = File.ReadAllLines (this.settingsPath);

                    foreach (string line in lines)
                    {
                        if (line.StartsWith ("rec:"))
                        {
                            // Any exception, such as a record line with too few fields, ends the
                            // load at that line. Records and the mode read before it are kept.
                            SoftwareRecord record = SoftwareRecord.Parse(line.Substring (4));
                            // A later line with the same UrlName replaces the earlier record.
                            this.records[record.UrlName] = record;
                        }
                        else if (line.StartsWith ("warn-mode:"))
                        {
                            // Takes the text after the first colon, e.g. "warn-mode:WarnAgain"
                            // gives "WarnAgain". An unknown name throws and ends the load.
                            string mode = line.Split (':')[1];
                            this.WarnMode = (WarnMode) Enum.Parse (typeof (WarnMode), mode);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine ("Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the update settings.
        /// </summary>
        public void SaveSettings()
        {
            //	Save the settings in the file in the user data directory:
            try
            {
                List<string> lines = new List<string> ();

                // The mode line is written first, but LoadSettings accepts lines in any order.
                // Each save replaces the whole file.
                lines.Add ("warn-mode:" + this.WarnMode);

                foreach (var record in this.records.Values)
                {
                    lines.Add ("rec:" + record);
                }

                File.WriteAllLines (this.settingsPath, lines.ToArray ());
            }
            catch (System.Exception ex)
            {
                // A failed save is only traced. The caller is not told, and the previous file
                // contents remain.
                System.Diagnostics.Trace.WriteLine ("Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets a list of all software records for which the user should be notified about possible updates.
        /// </summary>
        /// <returns>
        /// The list of all software records for which a notification can be displayed.
        /// </returns>
        public IList<SoftwareRecord> GetAvailableUpdates()
        {
            //	Return the list of records for which notifications are allowed:
            var result = new List<SoftwareRecord> ();

            foreach (var record in this.records.Values)
            {
                if (record.NotifyNewVersion)
                {
                    result.Add (record);
                }
            }

            // Sorted by UrlName through SoftwareRecord.CompareTo.
            result.Sort ();
            return result;
        }

        /// <summary>
        /// Gets or creates the software record.
        /// </summary>
        /// <param name="urlName">
        /// The name of the module.
        /// </param>
        /// <returns>
        /// The software record for that module.
        /// </returns>
        public SoftwareRecord GetRecord(string urlName)
        {
            SoftwareRecord record;

            //	Find the record for the desired module name, or create a new one if
            //	it does not yet exist.

            if (this.records.TryGetValue (urlName, out record))
            {
                return record;
            }
            else
            {
                // The new record is stored at once, so SaveSettings writes it even if no version
                // is ever set on it.
                record = new SoftwareRecord
				{
					UrlName = urlName
				};

				this.records.Add (urlName, record);
                return record;
            }
        }

		/// <summary>
		/// "12.3.4.5678" gives "12.3.4". A version with three parts or fewer is returned unchanged,
		/// and null or empty is returned as is.
		/// </summary>
		public static string FormatVersion(string version)
		{
			//	Les numéros de version sont de la forme "aa.bb.cc.dddd".
			//	Ne le montre que "aa.bb.cc".
			if (string.IsNullOrEmpty (version))
			{
				return version;
			}
			var f = version.Split ('.');
			return string.Join (".", f, 0, Math.Min (3, f.Length));
		}

		/// <summary>
		/// La liste de tous les enregistrements à prendre en compte, avec le nom
		/// du module comme clé primaire.
		/// </summary>
		private readonly Dictionary<string, SoftwareRecord> records;

        /// <summary>
        /// The settings path.
        /// </summary>
        private readonly string settingsPath;

        /// <summary>
        /// The warning mode.
        /// </summary>
        private WarnMode warnMode;
    }
}
