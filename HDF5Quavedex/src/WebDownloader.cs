/*
 * Downloads one URL to a local file in a single blocking call, creating the file or overwriting an
 * existing one.
 */
using System;
using System.IO;
using System.Net;

namespace QuavedexLib
{
	public static class WebDownloader
	{
		//Fetch a URL and write its bytes to localFile; timeoutMs is in milliseconds
		public static void DownloadHTTPBinaryFile(string url, string localFile, int timeoutMs)
		{
			HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			// A null proxy sends the request straight to the host and ignores any system proxy
			// setting.
			httpWebRequest.Proxy = null;
			httpWebRequest.Timeout = timeoutMs;
			using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
			using (Stream responseStream = httpWebResponse.GetResponseStream())
			using (FileStream fileStream = new FileStream(localFile, FileMode.Create, FileAccess.Write))
			{
				responseStream.CopyTo(fileStream);
			}
		}
	}
}
