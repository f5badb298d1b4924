/*
 * Defines byte-packed color and 4x4 matrix layouts for native interop, and converts .NET strings
 * to and from null-terminated UTF-8 bytes for native string arguments.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    #region Defined structures

    // color struct packed into bytes
    [StructLayout(LayoutKind.Sequential)]
    internal struct SkpColor
    {
        public byte red;
        public byte green;
        public byte blue;
        public byte alpha;

        /// <summary>
        /// The first four bytes are read as red, green, blue and alpha; a shorter array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public SkpColor(byte[] val)
        {
            this.red = val[0];
            this.green = val[1];
            this.blue = val[2];
            this.alpha = val[3];
        }
    }

    // 4x4 matrix
    [StructLayout(LayoutKind.Sequential)]
    internal struct SkpMatrix
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.R8)]
        public double[] values;
        public SkpMatrix(int size)
        {
            // Always 16 doubles to match SizeConst, whatever size is given.
            this.values = new double[16];
        }
    }

    #endregion ENd
    
    // converts c# bytes to utf8
    static public class UTF8Marshaler
    {
        // converts string to null terminated utf8 bytes
        static public byte[] ToBytes(string str)
        {
            int byteCount = System.Text.Encoding.UTF8.GetByteCount(str);
            // One extra byte holds the terminator; for example "é" takes two UTF-8 bytes, giving a
            // three-byte array that ends in 0.
            byte[] utf8Bytes = new byte[byteCount + 1];
            System.Text.Encoding.UTF8.GetBytes(str, 0, str.Length, utf8Bytes, 0);
            utf8Bytes[byteCount] = 0;

            return utf8Bytes;
        }

        // type marshaling. 
        static public string FromBytes(byte[] str)
        {
            // The last byte is dropped as the terminator; an empty array makes the count negative
            // and the call throws.
            return System.Text.Encoding.UTF8.GetString(str, 0, str.Length - 1);
        }
    };
}
