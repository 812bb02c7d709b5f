using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Quanotra.Partout.Telemetry.Client;

namespace Quanotra.CresusUpdater
{
	/// <summary>
	/// Reads the *.history files from the local History folder into one payload and uploads it. It
	/// also uploads the list of installed products. UploadData releases a static semaphore that
	/// WaitForUpload blocks on.
	/// </summary>
	public class TelemetryCollector
	{
		private readonly List<HistoryInfo> infos;

		public TelemetryCollector()
	{
	this.infos = new List<TelemetryCollector.HistoryInfo>();
	}

		/// <summary>
		/// Wait a bit so the telemetry upload request has a chance to complete if we exit from the updater now.
		/// </summary>
		public static void WaitForUpload()
	{
		// The semaphore starts at zero, so this returns once UploadData has released it, or after
		// 10 seconds when no upload ends by then.
		TelemetryCollector.semaphore.WaitOne(TimeSpan.FromSeconds(10));
	}

		/// <summary>
		/// Collects and aggregates the telemetry data from the history pseudo-folder.
		/// </summary>
		public void Collect()
		{
			try
			{
				string historyFolderPath =
					Path.Combine(Folders.GetLocalAppData(), "History");

				string[] files = Directory.GetFiles(historyFolderPath, "*.history");

				foreach (string file in files)
				{
					this.TryCollectHistory(file);
				}
			}
			catch (Exception exception)
			{
				System.Diagnostics.Trace.WriteLine(exception.Message);
			}
		}

		/// <summary>
		/// Uploads the collected telemetry data and delete the local history files if successful.
		/// If there is no telemetry data, it will not do anything. The method will attempt to delete
		/// historical files that are over 90 days old whether the data collected was successfully
		/// uploaded or not.
		/// </summary>
		public void UploadData(string machineId)
	{
		string payload = this.GetPayload();
		// The customer code is the text before the first '/'. A machineId without '/' is used
		// whole.
		string customerCode = machineId.Split(new char[]
		{
		'/'
		})[0];
		// An empty payload sends nothing and deletes no history file, but the semaphore is still
		// released.
		if (payload.Length > 0)
		{
		if (TelemetryClient.SendTelemetry(customerCode, "updater", payload))
		{
		this.DeleteHistory();
		}
		else
		{
		this.DeleteOldHistory();
		}
		}
		// Reached on every normal return, so a waiting WaitForUpload wakes even when nothing was
		// sent.
		TelemetryCollector.semaphore.Release();
		}

		/// <summary>
		/// Upload the list of installed products. The goal is to be able to map
		/// Crésus Factures installations to newer products, e.g. Crésus RC and Crésus Compta.
		/// </summary>
		public static void CollectSoftwares(IEnumerable<SoftwareUpdate> updates,
			string machineId)
	{
	StringBuilder stringBuilder = new StringBuilder();
	// machineId must hold at least three '/'-separated parts (customer, machine, os), or the
	// indexing below throws.
	string[] parts = machineId.Split(new char[]
	{
	'/'
	});
	string customerCode = parts[0];
	string machine = TelemetryCollector.SanitizeField(parts[1]);
	// For example, "win10" with UI culture fr-CH and culture de-CH gives "win10:fr-CH:de-CH". ':'
	// and '-' survive SanitizeField.
	string os = TelemetryCollector.SanitizeField(string.Format("{0}:{1}:{2}", parts[2],
		CultureInfo.CurrentUICulture.Name, CultureInfo.CurrentCulture.Name));
	// Every attribute value is either sanitized or built only from digits, 'x' and ';', so no
	// quote or angle bracket reaches the XML.
	stringBuilder.AppendFormat(
		"<InstalledProducts machine=\"{0}\" os=\"{1}\" scr=\"{2}\" sys=\"{3}\">", new object[]
	{
	machine,
	os,
	TelemetryCollector.GetScreenInfo(),
	TelemetryCollector.GetSystemBits()
	});
	foreach (SoftwareUpdate current in updates)
	{
	string mnemonic = TelemetryCollector.SanitizeField(
		current.SoftwareRecord.UrlName.ToLower());
	string version = TelemetryCollector.SanitizeField(current.VersionChecker.CurrentVersion);
	string installId = TelemetryCollector.SanitizeField(current.GetInstallID());
	stringBuilder.AppendFormat("<Product type=\"{0}\" ver=\"{1}\" lic=\"{2}\"/>",
		mnemonic, version, installId);
	}
	stringBuilder.Append("</InstalledProducts>");
	TelemetryClient.SendTelemetry(customerCode, "updater", stringBuilder.ToString());
	}

