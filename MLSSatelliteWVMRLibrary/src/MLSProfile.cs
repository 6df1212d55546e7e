/*
 * Holds one MLS vertical profile: one time and location, plus lists indexed by pressure level. At
 * any index i, the pressure, value, flag and precision lists describe the same level, and the
 * median code reads ValueList[i] and FlagList[i] on that basis.
 */
using System;
using System.Collections.Generic;

namespace MLSSatelliteWVMRLibrary
{
    public class MLSProfile
    {
        public DateTime ProfileDateTime { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public List<double> PressureList { get; set; }
        public List<double> ValueList { get; set; }
        public List<bool> FlagList { get; set; }
        public List<double> PrecisionList { get; set; }
        public MLSDataType DataType { get; set; }
        public MLSVersion Version { get; set; }
        public List<String> StatusMessages { get; set; }
        public Boolean AreDataFinal { get; set; }

        /// <summary>
        /// Starts with empty lists rather than null, so callers can add levels and messages
        /// directly.
        /// </summary>
        public MLSProfile()
        {
            PressureList = new List<double>();
            ValueList = new List<double>();
            PrecisionList = new List<double>();
            StatusMessages = new List<string>();
            FlagList = new List<bool>();
        }

        /// <summary>
        /// Stores the passed lists themselves, not copies, so later changes to them by the caller
        /// show up in the profile.
        /// </summary>
        public MLSProfile(List<double> pressureList, List<double> valueList, List<bool> flagList, List<double> precisionList,
            double latitude, double longitude, DateTime profileDateTime, MLSDataType dataType, MLSVersion version, List<String> statusMessages, Boolean areDataFinal)
        {
            ProfileDateTime = profileDateTime;
            Latitude = latitude;
            Longitude = longitude;
            PressureList = pressureList;
            ValueList = valueList;
            PrecisionList = precisionList;
            DataType = dataType;
            Version = version;
            StatusMessages = statusMessages;
            FlagList = flagList;
            AreDataFinal = areDataFinal;
        }
    }
}
