using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace Quanotra.CresusUpdater
{
	public static class WebReader
	{
		public static string ReadTemplate(string url, bool exitOnError = true)
	{
	string text = null;
	try
	{
	text = WebReader.ReadWebContent(url);
	}
	catch (Exception ex)
	{
	System.Diagnostics.Trace.WriteLine("CresusUpdater.ReadTemplate failed:\r\n" + ex.Message);
	}
	if (string.IsNullOrEmpty(text) && exitOnError)
	{
	// Empty or failed content ends the process with code 1 unless exitOnError is false.
	Environment.Exit(1);
	}
	return text;
	}

		public static string ReadWebContent(string uri)
	{
	HttpStatusCode httpStatusCode;
	string error;
	string result = WebReader.ReadWebContent(uri, out httpStatusCode, out error);
	if (!string.IsNullOrEmpty(error))
	{
	System.Diagnostics.Trace.WriteLine("CresusUpdater.ReadWebContent failed:\r\n" + error);
	}
	return result;
	}

		/// <summary>
		/// We want to return the HTTP status code so the client can detect
		/// unauthorized errors, for example.
		/// It will also attempt a web connection with and without a proxy.
		/// </summary>
		/// <param name="uri">The URI to read.</param>
		/// <param name="statusCode">The same status code returned by WebResponse</param>
		/// <param name="detailedError">If an error occurs, the error message is given here.</param>
		/// <returns>The web content if any (no encoding found, assuming UTF-8).</returns>
		public static string ReadWebContent(string uri, out HttpStatusCode statusCode,
			out string detailedError)
	{
	string connectionMode = ErrorMessages.WithoutProxy;
	// Reported when no HTTP status is ever obtained.
	statusCode = HttpStatusCode.ServiceUnavailable;
	detailedError = "";
	try
	{
	WebRequest webRequest = WebRequest.Create(uri);
	// The first attempt bypasses any configured proxy.
	webRequest.Proxy = null;
	WebResponse webResponse;
	try
	{
	webResponse = webRequest.GetResponse();
	}
	catch (WebException ex)
	{
	HttpWebResponse httpWebResponse = ex.Response as HttpWebResponse;
	// An HTTP error response means the server was reached, so no proxy retry is made and its
	// status is returned.
	if (httpWebResponse != null)
	{
	statusCode = httpWebResponse.StatusCode;
	detailedError = connectionMode + " " + ex.Message;
	httpWebResponse.Close();
	return null;
	}
	// No HTTP response, so the request is retried once through the default system proxy. The first
	// error stays as the prefix of detailedError.
	webRequest = WebRequest.Create(uri);
	webRequest.Proxy = WebRequest.DefaultWebProxy;
	detailedError = connectionMode + " " + ex.Message + "\r\n";
	connectionMode = ErrorMessages.WithProxy;
	webResponse = webRequest.GetResponse();
	}
	using (Stream responseStream = webResponse.GetResponseStream())
	{
	// Always decoded as UTF-8, whatever charset the response declares.
	StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8);
	string content = streamReader.ReadToEnd();
	streamReader.Close();
	webResponse.Close();
	statusCode = HttpStatusCode.OK;
	detailedError = "";
	return content;
	}
	}
	catch (WebException retryException)
	{
	HttpWebResponse errorResponse = retryException.Response as HttpWebResponse;
	if (errorResponse != null)
	{
	statusCode = errorResponse.StatusCode;
	detailedError = detailedError + connectionMode + " " + retryException.Message;
	errorResponse.Close();
	}
	else
	{
	detailedError = detailedError + connectionMode + " " + retryException.Message;
	}
	}
	return null;
	}
	}
}
