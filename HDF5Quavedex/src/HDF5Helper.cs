/*
 * Reads HDF5 datasets through the HDF.PInvoke bindings into managed lists: two- and
 * one-dimensional float datasets as doubles, one-dimensional integer datasets as ints, and
 * one-dimensional compound datasets as a list of members that each hold a column of values. Each
 * public reader opens the dataset by name and hands the ID to a private reader. The private reader
 * checks the dataspace and datatype, pins a byte array, and reads the whole dataset with the
 * dataset's own datatype as the memory type. It then releases the handles and decodes the bytes at
 * a running offset with BitConverter, in the machine's byte order.
 */
using HDF.PInvoke;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace HDF5Quavedex
{
	//An extension to make the code simpler
	internal static class ExtensionMethods
	{
		/// <summary>
		/// Copies length elements, starting at index, into a new array; for example, index 4 and
		/// length 4 on a ten-element array give elements 4 to 7. Array.Copy throws if that range
		/// runs past the end of data.
		/// </summary>
		public static T[] SubArray<T>(this T[] data, int index, int length)
		{
			T[] result = new T[length];
			Array.Copy(data, index, result, 0, length);
			return result;
		}
	}
	public static class HDF5Helper
	{
		//Wrap H5D.open & H5D.close for convenience
		public static List<List<double>> ReadDatasetAs2DDoubleList(long fileID, string datasetName)
		{
			// The dataset is closed whether the read returns or throws.
			var datasetID = H5D.open(fileID, datasetName);
			try
			{
				return ReadDatasetAs2DDoubleList(datasetID);
			}
			finally
			{
				H5D.close(datasetID);
			}
		}

		/// <summary>
		/// Accepts only a rank-2 float dataset and returns dims_out[0] rows of dims_out[1] values
		/// each, taken in row-major order. For a 3x2 dataset of 4-byte floats, the buffer is 24
		/// bytes, and row i, column j starts at byte (i*2+j)*4.
		/// </summary>
		private static List<List<double>> ReadDatasetAs2DDoubleList(long datasetID)
		{
			//Get the dataspace
			long space_id = H5D.get_space(datasetID);
			if (space_id < 0)
			{
				throw new Exception("Invalid dataspace ID");
			}
			if (H5S.is_simple(space_id) != 1)
			{
				throw new Exception("dataset is not simple");
			}
			var dims = H5S.get_simple_extent_ndims(space_id);
			if (dims != 2)
			{
				H5S.close(space_id);
				throw new Exception("Invalid num dims for 2D output");
			}

			var dims_out = new ulong[dims];
			var maxdims = new ulong[dims];
			H5S.get_simple_extent_dims(space_id, dims_out, maxdims);
			if (maxdims.Length != dims)
			{
				throw new Exception("Dim length mismatch");
			}
			//Get the number of data members in one column
			var numDatasetPointsTotal1D = dims_out.Aggregate((a, b) => a * b);
			var numDatasetPointsTotal2D = H5S.get_simple_extent_npoints(space_id);
			if (numDatasetPointsTotal1D != (ulong)numDatasetPointsTotal2D)
			{
				throw new Exception("Data length (extent) calculation mismatch");
			}
			//Get the type of the dataset, should be float or double
			long type_id = H5D.get_type(datasetID);
			if (type_id < 0)
			{
				throw new Exception("Invalid datatype ID");
			}
			var typeClass = H5T.get_class(type_id);
			// Only the FLOAT class passes here; the element width read next decides later between
			// float and double decoding.
			if (typeClass != H5T.class_t.FLOAT)
			{
				H5T.close(type_id);
				H5S.close(space_id);
				throw new Exception("Only float or double hdf types supported, instead this type class is " + typeClass.ToString());
			}
			var bytesPerPoint = (long)H5T.get_size(type_id);
			var totalBytesDataset = bytesPerPoint * numDatasetPointsTotal2D;
			var data = new byte[totalBytesDataset];
			// Pinning keeps the garbage collector from moving the array while native code writes
			// into it through dataIn; the handle is freed as soon as the read returns.
			var dataGCHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
			var dataIn = dataGCHandle.AddrOfPinnedObject();
			//Read the data into the array
			var readStatus = H5D.read(datasetID, type_id, space_id, 0, 0, dataIn);

			//Release resources
			dataGCHandle.Free();
			// Both handles are closed before the read status is checked, so a failed read still
			// releases the datatype and dataspace before it throws.
			if(H5T.close(type_id) < 0)
			{
				throw new Exception("Unable to close datatype");
			}
			if (H5S.close(space_id) < 0)
			{
				throw new Exception("Unable to close dataspace");
			}
			if (readStatus < 0)
			{
				throw new Exception("Unable to read dataset");
			}

			//Convert the data to a list of doubles
			var res = new List<List<double>>();
			var datasetDims1 = dims_out[0];
			var datasetDims2 = dims_out[1];
			// The byte offset, the loop counters and BitConverter's index are all int, so sizes at
			// or above int.MaxValue are refused before decoding.
			if((totalBytesDataset >= int.MaxValue) || (datasetDims1 >= int.MaxValue) || (datasetDims2 >= int.MaxValue))
			{
				throw new Exception("Data array too long to convert: " + totalBytesDataset);
			}
			int runningByteCount = 0;
			for (int i = 0; i<(int)datasetDims1; i++)
			{
				var rowList = new List<double>();
				for (int j=0; j<(int)datasetDims2; j++)
				{
					// A 4-byte element is read as float and widened to double, and an 8-byte one
					// as double; any other width throws at the first element. A dataset with a
					// zero-sized dimension never enters the loop and gives empty results.
					if(bytesPerPoint == 4)
					{
						rowList.Add(BitConverter.ToSingle(data, runningByteCount));
					}
					else if(bytesPerPoint == 8)
					{
						rowList.Add(BitConverter.ToDouble(data, runningByteCount));
					} else
					{
						throw new Exception("Unrecognized hdf bytes per point: " + bytesPerPoint);
					}
					runningByteCount += (int)bytesPerPoint;
				}
				res.Add(rowList);
			}

			return res;
		}
		//END ReadDatasetAs2DDoubleList

		public static List<double> ReadDatasetAs1DDoubleList(long fileID, string datasetName)
		{
			var datasetID = H5D.open(fileID, datasetName);
			try
			{
				return ReadDatasetAs1DDoubleList(datasetID);
			}
			finally
			{
				H5D.close(datasetID);
			}
		}

		/// <summary>
		/// Checks for the FLOAT class with its own datatype handle and closes it before the shared
		/// byte reader opens another. The byte reader accepts any rank, so a multi-dimensional
		/// dataset comes back flattened in storage order.
		/// </summary>
		private static List<double> ReadDatasetAs1DDoubleList(long datasetID)
		{
			long type_id = H5D.get_type(datasetID);
			if (type_id < 0)
			{
				throw new Exception("Invalid datatype ID");
			}
			var typeClass = H5T.get_class(type_id);
			H5T.close(type_id);
			if (typeClass != H5T.class_t.FLOAT)
			{
				throw new Exception("Only float or double hdf types supported, instead this type class is " + typeClass.ToString());
			}
			byte[] data = ReadDatasetByteArray(datasetID, out long numDatasetPointsTotal, out long bytesPerPoint);

			var totalBytesDataset = bytesPerPoint * numDatasetPointsTotal;

			//Convert the data to a list of doubles
			if (totalBytesDataset >= int.MaxValue)
			{
				throw new Exception("Data array too long to convert: " + totalBytesDataset);
			}
			// The capacity is set to the point count, which the size check above keeps within int
			// range.
			var res = new List<double>((int)numDatasetPointsTotal);
			int runningByteCount = 0;
			for (int i = 0; i < numDatasetPointsTotal; i++)
			{
				if (bytesPerPoint == 4)
				{
					res.Add(BitConverter.ToSingle(data, runningByteCount));
				}
				else if (bytesPerPoint == 8)
				{
					res.Add(BitConverter.ToDouble(data, runningByteCount));
				}
				else
				{
					throw new Exception("Unrecognized hdf bytes per point: " + bytesPerPoint);
				}
				runningByteCount += (int)bytesPerPoint;
			}

			return res;
		}

		public static List<int> ReadDatasetAs1DIntList(long fileID, string datasetName)
		{
			var datasetID = H5D.open(fileID, datasetName);
			try
			{
				return ReadDatasetAs1DIntList(datasetID);
			}
			finally
			{
				H5D.close(datasetID);
			}
		}

		/// <summary>
		/// Accepts only 4-byte integers, which are decoded as signed 32-bit values; any other
		/// integer width throws at the first element.
		/// </summary>
		private static List<int> ReadDatasetAs1DIntList(long datasetID)
		{
			long type_id = H5D.get_type(datasetID);
			if (type_id < 0)
			{
				throw new Exception("Invalid datatype ID");
			}
			var typeClass = H5T.get_class(type_id);
			H5T.close(type_id);
			if (typeClass != H5T.class_t.INTEGER)
			{
				throw new Exception("Only int hdf types supported, instead this type class is " + typeClass.ToString());
			}
			byte[] data = ReadDatasetByteArray(datasetID, out long numDatasetPointsTotal, out long bytesPerPoint);

			var totalBytesDataset = bytesPerPoint * numDatasetPointsTotal;

			//Convert the data to a list of int
			if (totalBytesDataset >= int.MaxValue)
			{
				throw new Exception("Data array too long to convert: " + totalBytesDataset);
			}
			var res = new List<int>((int)numDatasetPointsTotal);
			int runningByteCount = 0;
			for (int i = 0; i < numDatasetPointsTotal; i++)
			{
				if (bytesPerPoint == 4)
				{
					res.Add(BitConverter.ToInt32(data, runningByteCount));
				}
				else
				{
					throw new Exception("Unrecognized hdf bytes per point: " + bytesPerPoint);
				}
				runningByteCount += (int)bytesPerPoint;
			}

			return res;
		}

		//Both 1D int and float can use this helper
		private static byte[] ReadDatasetByteArray(long datasetID, out long numDatasetPointsTotal, out long bytesPerPoint)
		{
			//Get the dataspace
			long space_id = H5D.get_space(datasetID);
			if (space_id < 0)
			{
				throw new Exception("Invalid dataspace ID");
			}
			if (H5S.is_simple(space_id) != 1)
			{
				throw new Exception("dataset is not simple");
			}
			var dims = H5S.get_simple_extent_ndims(space_id);
			// A rank of zero (a scalar dataspace) or a negative error value is rejected here.
			if (dims <= 0)
				throw new Exception("Invalid num dims");

			var dims_out = new ulong[dims];
			var maxdims = new ulong[dims];
			H5S.get_simple_extent_dims(space_id, dims_out, maxdims);
			//Get the number of data points
			var numDatasetPointsTotal1D = dims_out.Aggregate((a, b) => a * b);
			numDatasetPointsTotal = H5S.get_simple_extent_npoints(space_id);
			if (numDatasetPointsTotal1D != (ulong)numDatasetPointsTotal)
			{
				throw new Exception("Data length (extent) calculation mismatch");
			}
			//Get the type of the dataset
			long type_id = H5D.get_type(datasetID);
			if (type_id < 0)
			{
				throw new Exception("Invalid datatype ID");
			}
			bytesPerPoint = (long)H5T.get_size(type_id);
			var totalBytesDataset = bytesPerPoint * numDatasetPointsTotal;
			var data = new byte[totalBytesDataset];
			var dataGCHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
			var dataIn = dataGCHandle.AddrOfPinnedObject();
			//Read the data into the array
			var readStatus = H5D.read(datasetID, type_id, space_id, 0, 0, dataIn);
			//Release resources
			dataGCHandle.Free();
			if (H5T.close(type_id) < 0)
			{
				throw new Exception("Unable to close datatype");
			}
			if (H5S.close(space_id) < 0)
			{
				throw new Exception("Unable to close dataspace");
			}
			if (readStatus < 0)
			{
				throw new Exception("Unable to read dataset");
			}
			return data;
		}

		/// <summary>
		/// Describes one member of a compound type, that is, one column. Offset is the member's
		/// byte position within a row, NumBytes is its width, DatatypeID and NativeType are HDF5
		/// type handles, and Value gains one entry per row, in row order.
		/// </summary>
		public class CompoundDatatypeMember
		{
			public string Name { get; set; }
			public int Index { get; set; }
			public int Offset { get; set; }
			public H5T.class_t Class { get; set; }
			public long DatatypeID { get; set; }
			public long NativeType { get; set; }
			public int NumBytes { get; set; }
			public List<object> Value { get; set; }
		}

		/// <summary>
		/// Opens the dataset itself, requires rank 1 with at least one row and the COMPOUND class,
		/// and reads every row as a packed record of get_size bytes. It builds a descriptor for
		/// each member and closes the datatype, dataspace and dataset. Only then does it walk the
		/// rows to fill each member's Value, so the result is organised by column.
		/// </summary>
		public static List<CompoundDatatypeMember> ReadCompoundType(long fileID, string datasetName)
		{
			var res = new List<CompoundDatatypeMember>();

			var datasetID = H5D.open(fileID, datasetName);
			if (datasetID < 0)
			{
				throw new Exception("Invalid dataset ID for: " + datasetName);
			}
			//Get the dataspace
			long space_id = H5D.get_space(datasetID);
			if (space_id < 0)
			{
				throw new Exception("Invalid dataspace ID");
			}
			if (H5S.is_simple(space_id) != 1)
			{
				throw new Exception("dataset is not simple");
			}
			var dims = H5S.get_simple_extent_ndims(space_id);
			if (dims != 1)
				throw new Exception("Invalid num header dims");

			var dims_out = new ulong[dims];
			var maxdims = new ulong[dims];
			H5S.get_simple_extent_dims(space_id, dims_out, maxdims);
			//Get the number of data members in one column
			var numRows = (long)dims_out[0];
			// A dataset with zero rows is rejected rather than returning members with empty
			// columns.
			if(numRows <= 0)
			{
				throw new Exception("Invalid dim size for compound type");
			}
			//Get the type of the dataset
			long type_id = H5D.get_type(datasetID);
			if (type_id < 0)
			{
				throw new Exception("Invalid datatype ID");
			}
			var typeClass = H5T.get_class(type_id);
			if (typeClass != H5T.class_t.COMPOUND)
			{
				throw new Exception("Expecting compound class, instead it is: " + typeClass.ToString());
			}

			//Get member info
			var num_members = H5T.get_nmembers(type_id);

			// The compound size is the row stride. For example, an int32 at offset 0 and a double
			// at offset 8 in a 16-byte record give 48 bytes for 3 rows, and the double of row 2
			// starts at byte 32+8=40.
			var bytesPerPoint = (long)H5T.get_size(type_id);
			var totalBytesDataset = bytesPerPoint * numRows;
			var data = new byte[totalBytesDataset];
			var dataGCHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
			var dataIn = dataGCHandle.AddrOfPinnedObject();
			//Read the data into the array
			var readStatus = H5D.read(datasetID, type_id, space_id, 0, 0, dataIn);

			//Get name & datatype for each member
			for (uint i = 0; i < num_members; i++)
			{
				var member = new CompoundDatatypeMember();
				var name = H5T.get_member_name(type_id, i);
				// HDF5 allocates the name string, so it is copied into a managed string first and
				// then freed with H5.free_memory.
				member.Name = Marshal.PtrToStringAnsi(name);
				H5.free_memory(name);
				member.Index = H5T.get_member_index(type_id, member.Name);
				// Looking the member's index up by name must give back its position; the later row
				// loop relies on res[j] being member j.
				if ((uint)member.Index != i)
				{
					throw new Exception("Compound member index mismatch");
				}
				member.Offset = (int)H5T.get_member_offset(type_id, i);
				member.Class = H5T.get_member_class(type_id, i);
				member.DatatypeID = H5T.get_member_type(type_id, i);
				member.NumBytes = (int)H5T.get_size(member.DatatypeID);
				member.NativeType = H5T.get_native_type(member.DatatypeID, H5T.direction_t.DEFAULT);
				member.Value = new List<object>();

				res.Add(member);
			}

			//Release resources
			dataGCHandle.Free();
			if (H5T.close(type_id) < 0)
			{
				throw new Exception("Unable to close datatype");
			}
			if (H5S.close(space_id) < 0)
			{
				throw new Exception("Unable to close dataspace");
			}
			if (H5D.close(datasetID) < 0)
			{
				throw new Exception("Unable to close dataset");
			}
			if (readStatus < 0)
			{
				throw new Exception("Unable to read dataset");
			}

			//Read each row, each member incrementally through the byte array
			long runningByteCount = 0;
			for (int i = 0; i < numRows; i++)
			{
				// Guards that each row start lies inside the buffer before member offsets are
				// added to it.
				if(runningByteCount >= totalBytesDataset)
				{
					throw new Exception("row offset larger than total num bytes in data array");
				}
				//Read row for each member
				System.Object val = null; 
				for (int j = 0; j < num_members; j++)
				{
					CompoundDatatypeMember member = res[j];
					var memberOffset = runningByteCount + member.Offset;
					//Offset within the data array
					if(memberOffset > int.MaxValue)
					{
						throw new Exception("Data array too large to fit in integer");
					}
					int dataArrayOffset = (int)memberOffset; 
					switch (member.Class)
					{
						case H5T.class_t.INTEGER:
							// NumBytes picks the decoder. Only the 1-byte case checks the sign;
							// 2-, 4- and 8-byte members are always decoded as signed.
							switch (member.NumBytes)
							{
								case 1:
									// A one-byte integer keeps its sign: -128 to 127 when signed,
									// 0 to 255 when not.
									val = H5T.get_sign(member.DatatypeID) == H5T.sign_t.SGN_2 ? (int)(sbyte)data[dataArrayOffset] : (int)data[dataArrayOffset];
									break;
								case 2:
									// SubArray copies the member's bytes so BitConverter reads
									// from index 0; the copy also throws if the member runs past
									// the buffer.
									val = BitConverter.ToInt16(data.SubArray(dataArrayOffset, member.NumBytes), 0);
									break;
								case 4:
									val = BitConverter.ToInt32(data.SubArray(dataArrayOffset, member.NumBytes), 0);
									break;
								case 8:
									val = BitConverter.ToInt64(data.SubArray(dataArrayOffset, member.NumBytes), 0);
									break;
								default:
									throw new Exception("Invalid num bytes for int type");
							}
							break;
						case H5T.class_t.FLOAT:
							switch (member.NumBytes)
							{
								case 4:
									val = BitConverter.ToSingle(data.SubArray(dataArrayOffset, member.NumBytes), 0);
									break;
								case 8:
									val = BitConverter.ToDouble(data.SubArray(dataArrayOffset, member.NumBytes), 0);
									break;
								default:
									throw new Exception("Invalid num bytes for float type");
							}
							break;
						case H5T.class_t.STRING:
							// Fixed-length strings are decoded over their whole width, less the
							// trailing null padding. Variable-length strings store a pointer in
							// this field, and reading it this way gives meaningless text.
							val = Encoding.UTF8.GetString(data.SubArray(dataArrayOffset, member.NumBytes)).TrimEnd('\0');
							break;
						default:
							throw new Exception("Unrecognized compound member type class: " + member.Class);
					}
					// After all rows have been read, each member's Value holds numRows entries,
					// boxed as int, short, long, float, double or string depending on the member.
					member.Value.Add(val);
				}
				// Moves to the next record by the full compound size, which can include padding
				// between members.
				runningByteCount += bytesPerPoint;
			}

			return res;
		}
		//END ReadCompoundType

		public static int ColIndexOf(string name, List<CompoundDatatypeMember> memberList)
		{
			// Returns the position of the first member with that name, which matches its index in
			// the list from ReadCompoundType, or -1 when no member matches; an empty list throws
			// instead.
			var memberNameList = memberList.Select(m => m.Name).ToList();
			if(memberNameList.Count == 0)
			{
				throw new Exception("No members found for column index");
			}
			return memberNameList.IndexOf(name); 
		}
	}
}
