using System;
using System.Collections.Generic;

namespace MLSSatelliteWVMRLibrary.MLSDownload
{
    // See below:
    // _(L2GP - H2O) MLSDataProduct.docm
    // http://mls.jpl.nasa.gov/data/v4-2_data_quality_document.pdf
    // http://mls.jpl.nasa.gov/data/v4-2_file_specification.pdf
    // http://acdisc.gsfc.nasa.gov/data/MLS/
    // ::: http://disc.sci.gsfc.nasa.gov/MLS/data/v04_data_quality_document.html :::
    // ::: http://disc.sci.gsfc.nasa.gov/MLS/data/v04-21_file_specification.pdf :::
    // http://mls.jpl.nasa.gov/data/v4-2_validation_summary.pdf

    // v4 data: ftp://acdisc.gsfc.nasa.gov/data/MLS/ML2H2O.004/2013/
    // Note: version 3 and lower data is deprecated.  Do no use.

    // Note Jan 12, 2018: NASA has stopped making Version 4 and lower data.  Therefore, use Version 5.  ftp://acdisc.sci.gsfc.nasa.gov/data/MLS/ML2H2O.005


    //HDF5 library %    https://www.hdfgroup.org/ftp/HDF5/releases/hdf5-1.8.17/bin/   https://www.hdfgroup.org/ftp/HDF5/releases/
    //need HDF5 library 1.8.10 or later: http://hdfeos.org/software/library.php#HDF5







    /// <summary>
    /// Stores raw data from MLS (before screening) of either H2O, O3, or Temperature type
    /// </summary>
    public class MLSRawData
    {
        /// <summary>
        /// Each inner list is one profile, one value per pressure level; it is indexed by the same
        /// profile index as timeList, latitudeList and the other per-profile lists, and those lists
        /// must stay the same length.
        /// </summary>
        public List<List<double>> l2gpValueList { get; set; }
        public List<DateTime> timeList { get; set; }
        public List<double> latitudeList { get; set; }
        public List<double> longitudeList { get; set; }
        public List<double> pressureList { get; set; }

        /// <summary>
        /// MLS status value -- even means good data, odd means bad data
        /// </summary>
        public List<double> statusList { get; set; }

        /// <summary>
        /// MLS quality value (larger quality means better data)
        /// </summary>
        public List<double> qualityList { get; set; }

        /// <summary>
        /// MLS convergence value
        /// </summary>
        public List<double> convergenceList { get; set; }

        /// <summary>
        /// MLS precision value
        /// </summary>
        public List<List<double>> precisionList { get; set; }

        /// <summary>
        /// MLS data type
        /// </summary>
        public MLSDataType mlsDataType { get; set; }

        /// <summary>
        /// MLS version
        /// </summary>
        public MLSVersion mlsVersion { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        public MLSRawData()
        {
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


        /// <summary>
        /// Append raw data
        /// </summary>
        /// <param name="dataToAppend"></param>
        public void AppendRawData( MLSRawData dataToAppend )
        {
            // Version and type are taken from the last appended file, so appending files of mixed
            // kinds labels all the data with the last one.
            this.mlsDataType = dataToAppend.mlsDataType;
            this.mlsVersion = dataToAppend.mlsVersion;
            this.l2gpValueList.AddRange( dataToAppend.l2gpValueList );
            this.timeList.AddRange( dataToAppend.timeList );
            this.latitudeList.AddRange( dataToAppend.latitudeList );
            this.longitudeList.AddRange( dataToAppend.longitudeList );
            // Pressure is one shared list of levels for every profile, so it is replaced, not
            // added to.
            this.pressureList = dataToAppend.pressureList;
            this.statusList.AddRange( dataToAppend.statusList );
            this.qualityList.AddRange( dataToAppend.qualityList );
            this.convergenceList.AddRange( dataToAppend.convergenceList );
            this.precisionList.AddRange( dataToAppend.precisionList );
        }

    }
}
