using System;
using System.Collections.Generic;
using System.Linq;

namespace MLSSatelliteWVMRLibrary.MLSDownload
{
    /// <summary>
    /// Base for the server-specific downloaders. Each subclass returns one full day of data as
    /// parallel lists indexed by time and pressure level.
    /// </summary>
    public abstract class MLSDownloadAbstract
    {
        public MLSRetrieval.SetProgressDelegate SetProgress { get; set; }
        public MLSRetrieval.ReportStatusDelegate ReportStatusMessage { get; set; }
        public MLSRetrieval.ReportErrorDelegate ReportError { get; set; }

        /// <summary>
        /// Screening limits by data type and version. Pressure bounds are in hPa. Quality is a
        /// lower bound and convergence an upper bound, going by the values here. The H2O defaults
        /// are set first, and each later branch overrides them for its own type.
        /// </summary>
        public virtual void GetScreeningThresholds(MLSDataType mlsDataType, MLSVersion mlsVersion,
            out double pressureMin, out double pressureMax, out double qualityThreshold, out double convergenceThreshold)
        {
            //From Tricky Statistics of MLS
            qualityThreshold = 1.3d;
            convergenceThreshold = 2.0d;
            pressureMin = 0.002d;
            pressureMax = 317.0d;  //Added 07/15/2011 - 316.69 hPa is the highest pressure

            // This V4 quality value applies only to H2O. Every other type replaces it in its own
            // branch below.
            if (mlsVersion == MLSVersion.V4)
            {
                qualityThreshold = 1.45d;
            }

            if (mlsDataType == MLSDataType.O3)
            {
                qualityThreshold = 0.6d;
                convergenceThreshold = 1.18d;
                pressureMin = 0.02d;
                pressureMax = 262.0d;  //Added 07/15/2011 - 261.79 hPa is the highest pressure
                if (mlsVersion == MLSVersion.V4)
                {
                    qualityThreshold = 1.0d;  //Added 08/01/2011 - WVMR can request more from the client, but we only use 1.0 because of limited validation
                    convergenceThreshold = 1.03d;  //Just Made Up Number - Larger Seems To Produce Better Results In Limited Regular Tests
                }
            }
            else if (mlsDataType == MLSDataType.SO2)
            {
                qualityThreshold = 0.6d;
                convergenceThreshold = 1.8d;
                pressureMin = 10.0d;
                pressureMax = 216.0d;  //Added 07/15/2011 - 215.44 hPa is the highest pressure, since raising the pressure maximum doesn't fit any data we weren't sure what to use.
                if (mlsVersion == MLSVersion.V4)
                {
                    qualityThreshold = 0.95d;  //Added 08/01/2011 - WVMR can request more from the client
                    convergenceThreshold = 1.03d;  //Just Made Up Number - Larger Seems To Produce Better Results In Limited Regular Tests
                }
            }
            else if (mlsDataType == MLSDataType.Temperature)
            {
                qualityThreshold = 0.65d;
                convergenceThreshold = 1.2d;
                pressureMin = 0.001d;
                pressureMax = 262.0d;  //Added 07/15/2011 - 261.79 hPa is the highest pressure
                if (mlsVersion == MLSVersion.V4)
                {
                    qualityThreshold = 0.90d;  //Added 08/01/2011 - WVMR can request more from the client
                    convergenceThreshold = 1.03d;  //Just Made Up Number - Larger Seems To Produce Better Results In Limited Regular Tests
                }
            }
            else if (mlsDataType != MLSDataType.H2O)
            {
                throw new Exception("Invalid MLS data type: " + mlsDataType);
            }
        }


        /// <summary>
        /// Converts a row-major array into a list of rows, widening float to double. For example, a
        /// [2,3] array becomes 2 lists of 3 values.
        /// </summary>
        protected List<List<double>> Array2DToList(float[,] array)
        {
            int dim0 = array.GetLength(0);
            int dim1 = array.GetLength(1);

            List<List<double>> list = new List<List<double>>();
            for (int dim0i = 0; dim0i < dim0; dim0i++)
            {
                list.Add(new List<double>());
                for (int dim1i = 0; dim1i < dim1; dim1i++)
                {
                    list[dim0i].Add(array[dim0i, dim1i]);
                }
            }

            return list;
        }

        /// <summary>
        /// Implementations must fill every out parameter. The OPeNDAP version returns empty lists
        /// on failure rather than throwing.
        /// </summary>
        public abstract void DownloadMLSDayFullArrays(
            int mlsYear, int mlsDayOfYear, MLSDataType mlsDataType, MLSVersion mlsVersion, MLSRetrieval.MLSDataServer mlsDataServer,
            out List<List<double>> l2gpValueList, out List<DateTime> timeList, out List<double> latitudeList, out List<double> longitudeList,
            out List<double> pressureList, out List<double> statusList, out List<double> qualityList, out List<double> convergenceList,
            out List<List<double>> precisionList);
    }
}
