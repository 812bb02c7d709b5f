/*
 * Holds the updater's per-user state. Software records keyed by URL name and a warn mode live in
 * one settings file, and free key/value pairs live in a second, tab-separated file. The machine
 * GUID comes from GlobalSettings. The constructor makes sure the data folders exist, then loads
 * global and per-user settings. Callers look up records with GetRecord, list those to announce
 * with GetAvailableUpdates, change settings in memory and persist them with SaveSettings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Quanotra.CresusUpdater.Properties;

namespace Quanotra.CresusUpdater
{
	public class UpdateEngine
	{
		private readonly Dictionary<string, SoftwareRecord> records;
		private readonly Dictionary<string, string> moreSettings;
		private readonly string settingsPath;
		private readonly string moreSettingsPath;
		private readonly GlobalSettings globalSettings;

		public UpdateEngine()
	{
	this.records = new Dictionary<string, SoftwareRecord>();
	this.moreSettings = new Dictionary<string, string>();
	string localAppData = Folders.GetLocalAppData();
	string commonAppData = Folders.GetCommonAppData();
	this.settingsPath = Path.Combine(localAppData, "CresusUpdater.settings");
	this.moreSettingsPath = Path.Combine(localAppData, "CresusUpdater-01.settings");
	try
	{
	Folders.Ensure(localAppData);
	Folders.Ensure(commonAppData);
	}
	catch (Exception ex)
	{
	System.Diagnostics.Trace.WriteLine("Exception: " + ex.Message);
	// Without these folders the settings cannot be read or written, so the process stops with exit
	// code 1.
	Environment.Exit(1);
	}
	this.globalSettings = new GlobalSettings();
	this.LoadGlobalSettings();
	this.LoadSettings();
	}

		public WarnMode WarnMode { get; set; }

		public string LastMessageId { get; set; }

		public bool FirstTimeToday { get; set; }

		public Guid MachineGuid
	{
	get
	{
	return this.globalSettings.MachineGuid;
	}
	}

		public void LoadSettings()
	{
	try
	{
	this.FirstTimeToday = true;
	if (File.Exists(this.settingsPath))
	{
	FileInfo fileInfo = new FileInfo(this.settingsPath);
	DateTime now = DateTime.Now;
	// Day 34 of year Y maps to Y*1000+34. This value is unique per calendar day because DayOfYear
	// stays below 1000.
	int lastWriteDay = fileInfo.LastWriteTime.DayOfYear + fileInfo.LastWriteTime.Year * 1000;
	int today = now.DayOfYear + now.Year * 1000;
	this.FirstTimeToday = (lastWriteDay != today);
	string[] lines = File.ReadAllLines(this.settingsPath);
	for (int i = 0; i < lines.Length; i++)
	{
	string line = lines[i];
	if (line.StartsWith("rec:"))
	{
	SoftwareRecord softwareRecord = SoftwareRecord.Parse(line.Substring(4));
	// A later rec: line with the same URL name replaces the earlier record.
	this.records[softwareRecord.UrlName] = softwareRecord;
	}
	else if (line.StartsWith("warn-mode:"))
	{
	string value = line.Split(new char[]
	{
	':'
	})[1];
	// An unknown mode name makes Enum.Parse throw. The catch below traces it, and the rest of both
	// files stays unread.
	this.WarnMode = (WarnMode)Enum.Parse(typeof(WarnMode), value);
	}
	}
	}
	if (File.Exists(this.moreSettingsPath))
	{
	// Clearing first makes a reload replace the previous pairs. Records are not cleared and are
	// only overwritten by URL name.
	this.moreSettings.Clear();
	string[] moreLines = File.ReadAllLines(this.moreSettingsPath);
	for (int j = 0; j < moreLines.Length; j++)
	{
	string moreLine = moreLines[j];
	if (moreLine.Contains("\t"))
	{
	string[] fields = moreLine.Split(new char[]
	{
	'\t'
	});
	// Lines with no tab or with several tabs are skipped. A duplicate key keeps its last value.
	if (fields.Length == 2)
	{
	this.moreSettings[fields[0]] = fields[1];
	}
	}
	}
	}
	}
	catch (Exception ex)
	{
	System.Diagnostics.Trace.WriteLine("Exception: " + ex.Message);
	}
	}

		/// <summary>
		/// Returns null when the key is absent.
		/// </summary>
		public string ReadSetting(string key)
	{
	string result;
	this.moreSettings.TryGetValue(key, out result);
	return result;
	}

		/// <summary>
		/// Changes memory only; SaveSettings writes it to disk.
		/// </summary>
		public void WriteSetting(string key, string value)
	{
	this.moreSettings[key] = value;
	}

		public void LoadGlobalSettings()
	{
	this.globalSettings.Load();
	}

		/// <summary>
		/// A failure while writing the first file skips the second, and the failure is only traced.
		/// </summary>
		public void SaveSettings()
	{
	try
	{
	this.WriteSettings();
	this.WriteMoreSettings();
	}
	catch (Exception ex)
	{
	System.Diagnostics.Trace.WriteLine("Exception: " + ex.Message);
	}
	}

		public IList<SoftwareRecord> GetAvailableUpdates()
	{
	List<SoftwareRecord> list = new List<SoftwareRecord>();
	foreach (SoftwareRecord current in this.records.Values)
	{
	if (current.NotifyNewVersion)
	{
	list.Add(current);
	}
	}
	// Uses SoftwareRecord's default comparison.
	list.Sort();
	return list;
	}

		/// <summary>
		/// Creates and registers a record the first time a URL name is requested. The product name
		/// is overwritten on every call.
		/// </summary>
		public SoftwareRecord GetRecord(string urlName, string productName)
	{
	SoftwareRecord softwareRecord;
	if (!this.records.TryGetValue(urlName, out softwareRecord))
	{
	softwareRecord = new SoftwareRecord
	{
	UrlName = urlName
	};
	this.records.Add(urlName, softwareRecord);
	}
	softwareRecord.ProductName = productName;
	return softwareRecord;
	}

		public static string FormatVersion(string version)
	{
	if (string.IsNullOrEmpty(version))
	{
	return version;
	}
	string[] parts = version.Split(new char[]
	{
	'.'
	});
	return string.Join(".", parts, 0, Math.Min(3, parts.Length));
	}

		/// <summary>
		/// Adds each part, then multiplies by 10000, including after the last part. For example,
		/// "1.2" gives (1*10000+2)*10000 = 100020000. Non-numeric parts count as 0. "1.2.0" gives
		/// 1000200000000, so versions with different part counts land on different scales.
		/// </summary>
		public static long GetNumericVersion(string version)
	{
	string[] parts = version.Split(new char[]
	{
	'.'
	});
	long result = 0L;
	for (int i = 0; i < parts.Length; i++)
	{
	string s = parts[i];
	int value;
	if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
	{
	result += value;
	}
	result *= 10000L;
	}
	return result;
	}

		private void WriteSettings()
	{
	List<string> list = new List<string>();
	// Writes the warn mode first, then one rec: line per record, in the form LoadSettings reads
	// back.
	list.Add("warn-mode:" + this.WarnMode.ToString());
	foreach (SoftwareRecord current in this.records.Values)
	{
	list.Add("rec:" + current.ToString());
	}
	File.WriteAllLines(this.settingsPath, list.ToArray());
	}

		private void WriteMoreSettings()
	{
	List<string> list = new List<string>();
	foreach (KeyValuePair<string, string> current in this.moreSettings)
	{
	// A tab inside a key or value yields a line that LoadSettings skips on reload.
	list.Add(current.Key + "\t" + current.Value);
	}
	File.WriteAllLines(this.moreSettingsPath, list.ToArray());
	}
	}
}
