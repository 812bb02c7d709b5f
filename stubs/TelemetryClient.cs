// Stand-in for the maker's telemetry client (Quanotra.Partout.Telemetry.Client), which no package
// registry serves. Compiled into CresusUpdater.exe; it posts the data to the update server, which
// stubs/server.py stands in for here.
using System;
using System.Net;
using System.Text;

namespace Quanotra.Partout.Telemetry.Client
{
	public static class TelemetryClient
	{
		/// <summary>
		/// Posts the data for the customer and application; true when the server took it.
		/// </summary>
		public static bool SendTelemetry(string customerCode, string application, string data)
		{
			string url = string.Concat("https://www.quanotra.example/telemetry?customer=",
				Uri.EscapeDataString(customerCode), "&app=", Uri.EscapeDataString(application));
			try
			{
				using (WebClient client = new WebClient())
				{
					client.Encoding = Encoding.UTF8;
					client.UploadString(url, data);
				}
				return true;
			}
			catch (WebException ex)
			{
				System.Diagnostics.Trace.WriteLine("Exception: " + ex.Message);
				return false;
			}
		}
	}
}
