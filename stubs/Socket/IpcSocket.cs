// Replaces the socket library's TCP server and the firmware's IPC socket.
//
// IPC wire format (big-endian, as DH reads it). A frame is:
//   2-byte message type, 2-byte word (high byte: slave type), 4-byte payload length, payload.
// The firmware sends bare frames. The program sends each frame behind a 5-byte ID header that
// SendData fills in: 1 byte 0, 2-byte port, 2-byte length of the frame that follows.
// Join payloads: join int32, value int16; serial: join int32, int16 length, UTF-8 bytes; the
// slotted forms start with a count byte and the slot bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.Net.Utils;

namespace Crestron.Net.Socket
{
    public enum SocketEventType
    {
        Connect,
        Disconnect,
        Parse,
        CLIENT_RECONNECT_FAILED
    }

    public enum ParseResult
    {
        Packet,
        NoPacket
    }

    public class SocketEventArgs : EventArgs
    {
        public SocketEventType SocketEventType { get; set; }
        public object CustParam { get; set; }
        public int IntValue { get; set; }
        public byte[] Data { get; set; }
        public ParseResult ParseResult { get; set; }
    }

    public static class IpcConst
    {
        public const int ID_HEADER_LEN = 5;
        public const int QUEUE_MSG_HEADER_LEN = 8;
        public const int CPORT_MANAGER_PORT = 1;

        // Message types of IPC frames.
        public const ushort GENERIC_DIGITAL = 0x21;
        public const ushort GENERIC_ANALOG = 0x22;
        public const ushort CMD = 0x3B;
        public const ushort CREATE_SLAVE_SERVER = 0x42;
        public const ushort GENERIC_SERIAL = 0x43;
        public const ushort REQUEST_SLAVE_CALIBRATE = 0x44;
        public const ushort SLAVE_UPDATE_REQUEST = 0x54;
        public const ushort SLOTTED_DIGITAL = 0x57;
        public const ushort SLOTTED_ANALOG = 0x58;
        public const ushort SLOTTED_SERIAL = 0x59;

        /// <summary>
        /// A frame: type, word, payload length and payload.
        /// </summary>
        public static byte[] Frame(ushort type, ushort word, byte[] payload)
        {
            var buf = new byte[QUEUE_MSG_HEADER_LEN + payload.Length];
            int i = 0;
            DH.PackInt16(buf, ref i, type);
            DH.PackInt16(buf, ref i, word);
            DH.PackInt32(buf, ref i, payload.Length);
            Buffer.BlockCopy(payload, 0, buf, i, payload.Length);
            return buf;
        }

        /// <summary>
        /// A join payload; slots null gives the unslotted form.
        /// </summary>
        public static byte[] JoinPayload(IList<byte> slots, int join, short value)
        {
            var ms = new MemoryStream();
            WriteSlots(ms, slots);
            WriteInt(ms, join, 4);
            WriteInt(ms, value, 2);
            return ms.ToArray();
        }

        public static byte[] SerialPayload(IList<byte> slots, int join, string value)
        {
            var ms = new MemoryStream();
            byte[] text = Encoding.UTF8.GetBytes(value ?? "");
            WriteSlots(ms, slots);
            WriteInt(ms, join, 4);
            WriteInt(ms, text.Length, 2);
            ms.Write(text, 0, text.Length);
            return ms.ToArray();
        }

        private static readonly Dictionary<int, string> SlaveNames = new Dictionary<int, string>
        {
            { 0, "Firmware" }, { 42, "TSV" }, { 43, "AVBoard" }, { 48, "SlaveMgr" }, { 49, "Lync" }, { 50, "DmTx" },
            { 52, "FusionRV" }, { 54, "CCSTx" }, { 55, "VMK" }, { 56, "FITC" }, { 59, "RigelDock" }
        };

        private static string Slave(int iType)
        {
            string strName;
            return SlaveNames.TryGetValue(iType, out strName) ? string.Format("{0}({1})", strName, iType) : iType.ToString();
        }

        internal static string SlotText(IEnumerable<byte> slots)
        {
            return "[" + string.Join(",", slots ?? new byte[0]) + "]";
        }

