// Replaces the utility library's DH: big-endian reads and writes on a byte buffer, each moving
// the index past what it read or wrote.
using System.Text;

namespace Crestron.Net.Utils
{
    public static class DH
    {
        public static byte ReadByte(byte[] buf, ref int iIndex)
        {
            return buf[iIndex++];
        }

        public static short ReadInt16(byte[] buf, ref int iIndex)
        {
            return (short)ReadUInt16(buf, ref iIndex);
        }

        public static ushort ReadUInt16(byte[] buf, ref int iIndex)
        {
            ushort v = (ushort)((buf[iIndex] << 8) | buf[iIndex + 1]);
            iIndex += 2;
            return v;
        }

        public static int ReadInt32(byte[] buf, ref int iIndex)
        {
            int v = (buf[iIndex] << 24) | (buf[iIndex + 1] << 16) | (buf[iIndex + 2] << 8) | buf[iIndex + 3];
            iIndex += 4;
            return v;
        }

        public static string ReadString(byte[] buf, ref int iIndex, int iLen)
        {
            string s = Encoding.UTF8.GetString(buf, iIndex, iLen);
            iIndex += iLen;
            return s;
        }

        public static void PackByte(byte[] buf, ref int iIndex, byte v)
        {
            buf[iIndex++] = v;
        }

        public static void PackInt16(byte[] buf, ref int iIndex, int v)
        {
            buf[iIndex++] = (byte)(v >> 8);
            buf[iIndex++] = (byte)v;
        }

        public static void PackInt32(byte[] buf, ref int iIndex, int v)
        {
            buf[iIndex++] = (byte)(v >> 24);
            buf[iIndex++] = (byte)(v >> 16);
            buf[iIndex++] = (byte)(v >> 8);
            buf[iIndex++] = (byte)v;
        }
    }
}
