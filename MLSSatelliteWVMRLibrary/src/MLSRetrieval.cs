/*
 * Runs an MLS download on a background worker and reduces the returned profiles to a per-level
 * median profile. Callers set callbacks and culture, then start a download by a time window or by
 * a center time and hour threshold. They then poll or wait for the worker to finish and read
 * MLSData. The worker replaces MLSData on each run and runs the factory under a process-wide lock.
 * It reports errors through the callbacks and leaves an empty profile list on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using MathNet.Numerics.Statistics;

namespace MLSSatelliteWVMRLibrary
{
    public class MLSRetrieval
    {
        public delegate void SetProgressDelegate(int percent);
        public delegate void DownloadFinishedDelegate();
        public delegate void ReportErrorDelegate(string errorShort, string errorFull);
        public delegate void ReportStatusDelegate(string message);

        /// <summary>
        /// Replaced with a new object at the start of each worker run, so it should be read only
        /// after the download has finished.
        /// </summary>
        public MLSCoincidentData MLSData = new MLSCoincidentData();
        public enum MLSDataServer { avdcHDF5, acdiscOPeNDAP, acdiscsciOPeNDAP, nearRealTime };

        private System.Globalization.CultureInfo culture;
        private System.ComponentModel.BackgroundWorker backgroundWorker;

        public MLSRetrieval()
        {
            Culture = System.Globalization.CultureInfo.InvariantCulture;

            // Errors and status messages go to the console until the caller assigns other
            // handlers; progress and completion have no default.
            this.ReportError = ReportErrorToConsole;
            this.ReportStatusMessage = ReportStatusToConsole;
            SetProgress = null;
            DownloadFinishedCallback = null;
        }

        private void ReportErrorToConsole(string errorShort, string errorFull)
        {
            System.Console.WriteLine(errorShort);
            System.Console.WriteLine(errorFull);
        }

        private void ReportStatusToConsole(string message)
        {
            System.Console.WriteLine(message);
        }

        /// <summary>
        /// Assigning a culture also switches the calling thread's culture; the worker reapplies it
        /// to its own thread before downloading.
        /// </summary>
        public System.Globalization.CultureInfo Culture
        {
            private get
            {
                return culture;
            }
            set
            {
                culture = value;
                System.Threading.Thread.CurrentThread.CurrentCulture = value;
                System.Threading.Thread.CurrentThread.CurrentUICulture = value;
            }
        }

        public SetProgressDelegate SetProgress { private get; set; }
        public DownloadFinishedDelegate DownloadFinishedCallback { private get; set; }
        public ReportErrorDelegate ReportError { private get; set; }
        public ReportStatusDelegate ReportStatusMessage { private get; set; }


        public void StartMLSDownloading(DateTime centerDateTime, double hourThreshold, double centerLatitude, double centerLongitude, double latThreshold, double lonThreshold,
                                MLSDataType mlsDataType, MLSVersion mlsVersion, MLSDataServer mlsDataServer, string username, SecureString password)
        {
            // The version check is made in this overload only, and it throws on the caller's
            // thread before any worker starts.
            if (mlsVersion == MLSVersion.UNKNOWN)
            {
                throw new Exception("Invalid MLS version number for download: " + mlsVersion);
            }

            // Math.Abs makes the sign of the threshold irrelevant, so a center of 12:00 with a
            // threshold of -3 or 3 gives 09:00 to 15:00.
            DateTime startDateTime = centerDateTime.AddHours(-1.0 * Math.Abs(hourThreshold));
            DateTime endDateTime = centerDateTime.AddHours(Math.Abs(hourThreshold));

            StartMLSDownloading(startDateTime, endDateTime, centerLatitude, centerLongitude, latThreshold, lonThreshold, mlsDataType, mlsVersion, mlsDataServer, username, password);
        }

        public void StartMLSDownloading(DateTime startDateTime, DateTime endDateTime, double centerLatitude, double centerLongitude, double latThreshold, double lonThreshold,
                                MLSDataType mlsDataType, MLSVersion mlsVersion, MLSDataServer mlsDataServer, string username, SecureString password)
        {
            MLSThreadParameters threadParams = new MLSThreadParameters();
            threadParams.startDateTime = startDateTime;
            threadParams.endDateTime = endDateTime;
            threadParams.centerLatitude = centerLatitude;
            threadParams.centerLongitude = centerLongitude;
            threadParams.latThreshold = latThreshold;
            threadParams.lonThreshold = lonThreshold;
            threadParams.mlsDataType = mlsDataType;
            threadParams.mlsVersion = mlsVersion;
            threadParams.mlsDataServer = mlsDataServer;
            threadParams.username = username;
            threadParams.password = password;

            // Each call makes a new worker and overwrites the field, so the finish checks below
            // see only the latest download.
            backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.RunWorkerAsync(threadParams);
        }

        public bool IsMLSDownloadingFinished()
        {
            if (backgroundWorker == null)
            {
                // False when no download has been started, so polling before a start never reports
                // that a download has finished.
                return false;
            }

            return !backgroundWorker.IsBusy;
        }

        public void WaitOnMLSDownloadFinishing()
        {
            if (backgroundWorker == null)
            {
                return;
            }
            DateTime startTimeUTC = DateTime.UtcNow;

            // Polls every 50 ms and throws after two minutes; the worker is not cancelled and
            // keeps running.
            while (backgroundWorker.IsBusy)
            {
                System.Threading.Thread.Sleep(50);

                if ((DateTime.UtcNow - startTimeUTC).TotalMinutes > 2)
                {
                    throw new Exception("MLS data thread is not responding, cancelling download");
                }
            }
        }



        class MLSThreadParameters
        {
            public DateTime startDateTime;
            public DateTime endDateTime;
            public double centerLatitude;
            public double centerLongitude;
            public double latThreshold;
            public double lonThreshold;
            public MLSDataType mlsDataType;
            public MLSVersion mlsVersion;
            public MLSDataServer mlsDataServer;
            public string username;
            public SecureString password;
        }

        /// <summary>
        /// Static, so downloads from every MLSRetrieval instance in the process go through the
        /// factory one at a time.
        /// </summary>
        private static object mlsLockObj = new object();  //Otherwise server gets hammered really hard

        private void backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // The worker runs on a pool thread, which lacks the culture set on the caller's
            // thread, so it is set again here for parsing and formatting.
            System.Threading.Thread.CurrentThread.CurrentCulture = Culture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = Culture;

            try
            {
                MLSThreadParameters threadParams = (MLSThreadParameters)e.Argument;
                ReportStatusMessage("MLS " + threadParams.mlsDataType + " data downloading from NASA server (takes a long time)...");

                MLSData = new MLSCoincidentData();
                MLSData.CenterLatitude = threadParams.centerLatitude;
                MLSData.CenterLongitude = threadParams.centerLongitude;
                MLSData.LatThreshold = threadParams.latThreshold;
                MLSData.LonThreshold = threadParams.lonThreshold;
                MLSData.StartDateTime = threadParams.startDateTime;
                MLSData.EndDateTime = threadParams.endDateTime;
                lock (mlsLockObj)
                {
                    MLSDownload.MLSDownloadFactory mlsDownloadFactory = new MLSDownload.MLSDownloadFactory(SetProgress, ReportStatusMessage, ReportError);
                    MLSData.MLSProfileList = mlsDownloadFactory.GetMLSData(threadParams.startDateTime, threadParams.endDateTime, threadParams.centerLatitude, threadParams.centerLongitude,
                        threadParams.latThreshold, threadParams.lonThreshold, threadParams.mlsDataType, threadParams.mlsVersion, threadParams.mlsDataServer, threadParams.username, threadParams.password);
                }

#region "MLS Median Calculation"
                if (MLSData.MLSProfileList.Count > 0)
                {

                    MLSData.MLSMedianValueList = new List<double>();
                    MLSData.MLSMedianPressureList = new List<double>();
                    MLSData.MLSMedianStandardDeviationList = new List<double>();

                    // The level count and the pressures come from the first profile, so every
                    // profile is assumed to share its pressure grid.
                    for (int i = 0; i < MLSData.MLSProfileList[0].PressureList.Count; i++)
                    {
                        List<double> profileSpecificValueList = new List<double>();

                        foreach (MLSProfile profile in MLSData.MLSProfileList)
                        {
                            // Only profiles whose data are final count, and within them only
                            // levels whose flag is set and whose value is not NaN.
                            if (!profile.AreDataFinal)
                            {
                                //skip this profile if it is not quality assured
                                continue;
                            }

                            double profileValue = profile.ValueList[i];

                            //pass if we have a good value and flag
                            if (profile.FlagList[i] &&
                                !Double.IsNaN(profileValue))
                            {
                                profileSpecificValueList.Add(profileValue);
                                continue;
                            }
                        }

                        //calculate median and standard deviation (use "NaN" if the list is empty)
                        double medianProfileValue = Double.NaN;
                        double standardDeviationValue = Double.NaN;
                        // A level with no usable values gets NaN for both the median and the
                        // deviation, which keeps the three median lists the same length. Example:
                        // values 3, 5 and 4 give a median of 4 and a sample standard deviation of
                        // 1.
                        if (profileSpecificValueList.Count > 0)
                        {
                            medianProfileValue = Statistics.Median(profileSpecificValueList);
                            standardDeviationValue = Statistics.StandardDeviation(profileSpecificValueList);
                        }

                        //NOTE: There is a subtle bug if the first item in the series is getting screened.  It can't currently happen, given the pressure range, but it could in the future.
                        double medianProfilePressureValue = MLSData.MLSProfileList[0].PressureList[i];

                        //Add final values the median lists (these lists should always be the same length)
                        MLSData.MLSMedianValueList.Add(medianProfileValue);
                        MLSData.MLSMedianPressureList.Add(medianProfilePressureValue);
                        MLSData.MLSMedianStandardDeviationList.Add(standardDeviationValue);
                    }

                    if (MLSData.MLSMedianPressureList.Count != MLSData.MLSProfileList[0].PressureList.Count)
                    {
                        throw new Exception("MLS median list size needs to match original profiles");
                    }

                    // The finish message is sent only when profiles were found; an empty result
                    // skips the median step silently.
                    ReportStatusMessage("MLS " + threadParams.mlsDataType + " data download finished");
                }
#endregion

                // The callback runs on the worker thread. It runs even when no profiles were
                // found, but not after an exception.
                if (DownloadFinishedCallback != null)
                {
                    DownloadFinishedCallback();
                }
            }
            catch (Exception exc)
            {
                // On failure the callback is not invoked, so callers relying on it should also
                // poll IsMLSDownloadingFinished.
                MLSData.MLSProfileList = new List<MLSProfile>();  //Make it Empty So We Don't Crash
                ReportError("MLS Download Error: " + exc.Message, exc.ToString());
            }
        }
    }
}
