/*
 * Builds the inputs for the other tests. Hdf5Writer calls the native HDF5 library directly to
 * create files, groups and datasets. Swath holds one synthetic MLS Level-2 swath that writes
 * itself either as an HDF-EOS5 file through Hdf5Writer or as the comma-separated ASCII lines of an
 * OPeNDAP answer. Groups and datasets need the file id from Create, so they must be written inside
 * its callback, before the file is closed. Swath's fields are public arrays that tests edit
 * between construction and writing, to plant flagged, screened-out or out-of-window profiles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

// libhdf5 here is not thread-safe, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MLSSatelliteWVMRLibrary.Tests
{
    /// <summary>
    /// Writes HDF5 files through libhdf5, for the readers under test to read back.
    /// </summary>
    internal static class Hdf5Writer
    {
        private const string Lib = "hdf5_serial";
        [DllImport(Lib)] private static extern int H5open();
        [DllImport(Lib)] private static extern long H5Fcreate(string name, uint flags, long fcpl, long fapl);
        [DllImport(Lib)] private static extern int H5Fclose(long file);
        [DllImport(Lib)] private static extern long H5Gcreate2(long loc, string name, long lcpl, long gcpl, long gapl);
        [DllImport(Lib)] private static extern int H5Gclose(long group);
        [DllImport(Lib)] private static extern long H5Screate_simple(int rank, ulong[] dims, ulong[] maxdims);
        [DllImport(Lib)] private static extern int H5Sclose(long space);
        [DllImport(Lib)] private static extern long H5Dcreate2(long loc, string name, long type, long space, long lcpl, long dcpl, long dapl);
        [DllImport(Lib)] private static extern int H5Dwrite(long dset, long memType, long memSpace, long fileSpace, long xfer, IntPtr buf);
        [DllImport(Lib)] private static extern int H5Dclose(long dset);
        [DllImport(Lib)] private static extern long H5Tcreate(int typeClass, IntPtr size);
        [DllImport(Lib)] private static extern int H5Tinsert(long type, string name, IntPtr offset, long memberType);
        [DllImport(Lib)] private static extern long H5Tcopy(long type);
        [DllImport(Lib)] private static extern int H5Tset_size(long type, IntPtr size);
        [DllImport(Lib)] private static extern int H5Tclose(long type);
        [DllImport(Lib)] private static extern long H5Pcreate(long cls);
        [DllImport(Lib)] private static extern int H5Pset_external(long plist, string name, long offset, ulong size);

        /// <summary>
        /// For example, NativeType("NATIVE_FLOAT") reads the exported library variable
        /// H5T_NATIVE_FLOAT_g.
        /// </summary>
        public static long NativeType(string name) => Global("H5T_" + name + "_g");

        private static long Global(string name)
        {
            // The H5T_ and H5P_ globals hold valid ids only after the library is initialised, so
            // H5open runs before they are read.
            H5open();
            IntPtr library = NativeLibrary.Load(Lib, typeof(Hdf5Writer).Assembly, null);
            // The export gives the variable's address, and reading eight bytes there yields the id
            // it holds.
            return Marshal.ReadInt64(NativeLibrary.GetExport(library, name));
        }

        /// <summary>Creation properties that keep a dataset's raw data in the file external, outside the HDF5 file.</summary>
        public static long StoredIn(string external)
        {
            long dcpl = H5Pcreate(Global("H5P_CLS_DATASET_CREATE_ID_g"));
            // The dataset's raw data goes to the file named external, starting at offset 0, with
            // room for 1 << 20 bytes (1 MiB).
            H5Pset_external(dcpl, external, 0, 1 << 20);
            return dcpl;
        }
        public static long Float => NativeType("NATIVE_FLOAT");
        public static long Double => NativeType("NATIVE_DOUBLE");
        public static long Int => NativeType("NATIVE_INT");

        /// <summary>Creates the file, lets write fill it, and closes it.</summary>
        public static void Create(string path, Action<long> write)
        {
            H5open();
            // Flag 2 overwrites any existing file, and the zeros select default property lists; a
            // negative id means the create failed.
            long file = H5Fcreate(path, 2 /* H5F_ACC_TRUNC */, 0, 0);
            Assert.True(file >= 0);
            write(file);
            H5Fclose(file);
        }

        public static void Group(long file, string path)
        {
            // The group id is closed at once. Groups are created by full path, so each parent must
            // already exist.
            H5Gclose(H5Gcreate2(file, path, 0, 0, 0));
        }

        /// <summary>Writes an array of any rank, or raw rows of a given type when dims are given.</summary>
        public static void Dataset(long file, string path, long type, Array data, params ulong[] dims) => Dataset(file, path, type, 0, data, dims);

        public static void Dataset(long file, string path, long type, long dcpl, Array data, params ulong[] dims)
        {
            // Without dims the shape comes from the array, so float[n, 55] gives {n, 55}. With
            // dims the array is written as raw memory in that shape, as CompoundTable does with
            // its byte rows.
            if (dims.Length == 0) { dims = Enumerable.Range(0, data.Rank).Select(d => (ulong)data.GetLength(d)).ToArray(); }
            long space = H5Screate_simple(dims.Length, dims, null);
            // A dcpl of 0 gives the default layout, and StoredIn supplies one for external
            // storage.
            long dset = H5Dcreate2(file, path, type, space, 0, dcpl, 0);
            Assert.True(dset >= 0, path);
            // Pinned so the garbage collector cannot move the array while the native write reads
            // from its address. The memory type equals the file type, so no conversion happens,
            // and 0 selects every element.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            Assert.True(H5Dwrite(dset, type, 0, 0, 0, handle.AddrOfPinnedObject()) >= 0);
            handle.Free();
            H5Dclose(dset);
            H5Sclose(space);
        }

        /// <summary>A compound row of int "id" at 0, float "value" at 4 and a fixed 8-byte string "name" at 8.</summary>
        public static void CompoundTable(long file, string path, byte[] rows, ulong rowCount, long dcpl = 0)
        {
            // Copies the one-byte C string type and widens it to the fixed 8 bytes the "name"
            // field needs.
            long text = H5Tcopy(NativeType("C_S1"));
            H5Tset_size(text, (IntPtr)8);
            // The size is 16 = 4 (int) + 4 (float) + 8 (string), so rows must hold rowCount × 16
            // bytes laid out that way, written as a one-dimensional dataset.
            long type = H5Tcreate(6 /* H5T_COMPOUND */, (IntPtr)16);
            H5Tinsert(type, "id", (IntPtr)0, Int);
            H5Tinsert(type, "value", (IntPtr)4, Float);
            H5Tinsert(type, "name", (IntPtr)8, text);
            Dataset(file, path, type, dcpl, rows, rowCount);
            H5Tclose(type);
            H5Tclose(text);
        }
    }

    /// <summary>
    /// One MLS Level-2 swath: n profiles on the 55-level grid, all good by default, at one place.
    /// Profile i holds (i + 1) ppmv at every level, so each profile is easy to tell apart.
    /// </summary>
    internal class Swath
    {
        /// <summary>
        /// Twelve levels per decade down from 1000 hPa: index 12 is 100 hPa, index 24 is 10 hPa and
        /// index 54 about 0.0316 hPa.
        /// </summary>
        public static readonly double[] Grid = Enumerable.Range(0, 55).Select(i => 1000 * Math.Pow(10, -i / 12.0)).ToArray();
        /// <summary>
        /// Time values are seconds since this epoch.
        /// </summary>
        public static readonly DateTime Epoch = new DateTime(1993, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public double[] Time, Latitude, Longitude, Pressure, Quality, Convergence;
        public int[] Status;
        public float[,] Value, Precision;

        public Swath(int n, DateTime time, double latitude, double longitude)
        {
            Time = Enumerable.Repeat((time - Epoch).TotalSeconds, n).ToArray();
            Latitude = Enumerable.Repeat(latitude, n).ToArray();
            Longitude = Enumerable.Repeat(longitude, n).ToArray();
            Pressure = Grid.ToArray();
            // The defaults pass the V4 H2O screening in the retrieval tests: quality 2 is above
            // 1.45, convergence 1 is below 2, and status is 0.
            Quality = Enumerable.Repeat(2.0, n).ToArray();
            Convergence = Enumerable.Repeat(1.0, n).ToArray();
            Status = new int[n];
            Value = new float[n, 55];
            Precision = new float[n, 55];
            for (int i = 0; i < n; i++)
            {
                // A value of (i + 1)·1e-6 mole fraction reads as i + 1 ppmv, and a positive
                // precision leaves every level usable.
                for (int j = 0; j < 55; j++) { Value[i, j] = (i + 1) * 1e-6f; Precision[i, j] = 1e-7f; }
            }
        }

        private static float[] F(double[] values) => values.Select(v => (float)v).ToArray();

        /// <summary>The swath as an HDF-EOS5 file, its 1-D fields but Time stored as float32.</summary>
        public void WriteHe5(string path, string type = "H2O", bool withQuality = true)
        {
            Hdf5Writer.Create(path, file =>
            {
                string swath = "/HDFEOS/SWATHS/" + type;
                // Parents come before children, since each group is created by its full path.
                foreach (string group in new[] { "/HDFEOS", "/HDFEOS/SWATHS", swath, swath + "/Geolocation Fields", swath + "/Data Fields" })
                {
                    Hdf5Writer.Group(file, group);
                }
                // nTimes and nLevels are zero-filled int arrays, and only their lengths carry the
                // two dimensions.
                Hdf5Writer.Dataset(file, swath + "/nTimes", Hdf5Writer.Int, new int[Time.Length]);
                Hdf5Writer.Dataset(file, swath + "/nLevels", Hdf5Writer.Int, new int[Pressure.Length]);
                // Time alone is written as double; F narrows the other 1-D fields to float32.
                Hdf5Writer.Dataset(file, swath + "/Geolocation Fields/Time", Hdf5Writer.Double, Time);
                Hdf5Writer.Dataset(file, swath + "/Geolocation Fields/Latitude", Hdf5Writer.Float, F(Latitude));
                Hdf5Writer.Dataset(file, swath + "/Geolocation Fields/Longitude", Hdf5Writer.Float, F(Longitude));
                Hdf5Writer.Dataset(file, swath + "/Geolocation Fields/Pressure", Hdf5Writer.Float, F(Pressure));
                Hdf5Writer.Dataset(file, swath + "/Data Fields/L2gpValue", Hdf5Writer.Float, Value);
                Hdf5Writer.Dataset(file, swath + "/Data Fields/L2gpPrecision", Hdf5Writer.Float, Precision);
                // Passing false for withQuality leaves the Quality field out of the file.
                if (withQuality) { Hdf5Writer.Dataset(file, swath + "/Data Fields/Quality", Hdf5Writer.Float, F(Quality)); }
                Hdf5Writer.Dataset(file, swath + "/Data Fields/Convergence", Hdf5Writer.Float, F(Convergence));
                Hdf5Writer.Dataset(file, swath + "/Data Fields/Status", Hdf5Writer.Int, Status);
            });
        }

        /// <summary>The swath as the OPeNDAP server's ASCII answer, fields prefixed "H2O_".</summary>
        public void WriteAscii(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            List<string> lines = new List<string>();
            // Each line is the key followed by its values, separated by ", ". The "R" format with
            // invariant culture makes values round-trip exactly and always use '.' as the decimal
            // point.
            void Line(string key, IEnumerable<double> values) =>
                lines.Add(key + ", " + string.Join(", ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
            for (int i = 0; i < Time.Length; i++)
            {
                // Float values are widened to double before printing, so they show the float's
                // exact binary value rather than its short form.
                Line("H2O_L2gpValue[" + i + "]", Enumerable.Range(0, Pressure.Length).Select(j => (double)Value[i, j]));
                Line("H2O_L2gpPrecision[" + i + "]", Enumerable.Range(0, Pressure.Length).Select(j => (double)Precision[i, j]));
            }
            Line("H2O_Time", Time);
            Line("H2O_Latitude", Latitude);
            Line("H2O_Longitude", Longitude);
            Line("H2O_Pressure", Pressure);
            // The "H2O_" prefix is used whatever product the swath stands for.
            Line("H2O_Status", Status.Select(v => (double)v));
            Line("H2O_Quality", Quality);
            Line("H2O_Convergence", Convergence);
            File.WriteAllLines(path, lines);
        }
    }
}
