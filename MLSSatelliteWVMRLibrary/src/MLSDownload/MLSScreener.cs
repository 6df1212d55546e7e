/*
 * Turns MLSRawData into MLSProfile objects for profiles that fall inside a time window and a
 * latitude/longitude neighbourhood and that pass status, quality and convergence tests.
 * ScreenMLSData first picks a threshold set: the standard set depends on data type and version,
 * while the NRT set depends on data type only. A first pass collects the indices of qualifying
 * profiles. A second pass decodes each profile's status bits into messages, converts units, and
 * flags individual pressure levels as bad without removing them. The raw data's per-profile lists
 * must be index-aligned with timeList, and every value and precision row must cover all pressure
 * levels.
 */
using System;
using System.Collections.Generic;

namespace MLSSatelliteWVMRLibrary.MLSDownload
{
    /// <summary>
    /// All members are static, so the class keeps no state between calls.
    /// </summary>
    public class MLSScreener
    {
        //ensures degrees are between [-180, 180]
        public static double LongitudeNormalize( double lon )
        {
            // The value is shifted by whole turns until it lies in [-180, 180]. For example, -190
            // becomes 170 and 540 becomes 180; both endpoints are left unchanged.
            while (lon < -180.0)
                lon += 360.0;
            while (lon > 180.0)
                lon -= 360.0;
            return lon;
        }

        //Input:
        // -- desginationAngle, in degrees, between [-180, 180]
        // -- currentAngle, in degrees, between [-180, 180]
        // Output:  the minimal signed angle between two angles
        // Example: Difference between 170 deg and -170 deg is -20 degrees
        public static double AngleDifference( double desginationAngle, double currentAngle )
        {
            // The difference is wrapped the same way. For example, 10 minus 350 is -340, which
            // becomes 20.
            double difference = desginationAngle - currentAngle;
            while (difference < -180.0)
                difference += 360;
            while (difference > 180.0)
                difference -= 360;
            return difference;
        }



        /// <summary>
        /// H2O values are set first and then overwritten per type. The V4 H2O quality of 1.45 is
        /// set before the type branches, so it survives only for H2O, because every other branch
        /// resets the quality threshold. The pressure bounds are inclusive, the quality test is
        /// strictly greater than, and the convergence test is strictly less than.
        /// </summary>
        private static void GetScreeningThresholds( MLSDataType mlsDataType, MLSVersion mlsVersion, out double pressureMin, out double pressureMax, out double qualityThreshold, out double convergenceThreshold )
        {
            qualityThreshold = 1.3;  //H2O
            convergenceThreshold = 2; //H2O
            pressureMin = 0.002;
            pressureMax = 317;

            if( mlsVersion == MLSVersion.V4 )
                qualityThreshold = 1.45;  //H2O
            
            if( mlsDataType == MLSDataType.O3 )
            {
                qualityThreshold = 0.6;
                convergenceThreshold = 1.18;
                pressureMin = 0.02;
                pressureMax = 262;
                if( mlsVersion == MLSVersion.V4 )
                {
                    qualityThreshold = 1.0;
                    convergenceThreshold = 1.03;  //legacy value used with v4 data
                }
            }
            else if( mlsDataType == MLSDataType.SO2 )
            {
                qualityThreshold = 0.6;
                convergenceThreshold = 1.8;
                pressureMin = 10;
                pressureMax = 216;
                if( mlsVersion == MLSVersion.V4 )
                {
                    qualityThreshold = 0.95;
                    convergenceThreshold = 1.03;  //legacy value used with v4 data
                }
            }
            else if( mlsDataType == MLSDataType.Temperature )
            {
                qualityThreshold = 0.65;
                convergenceThreshold = 1.2;
                pressureMin = 0.001;
                pressureMax = 262;
                if( mlsVersion == MLSVersion.V4 )
                {
                    qualityThreshold = 0.9;
                    convergenceThreshold = 1.03;  //legacy value used with v4 data
                }
            }
            else if( mlsDataType != MLSDataType.H2O )
                throw new Exception( "Invalid MLS data type: " + mlsDataType.ToString() );
        }

