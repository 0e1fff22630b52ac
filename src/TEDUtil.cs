using System;
using System.Text;

namespace TEDDLL
{
    internal class TEDUtil
    {
        /// <summary>
        /// Returns prefix followed by the UTF-8 bytes of data; the last prefix byte (LEN) is set to
        /// the encoded length.
        /// </summary>
        public static byte[] ToByteArray(byte[] prefix, string data)
        {
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            byte[] newBytes = new byte[prefix.Length + dataBytes.Length];

            Buffer.BlockCopy(prefix, 0, newBytes, 0, prefix.Length);
            newBytes[prefix.Length - 1] = (byte) dataBytes.Length;
            Buffer.BlockCopy(dataBytes, 0, newBytes, prefix.Length, dataBytes.Length);

            return newBytes;
        }
    }
}
