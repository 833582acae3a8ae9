using System;
using System.Runtime.InteropServices;

namespace MelviRix.Data.BinaryFile
{
    /// <summary>
    /// Converts a block struct to its bytes in the file and back, through Marshal. The layout is
    /// the struct's marshaled layout, Marshal.SizeOf(T) bytes long.
    /// </summary>
    public static class StructBytesConvertor
    {
        public static byte[] StructToBytes<T>(T obj)
        {
            byte[] bytes = new byte[Marshal.SizeOf(typeof(T))];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(obj, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }

        /// <summary>
        /// Throws ArgumentException when fewer than Marshal.SizeOf(T) bytes follow offset.
        /// </summary>
        public static T BytesToStruct<T>(byte[] bytes, int offset)
        {
            int size = Marshal.SizeOf(typeof(T));
            if (bytes.Length - offset < size)
            {
                throw new ArgumentException(string.Format("{0} needs {1} bytes, {2} follow offset {3}", typeof(T).Name, size, bytes.Length - offset, offset));
            }
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject() + offset);
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