        /// <summary>
        /// One line for a frame the program sent (after its ID header), as stubs/Peer prints it.
        /// </summary>
        public static string Describe(byte[] frame)
        {
            int i = 0;
            ushort type = DH.ReadUInt16(frame, ref i);
            ushort word = DH.ReadUInt16(frame, ref i);
            int iLen = DH.ReadInt32(frame, ref i);
            string strFrom = Slave(word >> 8);
            List<byte> slots = null;
            switch (type)
            {
                case IpcConst.SLAVE_UPDATE_REQUEST:
                    if ((word & 0xFF) == 2)
                    {
                        return string.Format("end of update port={0}", DH.ReadInt32(frame, ref i));
                    }
                    return string.Format("update request from {0}", strFrom);
                case IpcConst.SLOTTED_DIGITAL:
                case IpcConst.SLOTTED_ANALOG:
                case IpcConst.SLOTTED_SERIAL:
                    int iCount = DH.ReadByte(frame, ref i);
                    slots = frame.Skip(i).Take(iCount).ToList();
                    i += iCount;
                    break;
            }
            int iJoin = DH.ReadInt32(frame, ref i);
            switch (type)
            {
                case IpcConst.GENERIC_DIGITAL:
                case IpcConst.SLOTTED_DIGITAL:
                    return string.Format("digital from {0} join={1} value={2}{3}", strFrom, iJoin, DH.ReadInt16(frame, ref i), slots == null ? "" : " slots=" + SlotText(slots));
                case IpcConst.GENERIC_ANALOG:
                case IpcConst.SLOTTED_ANALOG:
                    return string.Format("analog from {0} join={1} value={2}{3}", strFrom, iJoin, DH.ReadInt16(frame, ref i), slots == null ? "" : " slots=" + SlotText(slots));
                case IpcConst.GENERIC_SERIAL:
                case IpcConst.SLOTTED_SERIAL:
                    int iTextLen = DH.ReadInt16(frame, ref i);
                    return string.Format("serial from {0} join={1} text=\"{2}\"{3}", strFrom, iJoin, DH.ReadString(frame, ref i, iTextLen), slots == null ? "" : " slots=" + SlotText(slots));
                default:
                    return string.Format("message type=0x{0:X2} from {1} length={2}", type, strFrom, iLen);
            }
        }

        private static void WriteSlots(MemoryStream ms, IList<byte> slots)
        {
            if (slots != null)
            {
                ms.WriteByte((byte)slots.Count);
                foreach (byte b in slots)
                {
                    ms.WriteByte(b);
                }
            }
        }

        private static void WriteInt(MemoryStream ms, int v, int iBytes)
        {
            for (int i = iBytes - 1; i >= 0; i--)
            {
                ms.WriteByte((byte)(v >> (8 * i)));
            }
        }
    }

    /// <summary>
    /// Listens on 127.0.0.1. Each connection raises Connect (CustParam: its socket object), Parse
    /// for the bytes received (Data: the buffer, IntValue: where unparsed data starts, CustParam:
    /// (int) where it ends; the handler moves IntValue past what it took, or sets
    /// ParseResult.NoPacket; with neither, parsing waits for more data) and Disconnect when it
    /// closes.
    /// </summary>
    public class CnTcpServer<T> : IDisposable where T : CnTcpCipServerSocketPseudo, new()
    {
        public event Action<object, SocketEventArgs> SocketEvent;

        private TcpListener m_listener;
        private readonly List<T> m_sockets = new List<T>();

        public void Initialize(int iPort)
        {
            m_listener = new TcpListener(IPAddress.Loopback, iPort);
            m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "CnTcpServer" + iPort }.Start();
        }