		private string GetPayload()
	{
	StringBuilder stringBuilder = new StringBuilder();
	// The same lock guards the Add in TryCollectHistory.
	lock (this.infos)
	{
	foreach (TelemetryCollector.HistoryInfo current in this.infos)
	{
	stringBuilder.Append(current.Data);
	}
	}
	return stringBuilder.ToString();
	}

		private void DeleteHistory()
	{
	lock (this.infos)
	{
	foreach (TelemetryCollector.HistoryInfo current in this.infos)
	{
	try
	{
	File.Delete(current.Path);
	}
	catch (Exception ex)
	{
	System.Diagnostics.Trace.WriteLine(ex.Message);
	}
	}
	}
	}

		private void DeleteOldHistory()
	{
	try
	{
	string[] files = Directory.GetFiles(Path.Combine(Folders.GetLocalAppData(), "History"),
		"*.history");
	DateTime utcNow = DateTime.UtcNow;
	for (int i = 0; i < files.Length; i++)
	{
	string file = files[i];
	DateTime creationTimeUtc = File.GetCreationTimeUtc(file);
	if ((utcNow - creationTimeUtc).TotalDays > 90.0)
	{
	File.Delete(file);
	}
	}
	}
	catch (Exception ex)
	{
	System.Diagnostics.Trace.WriteLine(ex.Message);
	}
	}

		private void TryCollectHistory(string path)
	{
	string data = TelemetryCollector.ReadData(path);
	// Null or empty data (unreadable file or no FileDescription) is skipped. A path already
	// collected is not added again, so repeated Collect calls do not duplicate the payload.
	if (!string.IsNullOrEmpty(data) && this.infos.FindIndex(x => x.Path == path) < 0)
	{
	lock (this.infos)
	{
	this.infos.Add(new TelemetryCollector.HistoryInfo(path, data));
	}
	}
	}

		private static string ReadData(string path)
	{
	try
	{
	// Whitespace is collapsed first, so the header test and the "<File name=" search see
	// single-spaced text. RemoveFileName passes a null from RemoveXmlHeader through.
	return TelemetryCollector.RemoveFileName(
		TelemetryCollector.RemoveXmlHeader(
			TelemetryCollector.SanitizeData(File.ReadAllText(path, Encoding.UTF8))));
	}
	catch (Exception ex)
	{
	System.Diagnostics.Trace.WriteLine(ex.Message);
	return null;
	}
	}

		private static string RemoveXmlHeader(string xml)
	{
	// Drops everything before the FileDescription element. Text not ending with its closing tag
	// yields null. EndsWith works because SanitizeData trims trailing whitespace.
	int start = xml.IndexOf("<FileDescription ver");
	if (start < 0 || !xml.EndsWith("</FileDescription>"))
	{
	return null;
	}
	return xml.Substring(start);
	}

