/*
 * Reads one MLS HDF5 swath file into an MLSRawData. The version and data type come from tokens in
 * the file name, and the data type picks the swath group under "/HDFEOS/SWATHS/". Geolocation
 * fields (latitude, longitude, time, pressure) and data fields (precision, status, quality,
 * convergence, value) are then read in turn and appended to the result's lists. The HDF5 library
 * is opened before the file and closed after it on every successful path. ParseNRT_HDF5 lets any
 * failure propagate to the caller, while ParseAVDC_HDF5 reports it through ReportError and returns
 * an empty MLSRawData. Array2DToList turns a float matrix into nested double lists, one inner list
 * per row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HDF5Quavedex;
using MathNet.Numerics.LinearAlgebra;

namespace MLSSatelliteWVMRLibrary.MLSDownload
{
    /// <summary>
    /// This class contains a method to parse MLS files
    /// </summary>
    public static class MLSFileParser
    {

        /// <summary>
        /// Parse MLS NRT-HDF5 file, returns MLSRawData
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="ReportStatus"></param>
        /// <param name="ReportError"></param>
        /// <returns></returns>
        public static MLSRawData ParseNRT_HDF5( string filename, MLSRetrieval.ReportStatusDelegate ReportStatus, MLSRetrieval.ReportErrorDelegate ReportError )
        {
            // Every list in the result starts empty; the reads below fill them, except pressure,
            // which is assigned outright.
            MLSRawData mlsRawData = new MLSRawData();

            // Only the file name is tested, so tokens in directory names cannot match. "v04" is
            // tested before "v05", so a name containing both is taken as V4.
            string fn = System.IO.Path.GetFileName(filename);
            if( fn.Contains( "v04" ) )
                mlsRawData.mlsVersion = MLSVersion.V4;
            else if( fn.Contains( "v05" ) )
                mlsRawData.mlsVersion = MLSVersion.V5;
            else
                throw new Exception( "Unrecognized MLS version from filename" );
            // The data type tokens are tested in order H2O, O3, Temperature. A name with none of
            // them throws, so SO2 is never set here.
            if( fn.Contains( "L2GP-H2O" ) )
                mlsRawData.mlsDataType = MLSDataType.H2O;
            else if( fn.Contains( "L2GP-O3" ) )
                mlsRawData.mlsDataType = MLSDataType.O3;
            else if( fn.Contains( "L2GP-Temperature" ) )
                mlsRawData.mlsDataType = MLSDataType.Temperature;
            else
                throw new Exception( "Unrecognized MLS data type from filename" );


            // This string becomes the swath group in every dataset path. It defaults to "H2O" and
            // is replaced below for the other types.
            string mlsDataTypeString = "H2O";
            string field_time = "Time";
            string field_latitude = "Latitude";
            string field_longitude = "Longitude";
            string field_pressure = "Pressure";
            string field_l2gpValue = "L2gpValue";
            string field_l2gpPrecision = "L2gpPrecision";
            string field_status = "Status";
            string field_quality = "Quality";
            string field_convergence = "Convergence";

            // The data type is mapped to its group name. Any type outside the four listed throws
            // before the HDF5 library is touched.
            if( mlsRawData.mlsDataType == MLSDataType.O3 )
                mlsDataTypeString = "O3";
            else if( mlsRawData.mlsDataType == MLSDataType.SO2 )
                mlsDataTypeString = "SO2";
            else if( mlsRawData.mlsDataType == MLSDataType.Temperature )
                mlsDataTypeString = "Temperature";
            else if( mlsRawData.mlsDataType != MLSDataType.H2O )
                throw new Exception( "Invalid MLS data type: " + mlsRawData.mlsDataType.ToString() );

            // A negative return from H5.open stops the parse before any file handle exists.
            if( HDF.PInvoke.H5.open() < 0 )
                throw new Exception( "Could not open HDF5 library" );

            // The file is opened read-only with default property lists.
            long file = HDF.PInvoke.H5F.open( filename, HDF.PInvoke.H5F.ACC_RDONLY, HDF.PInvoke.H5P.DEFAULT );
            // The time count is taken as the number of points in this dataset's dataspace. Both
            // handles are closed at once because only the count is kept.
            long nTimesDataset = HDF.PInvoke.H5D.open( file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "nTimes", HDF.PInvoke.H5P.DEFAULT );
            long nTimesDataSpace = HDF.PInvoke.H5D.get_space( nTimesDataset );
            int nTimes = (int)HDF.PInvoke.H5S.get_simple_extent_npoints( nTimesDataSpace );
            HDF.PInvoke.H5D.close( nTimesDataset );
            HDF.PInvoke.H5S.close( nTimesDataSpace );

            // The level count is obtained the same way from the "nLevels" dataset.
            long nLevelsDataset = HDF.PInvoke.H5D.open( file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "nLevels", HDF.PInvoke.H5P.DEFAULT );
            long nLevelsDataSpace = HDF.PInvoke.H5D.get_space( nLevelsDataset );
            int nLevels = (int)HDF.PInvoke.H5S.get_simple_extent_npoints( nLevelsDataSpace );
            HDF.PInvoke.H5D.close( nLevelsDataset );
            HDF.PInvoke.H5S.close( nLevelsDataSpace );

            // For an O3 file this path is "/HDFEOS/SWATHS/O3/Geolocation Fields/Latitude".
            // Latitude, longitude and time are read as one value per profile, so each list index
            // names one profile.
            List<double> latitudeList = HDF5Helper.ReadDatasetAs1DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Geolocation Fields/" + field_latitude);
            mlsRawData.latitudeList.AddRange( latitudeList );

            List<double> longitudeList = HDF5Helper.ReadDatasetAs1DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Geolocation Fields/" + field_longitude );
            mlsRawData.longitudeList.AddRange( longitudeList );

            // Each time value is a count of seconds added to 1993-01-01 UTC; for example, 86400
            // gives 1993-01-02 00:00 UTC. A NaN becomes 1900-01-01 UTC, so timeList keeps one
            // entry per profile and stays index-aligned with latitude and longitude.
            List<double> timeListSec = HDF5Helper.ReadDatasetAs1DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Geolocation Fields/" + field_time);
            foreach( double ts in timeListSec )
            {
                if( Double.IsNaN( ts ) )
                    mlsRawData.timeList.Add( new DateTime( 1900, 1, 1, 0, 0, 0, DateTimeKind.Utc ) );
                else
                    mlsRawData.timeList.Add( new DateTime( 1993, 1, 1, 0, 0, 0, DateTimeKind.Utc ).AddSeconds( ts ) );
            }

            // Pressure is one list of levels, and it replaces the constructor's empty list.
            List<double> pressureList = HDF5Helper.ReadDatasetAs1DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Geolocation Fields/" + field_pressure);
            mlsRawData.pressureList = pressureList;

            // Precision is two-dimensional, indexed [profile][level], the same way the screener
            // reads it.
            List<List<double>> precisionList = HDF5Helper.ReadDatasetAs2DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Data Fields/" + field_l2gpPrecision );
            mlsRawData.precisionList.AddRange( precisionList );
            
            // Status is read as integers and widened to double to fit statusList; the screener
            // casts each value back to int to test its bits.
            List<int> statusList = HDF5Helper.ReadDatasetAs1DIntList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Data Fields/" + field_status);
            mlsRawData.statusList.AddRange( statusList.ConvertAll( x => (double)x ) );

            List<double> qualityList = HDF5Helper.ReadDatasetAs1DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Data Fields/" + field_quality);
            mlsRawData.qualityList.AddRange( qualityList );

            List<double> convergenceList = HDF5Helper.ReadDatasetAs1DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Data Fields/" + field_convergence);
            mlsRawData.convergenceList.AddRange( convergenceList );

            // The retrieved values share the [profile][level] layout of the precision matrix.
            List<List<double>> l2gpValueList = HDF5Helper.ReadDatasetAs2DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Data Fields/" + field_l2gpValue);
            mlsRawData.l2gpValueList.AddRange( l2gpValueList );
            
            // The file is closed before the library is closed.
            HDF.PInvoke.H5F.close( file );
            HDF.PInvoke.H5.close();
            
            return mlsRawData;
        }





        /// <summary>
        /// Parse MLS AVDC-HDF5 file, returns MLSRawData
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="ReportStatus"></param>
        /// <param name="ReportError"></param>
        /// <returns></returns>
        public static MLSRawData ParseAVDC_HDF5( string filename, MLSRetrieval.ReportStatusDelegate ReportStatus, MLSRetrieval.ReportErrorDelegate ReportError )
        {
            // The steps match ParseNRT_HDF5. The difference is that failures inside the try block
            // are reported and an empty result is returned instead of throwing.
            MLSRawData mlsRawData = new MLSRawData();

            string fn = System.IO.Path.GetFileName(filename);
            if( fn.Contains( "v04" ) )
                mlsRawData.mlsVersion = MLSVersion.V4;
            else if( fn.Contains( "v05" ) )
                mlsRawData.mlsVersion = MLSVersion.V5;
            else
                throw new Exception( "Unrecognized MLS version from filename" );
            // Name-based detection throws here, outside the try, so an unrecognized name still
            // reaches the caller as an exception.
            if( fn.Contains( "L2GP-H2O" ) )
                mlsRawData.mlsDataType = MLSDataType.H2O;
            else if( fn.Contains( "L2GP-O3" ) )
                mlsRawData.mlsDataType = MLSDataType.O3;
            else if( fn.Contains( "L2GP-Temperature" ) )
                mlsRawData.mlsDataType = MLSDataType.Temperature;
            else
                throw new Exception( "Unrecognized MLS data type from filename" );





            string mlsDataTypeString = "H2O";
            string field_time = "Time";
            string field_latitude = "Latitude";
            string field_longitude = "Longitude";
            string field_pressure = "Pressure";
            string field_l2gpValue = "L2gpValue";
            string field_l2gpPrecision = "L2gpPrecision";
            string field_status = "Status";
            string field_quality = "Quality";
            string field_convergence = "Convergence";
            if( mlsRawData.mlsDataType == MLSDataType.O3 )
                mlsDataTypeString = "O3";
            else if( mlsRawData.mlsDataType == MLSDataType.SO2 )
                mlsDataTypeString = "SO2";
            else if( mlsRawData.mlsDataType == MLSDataType.Temperature )
                mlsDataTypeString = "Temperature";
            else if( mlsRawData.mlsDataType != MLSDataType.H2O )
                throw new Exception( "Invalid MLS data type: " + mlsRawData.mlsDataType.ToString() );



            // The try spans from opening the library through closing it, so any failed open or
            // dataset read lands in the catch.
            try
            {
                if( HDF.PInvoke.H5.open() < 0 )
                    throw new Exception( "Could not open HDF5 library" );

                long file = HDF.PInvoke.H5F.open( filename, HDF.PInvoke.H5F.ACC_RDONLY, HDF.PInvoke.H5P.DEFAULT );
                long nTimesDataset = HDF.PInvoke.H5D.open( file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "nTimes", HDF.PInvoke.H5P.DEFAULT );
                long nTimesDataSpace = HDF.PInvoke.H5D.get_space( nTimesDataset );
                int nTimes = (int)HDF.PInvoke.H5S.get_simple_extent_npoints( nTimesDataSpace );
                HDF.PInvoke.H5D.close( nTimesDataset );
                HDF.PInvoke.H5S.close( nTimesDataSpace );

                long nLevelsDataset = HDF.PInvoke.H5D.open( file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "nLevels", HDF.PInvoke.H5P.DEFAULT );
                long nLevelsDataSpace = HDF.PInvoke.H5D.get_space( nLevelsDataset );
                int nLevels = (int)HDF.PInvoke.H5S.get_simple_extent_npoints( nLevelsDataSpace );
                HDF.PInvoke.H5D.close( nLevelsDataset );
                HDF.PInvoke.H5S.close( nLevelsDataSpace );

                List<double> latitudeList = HDF5Helper.ReadDatasetAs1DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Geolocation Fields/" + field_latitude);
                mlsRawData.latitudeList.AddRange( latitudeList );

                List<double> longitudeList = HDF5Helper.ReadDatasetAs1DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Geolocation Fields/" + field_longitude );
                mlsRawData.longitudeList.AddRange( longitudeList );

                List<double> timeListSec = HDF5Helper.ReadDatasetAs1DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Geolocation Fields/" + field_time);
                foreach( double ts in timeListSec )
                {
                    if( Double.IsNaN( ts ) )
                        mlsRawData.timeList.Add( new DateTime( 1900, 1, 1, 0, 0, 0, DateTimeKind.Utc ) );
                    else
                        mlsRawData.timeList.Add( new DateTime( 1993, 1, 1, 0, 0, 0, DateTimeKind.Utc ).AddSeconds( ts ) );
                }

                List<double> pressureList = HDF5Helper.ReadDatasetAs1DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Geolocation Fields/" + field_pressure);
                mlsRawData.pressureList = pressureList;

                List<List<double>> precisionList = HDF5Helper.ReadDatasetAs2DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Data Fields/" + field_l2gpPrecision );
                mlsRawData.precisionList.AddRange( precisionList );

                List<int> statusList = HDF5Helper.ReadDatasetAs1DIntList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Data Fields/" + field_status);
                mlsRawData.statusList.AddRange( statusList.ConvertAll( x => (double)x ) );

                List<double> qualityList = HDF5Helper.ReadDatasetAs1DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Data Fields/" + field_quality);
                mlsRawData.qualityList.AddRange( qualityList );

                List<double> convergenceList = HDF5Helper.ReadDatasetAs1DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Data Fields/" + field_convergence);
                mlsRawData.convergenceList.AddRange( convergenceList );

                List<List<double>> l2gpValueList = HDF5Helper.ReadDatasetAs2DDoubleList(file, "/HDFEOS/SWATHS/" + mlsDataTypeString + "/" + "Data Fields/" + field_l2gpValue);
                mlsRawData.l2gpValueList.AddRange( l2gpValueList );
            
                HDF.PInvoke.H5F.close( file );
                HDF.PInvoke.H5.close();
            }
            catch( Exception ex )
            {
                // The caller is told which file failed and why, through the supplied delegate.
                ReportError( "Error parsing MLS data from file: " + fn, ex.Message );
                // Closing the library also closes the file and dataset a failed read left open.
                HDF.PInvoke.H5.close();
                // The partly filled result is discarded, and the fresh one has an empty
                // pressureList. ScreenMLSData therefore returns no profiles for it.
                mlsRawData = new MLSRawData();
            }
            
            return mlsRawData;
        }




        /// <summary>
        /// Convert 2D array to list
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public static List<List<double>> Array2DToList( float[,] array )
        {
            // Dimension 0 becomes the outer list and dimension 1 the inner lists; for example, a
            // 2×3 array gives 2 lists of 3 values each. An array with zero rows gives an empty
            // outer list.
            int rows = array.GetLength( 0 );
            int cols = array.GetLength( 1 );

            List<List<double>> list = new List<List<double>>();
            for( int i = 0; i < rows; i++ )
            {
                list.Add( new List<double>() );
                for( int j = 0; j < cols; j++ )
                {
                    // Each float is widened to double as it is added.
                    list[i].Add( array[i, j] );
                }
            }

            return list;
        }

    }
}
