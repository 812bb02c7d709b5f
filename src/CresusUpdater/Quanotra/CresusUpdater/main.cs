/*
 * Main copies its own executable to a temporary ".exe" file, starts that copy with "-relaunched",
 * the original path and the original arguments, and exits at once. The relaunched copy reads
 * "-force-update", runs the hot fixes and builds one SoftwareUpdate per product, each with
 * HandleNewSoftwareAvailable as its callback. A background thread sends telemetry while a message
 * loop runs with no main form. When the loop ends, the settings are saved and the upload is
 * awaited. The callback decides whether a product's record is flagged for a new-version
 * notification.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using Quanotra.CresusUpdater.HotFixes;

namespace Quanotra.CresusUpdater
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			string thisAppPath = Environment.GetCommandLineArgs()[0];

			// The copy always gets "-relaunched" as its first argument, so it skips this block and
			// does not relaunch itself again.
			if (args.Length == 0 || args[0] != "-relaunched")
			{
				string tempPath = Path.GetTempFileName() + ".exe";
				byte[] alldata = File.ReadAllBytes(thisAppPath);
				File.WriteAllBytes(tempPath, alldata);


				var sb = new StringBuilder();
				sb.Append("-relaunched \"");
				sb.Append(thisAppPath);
				sb.Append("\"");
				foreach (var arg in args)
				{
					sb.Append(" \"");
					sb.Append(arg);
					sb.Append("\"");
				}

				Process.Start(tempPath, sb.ToString());
				// The original process does not wait for the copy.
				Environment.Exit(0);
			}

			// The flag is matched in any position; in the copy, the quoted original path also
			// appears among args but never equals it.
			foreach (var arg in args)
			{
				if (arg == "-force-update")
				{
					ForceUpdate = true;
				}
			}

			Debug.WriteLine("Starting from " + thisAppPath);
			Debug.WriteLine("Command line: " + Environment.CommandLine);

			HotFixExecutor.Execute();


			// Each entry is "key|display name": part 0 selects the record and part 1 becomes its
			// ProductName.
			string[] products = new string[] { 
                                                 "AV|Crésus Achats Ventes",
                                                 "Compta|Crésus Comptabilité",
                                                 "Doc|Crésus Documents",
                                                 "ETran|Crésus E-transfert",
                                                 "Fact|Crésus Facturation",
                                                 "Graphe|Crésus Graphe",
                                                 "PE|Crésus Gestion PE",
                                                 "NMC|Crésus Comptabilité NMC",
                                                 "Sal|Crésus Salaires" };
			UpdateEngine = new UpdateEngine();
			var updates = new List<SoftwareUpdate>();

			foreach (string product in products)
			{
				string[] splitProduct = product.Split('|');
				SoftwareRecord record = UpdateEngine.GetRecord(splitProduct[0], splitProduct[1]);
				record.ProductName = splitProduct[1];
				updates.Add(new SoftwareUpdate(record, HandleNewSoftwareAvailable));
			}

			// Telemetry (history files, installed products) is sent in the background; the upload
			// is waited for once the settings are saved.
			string machineId = string.Format("{0}/{1}/{2}", UpdateEngine.MachineGuid, Environment.MachineName, Environment.OSVersion.Version);
			// The thread reads the same updates list and skips those whose VersionChecker is null;
			// being a background thread, it cannot keep the process alive.
			new Thread(() =>
			{
				var collector = new TelemetryCollector();
				collector.Collect();
				TelemetryCollector.CollectSoftwares(updates.Where(update => update.VersionChecker != null), machineId);
				collector.UploadData(machineId);
			}) { IsBackground = true }.Start();

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			var form = new NotificationForm();
			// Application.Run without a form returns only when the loop is ended through
			// Application.Exit or ExitThread.
			Application.Run();
			// Saving after the loop persists the record changes made by the callbacks.
			UpdateEngine.SaveSettings();
			TelemetryCollector.WaitForUpload();
		}

		private static void HandleNewSoftwareAvailable(SoftwareUpdate update)
		{
			if (update.CheckIfDemoVersion())
				return;

			SoftwareRecord our_record = update.SoftwareRecord;
			VersionChecker our_version = update.VersionChecker;
			DateTime now = DateTime.Now;

			var newVersion = UpdateEngine.FormatVersion(our_version.NewerVersion);
			var installedVersion = UpdateEngine.FormatVersion(our_version.CurrentVersion);
			bool isNewVersion = newVersion != installedVersion;
            // True when the offered version differs from the stored one, i.e. it has not been seen
            // before.
            bool seenNewVersion = our_record.AvailableVersion != newVersion;
			// For example, a last notice six days ago gives 6 > 5, so it is reminder time;
			// WarnOnlyOnNewUpdates turns this reminder off.
			var warnTime = (now - our_record.LastNotificationDate).TotalDays > 5;
            if (UpdateEngine.WarnMode == WarnMode.WarnOnlyOnNewUpdates)
            {
                warnTime = false;
            }
			// Both versions are stored even without a notice, so the next run compares against
			// them.
			our_record.InstalledVersion = installedVersion;
			our_record.AvailableVersion = newVersion;
            if (isNewVersion && (seenNewVersion || warnTime || ForceUpdate))
            {
                our_record.ProductInstallID = update.GetInstallID();
                our_record.NotifyNewVersion = true;
                our_record.LastNotificationDate = now;
            }
		}

		/// <summary>
		/// "-d" when the user interface is in German, else "": the suffix of the localized pages.
		/// </summary>
		public static string LanguageSuffix
		{
			get
			{
				return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "-d" : "";
			}
		}

		/// <summary>
		/// The message named by the "notification-id" setting, shown once (the form then writes "*"
		/// there); null when there is none.
		/// </summary>
		public static string GetUserMessages()
		{
			string id = UpdateEngine.ReadSetting("notification-id");
			// Null means the setting is absent; "*" means the message was already shown.
			if (id == null || id == "*")
			{
				return null;
			}
			return WebReader.ReadTemplate(string.Concat("https://www.vendor.example/load/updater-message-", id, LanguageSuffix, ".txt"), exitOnError: false);
		}

		/// <summary>
		/// The vendor's notification page; null when there is none.
		/// </summary>
		public static string GetNotificationMessage()
		{
			return WebReader.ReadTemplate(string.Concat("https://www.vendor.example/load/updater-notification", LanguageSuffix, ".htm"), exitOnError: false);
		}

		public static bool ForceUpdate { get; set; }
		public static UpdateEngine UpdateEngine { get; set; }
	}
}