        /// <summary>
        /// The version argument is not consulted here. The H2O defaults are a 1 to 122 pressure
        /// range, a quality threshold of 0 (so quality must be positive) and a convergence
        /// threshold of 3.
        /// </summary>
        private static void GetScreeningThresholdsNRT( MLSDataType mlsDataType, MLSVersion mlsVersion, out double pressureMin, out double pressureMax, out double qualityThreshold, out double convergenceThreshold )
        {
            pressureMin = 1.0;
            pressureMax = 122.0;
            qualityThreshold = 0.0;
            convergenceThreshold = 3;

            if( mlsDataType == MLSDataType.O3 )
            {
                pressureMin = 0.1;
                pressureMax = 261;
                qualityThreshold = 0.4;
                convergenceThreshold = 1.2;
            }
            else if( mlsDataType == MLSDataType.SO2 )
            {
                pressureMin = 10.0;
                pressureMax = 215;
                qualityThreshold = 0.0;
                convergenceThreshold = 1.8;
            }
            else if( mlsDataType == MLSDataType.Temperature )
            {
                pressureMin = 1;
                pressureMax = 215;
                qualityThreshold = 0.6;
                convergenceThreshold = 1.1;
            }
            else if( mlsDataType != MLSDataType.H2O )
                throw new Exception( "Invalid MLS data type: " + mlsDataType.ToString() );
        }


        
        /// <summary>
        /// Screens MLS raw data and returns a list of MLS profiles that match the given screening parameters
        /// </summary>
        /// <param name="mlsData"></param>
        /// <param name="startDateTime"></param>
        /// <param name="endDateTime"></param>
        /// <param name="centerLat"></param>
        /// <param name="centerLon"></param>
        /// <param name="latThresh"></param>
        /// <param name="lonThresh"></param>
        /// <param name="isNRT"></param>
        /// <returns></returns>
        public static List<MLSProfile> ScreenMLSData( MLSRawData mlsData, DateTime startDateTime, DateTime endDateTime, double centerLat, double centerLon, double latThresh, double lonThresh, bool isNRT )
        {
            List<MLSProfile> filteredData = new List<MLSProfile>();

            // Negative thresholds throw. A zero threshold is accepted, but no profile can pass the
            // strict less-than test below, so the result is empty.
            if( latThresh < 0.0 || lonThresh < 0.0 )
                throw new Exception( "Invalid lat/lon thresholds. (Are you using the old box method of lat/lon boundries?  Now this method uses center lat/lon and thresholds)" );

            // An empty pressure list yields no profiles, which is what an AVDC file that failed to
            // parse produces.
            if( mlsData.pressureList.Count == 0 )
                return filteredData;

            double presMin, presMax, qualityThresh, convergenceThresh;
            if( isNRT )
            {
                Console.WriteLine( "Using NRT thresholds" );
                GetScreeningThresholdsNRT( mlsData.mlsDataType, mlsData.mlsVersion, out presMin, out presMax, out qualityThresh, out convergenceThresh );
            }
            else
            {
                GetScreeningThresholds( mlsData.mlsDataType, mlsData.mlsVersion, out presMin, out presMax, out qualityThresh, out convergenceThresh );
            }

            // Only indices are kept in this pass; the profiles are built in the second pass.
            List<int> timeProfileIndexList = new List<int>();
            for( int timeIndex = 0; timeIndex < mlsData.timeList.Count; timeIndex++ )
            {
                // Both ends of the time window are inclusive. NaN times, stored as 1900-01-01,
                // fall outside any later window.
                if( mlsData.timeList[timeIndex].CompareTo( startDateTime ) >= 0 ) //dt >= startDatTime
                {
                    if( mlsData.timeList[timeIndex].CompareTo( endDateTime ) <= 0 ) //dt <= endDateTime
                    {
                        double lat = mlsData.latitudeList[timeIndex];
                        double lon = mlsData.longitudeList[timeIndex];
                        // NaN coordinates are rejected and the distance test is strict. The wrap
                        // matters for longitude: a longitude of 179 against a centre of -179 gives
                        // 358, which wraps to -2, so it passes a threshold of 5.
                        if( !Double.IsNaN( lat ) && Math.Abs( AngleDifference( lat, centerLat ) ) < latThresh )
                        {
                            if( !Double.IsNaN( lon ) && Math.Abs( AngleDifference( lon, centerLon ) ) < lonThresh )
                            {
                                // An odd status rejects the profile before quality and convergence
                                // are checked.
                                int status = (int)mlsData.statusList[timeIndex];
                                double quality = mlsData.qualityList[timeIndex];
                                double convergence = mlsData.convergenceList[timeIndex];
                                if( status % 2 == 0 ) //"even status mean good data"
                                {
                                    if( quality > qualityThresh )
                                    {
                                        if( convergence < convergenceThresh )
                                        {
                                            timeProfileIndexList.Add( timeIndex );
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Status bits are decoded into messages for each kept profile. For example, a status
            // of 34 (32 + 2) yields the questionable-profile warning and the low-cloud message.
            foreach( int timeIndex in timeProfileIndexList )
            {
                int status = (int)mlsData.statusList[timeIndex];
                List<string> statusInfo = new List<string>();
                if( ( 2 & status ) > 0 )
                    statusInfo.Add( "Warning: questionable profile, see additional info" );
                if( ( 4 & status ) > 0 )
                    statusInfo.Add( "Comment: see additional info" );
                if( ( 16 & status ) > 0 )
                    statusInfo.Add( "Information/Warning: this profile may have been affected by high altitude clouds" );
                if( ( 32 & status ) > 0 )
                    statusInfo.Add( "Information/Warning: this profile may have been affected by low altitude clouds" );
                if( ( 64 & status ) > 0 )
                    statusInfo.Add( "Information: GEOS-5 a priori temperature data were unavailable for this profile" );
                if( ( 128 & status ) > 0 )
                    statusInfo.Add( "Information/Bad Profile: retrieval for this phase encountered a numerical error" );
                if( ( 256 & status ) > 0 )
                    statusInfo.Add( "Information/Bad Profile: too few radiances were available for good retrieval of this profile" );
                if( ( 512 & status ) > 0 )
                    statusInfo.Add( "Information/Bad Profile: the task retrieving this profile crashed" );

                List<bool> pressureGood = new List<bool>();
                List<double> mlsValue = new List<double>();
                List<double> precision = new List<double>();
                // One value, precision and flag is produced per pressure level, so each row of the
                // value and precision matrices needs at least pressureList.Count entries.
                for( int pres = 0; pres < mlsData.pressureList.Count; pres++ ) //"screen"  /  "filter"
                {
                    pressureGood.Add( true );
                    mlsValue.Add( mlsData.l2gpValueList[timeIndex][pres] );

                    //convert temperature to C from K, SO2 from mole fraction to ppb, and humidity/ozone to ppm
                    if( !Double.IsNaN( mlsValue[pres] ) )
                    {
                        // NaN values are left as NaN. Temperature is shifted, so 250 becomes
                        // -23.15; SO2 is scaled by 1e9; H2O and O3 are scaled by 1e6, so 5e-6
                        // becomes 5.
                        if( mlsData.mlsDataType == MLSDataType.Temperature )
                            mlsValue[pres] -= 273.15;
                        else if( mlsData.mlsDataType == MLSDataType.SO2 )
                            mlsValue[pres] *= 1.0e9;
                        else
                            mlsValue[pres] *= 1.0e6;
                    }

                    precision.Add( mlsData.precisionList[timeIndex][pres] );
                    if( mlsData.mlsDataType != MLSDataType.SO2 ) // for SO2, can have negative precisions, indicating that the profile is biased low.  (pg 12/45 of mls v4.21 document)
                        if( precision[pres] < 0.0 ) //H2O/Temperate/O3
                            pressureGood[pres] = false;

                    // A level outside the inclusive pressure range is flagged, but its value stays
                    // in the list. With the standard H2O range of 0.002 to 317, a level at 316
                    // passes and one at 383 is flagged.
                    double pressure = mlsData.pressureList[pres];
                    if( pressure < presMin || pressure > presMax )
                        pressureGood[pres] = false;
                }

                // Every profile receives the same shared pressureList, with per-profile latitude,
                // longitude and time taken at its index.
                MLSProfile filt = new MLSProfile( mlsData.pressureList, mlsValue, pressureGood, precision, mlsData.latitudeList[timeIndex], mlsData.longitudeList[timeIndex], mlsData.timeList[timeIndex], mlsData.mlsDataType, mlsData.mlsVersion, statusInfo, true );
                // Profiles screened with NRT thresholds are marked as not final.
                filt.AreDataFinal = !isNRT;
                filteredData.Add( filt );
            }

            return filteredData;
        }


    }
}
