// Stand-in for the HDF5DotNet assembly (not served by NuGet): the members that MLSDownloadAVDC and
// MLSDownloadNRT call. It hands on to the HDF.PInvoke stand-in; the native type ids and the library
// version, which that lacks, are read here from Debian's libhdf5. A failed open throws.
using System;
using System.Runtime.InteropServices;

namespace HDF5DotNet
{
    public class H5FileId
    {
        internal readonly long Id;
        internal H5FileId(long id) { Id = id; }
    }

    public class H5DataSetId
    {
        internal readonly long Id;
        internal H5DataSetId(long id) { Id = id; }
    }

    public class H5DataSpaceId
    {
        internal readonly long Id;
        internal H5DataSpaceId(long id) { Id = id; }
    }

    public class H5DataTypeId
    {
        internal readonly long Id;
        private static readonly IntPtr Library = NativeLibrary.Load("hdf5_serial", typeof(H5DataTypeId).Assembly, null);

        /// <summary>
        /// The native type ids are library globals, set only once H5.Open has run.
        /// </summary>
        public H5DataTypeId(H5T.H5Type type)
        {
            Id = Marshal.ReadInt64(NativeLibrary.GetExport(Library, "H5T_" + type + "_g"));
        }
    }

    /// <summary>
    /// A 1-D or 2-D array that H5D.read fills in place.
    /// </summary>
    public class H5Array<T> where T : unmanaged
    {
        internal readonly Array Data;
        public H5Array(T[] data) { Data = data; }
        public H5Array(T[,] data) { Data = data; }
    }

    public class H5LibraryVersion
    {
        public uint Major { get; internal set; }
        public uint Minor { get; internal set; }
        public uint Release { get; internal set; }
    }

    public static class H5
    {
        [DllImport("hdf5_serial")]
        private static extern int H5get_libversion(out uint majnum, out uint minnum, out uint relnum);

        public static void Open()
        {
            if (HDF.PInvoke.H5.open() < 0) { throw new Exception("H5.Open failed"); }
        }

        public static void Close()
        {
            if (HDF.PInvoke.H5.close() < 0) { throw new Exception("H5.Close failed"); }
        }

        public static H5LibraryVersion Version
        {
            get
            {
                H5get_libversion(out uint major, out uint minor, out uint release);
                return new H5LibraryVersion { Major = major, Minor = minor, Release = release };
            }
        }
    }

    public static class H5F
    {
        public enum OpenMode : uint { ACC_RDONLY = HDF.PInvoke.H5F.ACC_RDONLY }

        public static H5FileId open(string filename, OpenMode mode)
        {
            long id = HDF.PInvoke.H5F.open(filename, (uint)mode, HDF.PInvoke.H5P.DEFAULT);
            if (id < 0) { throw new Exception("H5F.open failed on " + filename); }
            return new H5FileId(id);
        }

        public static void close(H5FileId fileId)
        {
            HDF.PInvoke.H5F.close(fileId.Id);
        }
    }

    public static class H5D
    {
        public static H5DataSetId open(H5FileId fileId, string name)
        {
            long id = HDF.PInvoke.H5D.open(fileId.Id, name);
            if (id < 0) { throw new Exception("H5D.open failed on " + name); }
            return new H5DataSetId(id);
        }

        public static void close(H5DataSetId dataSetId)
        {
            HDF.PInvoke.H5D.close(dataSetId.Id);
        }

        public static H5DataSpaceId getSpace(H5DataSetId dataSetId)
        {
            return new H5DataSpaceId(HDF.PInvoke.H5D.get_space(dataSetId.Id));
        }

        /// <summary>
        /// Reads the whole dataset, converted to the given memory type, into the array.
        /// </summary>
        public static void read<T>(H5DataSetId dataSetId, H5DataTypeId typeId, H5Array<T> buffer) where T : unmanaged
        {
            GCHandle handle = GCHandle.Alloc(buffer.Data, GCHandleType.Pinned);
            try
            {
                if (HDF.PInvoke.H5D.read(dataSetId.Id, typeId.Id, 0, 0, HDF.PInvoke.H5P.DEFAULT, handle.AddrOfPinnedObject()) < 0)
                {
                    throw new Exception("H5D.read failed");
                }
            }
            finally
            {
                handle.Free();
            }
        }
    }

    public static class H5S
    {
        public static int getSimpleExtentNPoints(H5DataSpaceId spaceId)
        {
            return (int)HDF.PInvoke.H5S.get_simple_extent_npoints(spaceId.Id);
        }
    }

    public static class H5T
    {
        public enum H5Type { NATIVE_INT, NATIVE_FLOAT, NATIVE_DOUBLE }
    }
}
