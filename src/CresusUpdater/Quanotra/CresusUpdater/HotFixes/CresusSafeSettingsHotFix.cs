using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Quanotra.CresusUpdater.HotFixes
{
	// Fix the Crésus Safe credential host in its settings file.
	//
	// Technical solution: this code replaces the credential lines that start with the "www" host
	// with the "ftp" host in the settings file.
	//
	// Special steps: Crésus Safe stores a "SIGN" line at the end of the settings file, which is a
	// SHA512 hash of the entire content. We must update that hash so Crésus Safe still accepts
	// the file.

	public class CresusSafeSettingsHotFix : IHotFix
	{
		/// <summary>
		/// The file is rewritten only when it exists, some CRED line changes, and the stored SIGN
		/// value matches the current contents.
		/// </summary>
		public void Execute()
		{
			
			string settingsPath = Path.Combine(Folders.GetAppData(), "Crésus Safe", "cryptobackup-settings.ini");

			if (File.Exists(settingsPath) == true)
			{
				string[] linesInFile = File.ReadAllLines(settingsPath, Encoding.Default);

				StringBuilder fileContents = new StringBuilder();

				string readSignature = "";

				var newLines = new List<string>();
				var hasChanged = false;
				foreach (var line in linesInFile)
				{
					if (line.StartsWith("SIGN:"))
					{
						// Store the signature for later, it is the last line in the file
						readSignature = line.Substring(5);
						continue;
					}
					else if (line.StartsWith("CRED:www.quanotra.ch"))
					{
						// Substring(8) drops "CRED:www", so only the host's leading "www" becomes
						// "ftp".
						newLines.Add("CRED:ftp" + line.Substring(8));
						hasChanged = true;
					}
					else
					{
						newLines.Add(line);
					}

					// The verification input skips the SIGN line and empty lines, each line
					// followed by "\n".
					if (line.Length > 0)
					{
						fileContents.Append(line);
						fileContents.Append("\n");
					}
				}

				if (!hasChanged)
				{
					return;
				}

				String verifyString = fileContents.ToString();

				// A file whose current signature does not verify is left untouched.
				if (ComputeSignature(verifyString) == readSignature)
				{
					// Compute the new signature over the same lines as the verification and add it
					verifyString = string.Join("\n", newLines.FindAll(line => line.Length > 0)) + "\n";
					var signature = ComputeSignature(verifyString);
					newLines.Add("SIGN:" + signature);

					// Construct the output string and prepare to write it back to the file
					var stringToWrite = string.Join("\n", newLines) + "\n";

					// Write to the file
					File.SetAttributes(settingsPath, FileAttributes.Normal);

					File.Delete(settingsPath);

					File.WriteAllText(settingsPath, stringToWrite, Encoding.Default);
				}
			}
		}

		private static string ComputeSignature(string text)
		{
			// Mimic the signature process from Crésus Safe
			using (var hash = SHA512.Create())
			{
				var bytes = Encoding.UTF8.GetBytes(text);

				// SHA-512 of the UTF-8 bytes, Base64-encoded (88 characters).
				return Convert.ToBase64String(hash.ComputeHash(bytes));
			}
		}
	}
}
