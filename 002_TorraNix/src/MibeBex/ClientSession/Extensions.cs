/*
 * Byte helpers. GetJavaInt reverses the first four bytes before BitConverter, so on a
 * little-endian machine it reads them as big-endian; for example, 00 00 01 02 gives 258. SetInt
 * writes an int into the first four bytes in the machine's own order.
 */
using System;
using System.Linq;

namespace TorraNix.MibeBex.ClientSession
{
    public static class Extensions
    {
        public static int GetJavaInt(this Span<byte> span)
        {
            byte[] data1 = span.Slice(0, 4).ToArray();
            data1 = data1.Reverse().ToArray();
            return BitConverter.ToInt32(data1, 0);
        }

        public static void SetInt(this byte[] data, int val)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(val), 0, data, 0, sizeof(int));
        }
    }
}
