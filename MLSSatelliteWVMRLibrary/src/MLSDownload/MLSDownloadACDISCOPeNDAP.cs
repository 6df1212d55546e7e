/*
 * Downloads one day of MLS Level 2 profiles over OPeNDAP and returns them as parallel per-time
 * lists. The caller picks the server, data type and version, and these choose the dataset
 * directory and variable names. The year's catalog is parsed and cached per URL. The ID of that
 * day's granule is then found in the catalog and its ASCII rendering is fetched for nine
 * variables. Each response line becomes a named list of doubles, and fill values become NaN. The
 * result is checked for the fields it needs and for consistent sizes. On any failure the error
 * goes to ReportError and every output is set to an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Net;

namespace MLSSatelliteWVMRLibrary.MLSDownload
{
    public class MLSDownloadACDISCOPeNDAP : MLSDownloadAbstract
    {
        /// <summary>
        /// Cache of parsed catalogs keyed by full catalog URL, shared by all instances, so each
        /// year's catalog is fetched at most once per process after a successful parse.
        /// </summary>
        private static Dictionary<String, ThreddsDatasetInfo> threddsDatasets = new Dictionary<String, ThreddsDatasetInfo>();
        private static Dictionary<String, ThreddsDatasetInfo> threddsYearCatRefs = new Dictionary<String, ThreddsDatasetInfo>();

        /// <summary>
        /// Fills every out list with one day's data, where index t of the time, latitude,
        /// longitude, status, quality and convergence lists and row t of the value and precision
        /// lists describe the same profile. It does not throw; errors are reported through
        /// ReportError and leave all outputs empty.
        /// </summary>
        public override void DownloadMLSDayFullArrays(
            int mlsYear, int mlsDayOfYear, MLSDataType mlsDataType, MLSVersion mlsVersion, MLSRetrieval.MLSDataServer mlsDataServer, 
            out List<List<double>> l2gpValueList, out List<DateTime> timeList, out List<double> latitudeList, out List<double> longitudeList,
            out List<double> pressureList, out List<double> statusList, out List<double> qualityList, out List<double> convergenceList,
            out List<List<double>> precisionList)
        {
            try
            {
                string opendapServer;
                string opendapDirectory;
                // The two servers use different host and path roots; any other server value throws
                // and ends in the catch block with empty outputs.
                if (mlsDataServer == MLSRetrieval.MLSDataServer.acdiscOPeNDAP)
                {
                    opendapServer = "http://acdisc.gsfc.nasa.gov";
                    opendapDirectory = "/opendap";
                }
                else if (mlsDataServer == MLSRetrieval.MLSDataServer.acdiscsciOPeNDAP)
                {
                    opendapServer = "http://acdisc.sci.gsfc.nasa.gov";
                    opendapDirectory = "/opendap/hyrax";
                }
                else
                {
                    throw new Exception("Invalid data server for acdisc opendap download: " + mlsDataServer);
                }

                //H2O v3
                string datasetDirStr = "ML2H2O.003";
                // Defaults are the H2O version 3 names, with no prefix. The branches below
                // override them per type and version.
                string timeStr = "Time";
                string latitudeStr = "Latitude";
                string longitudeStr = "Longitude";
                string pressureStr = "Pressure";
                string valueStr = "L2gpValue";
                string precisionStr = "L2gpPrecision";
                string statusStr = "Status";
                string qualityStr = "Quality";
                string convergenceStr = "Convergence";

                // H2O version 4 prefixes every variable with the species name; O3 and Temperature
                // use prefixed names in both versions, and SO2 only in version 4.
                if (mlsVersion == MLSVersion.V4)
                {
                    //H2O v4
                    datasetDirStr = "ML2H2O.004";
                    timeStr = "H2O_Time";
                    latitudeStr = "H2O_Latitude";
                    longitudeStr = "H2O_Longitude";
                    pressureStr = "H2O_Pressure";
                    valueStr = "H2O_L2gpValue";
                    precisionStr = "H2O_L2gpPrecision";
                    statusStr = "H2O_Status";
                    qualityStr = "H2O_Quality";
                    convergenceStr = "H2O_Convergence";
                }

                if (mlsDataType == MLSDataType.O3)
                {
                    //O3 v3
                    datasetDirStr = "ML2O3.003";
                    timeStr = "O3_Time";
                    latitudeStr = "O3_Latitude";
                    longitudeStr = "O3_Longitude";
                    pressureStr = "O3_Pressure";
                    valueStr = "O3_L2gpValue";
                    precisionStr = "O3_L2gpPrecision";
                    statusStr = "O3_Status";
                    qualityStr = "O3_Quality";
                    convergenceStr = "O3_Convergence";

                    // For O3 and Temperature only the directory changes with the version, so, for
                    // example, O3 V4 reads ML2O3.004 with the same O3_ names as V3.
                    if (mlsVersion == MLSVersion.V4)
                    {
                        //O3 v4
                        datasetDirStr = "ML2O3.004";
                    }
                }
                else if (mlsDataType == MLSDataType.SO2)
                {
                    //SO2 v3
                    datasetDirStr = "ML2SO2.003";
                    timeStr = "Time";
                    latitudeStr = "Latitude";
                    longitudeStr = "Longitude";
                    pressureStr = "Pressure";
                    valueStr = "L2gpValue";
                    precisionStr = "L2gpPrecision";
                    statusStr = "Status";
                    qualityStr = "Quality";
                    convergenceStr = "Convergence";

                    if (mlsVersion == MLSVersion.V4)
                    {
                        //SO2 v4
                        datasetDirStr = "ML2SO2.004";
                        timeStr = "SO2_Time";
                        latitudeStr = "SO2_Latitude";
                        longitudeStr = "SO2_Longitude";
                        pressureStr = "SO2_Pressure";
                        valueStr = "SO2_L2gpValue";
                        precisionStr = "SO2_L2gpPrecision";
                        statusStr = "SO2_Status";
                        qualityStr = "SO2_Quality";
                        convergenceStr = "SO2_Convergence";
                    }
                }
                else if (mlsDataType == MLSDataType.Temperature)
                {
                    //Temp v3
                    datasetDirStr = "ML2T.003";
                    timeStr = "Temperature_Time";
                    latitudeStr = "Temperature_Latitude";
                    longitudeStr = "Temperature_Longitude";
                    pressureStr = "Temperature_Pressure";
                    valueStr = "Temperature_L2gpValue";
                    precisionStr = "Temperature_L2gpPrecision";
                    statusStr = "Temperature_Status";
                    qualityStr = "Temperature_Quality";
                    convergenceStr = "Temperature_Convergence";

                    if (mlsVersion == MLSVersion.V4)
                    {
                        //Temp v4
                        datasetDirStr = "ML2T.004";
                    }
                }
                else if (mlsDataType != MLSDataType.H2O)
                {
                    // Reached only for a type that is none of H2O, O3, SO2 or Temperature.
                    throw new Exception("Invalid MLS data type: " + mlsDataType);
                }

                //Base catalog - list of all days
                ThreddsDatasetInfo catalogDatasetInfo = ParseThreddsDatasetsXML(String.Format(opendapServer + opendapDirectory + "/HDF-EOS5/Aura_MLS_Level2/{0}/{1:d4}/catalog.xml",
                    datasetDirStr, mlsYear));
                // Progress is reported at 40 after the catalog and 60 after the data request, and
                // only when a SetProgress callback was set.
                if (SetProgress != null) { SetProgress(40); }

                //Find the one we need - the one that matches the flight data (year and day of year)
                string flightDateSearchStr = String.Format("{0:d4}d{1:d3}", mlsYear, mlsDayOfYear);
                // Takes the first catalog ID containing the year and zero-padded day, for example
                // year 2012, day 45 gives "2012d045"; later matches are ignored.
                int matchingDayDatasetIDIndex = catalogDatasetInfo.datasetIDs.FindIndex(y => y.Contains(flightDateSearchStr));
                if (matchingDayDatasetIDIndex < 0)
                {
                    throw new Exception("Could not locate MLS dataset matching the flight date");
                }

                //Get the entire array back as the comma separated values (ASCII GDS format) - much smaller than HDF5 format (really, really small comparatively (like 300KB(GDS),vs 20MB(HDF5)
                string urlStr = String.Format(opendapServer + catalogDatasetInfo.datasetIDs[matchingDayDatasetIDIndex] + ".ascii");
                //Constraints
                string constraintStr = "?" + valueStr + "," + timeStr + "," + latitudeStr + "," + longitudeStr + "," + pressureStr + "," +
                                        statusStr + "," + qualityStr + "," + convergenceStr + "," + precisionStr;
                // Dataset IDs are appended to the host alone, so they are expected to start with
                // the server path. Any value at or below the fill threshold passed here becomes
                // NaN in the parsed lists.
                Dictionary<String, List<double>> responses = RetrieveAndParseGDSASCIIData(urlStr + constraintStr, -999.9899902);
                if (SetProgress != null) { SetProgress(60); }

                //Check responses
                if (!responses.ContainsKey(timeStr))
                {
                    // The flat one-dimensional fields must appear under their exact variable
                    // names. A missing field throws, which makes all outputs empty.
                    throw new Exception("MLS meta data does not contain the required time field in " + urlStr);
                }
                if (!responses.ContainsKey(latitudeStr))
                {
                    throw new Exception("MLS meta data does not contain the required latitude field in " + urlStr);
                }
                if (!responses.ContainsKey(longitudeStr))
                {
                    throw new Exception("MLS meta data does not contain the required longitude field in " + urlStr);
                }
                if (!responses.ContainsKey(pressureStr))
                {
                    throw new Exception("MLS meta data does not contain the required pressure field in " + urlStr);
                }
                if (!responses.ContainsKey(statusStr))
                {
                    throw new Exception("MLS meta data does not contain the required status field in " + urlStr);
                }
                if (!responses.ContainsKey(qualityStr))
                {
                    throw new Exception("MLS meta data does not contain the required quality field in " + urlStr);
                }
                if (!responses.ContainsKey(convergenceStr))
                {
                    throw new Exception("MLS meta data does not contain the required convergence field in " + urlStr);
                }

                //Turns out we need to convert double (seconds since 1993Jan01) to date times
                timeList = new List<DateTime>();
                // Times are seconds from a fixed UTC epoch. For example, 25752 becomes 7 h 9 min
                // 12 s after that epoch's midnight. A NaN time maps to a fixed earlier placeholder
                // date so that the list stays aligned with the latitude list.
                foreach (double timeSecDouble in responses[timeStr])
                {
                    if (Double.IsNaN(timeSecDouble))
                    {
                        timeList.Add(new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                    }
                    else
                    {
                        timeList.Add(new DateTime(1993, 01, 01, 0, 0, 0, DateTimeKind.Utc).AddSeconds(timeSecDouble));
                    }
                }
                // These lists are the parsed lists themselves, handed to the caller without
                // copying.
                latitudeList = responses[latitudeStr];
                longitudeList = responses[longitudeStr];
                pressureList = responses[pressureStr];
                statusList = responses[statusStr];
                qualityList = responses[qualityStr];
                convergenceList = responses[convergenceStr];

                // The profile count comes from the latitude list; the other per-time lists are
                // checked against it further down.
                int numberOfTimes = latitudeList.Count;
                int numberOfPressures = pressureList.Count;
                if (numberOfTimes <= 0)
                {
                    throw new Exception("The nTimes MLS dimension has a count of 0 instead of the usual 3495");
                }
                // Exactly 55 pressure levels are accepted; any other grid is rejected before the
                // per-row lookups.
                if (numberOfPressures != 55)
                {
                    throw new Exception("The numter of MLS pressure levels received (" + numberOfPressures + ") is not the expected 55");
                }

                l2gpValueList = new List<List<double>>();
                precisionList = new List<List<double>>();
                //Populate precision and l2gpValue lists - one for each time throughout the day
                for (int timeIndex = 0; timeIndex < numberOfTimes; timeIndex++)
                {
                   // Each row of a two-dimensional variable arrives as its own line keyed
                   // "name[t]", for example "H2O_L2gpValue[0]", so rows are looked up one key per
                   // time index.
                   string responseElementValueStr = String.Format(valueStr + "[{0:d}]", timeIndex);
                   string responseElementPrecisionStr = String.Format(precisionStr + "[{0:d}]", timeIndex);
                   if (!responses.ContainsKey(responseElementValueStr))
                   {
                       throw new Exception("MLS meta data does not contain the required " + responseElementValueStr + " field in " + urlStr);
                   }
                   if (!responses.ContainsKey(responseElementPrecisionStr))
                   {
                       throw new Exception("MLS meta data does not contain the required " + responseElementPrecisionStr + " field in " + urlStr);
                   }

                   List<double> valuesList = responses[responseElementValueStr];
                   List<double> precisionsList = responses[responseElementPrecisionStr];

                   // Values and precisions must have the same length within each row; rows are not
                   // compared with each other here.
                   if (valuesList.Count != precisionsList.Count)
                   {
                       throw new Exception("Mismatched count between MLS values and precision values");
                   }

                   l2gpValueList.Add(valuesList);
                   precisionList.Add(precisionsList);
                }

                if (latitudeList.Count != numberOfTimes ||
                    longitudeList.Count != numberOfTimes ||
                    statusList.Count != numberOfTimes ||
                    qualityList.Count != numberOfTimes ||
                    convergenceList.Count != numberOfTimes)
                {
                    throw new Exception("MLS meta data array sizes do not match in " + urlStr);
                }

                // The row lengths are compared with the pressure count only for the first row.
                if (l2gpValueList.Count != numberOfTimes ||
                    l2gpValueList[0].Count != numberOfPressures)
                {
                    throw new Exception("MLS vmr array count mismatch");
                }

                if (precisionList.Count != numberOfTimes ||
                    precisionList[0].Count != numberOfPressures)
                {
                    throw new Exception("MLS precision array count mismatch");
                }
            }
            catch (Exception exc)
            {
                // The error is reported and the failure is not rethrown, so callers detect it by
                // finding empty lists.
                ReportError("Error downloading MLS data from ACDISC (OPeNDAP)", exc.Message);

                l2gpValueList = new List<List<double>>();
                timeList = new List<DateTime>(); 
                latitudeList = new List<double>(); 
                longitudeList = new List<double>(); 
                pressureList = new List<double>(); 
                statusList = new List<double>(); 
                qualityList = new List<double>();
                convergenceList = new List<double>();
                precisionList = new List<List<double>>();
            }

        }

        /// <summary>
        /// Result of one parsed catalog: the ID of its first dataset element and the IDs of every
        /// dataset element after it, in document order.
        /// </summary>
        private class ThreddsDatasetInfo
        {
            public string baseIDDir;
            public List<string> datasetIDs = new List<string>();
        }

        /// <summary>
        /// Fetches and parses a catalog, returning the cached result for a URL seen before. The
        /// result is cached only after a full parse, so a failed fetch is retried on the next call.
        /// </summary>
        private static ThreddsDatasetInfo ParseThreddsDatasetsXML(string url)
        {
            if (threddsDatasets.ContainsKey(url))
            {
                return threddsDatasets[url];
            }

            ThreddsDatasetInfo threddsDataset = new ThreddsDatasetInfo();

            using XmlTextReader xmlTextReader = new XmlTextReader(url);
            // DTDs are skipped and, with no resolver, the document loads no external resources
            // while it is parsed.
            xmlTextReader.DtdProcessing = DtdProcessing.Ignore;
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(xmlTextReader);

            XmlNodeList threddsElementList = xmlDocument.GetElementsByTagName("thredds:dataset");
            // The first element is the catalog's own container and each later one is a day
            // granule, so fewer than two means there is no granule to match.
            if (threddsElementList.Count < 2)
            {
                throw new Exception("Invalid number of datasets for a thredds listing of datasets");
            }

            threddsDataset.baseIDDir = ((XmlElement)threddsElementList[0]).GetAttribute("ID");
            for (int i = 1; i < threddsElementList.Count; i++)
            {
                string datasetID = ((XmlElement)threddsElementList[i]).GetAttribute("ID");
                threddsDataset.datasetIDs.Add(datasetID);
            }

            xmlTextReader.Close();
            threddsDatasets.Add(url, threddsDataset);

            return threddsDataset;
        }

        /// <summary>
        /// Runs an HTTP GET and turns each comma-separated response line into an entry keyed by its
        /// first field, with the rest parsed as doubles.
        /// </summary>
        private static Dictionary<string, List<double>> RetrieveAndParseGDSASCIIData(string urlWithConstraints, double badValue)
        {
            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(urlWithConstraints);
            // The timeout is in milliseconds, so 300000 allows five minutes for the request.
            webRequest.Timeout = 300000;
            webRequest.Proxy = null;   //We may need to setup a proxy if you leave null (which might be needed in an office env).  Using null, in a office env, can cause massive delays (10 seconds Google resolution).
            using HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();

            using StreamReader reader = new StreamReader(webResponse.GetResponseStream());
            char[] delim = new char[1] { ',' };

            Dictionary<string, List<double>> responses = new Dictionary<string, List<double>>();

            //Example output
            //ML2H2O.003.H2O_L2gpValue[3495][55], 13.864288,12.800523,9.7215967,6.789423,5.1079392,3.5852156,etc
            //ML2H2O.003.H2O_Time[3495]        25752,25752,25552,25552,25352,25352,25152,25152,etc
            //ML2H2O.003.H2O_Latitude[3495]    39.18,81.83,32.34,-62.77,-62.62,-16.74,-23.61,25.21,23.47,4.88,11.52,14.63,5.87,8.3,9.07,etc      

            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                string[] responseArray = line.Split(delim);
                
                // Lines without a comma, such as blank lines or headers, are skipped.
                if (responseArray.Length > 1)
                {
                    string key = responseArray[0];
                    List<double> values = new List<double>();

                    for (int i = 1; i < responseArray.Length; i++)
                    {
                        string responseValueStr = responseArray[i].Trim();

                        double value = Double.NaN;
                        // "nan" in any letter case becomes NaN without parsing. Other text goes
                        // through Double.Parse with the current thread culture, which the
                        // retrieval worker sets before downloading, so a comma decimal separator
                        // would split numbers apart.
                        if (responseValueStr.ToLower() != "nan")
                        {
                            value = Double.Parse(responseValueStr);
                            // Example with a threshold of -999.9899902: a value of -999.99 is
                            // below it and becomes NaN, while -999.9 is kept.
                            if (value <= badValue)
                            {
                                value = Double.NaN;
                            }
                        }

                        values.Add(value);
                    }
                    // A repeated key makes Add throw, which aborts the whole download rather than
                    // overwriting the earlier entry.
                    responses.Add(key, values);
                }
            }

            reader.Close();

            return responses;
        }

    }
}
