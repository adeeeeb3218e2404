namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Arrays are stored in the AudCal database as byte blobs.
    /// </summary>
    public static class Extensions
    {
        public static byte[] ToByteArray(this float[] values)
        {
            return SelmeVex.LDCommon.Core.LDConvert.ToByteArray(values);
        }

        public static byte[] ToByteArray(this int[] values)
        {
            return SelmeVex.LDCommon.Core.LDConvert.ToByteArray(values);
        }

        public static byte[] ToByteArray(this short[] values)
        {
            return SelmeVex.LDCommon.Core.LDConvert.ToByteArray(values);
        }

        /// <summary>
        /// One byte per flag: 1 for true, 0 for false.
        /// </summary>
        public static byte[] ToByteArray(this bool[] values)
        {
            if (values == null)
            {
                return null;
            }
            byte[] data = new byte[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                data[i] = values[i] ? (byte)1 : (byte)0;
            }
            return data;
        }
    }
}