        private void AcceptLoop()
        {
            TcpListener listener = m_listener;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                var socket = new T();
                socket.Attach(client);
                lock (m_sockets)
                {
                    m_sockets.Add(socket);
                }
                new Thread(() => ReadLoop(socket)) { IsBackground = true }.Start();
            }
        }

        private void ReadLoop(T socket)
        {
            Raise(new SocketEventArgs { SocketEventType = SocketEventType.Connect, CustParam = socket });
            byte[] buf = new byte[4096];
            int iEnd = 0;
            try
            {
                Stream stream = socket.Stream;
                while (true)
                {
                    if (iEnd == buf.Length)
                    {
                        Array.Resize(ref buf, buf.Length * 2);
                    }
                    int n = stream.Read(buf, iEnd, buf.Length - iEnd);
                    if (n <= 0)
                    {
                        break;
                    }
                    iEnd += n;
                    int iStart = 0;
                    while (iStart < iEnd)
                    {
                        var args = new SocketEventArgs { SocketEventType = SocketEventType.Parse, Data = buf, IntValue = iStart, CustParam = iEnd };
                        Raise(args);
                        if (args.ParseResult == ParseResult.NoPacket || args.IntValue <= iStart)
                        {
                            break;
                        }
                        iStart = Math.Min(args.IntValue, iEnd);
                    }
                    Buffer.BlockCopy(buf, iStart, buf, 0, iEnd - iStart);
                    iEnd -= iStart;
                }
            }
            catch (Exception)
            {
            }
            socket.Close();
            lock (m_sockets)
            {
                m_sockets.Remove(socket);
            }
            Raise(new SocketEventArgs { SocketEventType = SocketEventType.Disconnect, CustParam = socket });
        }

        private void Raise(SocketEventArgs args)
        {
            var handler = SocketEvent;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        public void Dispose()
        {
            if (m_listener != null)
            {
                m_listener.Stop();
                m_listener = null;
            }
            lock (m_sockets)
            {
                foreach (T socket in m_sockets)
                {
                    socket.Close();
                }
            }
        }
    }

    /// <summary>
    /// The program's end of the firmware's IPC connection: writes frames to the firmware.
    /// </summary>
    public class CnTcpCipServerSocketPseudo
    {
        private TcpClient m_client;
        private readonly object m_sendSync = new object();

        internal Stream Stream
        {
            get { return m_client.GetStream(); }
        }

        internal void Attach(TcpClient client)
        {
            m_client = client;
            m_client.NoDelay = true;
        }

        internal void Close()
        {
            m_client.Close();
        }

        /// <summary>
        /// Sends iLen bytes of frame that start at IpcConst.ID_HEADER_LEN in buf, after filling in
        /// the ID header in front of them.
        /// </summary>
        public void SendData(byte[] buf, int iLen, int iPort)
        {
            int i = 0;
            DH.PackByte(buf, ref i, 0);
            DH.PackInt16(buf, ref i, iPort);
            DH.PackInt16(buf, ref i, iLen);
            lock (m_sendSync)
            {
                m_client.GetStream().Write(buf, 0, IpcConst.ID_HEADER_LEN + iLen);
            }
        }

        private void SendFrame(ushort type, byte bSlave, byte[] payload)
        {
            byte[] frame = IpcConst.Frame(type, (ushort)(bSlave << 8), payload);
            var buf = new byte[IpcConst.ID_HEADER_LEN + frame.Length];
            Buffer.BlockCopy(frame, 0, buf, IpcConst.ID_HEADER_LEN, frame.Length);
            SendData(buf, frame.Length, IpcConst.CPORT_MANAGER_PORT);
        }

        public void SendDigital(int iJoin, short iValue, byte bSlave)
        {
            SendFrame(IpcConst.GENERIC_DIGITAL, bSlave, IpcConst.JoinPayload(null, iJoin, iValue));
        }

        public void SendDigital(List<byte> slots, int iJoin, short iValue, byte bSlave)
        {
            SendFrame(IpcConst.SLOTTED_DIGITAL, bSlave, IpcConst.JoinPayload(slots, iJoin, iValue));
        }

        public void SendAnalog(int iJoin, short iValue, byte bSlave)
        {
            SendFrame(IpcConst.GENERIC_ANALOG, bSlave, IpcConst.JoinPayload(null, iJoin, iValue));
        }

        public void SendAnalog(List<byte> slots, int iJoin, short iValue, byte bSlave)
        {
            SendFrame(IpcConst.SLOTTED_ANALOG, bSlave, IpcConst.JoinPayload(slots, iJoin, iValue));
        }

        public void SendSerial(int iJoin, string strValue, byte bSlave)
        {
            SendFrame(IpcConst.GENERIC_SERIAL, bSlave, IpcConst.SerialPayload(null, iJoin, strValue));
        }

        public void SendSerial(List<byte> slots, int iJoin, string strValue, byte bSlave)
        {
            SendFrame(IpcConst.SLOTTED_SERIAL, bSlave, IpcConst.SerialPayload(slots, iJoin, strValue));
        }
    }
}
