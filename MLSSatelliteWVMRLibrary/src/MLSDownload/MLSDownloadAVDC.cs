/*
 * Fetches one day of MLS level-2 data for a chosen species and version from an HTTP archive, keeps
 * the HDF5 file in a local disk cache, and reads its swath datasets into parallel lists. The
 * single override first builds the year directory URL and the swath group name from the data type
 * and version. It then scans the directory listing for the file whose name ends with the requested
 * day of year, downloads it only if it is not already cached, and reads it through the HDF5
 * library. The cache directory is a static field shared by all instances and set on first use. Any
 * failure is reported and every out list comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using HDF5DotNet;
using QuavedexLib;

namespace MLSSatelliteWVMRLibrary.MLSDownload
{
    /// <summary>
    /// Downloader for the avdcHDF5 server; the factory creates a new instance for each day it
    /// requests.
    /// </summary>
    public class MLSDownloadAVDC : MLSDownloadAbstract
    {
        /// <summary>
        /// Empty means not yet set. The first call points it at a folder under the user's
        /// application data directory and creates the folder, and later calls in the same process
        /// reuse it.
        /// </summary>
        private static string fileCacheDirectory = "";

        #region MLSDownloadAbstract overrides

        /// <summary>
        /// Time, latitude, longitude, status, quality and convergence get one entry per profile,
        /// and pressure gets one entry per level. The value and precision lists get one row per
        /// profile with one entry per level. All of them share the profile index that the factory
        /// screens by.
        /// </summary>
        public override void DownloadMLSDayFullArrays(int mlsYear, int mlsDayOfYear, MLSDataType mlsDataType,
            MLSVersion mlsVersion, MLSRetrieval.MLSDataServer mlsDataServer,
            out List<List<double>> l2gpValueList, out List<DateTime> timeList,  out List<double> latitudeList,
            out List<double> longitudeList, out List<double> pressureList,      out List<double> statusList,
            out List<double> qualityList, out List<double> convergenceList,     out List<List<double>> precisionList)
        {
            try
            {
                // Only avdcHDF5 is handled here. Any other server throws, and the catch turns that
                // into empty lists and an error report.
                if (mlsDataServer != MLSRetrieval.MLSDataServer.avdcHDF5)
                {
                    throw new Exception("Invalid data server for AVDC HDF5 download");
                }

                // Ensure that the file cache thing is initialized
                if (fileCacheDirectory == "")
                {
                    fileCacheDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                        Path.DirectorySeparatorChar + "SkySonde Processor" + Path.DirectorySeparatorChar + "MLS File Cache";
                    if (!Directory.Exists(fileCacheDirectory))
                    {
                        Directory.CreateDirectory(fileCacheDirectory);
                    }
                }

                // Version V4 selects the V04 directory; every other version falls back to V03.
                string path = "V03";
                if (mlsVersion == MLSVersion.V4)
                {
                    path = "V04";
                }
                // H2O is the default. Each branch below replaces the species folder and the swath
                // group name together. The d4 format pads the year to four digits, so 2021 gives a
                // URL ending in /2021/.
                string uri = string.Format("https://avdc.gsfc.nasa.gov/pub/data/satellite/Aura/MLS/{0}/L2GP/H2O/{1:d4}/", path, mlsYear);
                string dataFieldName = "H2O";
                string timeName = "Time";
                string latitudeName = "Latitude";
                string longitudeName = "Longitude";
                string pressureName = "Pressure";
                string valueName = "L2gpValue";
                string precisionName = "L2gpPrecision";
                string statusName = "Status";
                string qualityName = "Quality";
                string convergenceName = "Convergence";

                if (mlsDataType == MLSDataType.O3)
                {
                    uri = string.Format("https://avdc.gsfc.nasa.gov/pub/data/satellite/Aura/MLS/{0}/L2GP/O3/{1:d4}/", path, mlsYear);
                    dataFieldName = "O3";
                }
                else if (mlsDataType == MLSDataType.SO2)
                {
                    uri = string.Format("https://avdc.gsfc.nasa.gov/pub/data/satellite/Aura/MLS/{0}/L2GP/SO2/{1:d4}/", path, mlsYear);
                    dataFieldName = "SO2";
                }
                else if (mlsDataType == MLSDataType.Temperature)
                {
                    uri = string.Format("https://avdc.gsfc.nasa.gov/pub/data/satellite/Aura/MLS/{0}/L2GP/Temperature/{1:d4}/", path, mlsYear);
                    dataFieldName = "Temperature";
                }
                else if (mlsDataType != MLSDataType.H2O)
                {
                    // Any type other than the four handled here throws before any network access.
                    throw new Exception("Invalid MLS data type: " + mlsDataType.ToString());
                }


                // Get the filename that we want to download
                List<string> fileNameList = new List<string>();
                // The directory listing is fetched with the default proxy turned off and a 20000
                // ms (20 s) timeout.
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpWebRequest.Proxy = null;
                httpWebRequest.Timeout = 20000;
                using HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream());
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    // Only file rows of the listing start with this prefix. Splitting such a row
                    // on double quotes gives the pieces '<img src=', '/img/text.png', ' alt=', '[
                    // ]', '> <a href=', and then the href value, so the file name is at index 5.
                    if (line.StartsWith("<img src=\"/img/text.png\" alt=\"[   ]\"> <a href=\""))
                    {
                        string[] parts = line.Split(new string[] { "\"" }, StringSplitOptions.None);
                        if (parts.Length >= 6)
                        {
                            string filename = parts[5].Trim();
                            // Only names ending in .he5 are collected.
                            if (filename.EndsWith(".he5"))
                            {
                                fileNameList.Add(filename);
                            }
                        }
                    }
                }
                sr.Close();

                // The day of year is padded to three digits, so day 5 looks for names ending in
                // d005.he5. Find returns the first listed name with that ending, or null.
                string searchStr = string.Format("d{0:d3}.he5", mlsDayOfYear);
                string fileName = fileNameList.Find(x => x.EndsWith(searchStr));

                // If no name matches, this throws, and the catch turns it into an error report and
                // empty lists.
                if (fileName == null)
                {
                    throw new Exception("Could not find MLS data for " + mlsYear + " day " + mlsDayOfYear);
                }

                // Is it already in the cache?
                string downloadedFileName = fileCacheDirectory + Path.DirectorySeparatorChar + fileName;
                // A cached file with the same name is used as it is, with no new download.
                if (!File.Exists(downloadedFileName))
                {
                    // Manage the cache (we'll keep around 500 files maximum)
                    string[] cachedFiles = Directory.GetFiles(fileCacheDirectory);
                    // Pruning runs only before a new download and only when more than 500 files
                    // are present. The paths are sorted by name and the first half is deleted, so
                    // 501 files lose 250 (501/2 in integer division).
                    if (cachedFiles.Count() > 500)
                    {
                        List<string> cachedFilesList = new List<string>(cachedFiles);
                        cachedFilesList.Sort();
                        for (int i = 0; i < cachedFilesList.Count/2; i++)
                        {
                            File.Delete(cachedFilesList[i]);
                        }
                    }

                    // Download the file
                    WebDownloader.DownloadHTTPBinaryFile(uri + fileName, downloadedFileName, 20000);
                }

                // The library is opened before any file call and closed after the reads, or in the
                // catch if something fails. The version line goes to the console.
                H5.Open();
                Console.WriteLine(H5.Version.Major + "." + H5.Version.Minor + "." + H5.Version.Release);
                H5FileId fileId = H5F.open(downloadedFileName, H5F.OpenMode.ACC_RDONLY);

                // Find the number of time/profile values
                H5DataSetId dataSetId;
                int _nTimes;
                // nTimes and nLevels are dimension datasets. Their point counts give the number of
                // profiles and of pressure levels, and every buffer below is sized from them.
                dataSetId = H5D.open(fileId, "/HDFEOS/SWATHS/" + dataFieldName + "/nTimes");
                _nTimes = H5S.getSimpleExtentNPoints(H5D.getSpace(dataSetId));
                H5D.close(dataSetId);

                int _nLevels;
                dataSetId = H5D.open(fileId, "/HDFEOS/SWATHS/" + dataFieldName + "/nLevels");
                _nLevels = H5S.getSimpleExtentNPoints(H5D.getSpace(dataSetId));
                H5D.close(dataSetId);

                // Latitude
                dataSetId = H5D.open(fileId, "/HDFEOS/SWATHS/" + dataFieldName + "/Geolocation Fields/" + latitudeName);
                // Each read fills a float buffer, which is then widened to double for the output
                // list.
                float[] latitudeArr = new float[_nTimes];
                H5D.read(dataSetId, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT), new H5Array<float>(latitudeArr));
                H5D.close(dataSetId);
                latitudeList = new List<double>(Array.ConvertAll(latitudeArr, x => (double)x));

                // Longitude
                dataSetId = H5D.open(fileId, "/HDFEOS/SWATHS/" + dataFieldName + "/Geolocation Fields/" + longitudeName);
                float[] longitudeArr = new float[_nTimes];
                H5D.read(dataSetId, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT), new H5Array<float>(longitudeArr));
                H5D.close(dataSetId);
                longitudeList = new List<double>(Array.ConvertAll(longitudeArr, x => (double)x));

                // Time
                dataSetId = H5D.open(fileId, "/HDFEOS/SWATHS/" + dataFieldName + "/Geolocation Fields/" + timeName);
                double[] _timeArr = new double[_nTimes];
                H5D.read(dataSetId, new H5DataTypeId(H5T.H5Type.NATIVE_DOUBLE), new H5Array<double>(_timeArr));
                H5D.close(dataSetId);
                timeList = new List<DateTime>();
                foreach (double _t in _timeArr)
                {
                    // Time is stored as seconds from the fixed UTC epoch used below, so 86400 is
                    // one day after it. A NaN time is replaced by the earlier fixed UTC date, so
                    // the list still has one entry per profile.
                    if (double.IsNaN(_t))
                    {
                        timeList.Add(new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                    }
                    else
                    {
                        timeList.Add(new DateTime(1993, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_t));
                    }
                }

                // Pressure
                dataSetId = H5D.open(fileId, "/HDFEOS/SWATHS/" + dataFieldName + "/Geolocation Fields/" + pressureName);
                // Pressure is sized by levels, not profiles, because one pressure grid serves
                // every profile in the file.
                float[] pressureArr = new float[_nLevels];
                H5D.read(dataSetId, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT), new H5Array<float>(pressureArr));
                H5D.close(dataSetId);
                pressureList = new List<double>(Array.ConvertAll(pressureArr, x => (double)x));

                // Precision
                dataSetId = H5D.open(fileId, "/HDFEOS/SWATHS/" + dataFieldName + "/Data Fields/" + precisionName);
                // The buffer is [nTimes, nLevels], so each row holds one profile's levels. The
                // base-class Array2DToList then builds the nested list from it.
                float[,] _precisionArr = new float[_nTimes, _nLevels];
                H5D.read(dataSetId, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT), new H5Array<float>(_precisionArr));
                H5D.close(dataSetId);
                precisionList = Array2DToList(_precisionArr);

                // Status
                dataSetId = H5D.open(fileId, "/HDFEOS/SWATHS/" + dataFieldName + "/Data Fields/" + statusName);
                // Status is read as a native int and widened to double. The factory casts it back
                // to int to test its bit flags.
                int[] _statusArr = new int[_nTimes];
                H5D.read(dataSetId, new H5DataTypeId(H5T.H5Type.NATIVE_INT), new H5Array<int>(_statusArr));
                H5D.close(dataSetId);
                statusList = new List<double>(Array.ConvertAll(_statusArr, x => (double)x));

                // Quality
                dataSetId = H5D.open(fileId, "/HDFEOS/SWATHS/" + dataFieldName + "/Data Fields/" + qualityName);
                float[] _qualityArr = new float[_nTimes];
                H5D.read(dataSetId, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT), new H5Array<float>(_qualityArr));
                H5D.close(dataSetId);
                qualityList = new List<double>(Array.ConvertAll(_qualityArr, x => (double)x));

                // Convergence
                dataSetId = H5D.open(fileId, "/HDFEOS/SWATHS/" + dataFieldName + "/Data Fields/" + convergenceName);
                float[] _convergenceArr = new float[_nTimes];
                H5D.read(dataSetId, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT), new H5Array<float>(_convergenceArr));
                H5D.close(dataSetId);
                convergenceList = new List<double>(Array.ConvertAll(_convergenceArr, x => (double)x));

                // Value
                dataSetId = H5D.open(fileId, "/HDFEOS/SWATHS/" + dataFieldName + "/Data Fields/" + valueName);
                // The values have the same [nTimes, nLevels] shape as precision, so a row index
                // here matches the per-profile lists.
                float[,] _valueArr = new float[_nTimes, _nLevels];
                H5D.read(dataSetId, new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT), new H5Array<float>(_valueArr));
                H5D.close(dataSetId);
                l2gpValueList = Array2DToList(_valueArr);


                // The file is closed before the library.
                H5F.close(fileId);
                H5.Close();
            }
            catch (Exception ex)
            {
                ReportError("Error downloading MLS data from AVDC (HDF) for day " + mlsDayOfYear, ex.Message);
                // Closing the library also closes the file and dataset a failed read left open.
                H5.Close();

                // Every out parameter must be assigned before returning, so each gets an empty
                // list. The factory then finds no profiles for this day.
                l2gpValueList = new List<List<double>>();
                timeList = new List<DateTime>();
                latitudeList = new List<double>();
                longitudeList = new List<double>();
                pressureList = new List<double>();
                statusList = new List<double>();
                qualityList = new List<double>();
                convergenceList = new List<double>();
                precisionList = new List<List<double>>();
                return;
            }
        }

        #endregion
    }
}
