/*
 * Keeps one machine GUID in a one-line text file. Load reads the file under common application
 * data, or the one under per-user local application data when the common file is missing. When no
 * GUID is found, it creates one and saves it to the first of those two files that can be written.
 * MachineGuid then exposes the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Quanotra.CresusUpdater
{
	public class GlobalSettings
	{
		private readonly string path;
		private readonly string localPath;
		private Guid machineGuid;

		public GlobalSettings()
	{
	string commonFolder = Path.Combine(Environment.GetFolderPath(
		Environment.SpecialFolder.CommonApplicationData), "Quanotra");
	this.path = Path.Combine(commonFolder, "CresusUpdater (global).settings");
	string localFolder = Path.Combine(Environment.GetFolderPath(
		Environment.SpecialFolder.LocalApplicationData), "Quanotra");
	this.localPath = Path.Combine(localFolder, "CresusUpdater (global).settings");
	}

		public Guid MachineGuid
	{
	get
	{
	return this.machineGuid;
	}
	}

		/// <summary>
		/// Returns false only when no GUID was read and a new one could be saved to neither file. A
		/// read failure is traced and treated like a missing GUID.
		/// </summary>
		public bool Load()
	{
	string prefix = "machine:";
	try
	{
	if (File.Exists(this.path))
	{
	this.LoadMachineId(prefix, this.path);
	}
	else if (File.Exists(this.localPath))
	{
	this.LoadMachineId(prefix, this.localPath);
	}
	}
	catch (Exception ex)
	{
	System.Diagnostics.Trace.WriteLine("Exception: " + ex.Message);
	}
	if (this.machineGuid == Guid.Empty)
	{
	this.machineGuid = Guid.NewGuid();
	// Tries the common file first. Any failure there falls back to the per-user file.
	try
	{
	this.SaveMachineId(prefix, this.path);
	}
	catch (Exception)
	{
	try
	{
	this.SaveMachineId(prefix, this.localPath);
	}
	catch (Exception saveException)
	{
	System.Diagnostics.Trace.WriteLine("Exception: " + saveException.Message);
	// Resets the GUID so that callers see failure instead of a GUID that was never stored.
	this.machineGuid = Guid.Empty;
	}
	}
	}
	return this.machineGuid != Guid.Empty;
	}

		private void SaveMachineId(string prefix, string path)
	{
	List<string> list = new List<string>();
	list.Add(prefix + this.machineGuid.ToString());
	File.WriteAllLines(path, list.ToArray());
	}

		private void LoadMachineId(string prefix, string path)
	{
	string[] lines = File.ReadAllLines(path);
	for (int i = 0; i < lines.Length; i++)
	{
	string line = lines[i];
	// When several lines carry the prefix, the last one wins. A malformed value throws, and Load
	// catches and traces it.
	if (line.StartsWith(prefix))
	{
	this.machineGuid = new Guid(line.Substring(prefix.Length));
	}
	}
	}
	}
}
