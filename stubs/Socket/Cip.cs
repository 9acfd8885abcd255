// Replaces the socket library's CIP types: the CIP server a slave listens with, its events and
// join messages. The CIP framing below is the stubs' own, shared by the server, the cloud client
// (CipClient.cs) and stubs/Peer.
//
// CIP frame: 1-byte message type, 2-byte big-endian payload length, payload.
// Part (or cloud server) to program:
//   0x01 connect: IP ID int32          0x02 clear all            0x03 host-ID query
//   0x04 end of reserved-join reply     0x05 join (below)         0x06 program ready
//   0x07 not licensed                  0x08 redirect: port int32, secure byte, host UTF-8
// Program to part (or cloud server):
//   0x10 clear-all reply                0x11/0x12/0x13 reserved digital/analog/serial query
//   0x14 end of reserved-join query     0x15 end of update        0x05 join
//   0x16 reserved join query: command byte
//   0x17 CSI: IP ID int16, app ID int16, MAC length byte, MAC, host name UTF-8
// Join: message type byte (CnsMsgType), join int32, slot count byte, slots, then the value as
// int32 (digital, analog) or the text as UTF-8 (serial).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.Net.Utils;
using Crestron.Net.Utils.Http.Client.FITC;

namespace Crestron.Net.Socket
{
    public enum CnsMsgType : byte
    {
        eDigital,
        eDigitalRemoval,
        eAnalog,
        eSerial
    }

    public enum TcpCipEventType
    {
        eCipConnect,
        eCipDisconnect,
        eCipClearAll,
        eCipQueryIpHostID,
        eCipQuerySendCrestronDataToLogFile,
        eCipQueryEndOfReservedJoinReply,
        eCipData,
        eCipQueryIpNotLicensed,
        eCipQueryIpRedirect,
        eCipQueryIpProgramCompleted,
        eSaaConnect,
        eSaaDisconnect,
        eSaaData,
        eSaaClearAll,
        eClientConnect,
        eClientDisconnect
    }

    /// <summary>
    /// Reserved join queries the cloud client sends; the value is the command byte.
    /// </summary>
    public enum CntCmdType : byte
    {
        RESERVED = 0,
        RESERVED_UTS25 = 25,
        RESERVED_UTS26 = 26,
        RESERVED_UTS27 = 27,
        RESERVED_UTS28 = 28
    }

    public class CnsMsg
    {
        public CnsMsgType MsgType { get; set; }
        public int MsgId { get; set; }
        public int IntValue { get; set; }
        public string StringValue { get; set; }
        public List<byte> Slots { get; set; }

        /// <summary>
        /// The slot at position i, or 0 when there is no such slot.
        /// </summary>
        public byte GetSlot(int i)
        {
            return (Slots != null && i < Slots.Count) ? Slots[i] : (byte)0;
        }
    }

    public class TcpCipEventArgs : EventArgs
    {
        public TcpCipEventType CipEventType { get; set; }
        public int DeviceId { get; set; }
        public string DeviceAddr { get; set; }
        public CnsMsg CnsMsg { get; set; }
        public object CustParam { get; set; }
    }

    /// <summary>
    /// The CIP framing, written once for the program's sockets and stubs/Peer.
    /// </summary>
    public static class CipWire
    {
        public const byte CONNECT = 0x01;
        public const byte CLEAR_ALL = 0x02;
        public const byte HOST_ID_QUERY = 0x03;
        public const byte END_OF_RESERVED_JOIN_REPLY = 0x04;
        public const byte JOIN = 0x05;
        public const byte PROGRAM_READY = 0x06;
        public const byte NOT_LICENSED = 0x07;
        public const byte REDIRECT = 0x08;
        public const byte CLEAR_ALL_REPLY = 0x10;
        public const byte RESERVED_DIGITAL_QUERY = 0x11;
        public const byte RESERVED_ANALOG_QUERY = 0x12;
        public const byte RESERVED_SERIAL_QUERY = 0x13;
        public const byte END_OF_RESERVED_JOIN_QUERY = 0x14;
        public const byte END_OF_UPDATE = 0x15;
        public const byte RESERVED_JOIN_QUERY = 0x16;
        public const byte CSI = 0x17;

