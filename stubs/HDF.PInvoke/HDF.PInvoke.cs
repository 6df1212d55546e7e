// Stand-in for the HDF.PInvoke package (not served by NuGet): the members that HDF5Helper and
// MLSFileParser call, bound to Debian's libhdf5 (apt-get install libhdf5-dev). hid_t is 64-bit.
using System;
using System.Runtime.InteropServices;

namespace HDF.PInvoke
{
    internal static class Constants
    {
        /// <summary>
        /// On Linux the loader resolves this as libhdf5_serial.so; the package itself binds
        /// hdf5.dll.
        /// </summary>
        public const string DLLFileName = "hdf5_serial";
    }

    public static class H5
    {
        [DllImport(Constants.DLLFileName, EntryPoint = "H5open")]
        public static extern int open();

        [DllImport(Constants.DLLFileName, EntryPoint = "H5close")]
        public static extern int close();

        [DllImport(Constants.DLLFileName, EntryPoint = "H5free_memory")]
        public static extern int free_memory(IntPtr mem);
    }

    public static class H5F
    {
        public const uint ACC_RDONLY = 0;

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Fopen")]
        public static extern long open(string filename, uint flags, long fapl_id);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Fclose")]
        public static extern int close(long file_id);
    }

    public static class H5P
    {
        public const long DEFAULT = 0;
    }

    public static class H5D
    {
        [DllImport(Constants.DLLFileName, EntryPoint = "H5Dopen2")]
        public static extern long open(long loc_id, string name, long dapl_id = H5P.DEFAULT);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Dclose")]
        public static extern int close(long dset_id);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Dget_space")]
        public static extern long get_space(long dset_id);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Dget_type")]
        public static extern long get_type(long dset_id);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Dread")]
        public static extern int read(long dset_id, long mem_type_id, long mem_space_id, long file_space_id, long plist_id, IntPtr buf);
    }

    public static class H5S
    {
        [DllImport(Constants.DLLFileName, EntryPoint = "H5Sis_simple")]
        public static extern int is_simple(long space_id);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Sget_simple_extent_ndims")]
        public static extern int get_simple_extent_ndims(long space_id);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Sget_simple_extent_dims")]
        public static extern int get_simple_extent_dims(long space_id, ulong[] dims, ulong[] maxdims);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Sget_simple_extent_npoints")]
        public static extern long get_simple_extent_npoints(long space_id);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Sclose")]
        public static extern int close(long space_id);
    }

    public static class H5T
    {
        public enum class_t
        {
            NO_CLASS = -1, INTEGER = 0, FLOAT = 1, TIME = 2, STRING = 3, BITFIELD = 4, OPAQUE = 5,
            COMPOUND = 6, REFERENCE = 7, ENUM = 8, VLEN = 9, ARRAY = 10, NCLASSES
        }

        public enum direction_t { DEFAULT = 0, ASCEND = 1, DESCEND = 2 }

        public enum sign_t { ERROR = -1, NONE = 0, SGN_2 = 1, NSGN = 2 }

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Tget_sign")]
        public static extern sign_t get_sign(long type_id);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Tget_class")]
        public static extern class_t get_class(long type_id);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Tget_size")]
        public static extern IntPtr get_size(long type_id);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Tclose")]
        public static extern int close(long type_id);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Tget_nmembers")]
        public static extern int get_nmembers(long type_id);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Tget_member_name")]
        public static extern IntPtr get_member_name(long type_id, uint membno);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Tget_member_index")]
        public static extern int get_member_index(long type_id, string name);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Tget_member_offset")]
        public static extern IntPtr get_member_offset(long type_id, uint membno);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Tget_member_class")]
        public static extern class_t get_member_class(long type_id, uint membno);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Tget_member_type")]
        public static extern long get_member_type(long type_id, uint membno);

        [DllImport(Constants.DLLFileName, EntryPoint = "H5Tget_native_type")]
        public static extern long get_native_type(long type_id, direction_t direction);
    }
}
