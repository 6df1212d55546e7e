/*
 * Fetches one day of near-real-time MLS Level 2 swath data for the current year over HTTP, keeps
 * the HDF5 granules in a local disk cache, and flattens them into parallel lists.
 * DownloadMLSDayFullArrays lists the year folder to confirm the requested day exists, logs in
 * through the Earthdata login form if the shared client holds no cookies, and scrapes the day
 * folder for .he5 names. It then downloads any file not already cached and reads each file's
 * geolocation and data fields in listing order. Arrays from successive files are appended, so
 * entry i of the time, latitude, longitude, status, quality and convergence lists belongs to the
 * same profile; the pressure list holds only the last file's levels. The cookie-carrying client
 * and the static cache path persist between calls, and any exception is reported and leaves every
 * output empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using System.Security;
using System.Threading;
using HDF5DotNet;
using MathNet.Numerics.LinearAlgebra.Double;

namespace MLSSatelliteWVMRLibrary.MLSDownload
{
	public class MLSDownloadNRT : MLSDownloadAbstract
	{
		/// <summary>
		/// Created on the first download and then reused, so cookies set by the login stay with
		/// every later request from this instance.
		/// </summary>
		private CookieAwareWebClient client;
		/// <summary>
		/// Write-only from outside; read only when building the login form.
		/// </summary>
		public string EarthdataUsername { private get; set; }
		/// <summary>
		/// Held as a SecureString and turned into a plain string only at the moment the login form
		/// is posted.
		/// </summary>
		public SecureString EarthdataPassword { private get; set; }
        /// <summary>
        /// Static, so all instances share it; an empty value means the path has not yet been
        /// resolved in this process.
        /// </summary>
        private static string fileCacheDirectory = "";

        /// <summary>
        /// A WebClient whose requests all share one CookieContainer. This lets the session cookie
        /// from the login carry over to the later listing and file downloads.
        /// </summary>
        private class CookieAwareWebClient : WebClient
        {
            /// <summary>
            /// NumCookies is used as the "already logged in" test: zero cookies triggers a fresh
            /// login.
            /// </summary>
            public int NumCookies { get { return cookieContainer.Count; } }
            private CookieContainer cookieContainer = new CookieContainer();

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                // With no proxy, the request goes directly to the server without a proxy lookup.
                request.Proxy = null;
                // Timeout is in milliseconds, so each request may take 20 seconds.
                request.Timeout = 20000;
                // Only HTTP requests can carry the container; any other request type is returned
                // without cookies.
                if (request is HttpWebRequest)
                {
                    (request as HttpWebRequest).CookieContainer = cookieContainer;
                }
                return request;
            }
        }

		/// <summary>
		/// Every out list is created up front, so the early returns for a wrong year or a missing
		/// day hand back empty lists rather than nulls.
		/// </summary>
		public override void DownloadMLSDayFullArrays( int mlsYear, int mlsDayOfYear, MLSDataType mlsDataType,
                                                       MLSVersion mlsVersion, MLSRetrieval.MLSDataServer mlsDataServer,
                                                       out List<List<double>> l2gpValueList, out List<DateTime> timeList,
                                                       out List<double> latitudeList, out List<double> longitudeList,
                                                       out List<double> pressureList, out List<double> statusList,
                                                       out List<double> qualityList, out List<double> convergenceList,
                                                       out List<List<double>> precisionList )
		{
			l2gpValueList  = new List<List<double>>();
			timeList        = new List<DateTime>();
			latitudeList    = new List<double>();
			longitudeList   = new List<double>();
			pressureList    = new List<double>();
			statusList      = new List<double>();
			qualityList     = new List<double>();
			convergenceList = new List<double>();
			precisionList   = new List<List<double>>();

            ReportStatusMessage("Downloading NRT MLS for day " + mlsDayOfYear + "...");
            if (SetProgress != null) { SetProgress(0); }
			
			try
			{
                // Make sure the file cache directory exists.
                if (fileCacheDirectory == "")
                {      
                    // The path is built from the per-user application-data folder plus two fixed
                    // subfolder names, and is computed only on the first call.
                    fileCacheDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                         Path.DirectorySeparatorChar +
                                         "SkySonde Processor" +
                                         Path.DirectorySeparatorChar +
                                         "MLS NRT File Cache";
                    // The directory is checked and created only while the path is first being
                    // resolved.
                    if (!Directory.Exists(fileCacheDirectory))
                    {
                        Directory.CreateDirectory(fileCacheDirectory);
                    }
                }

                // Set up the client.
                if (client == null)
                {
                    client = new CookieAwareWebClient();
                    // UTF-8 decoding applies to the HTML listings fetched with DownloadString.
                    client.Encoding = Encoding.UTF8;
                    client.Proxy = null;
                }

                // Decide if we should get data or not depending on the year.
                DateTime currTime = DateTime.UtcNow;
                // Only the current UTC year is served; any other year returns with empty outputs.
                if (mlsYear != currTime.Year)
                {
                    ReportStatusMessage("No near-real-time MLS data available for the given year");
				    return;
                }

                // Get the list of date folders (days of the year).
                
                string mlsYearString = string.Format("{0:d4}", mlsYear);  // 4 digit year, e.g. 2012
                // Zero-padded to three digits to match the server's folder names; for example day
                // 5 becomes "005" and day 175 stays "175".
                string mlsDayOfYearString = string.Format("{0:d3}", mlsDayOfYear); // 3 digit day of year, e.g. 175

                string ftpTypeDirectory = "";

                // Maps the quantity to its server product folder; a type not listed here leaves
                // the folder name empty.
                switch (mlsDataType)
                {
                    case MLSDataType.H2O:
                        ftpTypeDirectory = "ML2H2O_NRT.003";
                        break;
                    case MLSDataType.O3:
                        ftpTypeDirectory = "ML2O3_NRT.003";
                        break;
                    case MLSDataType.SO2:
                        ftpTypeDirectory = "ML2SO2_NRT.003";
                        break;
                    case MLSDataType.Temperature:
                        ftpTypeDirectory = "ML2T_NRT.003";
                        break;
                }

                List<int> dayFolders = new List<int>();

                // The year listing is fetched before any login, since the code reads it while the
                // client may still hold no cookies.
                string yearFolderWebsite = client.DownloadString("http://discnrt1.gesdisc.eosdis.nasa.gov/data/Aura_MLS_NRT/" + 
                                                                 ftpTypeDirectory + "/" + mlsYearString + "/");
                
                // Marks the start of a directory entry's link in the year listing; the folder name
                // follows it up to the closing "/\">".
                string netLoc = "<img src=\"/icons/folder.gif\" alt=\"[DIR]\"></a></td><td><a href=\"";

                int ftpFileIdx = 0;
                bool done = false;
                while (!done)
                {
                    // Each search resumes at the end of the previous match, so the scan moves
                    // forward through the page and stops when no more directory markers are found.
                    int fileLocIdx = yearFolderWebsite.IndexOf(netLoc, ftpFileIdx);

                    if (fileLocIdx < 0)
                    {
                        done = true;
                    }
                    else
                    {
                        // Get the index to the part we want.
                        fileLocIdx = fileLocIdx + netLoc.Count();

                        // Get the index to the next occurance of this part of the URL.
                        ftpFileIdx = yearFolderWebsite.IndexOf("/\">", fileLocIdx);

                        // Haven't see this error yet, but might someday.
                        if (ftpFileIdx < 0)
                        {
                            // Raised for a directory marker with no closing token; the catch below
                            // turns it into a reported error with empty outputs.
                            throw new Exception("Couldn't find the last token for parsing MLS NRT date folder names");
                        }

                        // Extract the filename.
                        String dayFolderString = yearFolderWebsite.Substring(fileLocIdx, ftpFileIdx - fileLocIdx);
                        // A link such as "175/\">" yields 175, and "005" parses to 5 so it can
                        // match a day given as 5. A non-numeric folder name makes int.Parse throw,
                        // which ends the whole download.
                        int dayFolder = int.Parse(dayFolderString);

                        // Add the day of the year to the list.
                        dayFolders.Add(dayFolder);
                        
                    }
                }
                
                // The day is served only if the year listing has a folder for it.
                if (!dayFolders.Contains(mlsDayOfYear))
                {
                    ReportStatusMessage("No near-real-time MLS data available for DOY " + mlsDayOfYear);
                    return;
                }

                // The top level server folder used to host most of the NRT MLS if not all, but now they have switch to
                // Earthdata's  NRT reprocessing chain which requires registration
                // to download this data.
                if (client.NumCookies <= 0)
                {
                    // The login page is fetched first to read the hidden authenticity token that
                    // the login form must send back.
                    string accessPoint1 = "https://urs.earthdata.nasa.gov/home";
                    string response = client.DownloadString(accessPoint1);

                    // The value starts a fixed 54 characters after the start of the hidden-input
                    // tag and ends at the next "\" />".
                    int tokenStringIdx = response.IndexOf("<input type=\"hidden\" name=\"authenticity_token\"") + 54;
                    int tokenEndingIdx = response.IndexOf("\" />", tokenStringIdx);
                    // For example, a response containing the token tag whose value is followed by
                    // "\" />" gives back just that value.
                    string tokenString = response.Substring(tokenStringIdx, tokenEndingIdx - tokenStringIdx);
               
                    // The form fields are the token, the username and the unwrapped password,
                    // posted as a URL-encoded form.
                    var values1 = new NameValueCollection();
                    values1.Add("authenticity_token", tokenString);
                    values1.Add("username", EarthdataUsername);
                    values1.Add("password", ToInsecureString(EarthdataPassword));

                    string accessPoint2 = "https://urs.earthdata.nasa.gov/login";
                    // The server's reply to the login post is ignored; success shows only as
                    // cookies stored in the client's container.
                    client.UploadValues(accessPoint2, values1);

                    // The client waits 50 ms after the login post before requesting the day
                    // listing.
                    Thread.Sleep(50);
                }
                // Get the list of data files for this day.
                
                string dayFolderWebsite = client.DownloadString("http://discnrt1.gesdisc.eosdis.nasa.gov/data/Aura_MLS_NRT/" +
                                                                 ftpTypeDirectory + "/" + mlsYearString + "/" + mlsDayOfYearString + "/");

                // Filled with bare file names taken from the day listing, in page order, which is
                // also the order the data is appended.
                List<String> ftpFileList = new List<string>();

                string splitString1 = "<tr><td valign=\"top\"><a href=\"";
                string splitString2 = "\"><img src=\"/icons/unknown.gif\"";

                // Splitting on both the link start and the closing icon markup leaves each linked
                // name as its own token, for example "...<a href=\"X.he5\"><img
                // src=\"/icons/unknown.gif\"..." gives the token "X.he5".
                string[] htmlTokens = dayFolderWebsite.Split(new string[] { splitString1, splitString2 },StringSplitOptions.None);
                foreach (string token in htmlTokens)
                {
                    // Only tokens ending in .he5 and holding no character invalid in a file name
                    // are kept. Characters such as a slash are invalid, so a kept name stays
                    // inside the cache directory when joined to it.
                    if (token.EndsWith(".he5") && token.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                    {
                        ftpFileList.Add(token);
                    }
                }

                // Run through the HDF5 files and add the data.
                int numFiles = ftpFileList.Count();
                // Counts finished files for the progress value.
                int fileCount = 0;
                foreach (String ftpFile in ftpFileList)
                {
                    // Download the data from the website and save it locally.
                    string fileLoc = fileCacheDirectory + Path.DirectorySeparatorChar + ftpFile;
                    // A file already in the cache is reused without contacting the server.
                    if (!File.Exists(fileLoc))
                    {
                        // Clean up the cache if necessary.
                        string[] cacheList = Directory.GetFiles(fileCacheDirectory);
                        // When the cache holds more than 5000 files, the first half in name order
                        // is deleted; with 5001 files, indices 0 to 2499 (5001 / 2 = 2500 files)
                        // are removed.
                        if (cacheList.Count() > 5000)
                        {
                            List<string> sortedList = new List<string>(cacheList);
                            sortedList.Sort();
                            for (int i = 0; i < sortedList.Count / 2; i++)
                            {
                                File.Delete(sortedList[i]);
                            }
                        }
                        // The client waits 20 ms before each new file download.
                        Thread.Sleep(20);
                        // The file is saved straight to its cache path, and parsing below reads it
                        // from disk.
                        client.DownloadFile("http://discnrt1.gesdisc.eosdis.nasa.gov/data/Aura_MLS_NRT/" + ftpTypeDirectory +
                                             "/" + mlsYearString + "/" + mlsDayOfYearString + "/" + ftpFile, fileLoc);
                    }

                    // Parse the file.
                    // Read in the data.

                    string dataType          = "H2O";
                    // These are the field names inside the swath; the swath group itself is named
                    // after the quantity.
                    string timeString        = "Time";
                    string latitudeString    = "Latitude";
                    string longitudeString   = "Longitude";
                    string pressureString    = "Pressure";
                    string l2GPValueString   = "L2gpValue";
                    string l2GPPErrString    = "L2gpPrecision";
                    string statusString      = "Status";
                    string qualityString     = "Quality";
                    string convergenceString = "Convergence";

                    // Picks the swath group name; any type other than the four known ones throws.
                    if (mlsDataType == MLSDataType.O3)
                    {
                        dataType = "O3";
                    }
                    else if (mlsDataType == MLSDataType.SO2)
                    {
                        dataType = "SO2";
                    }
                    else if (mlsDataType == MLSDataType.Temperature)
                    {
                        dataType = "Temperature";
                    }
                    else if (mlsDataType != MLSDataType.H2O)
                    {
                        throw new Exception("Invalid MLS data type: " + mlsDataType.ToString());
                    }

                    // Get the number of times (profiles) and levels.
                    H5.Open();
                    // The file is opened read-only; the file and each dataset are closed after
                    // their read so handles do not pile up across files.
                    H5FileId h5File = H5F.open(fileLoc, H5F.OpenMode.ACC_RDONLY);
                    H5DataSetId nTimesSet  = H5D.open(h5File, "/HDFEOS/SWATHS/" + dataType + "/nTimes");
                    // The number of profiles comes from the element count of the nTimes dimension
                    // dataset, and the number of pressure levels likewise from nLevels. These two
                    // counts size every array below.
                    int numTimes = H5S.getSimpleExtentNPoints( H5D.getSpace( nTimesSet ) );
                    H5D.close(nTimesSet);
                    H5DataSetId nLevelsSet = H5D.open(h5File, "/HDFEOS/SWATHS/" + dataType + "/nLevels");
                    int numLevels = H5S.getSimpleExtentNPoints( H5D.getSpace(nLevelsSet ) );
                    H5D.close(nLevelsSet);

                    // Latitude
                    H5DataSetId latSet = H5D.open(h5File, "/HDFEOS/SWATHS/" + dataType + "/Geolocation Fields/" + latitudeString);
                    // Latitude, longitude, time, status, quality and convergence hold one value
                    // per profile, so they are sized numTimes.
                    float[] latArray = new float[numTimes];
                    H5D.read(latSet, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT),
                             new H5Array<float>(latArray));
                    H5D.close(latSet);
                    // Values are read as 32-bit floats and widened to double before being appended
                    // after the earlier files' values.
                    latitudeList.AddRange(Array.ConvertAll(latArray, x => (double)x));

                    // Longitude
                    H5DataSetId lonSet = H5D.open(h5File, "/HDFEOS/SWATHS/" + dataType + "/Geolocation Fields/" + longitudeString);
                    float[] lonArray = new float[numTimes];
                    H5D.read(lonSet, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT),
                             new H5Array<float>(lonArray));
                    H5D.close(lonSet);
                    longitudeList.AddRange(Array.ConvertAll(lonArray, x => (double)x));

                    // Time (in seconds after Jan 1 1993, so convert to DateTime)
                    H5DataSetId timeSet = H5D.open(h5File, "/HDFEOS/SWATHS/" + dataType + "/Geolocation Fields/" + timeString);
                    double[] timeArray = new double[numTimes];
                    H5D.read(timeSet, new H5DataTypeId(H5T.H5Type.NATIVE_DOUBLE),
                             new H5Array<double>(timeArray));
                    H5D.close(timeSet);
                    // Time values count seconds from the 1993 epoch; for example 86400 becomes
                    // exactly one day after the epoch.
                    foreach (double time in timeArray)
                    {
                        if (double.IsNaN(time))
                        {
                            // A NaN time is replaced by a fixed 1900 date, so the time list keeps
                            // one entry per profile and stays aligned with the other lists.
                            timeList.Add(new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                        }
                        else
                        {
                            timeList.Add(new DateTime(1993, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(time));
                        }
                    }

                    // Pressure
                    H5DataSetId pressureSet = H5D.open(h5File, "/HDFEOS/SWATHS/" + dataType + "/Geolocation Fields/" + pressureString);
                    // Pressure has one value per level, not per profile.
                    float[] pressureArray = new float[numLevels];
                    H5D.read(pressureSet, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT),
                             new H5Array<float>(pressureArray));
                    H5D.close(pressureSet);
                    var pressureDims = new List<double>(Array.ConvertAll(pressureArray, x => (double)x ));
                    if (pressureDims.Count() != numLevels)
                    {
                        throw new Exception("Num NRT MLS levels parsed does not match dimension");
                    }
                    // The pressure list is replaced rather than appended, so after the loop it
                    // holds the levels of the last file read.
                    pressureList = pressureDims;


                    // Precision (not order for this)
                    H5DataSetId precisionSet = H5D.open(h5File, "/HDFEOS/SWATHS/" + dataType + "/Data Fields/" + l2GPPErrString);
                    // Read as a [profile, level] block; for example 240 profiles by 55 levels
                    // fills 13200 floats in row order before Array2DToList appends it.
                    float[,] precisionArray = new float[numTimes, numLevels];
                    H5D.read(precisionSet, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT),
                             new H5Array<float>(precisionArray));
                    H5D.close(precisionSet);
                    precisionList.AddRange(Array2DToList(precisionArray));

                    // Status
                    H5DataSetId statusSet = H5D.open(h5File, "/HDFEOS/SWATHS/" + dataType + "/Data Fields/" + statusString);
                    // Status is read as native integers and then widened to double to fit the
                    // shared list type.
                    int[] statusArray = new int[numTimes];
                    H5D.read(statusSet, new H5DataTypeId(H5T.H5Type.NATIVE_INT),
                             new H5Array<int>(statusArray));
                    H5D.close(statusSet);
                    statusList.AddRange(Array.ConvertAll(statusArray, x => (double)x));

                    // Quality
                    H5DataSetId qualitySet = H5D.open(h5File, "/HDFEOS/SWATHS/" + dataType + "/Data Fields/" + qualityString);
                    float[] qualityArray = new float[numTimes];
                    H5D.read(qualitySet, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT),
                             new H5Array<float>(qualityArray));
                    H5D.close(qualitySet);
                    qualityList.AddRange(Array.ConvertAll(qualityArray, x => (double)x));

                    // Convergence
                    H5DataSetId convergenceSet = H5D.open(h5File, "/HDFEOS/SWATHS/" + dataType + "/Data Fields/" + convergenceString);
                    float[] convergenceArray = new float[numTimes];
                    H5D.read(convergenceSet, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT),
                             new H5Array<float>(convergenceArray));
                    H5D.close(convergenceSet);
                    convergenceList.AddRange(Array.ConvertAll(convergenceArray, x => (double)x));

                    // L2GPValue
                    H5DataSetId l2GPValueSet = H5D.open(h5File, "/HDFEOS/SWATHS/" + dataType + "/Data Fields/" + l2GPValueString);
                    // The retrieved values use the same [profile, level] layout as the precision
                    // block.
                    float[,] l2gpValueArray = new float[numTimes,numLevels];
                    H5D.read(l2GPValueSet, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT),
                             new H5Array<float>(l2gpValueArray));
                    H5D.close(l2GPValueSet);
                    l2gpValueList.AddRange(Array2DToList(l2gpValueArray));

                    // All done with this file.  Close it and move on to the next.
                    H5F.close(h5File);
                    // Closes the library opened before this file's reads, so every file starts
                    // with a fresh Open.
                    H5.Close();
                    ++fileCount;
                    // Integer percent of files done; with 3 files the values are 33, 66 and 100.
                    int progress = (int)(((float)fileCount / numFiles) * 100);
                    // Tell the main GUI thread to do updating.
                    // We only need to update every 2% or so.
                    if (progress % 2 == 0)
                    {
                        if (SetProgress != null) { SetProgress(progress); }
                    }

                }  // end for each file name

                // Sent even if the loop reported nothing, including when the day folder listed no
                // .he5 files.
                if (SetProgress != null) { SetProgress(100); }
                // The count reported is the number of entries in the value list.
                ReportStatusMessage("Finished downloading NRT MLS for day " + mlsDayOfYear + ", " + l2gpValueList.Count() + " data points found");
            } // end of try
			catch(Exception ex)
			{
				// The message passes only the exception text to the reporting hook.
				ReportError("Error downloading Near-Real-Time MLS data", ex.Message);
                // Closing the library also closes the file and dataset a failed read left open.
                H5.Close();
                // Every output is replaced with an empty list, so a caller never receives data
                // from a partly read day.
                l2gpValueList  = new List<List<double>>();
                timeList        = new List<DateTime>();
                latitudeList    = new List<double>();
                longitudeList   = new List<double>();
                pressureList    = new List<double>();
                statusList      = new List<double>();
                qualityList     = new List<double>();
                convergenceList = new List<double>();
                precisionList   = new List<List<double>>();
            }
        }


        /// <summary>
        /// Supplies screening limits by quantity. The defaults set first are the H2O values, and
        /// each other known type overrides all four limits.
        /// </summary>
        public override void GetScreeningThresholds( MLSDataType mlsDataType, MLSVersion mlsVersion,
                                                     out double pressureMin, out double pressureMax,
                                                     out double qualityThreshold, out double convergenceThreshold )
        {
            // The pressure limits use the same units as the file's pressure field; H2O keeps the
            // range 1 to 122, a quality limit of 0 and a convergence limit of 3.0.
            pressureMin          =   1;
            pressureMax          = 122;
            qualityThreshold     =   0;
            convergenceThreshold = 3.0;

            if (mlsDataType == MLSDataType.O3)
            {
                pressureMin = 0.1;  pressureMax = 261;
                qualityThreshold = 0.4;
                convergenceThreshold = 1.20;
            }
            else if (mlsDataType == MLSDataType.SO2)
            {
                pressureMin = 10;  pressureMax = 215;
                qualityThreshold = 0;
                convergenceThreshold = 1.8;
            }
            else if (mlsDataType == MLSDataType.Temperature)
            {
                pressureMin = 1.0;  pressureMax = 215;
                qualityThreshold = 0.6;
                convergenceThreshold = 1.1;
            }
            else if (mlsDataType != MLSDataType.H2O)
            {
                throw new Exception("Invalid MLS data type: " + mlsDataType.ToString());
            }
        }
        
        // Convert a SecureString to an insecure string for local processing.
        private string ToInsecureString(SecureString input)
        {
                string returnValue = string.Empty;
                // The secret is copied into an unmanaged BSTR, read back as a managed string, and
                // then the unmanaged copy is zeroed and freed.
                IntPtr ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(input);
                try
                {
                        returnValue = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(ptr);
                }
                finally
                {
                    // Runs even if reading the BSTR throws, so the unmanaged copy is always wiped.
                    System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }
    }
}
