using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.LDCommon.Core
{
    /// <summary>
    /// Conversions between meter/database binary blocks and their .NET forms.
    /// </summary>
    public class LDConvert
    {
        /// <summary>
        /// Reads a marshalled structure from the start of a byte block.
        /// </summary>
        public static T ByteArrayToStruct<T>(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            int size = Marshal.SizeOf(typeof(T));
            if (data.Length < size)
            {
                throw new ArgumentException($"{data.Length} bytes given, {typeof(T).Name} needs {size}.", nameof(data));
            }
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Writes a structure out as its marshalled bytes.
        /// </summary>
        public static byte[] StructToByteArray(object structure)
        {
            if (structure == null)
            {
                throw new ArgumentNullException(nameof(structure));
            }
            int size = Marshal.SizeOf(structure);
            byte[] data = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structure, ptr, false);
                Marshal.Copy(ptr, data, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return data;
        }

        /// <summary>
        /// Packs an array of numbers into bytes (each value in machine order); null gives null.
        /// </summary>
        public static byte[] ToByteArray(Array values)
        {
            if (values == null)
            {
                return null;
            }
            byte[] data = new byte[Buffer.ByteLength(values)];
            Buffer.BlockCopy(values, 0, data, 0, data.Length);
            return data;
        }
    }
}
