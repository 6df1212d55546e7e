/*
 * xUnit tests that write small HDF5 files with the Hdf5Writer and Swath helpers, then read them
 * back. They check HDF5Helper's dataset and compound-table readers, how MLSFileParser's AVDC and
 * NRT parsers handle names and missing data, and MLSScreener's time, place, status, quality,
 * convergence, unit and level rules. The screening tests build MLSRawData straight from a Swath
 * through Raw, so they do not go through the parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HDF5Quavedex;
using MLSSatelliteWVMRLibrary.MLSDownload;
using Xunit;

namespace MLSSatelliteWVMRLibrary.Tests
{
    public class HDF5AndScreeningTests
    {
        private static readonly DateTime Day = new DateTime(2020, 4, 9, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test writes its files into its
        /// own new temporary folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("mls").FullName;

        /// <summary>
        /// Opens the file read-only, passes its handle to read and closes the file even when read
        /// throws, so a failed assertion does not leave the file open. The return value exists only
        /// to fit the Func signature, and callers return 0.
        /// </summary>
        private static T WithFile<T>(string path, Func<long, T> read)
        {
            long file = HDF.PInvoke.H5F.open(path, HDF.PInvoke.H5F.ACC_RDONLY, HDF.PInvoke.H5P.DEFAULT);
            try { return read(file); }
            finally { HDF.PInvoke.H5F.close(file); }
        }

        [Fact]
        public void HDF5HelperReadsEachKindOfDataset()
        {
            string path = Path.Combine(folder, "data.h5");
            // The compound table has two 16-byte rows. Each row holds an int at offset 0, a float
            // at offset 4 and a name in the bytes from offset 8 to the end of the row.
            byte[] rows = new byte[32];
            BitConverter.GetBytes(7).CopyTo(rows, 0);
            BitConverter.GetBytes(1.5f).CopyTo(rows, 4);
            Encoding.ASCII.GetBytes("alpha").CopyTo(rows, 8);
            BitConverter.GetBytes(-3).CopyTo(rows, 16);
            BitConverter.GetBytes(2.25f).CopyTo(rows, 20);
            Encoding.ASCII.GetBytes("beta").CopyTo(rows, 24);
            Hdf5Writer.Create(path, file =>
            {
                Hdf5Writer.Dataset(file, "float2d", Hdf5Writer.Float, new float[,] { { 1, 2 }, { 3, 4 }, { 5, 6 } });
                Hdf5Writer.Dataset(file, "double2d", Hdf5Writer.Double, new double[,] { { 0.1, 0.2, 0.3 } });
                Hdf5Writer.Dataset(file, "double1d", Hdf5Writer.Double, new double[] { 1e-300, -2.5 });
                Hdf5Writer.Dataset(file, "int1d", Hdf5Writer.Int, new int[] { 4, -5, int.MaxValue });
                Hdf5Writer.CompoundTable(file, "table", rows, 2);
            });

            WithFile(path, file =>
            {
                // The 3-by-2 float dataset comes back as three rows of two doubles in row order.
                // The comparison is exact because whole numbers convert from float to double
                // without change.
                Assert.Equal(new[] { new[] { 1.0, 2 }, new[] { 3.0, 4 }, new[] { 5.0, 6 } }, HDF5Helper.ReadDatasetAs2DDoubleList(file, "float2d").Select(r => r.ToArray()));
                Assert.Equal(new[] { 0.1, 0.2, 0.3 }, HDF5Helper.ReadDatasetAs2DDoubleList(file, "double2d").Single());
                Assert.Equal(new[] { 1e-300, -2.5 }, HDF5Helper.ReadDatasetAs1DDoubleList(file, "double1d"));
                // int.MaxValue checks that the int reader neither narrows nor overflows.
                Assert.Equal(new[] { 4, -5, int.MaxValue }, HDF5Helper.ReadDatasetAs1DIntList(file, "int1d"));

                List<HDF5Helper.CompoundDatatypeMember> table = HDF5Helper.ReadCompoundType(file, "table");
                // ColIndexOf finds a member by name, and Value holds one entry per row in row
                // order. An unknown name gives -1.
                Assert.Equal(new object[] { 7, -3 }, table[HDF5Helper.ColIndexOf("id", table)].Value);
                Assert.Equal(new object[] { 1.5f, 2.25f }, table[HDF5Helper.ColIndexOf("value", table)].Value);
                Assert.Equal(new object[] { "alpha", "beta" }, table[HDF5Helper.ColIndexOf("name", table)].Value);
                Assert.Equal(-1, HDF5Helper.ColIndexOf("missing", table));

                // Reading an int dataset as doubles, or a 1-D dataset as 2-D, must throw rather
                // than convert.
                Assert.Throws<Exception>(() => HDF5Helper.ReadDatasetAs1DDoubleList(file, "int1d"));
                Assert.Throws<Exception>(() => HDF5Helper.ReadDatasetAs2DDoubleList(file, "double1d"));
                return 0;
            });
        }

        [Fact]
        public void HDF5HelperThrowsWhenTheDataCannotBeRead()
        {
            string path = Path.Combine(folder, "external.h5");
            // Both datasets keep their data in external raw files, which are deleted after
            // writing. The datasets can still be opened, but reading their data must throw.
            string[] external = { Path.Combine(folder, "float2d.raw"), Path.Combine(folder, "table.raw") };
            Hdf5Writer.Create(path, file =>
            {
                Hdf5Writer.Dataset(file, "float2d", Hdf5Writer.Float, Hdf5Writer.StoredIn(external[0]), new float[,] { { 1, 2 } });
                Hdf5Writer.CompoundTable(file, "table", new byte[16], 1, Hdf5Writer.StoredIn(external[1]));
            });
            Array.ForEach(external, File.Delete);

            WithFile(path, file =>
            {
                Assert.Throws<Exception>(() => HDF5Helper.ReadDatasetAs2DDoubleList(file, "float2d"));
                Assert.Throws<Exception>(() => HDF5Helper.ReadDatasetAs1DDoubleList(file, "float2d"));
                Assert.Throws<Exception>(() => HDF5Helper.ReadCompoundType(file, "table"));
                return 0;
            });
        }

        [Fact]
        public void ParserReadsASwathFileIntoRawData()
        {
            Swath swath = new Swath(2, Day, 40, -105);
            swath.Status[1] = 4;
            swath.Precision[1, 3] = -0.5f;
            string path = Path.Combine(folder, "MLS-Aura_L2GP-H2O_v05-01-c01_2020d100.he5");
            swath.WriteHe5(path);

            // The error callback fails the test, so parsing a complete file must report nothing.
            MLSRawData raw = MLSFileParser.ParseAVDC_HDF5(path, null, (s, f) => Assert.Fail(s + f));

            // The version comes from "v05" in the file name.
            Assert.Equal(MLSVersion.V5, raw.mlsVersion);
            Assert.Equal(MLSDataType.H2O, raw.mlsDataType);
            Assert.Equal(new[] { Day, Day }, raw.timeList);
            Assert.Equal(new[] { 40.0, 40.0 }, raw.latitudeList);
            Assert.Equal(new[] { -105.0, -105.0 }, raw.longitudeList);
            // Pressures are stored as float, so each expected value goes through float before
            // double. For example, 0.1 becomes 0.100000001490116.
            Assert.Equal(swath.Pressure.Select(p => (double)(float)p), raw.pressureList);
            Assert.Equal(new[] { 0.0, 4.0 }, raw.statusList);
            Assert.Equal(new[] { 2.0, 2.0 }, raw.qualityList);
            Assert.Equal(new[] { 1.0, 1.0 }, raw.convergenceList);
            // These checks expect profile k to hold (k + 1) × 1e-6, so profile 1 gives 2e-6. The
            // values are compared as float because the file stores floats.
            Assert.Equal(2e-6f, (float)raw.l2gpValueList[1][54]);
            Assert.Equal(1e-6f, (float)raw.l2gpValueList[0][0]);
            Assert.Equal(-0.5, raw.precisionList[1][3]);
            Assert.Equal(55, raw.l2gpValueList[0].Count);
        }

        [Fact]
        public void ParserTakesVersionAndTypeFromTheFileName()
        {
            Swath swath = new Swath(1, Day, 0, 0);
            // The type is the text between "L2GP-" and "_v", and the version comes from the two
            // digits after "v". So v04-23 gives V4 and v05-01 gives V5.
            foreach ((string name, string type, MLSVersion version, MLSDataType dataType) in new[]
            {
                ("MLS-Aura_L2GP-O3_v04-23-c01_2020d100.he5", "O3", MLSVersion.V4, MLSDataType.O3),
                ("MLS-Aura_L2GP-Temperature_v05-01-c01_2020d100.he5", "Temperature", MLSVersion.V5, MLSDataType.Temperature),
            })
            {
                string path = Path.Combine(folder, name);
                swath.WriteHe5(path, type);
                MLSRawData raw = MLSFileParser.ParseNRT_HDF5(path, null, null);
                Assert.Equal(version, raw.mlsVersion);
                Assert.Equal(dataType, raw.mlsDataType);
                Assert.Single(raw.timeList);
            }

            string unversioned = Path.Combine(folder, "MLS-Aura_L2GP-H2O_v03-30-c01_2020d100.he5");
            swath.WriteHe5(unversioned);
            // A v03 name matches no supported version, and the parser throws.
            Assert.Throws<Exception>(() => MLSFileParser.ParseAVDC_HDF5(unversioned, null, null));
        }

        [Fact]
        public void AMissingDatasetIsReportedByTheAVDCParserAndThrownByTheNRTParser()
        {
            string path = Path.Combine(folder, "MLS-Aura_L2GP-H2O_v04-23-c01_2020d100.he5");
            // The file is written without its quality dataset.
            new Swath(1, Day, 0, 0).WriteHe5(path, withQuality: false);

            List<string> errors = new List<string>();
            // For the same incomplete file, the AVDC parser reports a single error through the
            // callback and returns empty lists, while the NRT parser throws.
            MLSRawData raw = MLSFileParser.ParseAVDC_HDF5(path, null, (s, f) => errors.Add(s));
            Assert.Single(errors);
            Assert.Empty(raw.timeList);
            Assert.Empty(raw.pressureList);

            Assert.Throws<Exception>(() => MLSFileParser.ParseNRT_HDF5(path, null, null));
        }

        [Fact]
        public void AppendedFilesScreenIntoTheProfilesOfBoth()
        {
            string first = Path.Combine(folder, "MLS-Aura_L2GP-H2O_v04-23-c01_2020d100.he5");
            string second = Path.Combine(folder, "MLS-Aura_L2GP-H2O_v04-23-c01_2020d101.he5");
            new Swath(2, Day, 40, -105).WriteHe5(first);
            new Swath(3, Day.AddHours(1), 41, -104).WriteHe5(second);

            MLSRawData raw = MLSFileParser.ParseAVDC_HDF5(first, null, null);
            // The second file's rows are appended after the first file's rows, so the profiles
            // keep file order. That gives values 1, 2 from the first file, then 1, 2, 3 from the
            // second.
            raw.AppendRawData(MLSFileParser.ParseAVDC_HDF5(second, null, null));
            // The second swath, one hour later and 1° away in latitude and longitude, is still
            // inside the window and box, so all five profiles pass. Because the NRT flag is false,
            // the data are final.
            List<MLSProfile> profiles = MLSScreener.ScreenMLSData(raw, Day.AddHours(-1), Day.AddHours(2), 40, -105, 5, 5, false);

            Assert.Equal(5, profiles.Count);
            Assert.All(profiles, p => Assert.Equal(55, p.ValueList.Count));
            Assert.All(profiles, p => Assert.Equal(55, p.PressureList.Count));
            Assert.Equal(new[] { 1.0, 2, 1, 2, 3 }, profiles.Select(p => Math.Round(p.ValueList[10], 3)));
            Assert.All(profiles, p => Assert.True(p.AreDataFinal));
        }

        /// <summary>
        /// Builds raw data without HDF5. Times are seconds after Swath.Epoch, status is cast to
        /// double, and each profile's 55 values and precisions are copied as doubles.
        /// </summary>
        private static MLSRawData Raw(Swath swath, MLSDataType type, MLSVersion version)
        {
            MLSRawData raw = new MLSRawData { mlsDataType = type, mlsVersion = version };
            raw.timeList.AddRange(swath.Time.Select(t => Swath.Epoch.AddSeconds(t)));
            raw.latitudeList.AddRange(swath.Latitude);
            raw.longitudeList.AddRange(swath.Longitude);
            raw.pressureList.AddRange(swath.Pressure);
            raw.statusList.AddRange(swath.Status.Select(v => (double)v));
            raw.qualityList.AddRange(swath.Quality);
            raw.convergenceList.AddRange(swath.Convergence);
            for (int i = 0; i < swath.Time.Length; i++)
            {
                raw.l2gpValueList.Add(Enumerable.Range(0, 55).Select(j => (double)swath.Value[i, j]).ToList());
                raw.precisionList.Add(Enumerable.Range(0, 55).Select(j => (double)swath.Precision[i, j]).ToList());
            }
            return raw;
        }

        [Fact]
        public void ScreenerKeepsProfilesInsideTheWindowAndTheBox()
        {
            Swath swath = new Swath(6, Day, 10, 179);
            swath.Time[1] += 7200;                 // after the window
            swath.Longitude[2] = -178;             // 3° away across the ±180° seam: kept
            swath.Longitude[3] = 170;              // 9° away: dropped
            swath.Latitude[4] = 15;                // 5° away, on the threshold: dropped
            swath.Time[5] = (Day.AddHours(-1) - Swath.Epoch).TotalSeconds;   // on the window's start: kept
            // The kept indices 0, 2 and 5 give values 1, 3 and 6. So the latitude limit is strict,
            // the window's start is inclusive, and longitudes wrap, which puts 179 and -179 2°
            // apart.
            List<MLSProfile> profiles = MLSScreener.ScreenMLSData(Raw(swath, MLSDataType.H2O, MLSVersion.V4), Day.AddHours(-1), Day.AddHours(1), 10, -179, 5, 5, false);
            Assert.Equal(new[] { 1.0, 3, 6 }, profiles.Select(p => Math.Round(p.ValueList[0], 3)));

            // 170 - (-170) = 340, which wraps to -20. Normalizing 540 subtracts 360 and leaves 180
            // rather than -180.
            Assert.Equal(-20, MLSScreener.AngleDifference(170, -170));
            Assert.Equal(180, MLSScreener.LongitudeNormalize(540));
            // A negative box half-width is rejected with an exception.
            Assert.Throws<Exception>(() => MLSScreener.ScreenMLSData(Raw(swath, MLSDataType.H2O, MLSVersion.V4), Day, Day, 0, 0, -1, 5, false));
        }

        [Fact]
        public void ScreenerRejectsOddStatusAndQualityOrConvergenceAtTheirThresholds()
        {
            Swath swath = new Swath(6, Day, 0, 0);
            swath.Status[1] = 1;
            swath.Status[2] = 2 | 16;
            swath.Quality[3] = 1.45;        // V4 H2O threshold
            swath.Convergence[4] = 2;       // H2O threshold
            swath.Quality[5] = 1.46;
            MLSRawData raw = Raw(swath, MLSDataType.H2O, MLSVersion.V4);
            List<MLSProfile> profiles = MLSScreener.ScreenMLSData(raw, Day, Day, 0, 0, 1, 1, false);
            // Odd status 1, quality 1.45 and convergence 2 are dropped, so both thresholds reject
            // equal values. Status 18 (bits 2 and 16) passes with two messages.
            Assert.Equal(new[] { 1.0, 3, 6 }, profiles.Select(p => Math.Round(p.ValueList[0], 3)));
            Assert.Equal(2, profiles[1].StatusMessages.Count);

            // V5 H2O takes quality above 1.3, so the profile at 1.45 passes there.
            raw.mlsVersion = MLSVersion.V5;
            // Indices 0, 2, 3 and 5 pass.
            Assert.Equal(4, MLSScreener.ScreenMLSData(raw, Day, Day, 0, 0, 1, 1, false).Count);
        }

        [Fact]
        public void ScreenerConvertsUnitsAndFlagsLevelsPerType()
        {
            Swath swath = new Swath(1, Day, 0, 0);
            swath.Value[0, 20] = 250f;
            swath.Precision[0, 20] = -1f;
            // H2O and O3 scale to ppmv (×1e6) and SO2 to ppbv (×1e9). Temperature is converted
            // from kelvin to Celsius, so 250 K gives -23.15.
            foreach ((MLSDataType type, double expected, int firstGood, int lastGood, bool negativePrecisionFlags) in new[]
            {
                (MLSDataType.H2O, 250e6, 6, 54, true),          // 0.002 to 317 hPa
                (MLSDataType.O3, 250e6, 7, 54, true),           // 0.02 to 262 hPa
                (MLSDataType.SO2, 250e9, 8, 24, false),         // ppbv, 10 to 216 hPa
                (MLSDataType.Temperature, 250 - 273.15, 7, 54, true),
            })
            {
                MLSProfile profile = MLSScreener.ScreenMLSData(Raw(swath, type, MLSVersion.V5), Day, Day, 0, 0, 1, 1, false).Single();
                Assert.Equal(expected, profile.ValueList[20], 6);
                // A negative precision marks level 20 bad for every type except SO2, where the
                // level stays good.
                Assert.Equal(!negativePrecisionFlags, profile.FlagList[20]);
                // Level 20 is left out, so the first and last good indices show each type's valid
                // pressure range.
                List<int> good = Enumerable.Range(0, 55).Where(i => i != 20 && profile.FlagList[i]).ToList();
                Assert.Equal(firstGood, good.First());
                Assert.Equal(lastGood, good.Last());
            }
        }

        [Fact]
        public void ScreenerUsesTheNRTThresholdsAndMarksNRTDataNotFinal()
        {
            Swath swath = new Swath(2, Day, 0, 0);
            swath.Quality[0] = 0.5;         // fails the standard V4 H2O test (1.45), passes NRT (0)
            swath.Convergence[1] = 2.5;     // fails the standard test (2), passes NRT (3)
            MLSRawData raw = Raw(swath, MLSDataType.H2O, MLSVersion.V4);
            // Standard screening drops both profiles, while NRT screening keeps both and marks
            // them not final.
            Assert.Empty(MLSScreener.ScreenMLSData(raw, Day, Day, 0, 0, 1, 1, false));

            List<MLSProfile> profiles = MLSScreener.ScreenMLSData(raw, Day, Day, 0, 0, 1, 1, true);
            Assert.Equal(2, profiles.Count);
            Assert.All(profiles, p => Assert.False(p.AreDataFinal));
            // NRT H2O levels run from 1 to 122 hPa.
            List<int> good = Enumerable.Range(0, 55).Where(i => profiles[0].FlagList[i]).ToList();
            Assert.Equal(11, good.First());
            Assert.Equal(36, good.Last());
        }
    }
}
