/*
 * Gathers screened MLS profiles near a location over a time window by fetching and filtering one
 * day file at a time. GetMLSData walks each calendar day from midnight of the start day up to the
 * end time, calls GetCoincidentMLSDayData for each day, and concatenates the results. For each
 * day, the day method picks a downloader by server, passes it the three callbacks, and gets the
 * full day's parallel arrays. It keeps the profile indices that pass the time, position, status,
 * quality and convergence tests, then builds one MLSProfile per kept index with converted units
 * and a pass flag for each level. A failure inside one day is reported and gives an empty list for
 * that day, and the loop moves on to later days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace MLSSatelliteWVMRLibrary.MLSDownload
{
    /// <summary>
    /// Holds the progress, status and error callbacks and hands them to whichever downloader each
    /// day uses.
    /// </summary>
    public class MLSDownloadFactory
    {
        /// <summary>
        /// Progress and status callbacks are null-checked before each call in this class.
        /// </summary>
        public MLSRetrieval.SetProgressDelegate SetProgress { get; set; }
        public MLSRetrieval.ReportStatusDelegate ReportStatusMessage { get; set; }
        public MLSRetrieval.ReportErrorDelegate ReportError { get; set; }

        public MLSDownloadFactory(MLSRetrieval.SetProgressDelegate setProgress,
            MLSRetrieval.ReportStatusDelegate reportStatusMessage, MLSRetrieval.ReportErrorDelegate reportError)
        {
            SetProgress = setProgress;
            ReportStatusMessage = reportStatusMessage;
            ReportError = reportError;
        }

        /// <summary>
        /// Returns every kept profile from every day touched by the window, in day order. If none
        /// are found, it reports an error and returns the empty list rather than throwing.
        /// </summary>
        public List<MLSProfile> GetMLSData(DateTime startDateTime, DateTime endDateTime, double centerLatitude, double centerLongitude, double latThreshold, double lonThreshold,
            MLSDataType mlsDataType, MLSVersion mlsVersion, MLSRetrieval.MLSDataServer mlsDataServer, string username, SecureString password)
        {
            // Utc and Unspecified kinds are accepted. DateTime comparison looks only at ticks, so
            // a Local time would be compared with the UTC profile times as if it were UTC.
            if (startDateTime.Kind == DateTimeKind.Local || endDateTime.Kind == DateTimeKind.Local)
            {
                throw new Exception("MLS date can't be local (probably something Jordan needs to fix in the callilng code)");
            }

            List<MLSProfile> mlsProfileList = new List<MLSProfile>();

            // The loop starts at midnight of the start day and steps one day at a time while it is
            // still at or before the end. A start at 15:00 and an end at 02:00 the next day
            // therefore fetch two day files. Year and DayOfYear roll over correctly at year end.
            DateTime dtTest = new DateTime(startDateTime.Year, startDateTime.Month, startDateTime.Day, 0, 0, 0);
            while (dtTest.CompareTo(endDateTime) <= 0)
            {
                List<MLSProfile> dayList = GetCoincidentMLSDayData(dtTest.Year, dtTest.DayOfYear, startDateTime, endDateTime, centerLatitude, centerLongitude, latThreshold, lonThreshold, mlsDataType, mlsVersion, mlsDataServer, username, password);
                mlsProfileList.AddRange(dayList);

                dtTest = dtTest.AddHours(24);
            }

            if (mlsProfileList.Count == 0)
            {
                ReportError("No MLS data found over full date/time range", "No MLS data exists from " + startDateTime.ToString("yyyy/MM/dd HH:mm:ss") + " to " +
                    endDateTime.ToString("yyyy/MM/dd HH:mm:ss") + " around " + centerLatitude + ", " + centerLongitude);
            }

            return mlsProfileList;
        }

        /// <summary>
        /// Returns the profiles from one day file that fall inside the full window and the lat/lon
        /// box and pass screening. Progress is set to 20 at entry and 100 at exit.
        /// </summary>
        private List<MLSProfile> GetCoincidentMLSDayData(int mlsYear, int mlsDayOfYear, DateTime startDateTime, DateTime endDateTime, double centerLatitude, double centerLongitude, double latThreshold, double lonThreshold,
            MLSDataType mlsDataType, MLSVersion mlsVersion, MLSRetrieval.MLSDataServer mlsDataServer, string username, SecureString password)
        {
            if (SetProgress != null) { SetProgress(20); }

            List<MLSProfile> mlsProfileList = new List<MLSProfile>();

            // Both ACDISC server values use the same downloader class, and the near-real-time one
            // also receives the Earthdata credentials. This switch is outside the try, so an
            // unsupported server throws out of GetMLSData.
            MLSDownloadAbstract mlsDownload = null;
            switch (mlsDataServer)
            {
                case MLSRetrieval.MLSDataServer.acdiscOPeNDAP:
                    mlsDownload = new MLSDownloadACDISCOPeNDAP();
                    break;
                case MLSRetrieval.MLSDataServer.acdiscsciOPeNDAP:
                    mlsDownload = new MLSDownloadACDISCOPeNDAP();
                    break;
                case MLSRetrieval.MLSDataServer.avdcHDF5:
                    mlsDownload = new MLSDownloadAVDC();
                    break;
                case MLSRetrieval.MLSDataServer.nearRealTime:
                    mlsDownload = new MLSDownloadNRT()
                    {
                        EarthdataUsername = username,
                        EarthdataPassword = password
                    };
                    break;
                default:
                    throw new Exception("Unsupported mls data server: " + mlsDataServer.ToString());
            }
            // The downloader reports through the same callbacks as the factory.
            mlsDownload.SetProgress = SetProgress;
            mlsDownload.ReportError = ReportError;
            mlsDownload.ReportStatusMessage = ReportStatusMessage;


            try
            {
                List<List<double>> l2gpValueList;
                List<DateTime> timeList;
                List<double> latitudeList, longitudeList, pressureList, statusList, qualityList, convergenceList;
                List<List<double>> precisionList;

                mlsDownload.DownloadMLSDayFullArrays(mlsYear, mlsDayOfYear, mlsDataType, mlsVersion, mlsDataServer, out l2gpValueList, out timeList, out latitudeList, out longitudeList, 
                    out pressureList, out statusList, out qualityList, out convergenceList, out precisionList);

                double minPressure, maxPressure, minQuality, maxConvergence;
                // The thresholds come from the downloader, so each server can screen with its own
                // limits for this data type and version.
                mlsDownload.GetScreeningThresholds(mlsDataType, mlsVersion, out minPressure, out maxPressure, out minQuality, out maxConvergence);

                List<int> goodIndexList = new List<int>();
                // Every per-profile list shares index i. An empty day, such as one that failed in
                // the downloader, gives no candidates.
                for (int i = 0; i < timeList.Count; i++)
                {
                    // Make sure it's in the time range
                    if (timeList[i].CompareTo(startDateTime) < 0) continue;
                    // Both ends of the time window are inclusive.
                    if (timeList[i].CompareTo(endDateTime) > 0) continue;

                    // Make sure we've got valid location info
                    if (double.IsNaN(latitudeList[i]) || Math.Abs(centerLatitude - latitudeList[i]) > latThreshold) continue;
                    // NaN positions are dropped first. Latitude uses a plain difference, while
                    // longitude goes through MLSScreener.AngleDifference before the absolute value
                    // is taken.
                    if (double.IsNaN(longitudeList[i]) || Math.Abs(MLSScreener.AngleDifference(centerLongitude, longitudeList[i])) > lonThreshold) continue;

                    // Check status field
                    if ((int)statusList[i] % 2 != 0) continue;
                    // The line above drops any odd status (lowest bit set), so 3 is dropped and 18
                    // is kept. Quality must be strictly above minQuality and convergence strictly
                    // below maxConvergence.
                    if (qualityList[i] <= minQuality) continue;
                    if (convergenceList[i] >= maxConvergence) continue;

                    goodIndexList.Add(i);
                }

                foreach (int goodIndex in goodIndexList)
                {
                    // What are the status flags?
                    int status = (int)statusList[goodIndex];
                    List<string> statusMessageList = new List<string>();
                    // The remaining bits only add messages and never reject a profile. Status 18
                    // (0x12) gets the questionable-profile warning and the high-cloud note.
                    if ((0x0002 & status) > 0)
                    {
                        statusMessageList.Add("Warning: questionable profile, see additional info");
                    }
                    if ((0x0004 & status) > 0)
                    {
                        statusMessageList.Add("Comment: see additional info");
                    }
                    if ((0x0010 & status) > 0)
                    {
                        statusMessageList.Add("Information/Warning: this profile may have been affected by high altitude clouds");
                    }
                    if ((0x0020 & status) > 0)
                    {
                        statusMessageList.Add("Information/Warning: this profile may have been affected by low altitude clouds");
                    }
                    if ((0x0040 & status) > 0)
                    {
                        statusMessageList.Add("Information: GEOS-5 a priori temperature data were unavailable for this profile");
                    }
                    if ((0x0080 & status) > 0)
                    {
                        statusMessageList.Add("Information/Bad Profile: retrieval for this phase encountered a numerical error");
                    }
                    if ((0x0100 & status) > 0)
                    {
                        statusMessageList.Add("Information/Bad Profile: too few radiances were available for good retrieval of this profile");
                    }
                    if ((0x0200 & status) > 0)
                    {
                        statusMessageList.Add("Information/Bad Profile: the task retrieving this profile crashed");
                    }

                    // Screen the pressure levels
                    List<bool> originalValuePassesBasicTestList = new List<bool>();
                    List<double> originalValueList = new List<double>();
                    List<double> l2gpPrecisionList = new List<double>();
                    // Each level of the kept profile gets its value, its precision and a pass flag
                    // that starts as true. Failed levels are flagged, not removed, so all three
                    // lists stay as long as pressureList.
                    for (int i = 0; i < pressureList.Count; i++)
                    {
                        originalValuePassesBasicTestList.Add(true);
                        originalValueList.Add(l2gpValueList[goodIndex][i]);
                        // NaN values are kept as NaN and not converted.
                        if (!double.IsNaN(originalValueList[i]))
                        {
                            if (mlsDataType == MLSDataType.Temperature)
                            {
                                // Temperature goes from kelvin to Celsius, so 250 K becomes
                                // -23.15.
                                originalValueList[i] += -273.15;
                            }
                            else if (mlsDataType == MLSDataType.SO2)
                            {
                                // SO2 is converted to ppbv. A value of 2e-9 becomes 2.
                                originalValueList[i] *= 1000000000;
                            }
                            else
                            {
                                // H2O and O3 land here: 5e-6 becomes 5.
                                originalValueList[i] *= 1000000; // need to convert to ppmv
                            }
                        }
                        l2gpPrecisionList.Add(precisionList[goodIndex][i]);

                        double _l2gpPrecision = l2gpPrecisionList[i];
                        // A negative precision fails the level for every type except SO2.
                        // Comparisons with NaN are false, so a NaN precision or pressure fails
                        // neither this test nor the next.
                        if (mlsDataType != MLSDataType.SO2 && _l2gpPrecision < 0)
                        {
                            originalValuePassesBasicTestList[i] = false;
                        }

                        double _pressure = pressureList[i];
                        // Pressure must lie within [minPressure, maxPressure], with both ends
                        // included.
                        if (_pressure < minPressure || _pressure > maxPressure)
                        {
                            originalValuePassesBasicTestList[i] = false;
                        }
                    }

                    // The near-real-time data is the only source built with areDataFinal set to
                    // false.
                    bool areDataFinal = true;
                    if (mlsDataServer == MLSRetrieval.MLSDataServer.nearRealTime)
                    {
                        areDataFinal = false;
                    }

                    // Position and time come from the kept profile index, and the pressure list is
                    // the day's shared level grid.
                    MLSProfile mlsProfile = new MLSProfile(pressureList, originalValueList, originalValuePassesBasicTestList,
                        l2gpPrecisionList, latitudeList[goodIndex], longitudeList[goodIndex], timeList[goodIndex], mlsDataType, mlsVersion,
                        statusMessageList, areDataFinal);

                    // Add it to the list
                    mlsProfileList.Add(mlsProfile);
                }

                // This status message is sent only after every profile for the day has been built.
                if (ReportStatusMessage != null) ReportStatusMessage("Downloaded MLS " + mlsDataType.ToString() + " year: " + mlsYear + " DOY: " + mlsDayOfYear);
            }
            catch (Exception ex)
            {
                // Any failure discards the profiles already built for this day, so the day adds
                // nothing. The message and the full exception text go to ReportError, and
                // GetMLSData carries on with the next day.
                mlsProfileList.Clear();
                ReportError(ex.Message, ex.ToString());
            }

            // Progress reaches 100 at the end of every day, whether it succeeded or not, and goes
            // back to 20 when the next day starts.
            if (SetProgress != null) { SetProgress(100); }

            return mlsProfileList;
        }

    }
}