		/// <summary>
		/// Removes the file names since they contain a SHA256 of the file path,
		/// i.e. they would not be useful for our telemetry analysis.
		/// </summary>
		/// <example>
		/// Transforms `&lt;File name="103dc9f3e141adbc72e4bd4c8bacabd1fb47ead4f9..."&gt;` to `&lt;File&gt;`.
		/// </example>
		private static string RemoveFileName(string xml)
	{
	if (xml == null)
	{
	return xml;
	}
	while (true)
	{
	string marker = "<File name=";
	int index = xml.IndexOf(marker);
	if (index < 0)
	{
	break;
	}
	string head = xml.Substring(0, index);
	// Expects the name value in double quotes. The tail starts after the closing quote, so `<File
	// name="ab12"/>` becomes `<File/>`.
	string tail = xml.Substring(xml.IndexOf('"', index + marker.Length + 1) + 1);
	xml = head + "<File" + tail;
	}
	return xml;
	}

		/// <summary>
		/// Collapses whitespace runs to one space and drops whitespace at the start, at the end and
		/// around , / ; &lt; = &gt; outside quotes. Example: `&lt;a  x = "p  q" &gt;` becomes
		/// `&lt;a x="p q"&gt;`.
		/// </summary>
		private static string SanitizeData(string data)
	{
	StringBuilder stringBuilder = new StringBuilder();
	bool afterSeparator = true;
	bool insideQuotes = false;
	for (int i = 0; i < data.Length; i++)
	{
	char c = data[i];
	if (char.IsWhiteSpace(c))
	{
	if (!afterSeparator)
	{
	stringBuilder.Append(' ');
	afterSeparator = true;
	}
	}
	else
	{
	afterSeparator = false;
	if (c == '"')
	{
	insideQuotes = !insideQuotes;
	}
	if (!insideQuotes)
	{
	switch (c)
	{
	case ',':
	case '/':
	case ';':
	case '<':
	case '=':
	case '>':
		afterSeparator = true;
		break;
	}
	}
	// Removes the space written before a separator.
	if (afterSeparator && stringBuilder.Length > 0 && stringBuilder[stringBuilder.Length - 1] == ' ')
	{
	stringBuilder.Length--;
	}
	stringBuilder.Append(c);
	}
	}
	if (stringBuilder.Length > 0 && stringBuilder[stringBuilder.Length - 1] == ' ')
	{
	stringBuilder.Length--;
	}
	return stringBuilder.ToString();
	}

		/// <summary>
		/// Keeps only letters, digits and - . * : /. For example, "12.3 (b)" becomes "12.3b". Null
		/// gives an empty string.
		/// </summary>
		private static string SanitizeField(string field)
	{
	if (field == null)
	{
	return "";
	}
	StringBuilder stringBuilder = new StringBuilder();
	for (int i = 0; i < field.Length; i++)
	{
	char c = field[i];
	if (char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '*' || c == ':' || c == '/')
	{
	stringBuilder.Append(c);
	}
	}
	return stringBuilder.ToString();
	}

		private static string GetScreenInfo()
	{
	StringBuilder stringBuilder = new StringBuilder();
	Screen[] allScreens = Screen.AllScreens;
	for (int i = 0; i < allScreens.Length; i++)
	{
	Screen screen = allScreens[i];
	if (stringBuilder.Length > 0)
	{
	stringBuilder.Append(";");
	}
	// Two monitors give, for example, "1920x1080;1280x1024".
	stringBuilder.AppendFormat("{0}x{1}", screen.Bounds.Width, screen.Bounds.Height);
	}
	return stringBuilder.ToString();
	}

		private static string GetSystemBits()
	{
	if (!ProcessHelper.Is64BitOperatingSystem())
	{
	return "32";
	}
	return "64";
	}

		/// <summary>
		/// Initial count 0, maximum 100. A release past the maximum throws SemaphoreFullException.
		/// </summary>
		private static readonly Semaphore semaphore = new Semaphore(0, 100);

		private class HistoryInfo
		{
			private readonly string path;
			private readonly string data;

			public HistoryInfo(string path, string data)
		{
		this.path = path;
		this.data = data;
		}

			public string Path
		{
		get
		{
		return this.path;
		}
		}

			public string Data
		{
		get
		{
		return this.data;
		}
		}
		}
	}
}