        public static void Write(Stream stream, byte type, byte[] payload)
        {
            payload = payload ?? new byte[0];
            var buf = new byte[3 + payload.Length];
            buf[0] = type;
            buf[1] = (byte)(payload.Length >> 8);
            buf[2] = (byte)payload.Length;
            Buffer.BlockCopy(payload, 0, buf, 3, payload.Length);
            lock (stream)
            {
                stream.Write(buf, 0, buf.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Writes a frame to a connection, if there is one; a failure is logged, not thrown.
        /// </summary>
        internal static void Send(Stream stream, byte type, byte[] payload, string strWho)
        {
            if (stream != null)
            {
                try
                {
                    Write(stream, type, payload);
                }
                catch (Exception e)
                {
                    DbgTrace.TraceError("{0} - send failed, err={1}", strWho, e.Message);
                }
            }
        }

        /// <summary>
        /// Reads one frame; false when the connection has closed.
        /// </summary>
        public static bool Read(Stream stream, out byte type, out byte[] payload)
        {
            type = 0;
            payload = null;
            var header = new byte[3];
            if (!ReadExactly(stream, header))
            {
                return false;
            }
            type = header[0];
            payload = new byte[(header[1] << 8) | header[2]];
            return ReadExactly(stream, payload);
        }

        /// <summary>
        /// Fills the buffer from the stream; false when the connection closes first.
        /// </summary>
        public static bool ReadExactly(Stream stream, byte[] buf)
        {
            int iRead = 0;
            while (iRead < buf.Length)
            {
                int n = stream.Read(buf, iRead, buf.Length - iRead);
                if (n <= 0)
                {
                    return false;
                }
                iRead += n;
            }
            return true;
        }

        public static byte[] Int32(int v)
        {
            var buf = new byte[4];
            int i = 0;
            DH.PackInt32(buf, ref i, v);
            return buf;
        }

        public static byte[] Join(CnsMsgType type, int iJoin, int iValue, string str, IList<byte> slots)
        {
            var ms = new MemoryStream();
            ms.WriteByte((byte)type);
            ms.Write(Int32(iJoin), 0, 4);
            int iCount = slots == null ? 0 : slots.Count;
            ms.WriteByte((byte)iCount);
            for (int i = 0; i < iCount; i++)
            {
                ms.WriteByte(slots[i]);
            }
            byte[] value = type == CnsMsgType.eSerial ? Encoding.UTF8.GetBytes(str ?? "") : Int32(iValue);
            ms.Write(value, 0, value.Length);
            return ms.ToArray();
        }

        public static CnsMsg ReadJoin(byte[] payload)
        {
            int i = 0;
            var msg = new CnsMsg { MsgType = (CnsMsgType)DH.ReadByte(payload, ref i) };
            msg.MsgId = DH.ReadInt32(payload, ref i);
            int iCount = DH.ReadByte(payload, ref i);
            if (iCount > 0)
            {
                msg.Slots = payload.Skip(i).Take(iCount).ToList();
                i += iCount;
            }
            if (msg.MsgType == CnsMsgType.eSerial)
            {
                msg.StringValue = DH.ReadString(payload, ref i, payload.Length - i);
                msg.IntValue = -1;
            }
            else
            {
                msg.IntValue = DH.ReadInt32(payload, ref i);
            }
            return msg;
        }

        public static byte[] Redirect(string strHost, int iPort, CLOUD_FITC_SCEURE secure)
        {
            byte[] host = Encoding.UTF8.GetBytes(strHost);
            return Int32(iPort).Concat(new[] { (byte)secure }).Concat(host).ToArray();
        }

        public static GroupServer ReadRedirect(byte[] payload)
        {
            int i = 0;
            int iPort = DH.ReadInt32(payload, ref i);
            var secure = (CLOUD_FITC_SCEURE)DH.ReadByte(payload, ref i);
            return new GroupServer { Host = DH.ReadString(payload, ref i, payload.Length - i), Port = iPort, Secure = secure };
        }

        public static byte[] Csi(short iIpId, byte[] mac, short iAppId, string strHost)
        {
            var buf = new byte[5];
            int i = 0;
            DH.PackInt16(buf, ref i, iIpId);
            DH.PackInt16(buf, ref i, iAppId);
            DH.PackByte(buf, ref i, (byte)mac.Length);
            return buf.Concat(mac).Concat(Encoding.UTF8.GetBytes(strHost)).ToArray();
        }

        /// <summary>
        /// One line for a CIP frame the program sent, as stubs/Peer prints it.
        /// </summary>
        public static string Describe(byte type, byte[] payload)
        {
            switch (type)
            {
                case CipWire.CLEAR_ALL_REPLY: return "clear-all reply";
                case CipWire.RESERVED_DIGITAL_QUERY: return "reserved digital query";
                case CipWire.RESERVED_ANALOG_QUERY: return "reserved analog query";
                case CipWire.RESERVED_SERIAL_QUERY: return "reserved serial query";
                case CipWire.END_OF_RESERVED_JOIN_QUERY: return "end of reserved-join query";
                case CipWire.END_OF_UPDATE: return "end of update";
                case CipWire.RESERVED_JOIN_QUERY: return "reserved join query " + payload[0];
                case CipWire.CSI:
                    int i = 0;
                    short iIpId = DH.ReadInt16(payload, ref i);
                    short iAppId = DH.ReadInt16(payload, ref i);
                    int iMacLen = DH.ReadByte(payload, ref i);
                    string strMac = BitConverter.ToString(payload, i, iMacLen);
                    i += iMacLen;
                    return string.Format("CSI ipid={0} appid={1} mac={2} host={3}", iIpId, iAppId, strMac, DH.ReadString(payload, ref i, payload.Length - i));
                case CipWire.JOIN:
                    CnsMsg msg = CipWire.ReadJoin(payload);
                    string strValue = msg.MsgType == CnsMsgType.eSerial ? "text=\"" + msg.StringValue + "\"" : "value=" + msg.IntValue;
                    string strKind = msg.MsgType == CnsMsgType.eSerial ? "serial" : msg.MsgType == CnsMsgType.eAnalog ? "analog" : "digital";
                    return string.Format("{0} join={1} {2} slots={3}", strKind, msg.MsgId, strValue, IpcConst.SlotText(msg.Slots));
                default:
                    return string.Format("message type=0x{0:X2} length={1}", type, payload.Length);
            }
        }

        /// <summary>
        /// The event a frame from a part or cloud server raises, or null for a frame that raises
        /// none.
        /// </summary>
        internal static TcpCipEventArgs ToEvent(byte type, byte[] payload)
        {
            var args = new TcpCipEventArgs();
            switch (type)
            {
                case CONNECT:
                    args.CipEventType = TcpCipEventType.eCipConnect;
                    int i = 0;
                    args.DeviceId = DH.ReadInt32(payload, ref i);
                    break;
                case CLEAR_ALL:
                    args.CipEventType = TcpCipEventType.eCipClearAll;
                    break;
                case HOST_ID_QUERY:
                    args.CipEventType = TcpCipEventType.eCipQueryIpHostID;
                    break;
                case END_OF_RESERVED_JOIN_REPLY:
                    args.CipEventType = TcpCipEventType.eCipQueryEndOfReservedJoinReply;
                    break;
                case JOIN:
                    args.CipEventType = TcpCipEventType.eCipData;
                    args.CnsMsg = ReadJoin(payload);
                    break;
                case PROGRAM_READY:
                    args.CipEventType = TcpCipEventType.eCipQueryIpProgramCompleted;
                    break;
                case NOT_LICENSED:
                    args.CipEventType = TcpCipEventType.eCipQueryIpNotLicensed;
                    break;
                case REDIRECT:
                    args.CipEventType = TcpCipEventType.eCipQueryIpRedirect;
                    args.CustParam = ReadRedirect(payload);
                    break;
                default:
                    return null;
            }
            return args;
        }
    }

    /// <summary>
    /// Listens on 127.0.0.1 for one part at a time and raises CipEvent for what it sends. The
    /// Send methods write to the connected part (the IP ID and host given are those of that part)
    /// and are dropped while none is connected.
    /// </summary>
    public class CnTcpCipServer : IDisposable
    {
        public event Action<object, TcpCipEventArgs> CipEvent;

        private TcpListener m_listener;
        private TcpClient m_client;
        private Stream m_stream;

        public void Initialize(int iPort)
        {
            m_listener = new TcpListener(IPAddress.Loopback, iPort);
            m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_listener.Start();
            new Thread(ServeLoop) { IsBackground = true, Name = "CnTcpCipServer" + iPort }.Start();
        }

        private void ServeLoop()
        {
            TcpListener listener = m_listener;
            while (true)
            {
                try
                {
                    m_client = listener.AcceptTcpClient();
                    m_client.NoDelay = true;
                }
                catch (Exception)
                {
                    return;
                }
                string strAddr = ((IPEndPoint)m_client.Client.RemoteEndPoint).Address.ToString();
                int iIpId = 0;
                try
                {
                    m_stream = m_client.GetStream();
                    byte type;
                    byte[] payload;
                    while (CipWire.Read(m_stream, out type, out payload))
                    {
                        TcpCipEventArgs args = CipWire.ToEvent(type, payload);
                        if (args == null)
                        {
                            continue;
                        }
                        if (args.CipEventType == TcpCipEventType.eCipConnect)
                        {
                            iIpId = args.DeviceId;
                        }
                        Raise(args, iIpId, strAddr);
                    }
                }
                catch (Exception)
                {
                }
                m_stream = null;
                m_client.Close();
                Raise(new TcpCipEventArgs { CipEventType = TcpCipEventType.eCipDisconnect }, iIpId, strAddr);
            }
        }

        private void Raise(TcpCipEventArgs args, int iIpId, string strAddr)
        {
            args.DeviceId = iIpId;
            args.DeviceAddr = strAddr;
            var handler = CipEvent;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private void Send(byte type, byte[] payload)
        {
            CipWire.Send(m_stream, type, payload, "CnTcpCipServer");
        }

        public void SendClearAll(int iIpId, string strHost)
        {
            Send(CipWire.CLEAR_ALL_REPLY, null);
        }

        public void SendReservedDigitalQuery(int iIpId, string strHost, List<byte> slots)
        {
            Send(CipWire.RESERVED_DIGITAL_QUERY, null);
        }

        public void SendReservedAnalogQuery(int iIpId, string strHost, List<byte> slots)
        {
            Send(CipWire.RESERVED_ANALOG_QUERY, null);
        }

        public void SendReservedSerialQuery(int iIpId, string strHost, List<byte> slots)
        {
            Send(CipWire.RESERVED_SERIAL_QUERY, null);
        }

        public void SendEndofReservedJoinQuery(int iIpId, string strHost)
        {
            Send(CipWire.END_OF_RESERVED_JOIN_QUERY, null);
        }

        public void SendEndofUpdate(int iIpId, string strHost)
        {
            Send(CipWire.END_OF_UPDATE, null);
        }

        public void SendJoin(CnsMsgType type, string strHost, int iIpId, int iJoin, int iValue, string str, List<byte> slots)
        {
            Send(CipWire.JOIN, CipWire.Join(type, iJoin, iValue, str, slots));
        }

        public void Dispose()
        {
            if (m_listener != null)
            {
                m_listener.Stop();
                m_listener = null;
            }
            if (m_client != null)
            {
                m_client.Close();
            }
        }
    }
}
