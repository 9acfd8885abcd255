// Stand-in for the other ends of the program's links, one mode a run:
//   Peer firmware [port]                  the device's main firmware (IPC, default port 49302)
//   Peer device <port> <ipid>             a touch panel, AV board, dock or control processor
//   Peer cloud <port>                     the cloud room-management server
//   Peer registration <port> <host:port:secure>...   the cloud registration service (HTTP)
// Commands are read from standard input, one a line; each message received is printed on one
// line. Joins take their slots after '@', e.g. "digital 4@7 1". The wire code is the stubs'.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.Net.Socket;
using Crestron.Net.Utils;
using Crestron.Net.Utils.Http.Client.FITC;

namespace Peer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Peer firmware [port] | device <port> <ipid> | cloud <port> | registration <port> <host:port:secure>...");
                return 2;
            }
            switch (args[0])
            {
                case "firmware":
                    Firmware(args.Length > 1 ? int.Parse(args[1]) : 49302);
                    break;
                case "device":
                    Device(int.Parse(args[1]), int.Parse(args[2]));
                    break;
                case "cloud":
                    Cloud(int.Parse(args[1]));
                    break;
                case "registration":
                    Registration(int.Parse(args[1]), args.Skip(2).ToArray());
                    break;
                default:
                    Console.Error.WriteLine("unknown mode " + args[0]);
                    return 2;
            }
            return 0;
        }

        static void Print(string strFormat, params object[] args)
        {
            lock (typeof(Program))
            {
                Console.WriteLine(strFormat, args);
            }
        }

        /// <summary>
        /// "join@s,s" into the join and its slots (null without '@').
        /// </summary>
        static int ParseJoin(string strJoin, out List<byte> slots)
        {
            string[] parts = strJoin.Split('@');
            slots = parts.Length > 1 ? parts[1].Split(',').Select(byte.Parse).ToList() : null;
            return int.Parse(parts[0]);
        }

        static int ParseNumber(string s)
        {
            return s.StartsWith("0x") ? Convert.ToInt32(s.Substring(2), 16) : int.Parse(s);
        }

        /// <summary>
        /// Runs each line of standard input through the command handler, then waits until done
        /// is set.
        /// </summary>
        static void Commands(Action<string[], string> handle, ManualResetEvent done)
        {
            string strLine;
            while ((strLine = Console.ReadLine()) != null)
            {
                string[] words = strLine.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                try
                {
                    handle(words, strLine.Trim());
                }
                catch (Exception e)
                {
                    Print("error: {0}", e.Message);
                }
            }
            done.WaitOne();
        }

        /// <summary>
        /// The text after the first n words of a line.
        /// </summary>
        static string Rest(string strLine, int n)
        {
            string[] parts = strLine.Split(new[] { ' ' }, n + 1, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > n ? parts[n] : "";
        }

        #region firmware

        static void Firmware(int iPort)
        {
            TcpClient client = null;
            while (client == null)
            {
                try
                {
                    client = new TcpClient("127.0.0.1", iPort);
                }
                catch (SocketException)
                {
                    Thread.Sleep(500);
                }
            }
            Print("connected to 127.0.0.1:{0}", iPort);
            Stream stream = client.GetStream();
            var done = new ManualResetEvent(false);
            new Thread(() =>
            {
                try
                {
                    var header = new byte[IpcConst.ID_HEADER_LEN];
                    while (CipWire.ReadExactly(stream, header))
                    {
                        int i = 1;
                        DH.ReadUInt16(header, ref i);
                        var frame = new byte[DH.ReadUInt16(header, ref i)];
                        if (!CipWire.ReadExactly(stream, frame))
                        {
                            break;
                        }
                        Print(IpcConst.Describe(frame));
                    }
                }
                catch (Exception)
                {
                }
                Print("disconnected");
                done.Set();
            }) { IsBackground = true }.Start();

            Commands((w, line) =>
            {
                byte[] frame = FirmwareCommand(w, line);
                stream.Write(frame, 0, frame.Length);
            }, done);
        }

        static byte[] FirmwareCommand(string[] w, string strLine)
        {
            List<byte> slots;
            switch (w[0])
            {
                case "create":
                    return IpcConst.Frame(IpcConst.CREATE_SLAVE_SERVER, (ushort)(int.Parse(w[1]) << 8), new byte[0]);
                case "digital":
                case "analog":
                    return IpcConst.Frame(w[0] == "digital" ? IpcConst.GENERIC_DIGITAL : IpcConst.GENERIC_ANALOG,
                        (ushort)(int.Parse(w[1]) << 8), IpcConst.JoinPayload(null, int.Parse(w[2]), (short)ParseNumber(w[3])));
                case "serial":
                    return IpcConst.Frame(IpcConst.GENERIC_SERIAL, (ushort)(int.Parse(w[1]) << 8),
                        IpcConst.SerialPayload(null, int.Parse(w[2]), Rest(strLine, 3)));
                case "sdigital":
                case "sanalog":
                    int iJoin = ParseJoin(w[1], out slots);
                    return IpcConst.Frame(w[0] == "sdigital" ? IpcConst.SLOTTED_DIGITAL : IpcConst.SLOTTED_ANALOG, 0,
                        IpcConst.JoinPayload(slots ?? new List<byte>(), iJoin, (short)ParseNumber(w[2])));
                case "sserial":
                    int iSerialJoin = ParseJoin(w[1], out slots);
                    return IpcConst.Frame(IpcConst.SLOTTED_SERIAL, 0, IpcConst.SerialPayload(slots ?? new List<byte>(), iSerialJoin, Rest(strLine, 2)));
                case "trace":
                    return Command(21627, ParseNumber(w[1]));
                case "shutdown":
                    return Command(17998, null);
                case "calibrate":
                    var payload = new byte[12];
                    int i = 0;
                    for (int k = 2; k <= 4; k++)
                    {
                        DH.PackInt32(payload, ref i, int.Parse(w[k]));
                    }
                    return IpcConst.Frame(IpcConst.REQUEST_SLAVE_CALIBRATE, (ushort)(int.Parse(w[1]) << 8), payload);
                default:
                    throw new ArgumentException("commands: create, digital, analog, serial, sdigital, sanalog, sserial, trace, shutdown, calibrate");
            }
        }

        static byte[] Command(int iCmd, int? iValue)
        {
            var payload = new byte[iValue.HasValue ? 6 : 2];
            int i = 0;
            DH.PackInt16(payload, ref i, iCmd);
            if (iValue.HasValue)
            {
                DH.PackInt32(payload, ref i, iValue.Value);
            }
            return IpcConst.Frame(IpcConst.CMD, 0, payload);
        }

        #endregion

        #region device and cloud

        /// <summary>
        /// Prints what arrives on the stream; a device answers the end of the reserved-join query.
        /// </summary>
        static void Receive(Stream stream, bool bAnswerQueries)
        {
            try
            {
                byte type;
                byte[] payload;
                while (CipWire.Read(stream, out type, out payload))
                {
                    Print(CipWire.Describe(type, payload));
                    if (bAnswerQueries && type == CipWire.END_OF_RESERVED_JOIN_QUERY)
                    {
                        CipWire.Write(stream, CipWire.END_OF_RESERVED_JOIN_REPLY, null);
                    }
                }
            }
            catch (Exception)
            {
            }
            Print("disconnected");
        }

        /// <summary>
        /// Commands that a device and the cloud server share: joins, clearall, hostid, endreply.
        /// </summary>
        static bool PartCommand(Stream stream, string[] w, string strLine)
        {
            List<byte> slots;
            switch (w[0])
            {
                case "digital":
                case "analog":
                    int iJoin = ParseJoin(w[1], out slots);
                    CipWire.Write(stream, CipWire.JOIN, CipWire.Join(w[0] == "digital" ? CnsMsgType.eDigital : CnsMsgType.eAnalog, iJoin, ParseNumber(w[2]), null, slots));
                    return true;
                case "serial":
                    int iSerialJoin = ParseJoin(w[1], out slots);
                    CipWire.Write(stream, CipWire.JOIN, CipWire.Join(CnsMsgType.eSerial, iSerialJoin, -1, Rest(strLine, 2), slots));
                    return true;
                case "clearall":
                    CipWire.Write(stream, CipWire.CLEAR_ALL, null);
                    return true;
                case "hostid":
                    CipWire.Write(stream, CipWire.HOST_ID_QUERY, null);
                    return true;
                case "endreply":
                    CipWire.Write(stream, CipWire.END_OF_RESERVED_JOIN_REPLY, null);
                    return true;
                default:
                    return false;
            }
        }

        static void Device(int iPort, int iIpId)
        {
            var client = new TcpClient("127.0.0.1", iPort);
            Stream stream = client.GetStream();
            CipWire.Write(stream, CipWire.CONNECT, CipWire.Int32(iIpId));
            Print("connected to 127.0.0.1:{0} as ipid {1}", iPort, iIpId);
            var done = new ManualResetEvent(false);
            new Thread(() => { Receive(stream, true); done.Set(); }) { IsBackground = true }.Start();
            Commands((w, line) =>
            {
                if (!PartCommand(stream, w, line))
                {
                    throw new ArgumentException("commands: digital, analog, serial, clearall, hostid, endreply");
                }
            }, done);
        }

        static void Cloud(int iPort)
        {
            var listener = new TcpListener(IPAddress.Loopback, iPort);
            listener.Start();
            Print("listening on 127.0.0.1:{0}", iPort);
            Stream current = null;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Print("connected by {0}", client.Client.RemoteEndPoint);
                    current = client.GetStream();
                    Stream stream = current;
                    new Thread(() => Receive(stream, false)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            Commands((w, line) =>
            {
                Stream stream = current;
                if (stream == null)
                {
                    throw new InvalidOperationException("no connection");
                }
                if (PartCommand(stream, w, line))
                {
                    return;
                }
                switch (w[0])
                {
                    case "ready":
                        CipWire.Write(stream, CipWire.PROGRAM_READY, null);
                        break;
                    case "notlicensed":
                        CipWire.Write(stream, CipWire.NOT_LICENSED, null);
                        break;
                    case "redirect":
                        var secure = (CLOUD_FITC_SCEURE)Enum.Parse(typeof(CLOUD_FITC_SCEURE), w.Length > 3 ? w[3] : "NO_SECURE");
                        CipWire.Write(stream, CipWire.REDIRECT, CipWire.Redirect(w[1], int.Parse(w[2]), secure));
                        break;
                    default:
                        throw new ArgumentException("commands: ready, clearall, endreply, digital, analog, serial, notlicensed, redirect <host> <port> [secure]");
                }
            }, new ManualResetEvent(false));
        }

        #endregion

        #region registration

        /// <summary>
        /// Answers every request with the servers given ("host:port:secure"), in FITCUtil's
        /// format; with none, that the device is not registered.
        /// </summary>
        static void Registration(int iPort, string[] servers)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", iPort));
            listener.Start();
            Print("listening on http://127.0.0.1:{0}/", iPort);
            var answer = new StringBuilder();
            foreach (string strServer in servers)
            {
                string[] parts = strServer.Split(':');
                answer.AppendFormat("server {0} {1} {2}\n", parts[0], parts[1], parts.Length > 2 ? parts[2] : "NO_SECURE");
            }
            if (servers.Length == 0)
            {
                answer.Append("status Device is not registered\n");
            }
            byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Print("request {0}", context.Request.Url);
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        #endregion
    }
}
