using System;
using System.Collections.Generic;
using System.Linq;

namespace MLSSatelliteWVMRLibrary
{
    /// <summary>
    /// Satellite profiles found within a latitude/longitude box and time window, plus their
    /// per-level median and standard deviation.
    /// </summary>
    public class MLSCoincidentData
    {
        public double CenterLatitude { get; set; } //Center latitude
        public double CenterLongitude { get; set; } //Center longitude
        public double LatThreshold { get; set; } //Lat box size
        public double LonThreshold { get; set; } //Lon box size
        public DateTime StartDateTime { get; set; } //Start of time range
        public DateTime EndDateTime { get; set; } //End of time range
        public List<double> MLSMedianValueList { get; set; } //WVMR from MLS model
        public List<double> MLSMedianPressureList { get; set; } //Pressure from MLS model
        public List<double> MLSMedianStandardDeviationList { get; set; } //stdev for each model step
        public List<MLSProfile> MLSProfileList { get; set; } //Keep a list of all of the coincident profile data

        /// <summary>
        /// Lists start empty rather than null so callers can add to them straight away.
        /// </summary>
        public MLSCoincidentData()
        {
            this.MLSMedianValueList = new List<double>();
            this.MLSMedianPressureList = new List<double>();
            this.MLSMedianStandardDeviationList = new List<double>();
            this.MLSProfileList = new List<MLSProfile>();
        }
    }
}
