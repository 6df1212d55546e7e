using System;
using System.Collections.Specialized;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;

namespace MLSSatelliteWVMRLibrary.MLSDownload
{
    /// <summary>
    /// Singleton that gets data from web, used by MLS downloader to download MLS data from NASA site
    /// </summary>
    public class CookieAwareWebClient : WebClient
    {
        /// <summary>
        /// Singleton object
        /// </summary>
        private static CookieAwareWebClient instance = null;

        /// <summary>
        /// Locker object
        /// </summary>
        private static readonly object padlock = new object();

        /// <summary>
        /// Lock object
        /// </summary>
        public static readonly object LockObj = new object();

        /// <summary>
        /// Cookie container
        /// </summary>
        private CookieContainer cookieContainer = new CookieContainer();

        /// <summary>
        /// Set once the sign-in post has been accepted
        /// </summary>
        private bool loggedIn = false;

        /// <summary>
        /// Constructor
        /// </summary>
        private CookieAwareWebClient() { }

        /// <summary>
        /// Get instance
        /// </summary>
        public static CookieAwareWebClient Instance
        {
            // Creation is under a lock, so concurrent first callers share one instance and one
            // cookie container.
            get
            {
                lock( padlock )
                {
                    if( instance == null )
                    {
                        instance = new CookieAwareWebClient()
                        {
                            Encoding = Encoding.UTF8,
                            Proxy = null
                        };
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Get num cookies
        /// </summary>
        public int NumCookies
        {
            get
            {
                return cookieContainer.Count;
            }
        }

        /// <summary>
        /// Get webrequest
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        protected override WebRequest GetWebRequest( Uri address )
        {
            // Every request, including the sign-in calls, gets the shared cookie container, so a
            // session cookie set at sign-in is sent on later downloads.
            WebRequest request = base.GetWebRequest( address );
            request.Proxy = null;
            // Timeout is in milliseconds: 20000 gives each request 20 seconds.
            request.Timeout = 20000;
            if( request is HttpWebRequest )
                (request as HttpWebRequest).CookieContainer = cookieContainer;
            return request;
        }


        /// <summary>
        /// Convert secure string to insecure string
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string ToInsecureString( SecureString input )
        {
            string returnValue = string.Empty;
            // The BSTR holds the password in unmanaged memory; the finally block zeroes and frees
            // it even when the copy fails.
            IntPtr ptr = Marshal.SecureStringToBSTR( input );
            try
            {
                returnValue = Marshal.PtrToStringBSTR( ptr );
            }
            finally
            {
                Marshal.ZeroFreeBSTR( ptr );
            }
            return returnValue;
        }


        /// <summary>
        /// Log into NASA Earthdata webpage
        /// </summary>
        /// <param name="earthdataUsername"></param>
        /// <param name="earthdataPassword"></param>
        public void LogIntoNASAEarthdataIfNecessary( string earthdataUsername, SecureString earthdataPassword )
        {
            // Sign-in is tried until a post is accepted; cookies left by the home page or by a
            // refused attempt do not count. A refusal (an error status) throws.
            if( !loggedIn ) //not logged in
            {
                try
                {
                    //perform login
                    var loginUrl = "https://urs.earthdata.nasa.gov/home";
                    var html = DownloadString(loginUrl);
                    var match = "name=\"authenticity_token\" value=\"";
                    // If the marker is absent, IndexOf gives -1 and tokenStart becomes the marker
                    // length minus one, so the Substring yields a wrong token or throws; either
                    // way the catch below turns it into a sign-in error.
                    var tokenStart = html.IndexOf(match) + match.Length;
                    var tokenEnd = html.IndexOf("\" />", tokenStart);
                    var authenticityToken = html.Substring(tokenStart, tokenEnd - tokenStart);

                    var values = new NameValueCollection();
                    values.Add("authenticity_token", authenticityToken);
                    values.Add("username", earthdataUsername);
                    values.Add("password", ToInsecureString( earthdataPassword ) );
                    var loginActionUrl = "https://urs.earthdata.nasa.gov/login";
                    // The token scraped from the home page has to be posted together with the
                    // credentials, so the page must be fetched first.
                    UploadValues(loginActionUrl, values);
                    loggedIn = true;
                    Thread.Sleep(50);
                }
                catch( Exception ex )
                {
                    // Only the message of the inner exception is kept; its stack trace and type
                    // are lost.
                    throw new Exception( "Could not log into earthdata system (double-check credentials): " + ex.Message );
                }
            }
        }
    }
}
