// Replaces the socket library's CIP client, which the program uses to reach the cloud
// room-management server (framing: Cip.cs). Initialize(host, port) connects on a thread of its
// own; CipSocket raises CipEvent for what the server sends and writes what the program sends.
// After ConnectRetrialCountMax failed attempts (at least one), or a lost connection followed by as
// many failed reconnects, SocketEvent raises CLIENT_RECONNECT_FAILED. SecureMode.TLS_CLOUD wraps
// the stream in the platform's SslStream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using Crestron.Net.Utils;

namespace Crestron.Net.Socket
{
    public enum SecureMode
    {
        NONE,
        TLS_CLOUD
    }

    public class CnTcpClientCipServerSocket : IDisposable
    {
        private const int RETRY_DELAY_MS = 1000;

        private readonly SecureMode m_mode;
        private volatile bool m_bDisposed;
        private TcpClient m_client;

        public event Action<object, SocketEventArgs> SocketEvent;

        public int ConnectRetrialCountMax { get; set; }

        public CnTcpClientCipSocket CipSocket { get; private set; }

        public CnTcpClientCipServerSocket() : this(SecureMode.NONE)
        {
        }

        public CnTcpClientCipServerSocket(SecureMode mode)
        {
            m_mode = mode;
            CipSocket = new CnTcpClientCipSocket();
        }

        public void Initialize(string strHost, int iPort)
        {
            new Thread(() => Run(strHost, iPort)) { IsBackground = true, Name = "CnTcpClientCip" }.Start();
        }

        private void Run(string strHost, int iPort)
        {
            while (!m_bDisposed)
            {
                Stream stream = Connect(strHost, iPort);
                if (stream == null)
                {
                    if (!m_bDisposed)
                    {
                        var handler = SocketEvent;
                        if (handler != null)
                        {
                            handler(this, new SocketEventArgs { SocketEventType = SocketEventType.CLIENT_RECONNECT_FAILED });
                        }
                    }
                    return;
                }
                CipSocket.Serve(stream, strHost, () => m_bDisposed);
            }
        }

        /// <summary>
        /// Tries up to ConnectRetrialCountMax times; null when every attempt failed.
        /// </summary>
        private Stream Connect(string strHost, int iPort)
        {
            for (int i = 0; i < Math.Max(ConnectRetrialCountMax, 1) && !m_bDisposed; i++)
            {
                if (i > 0)
                {
                    Thread.Sleep(RETRY_DELAY_MS);
                }
                try
                {
                    var client = new TcpClient();
                    client.Connect(strHost, iPort);
                    client.NoDelay = true;
                    m_client = client;
                    Stream stream = client.GetStream();
                    if (m_mode == SecureMode.TLS_CLOUD)
                    {
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsClient(strHost);
                        stream = ssl;
                    }
                    return stream;
                }
                catch (Exception e)
                {
                    DbgTrace.TraceVerbose("CnTcpClientCipServerSocket - connect to {0}:{1} failed, err={2}", strHost, iPort, e.Message);
                }
            }
            return null;
        }

        public void Dispose()
        {
            m_bDisposed = true;
            CipSocket.Close();
            if (m_client != null)
            {
                m_client.Close();
            }
        }
    }

    /// <summary>
    /// The CIP side of the cloud client.
    /// </summary>
    public class CnTcpClientCipSocket
    {
        private Stream m_stream;

        public event Action<object, TcpCipEventArgs> CipEvent;

        /// <summary>
        /// Raises the events of one connection until it closes; no event is raised once the owner
        /// is disposed.
        /// </summary>
        internal void Serve(Stream stream, string strHost, Func<bool> isDisposed)
        {
            m_stream = stream;
            Raise(new TcpCipEventArgs { CipEventType = TcpCipEventType.eCipConnect, DeviceAddr = strHost }, isDisposed);
            try
            {
                byte type;
                byte[] payload;
                while (CipWire.Read(stream, out type, out payload))
                {
                    TcpCipEventArgs args = CipWire.ToEvent(type, payload);
                    if (args != null)
                    {
                        args.DeviceAddr = strHost;
                        Raise(args, isDisposed);
                    }
                }
            }
            catch (Exception)
            {
            }
            m_stream = null;
            Raise(new TcpCipEventArgs { CipEventType = TcpCipEventType.eCipDisconnect, DeviceAddr = strHost }, isDisposed);
        }

        private void Raise(TcpCipEventArgs args, Func<bool> isDisposed)
        {
            var handler = CipEvent;
            if (handler != null && !isDisposed())
            {
                handler(this, args);
            }
        }

        internal void Close()
        {
            Stream stream = m_stream;
            if (stream != null)
            {
                stream.Close();
            }
        }

        private void Send(byte type, byte[] payload)
        {
            CipWire.Send(m_stream, type, payload, "CnTcpClientCipSocket");
        }

        public void SendClearAll()
        {
            Send(CipWire.CLEAR_ALL_REPLY, null);
        }

        public void SendReservedJoinQuery(CntCmdType cmd, List<byte> slots)
        {
            Send(CipWire.RESERVED_JOIN_QUERY, new[] { (byte)cmd });
        }

        public void SendDigital(int iJoin, int iValue)
        {
            Send(CipWire.JOIN, CipWire.Join(CnsMsgType.eDigital, iJoin, iValue, null, null));
        }

        public void SendAnalog(int iJoin, int iValue)
        {
            Send(CipWire.JOIN, CipWire.Join(CnsMsgType.eAnalog, iJoin, iValue, null, null));
        }

        public void SendSerial(int iJoin, string str)
        {
            Send(CipWire.JOIN, CipWire.Join(CnsMsgType.eSerial, iJoin, -1, str, null));
        }

        public void SendCSI(short iIpId, byte[] mac, short iAppId, string strHost)
        {
            Send(CipWire.CSI, CipWire.Csi(iIpId, mac, iAppId, strHost));
        }
    }
}
