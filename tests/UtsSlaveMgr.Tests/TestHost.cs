using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Crestron.Net.Socket;
using Crestron.Net.Utils;
using Crestron.UtsSlaveMgr;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UtsSlaveMgr.Tests
{
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<App>
    {
    }

    /// <summary>
    /// The program as Program.Main starts it: one MainWindow with its message loop on an STA
    /// thread, settings and logs in a temporary folder, and the test's firmware connected.
    /// </summary>
    public class App : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "UtsSlaveMgrTests-" + Guid.NewGuid().ToString("N"));
        public MainWindow Window;
        public Firmware Fw;
        private Thread m_ui;

        public App()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "settings"));
            foreach (string f in Directory.GetFiles(Path.Combine(RepoRoot(), "stubs", "settings")))
            {
                File.Copy(f, Path.Combine(Dir, "settings", Path.GetFileName(f)));
            }
            Environment.SetEnvironmentVariable("CRESTRON_SETTINGS", Path.Combine(Dir, "settings"));
            Environment.SetEnvironmentVariable("CRESTRON_FIRMWARE", Path.Combine(Dir, "settings"));
            Environment.SetEnvironmentVariable("CRESTRON_LOGS", Path.Combine(Dir, "logs"));
            Environment.SetEnvironmentVariable("LYNC_CLIENT", Path.Combine(Dir, "lync-client.txt"));
            Start();
        }

        /// <summary>
        /// Opens the main window and connects the test's firmware.
        /// </summary>
        public void Start()
        {
            var shown = new ManualResetEvent(false);
            m_ui = new Thread(() =>
            {
                Window = new MainWindow();
                Window.Shown += (s, e) => shown.Set();
                Application.Run(Window);
            });
            m_ui.SetApartmentState(ApartmentState.STA);
            m_ui.Start();
            Assert.True(shown.WaitOne(30000), "main window did not show");
            Fw = new Firmware();
            Assert.True(SpinWait.SpinUntil(() => Ipc.FirmwareConnected(), 5000), "firmware not connected");
        }

        /// <summary>
        /// Closes the main window, as its user does, and waits for its message loop to end.
        /// </summary>
        public void Close()
        {
            Window.Invoke(new Action(() =>
            {
                // .NET disposes the thread's other forms as its message loop ends; Mono does not.
                Application.OpenForms.Cast<Form>().Where(f => f != Window).ToList().ForEach(f => f.Dispose());
                Window.Close();
            }));
            m_ui.Join(10000);
        }

        /// <summary>
        /// Runs the action on the main window's UI thread.
        /// </summary>
        public void OnUi(Action action)
        {
            Window.Invoke(action);
        }

        /// <summary>
        /// One of the main window's controls.
        /// </summary>
        public T Control<T>(string name)
        {
            return (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window);
        }

        public IpcServer Ipc
        {
            get { return (IpcServer)typeof(MainWindow).GetField("m_ipcServer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window); }
        }

        public static string RepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "settings")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        public static string LogText()
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("CRESTRON_LOGS"), "UtsSlaveMgr.log");
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Creates the slave through the firmware link, as the firmware does.
        /// </summary>
        public void Create(SlaveType type)
        {
            Fw.Send(IpcConst.CREATE_SLAVE_SERVER, type, new byte[0]);
            Assert.True(SpinWait.SpinUntil(() => Ipc.GetSlave(type) != null, 5000), "slave not created: " + type);
        }

        /// <summary>
        /// Connects a part to a slave's port and waits until the slave has taken its connect; the
        /// IP ID should be one no other test uses.
        /// </summary>
        public Part Connect(int port, int ipid)
        {
            var part = new Part(port, ipid);
            Fw.WaitLog(string.Format("OnConnect, ipid={0}, host=127.0.0.1, port={1}", ipid, port));
            return part;
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// Collects the lines that a connection's reader describes, for the tests to wait on.
    /// </summary>
    public abstract class LineClient : IDisposable
    {
        private readonly List<string> m_lines = new List<string>();
        protected TcpClient Client;
        protected Stream Stream;

        /// <summary>
        /// Connects, trying again for a while when the port does not listen yet (a slave listens
        /// only once its Initialize runs).
        /// </summary>
        protected void Connect(int port)
        {
            for (int i = 0; Client == null; i++)
            {
                try
                {
                    Client = new TcpClient("127.0.0.1", port) { NoDelay = true };
                }
                catch (SocketException)
                {
                    if (i == 50)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
            Start(Client.GetStream());
        }

        /// <summary>
        /// Reads the stream's messages into the lines until it closes, then adds "disconnected".
        /// </summary>
        protected void Start(Stream stream)
        {
            Stream = stream;
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = ReadLine()) != null)
                    {
                        Add(line);
                    }
                }
                catch (Exception)
                {
                }
                Add("disconnected");
            }) { IsBackground = true }.Start();
        }

        protected void Add(string line)
        {
            lock (m_lines)
            {
                m_lines.Add(line);
                Monitor.PulseAll(m_lines);
            }
        }

        /// <summary>
        /// The next message as a line, or null when the connection closed.
        /// </summary>
        protected abstract string ReadLine();

        public void Clear()
        {
            lock (m_lines)
            {
                m_lines.Clear();
            }
        }

        public List<string> Lines
        {
            get { lock (m_lines) { return m_lines.ToList(); } }
        }

        /// <summary>
        /// Waits until the line has arrived, and fails after the timeout.
        /// </summary>
        public void Expect(string line, int ms = 5000)
        {
            Assert.True(Wait(line, ms), string.Format("expected \"{0}\"; got:\n{1}", line, string.Join("\n", Lines)));
        }

        public bool Wait(string line, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            lock (m_lines)
            {
                while (!m_lines.Contains(line))
                {
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0)
                    {
                        return false;
                    }
                    Monitor.Wait(m_lines, left);
                }
            }
            return true;
        }

        /// <summary>
        /// Waits a moment and fails if the line has arrived.
        /// </summary>
        public void ExpectNone(string line, int ms = 700)
        {
            Assert.False(Wait(line, ms), "unexpected \"" + line + "\"");
        }

        public void WaitLog(string text, int ms = 5000)
        {
            Assert.True(SpinWait.SpinUntil(() => App.LogText().Contains(text), ms), "not in the log: " + text);
        }

        public virtual void Dispose()
        {
            Client.Close();
        }
    }

    /// <summary>
    /// The test's firmware on the IPC port.
    /// </summary>
    public class Firmware : LineClient
    {
        public Firmware()
        {
            Connect(49302);
        }

        protected override string ReadLine()
        {
            var header = new byte[IpcConst.ID_HEADER_LEN];
            if (!CipWire.ReadExactly(Stream, header))
            {
                return null;
            }
            int i = 3;
            var frame = new byte[DH.ReadUInt16(header, ref i)];
            return CipWire.ReadExactly(Stream, frame) ? IpcConst.Describe(frame) : null;
        }

        public void Send(ushort type, SlaveType target, byte[] payload)
        {
            Send(IpcConst.Frame(type, (ushort)((int)target << 8), payload));
        }

        public void Send(byte[] bytes)
        {
            Stream.Write(bytes, 0, bytes.Length);
        }

        public void Digital(SlaveType target, int join, short value)
        {
            Send(IpcConst.GENERIC_DIGITAL, target, IpcConst.JoinPayload(null, join, value));
        }

        public void Analog(SlaveType target, int join, short value)
        {
            Send(IpcConst.GENERIC_ANALOG, target, IpcConst.JoinPayload(null, join, value));
        }

        public void Serial(SlaveType target, int join, string text)
        {
            Send(IpcConst.GENERIC_SERIAL, target, IpcConst.SerialPayload(null, join, text));
        }

        public void Trace(int flags)
        {
            var payload = new byte[6];
            int i = 0;
            DH.PackInt16(payload, ref i, (int)CmpType.Trace);
            DH.PackInt32(payload, ref i, flags);
            Send(IpcConst.CMD, SlaveType.Firmware, payload);
        }
    }

    /// <summary>
    /// A part (panel, board, dock, processor) connected to a slave's CIP port. It answers the
    /// end of the reserved-join query as a processor does.
    /// </summary>
    public class Part : LineClient
    {
        protected Part()
        {
        }

        public Part(int port, int ipid)
        {
            Connect(port);
            Send(CipWire.CONNECT, CipWire.Int32(ipid));
        }

        protected override string ReadLine()
        {
            byte type;
            byte[] payload;
            if (!CipWire.Read(Stream, out type, out payload))
            {
                return null;
            }
            if (type == CipWire.END_OF_RESERVED_JOIN_QUERY)
            {
                Send(CipWire.END_OF_RESERVED_JOIN_REPLY, null);
            }
            return CipWire.Describe(type, payload);
        }

        public void Send(byte type, byte[] payload)
        {
            CipWire.Write(Stream, type, payload);
        }

        public void Join(CnsMsgType type, int join, int value, params byte[] slots)
        {
            Send(CipWire.JOIN, CipWire.Join(type, join, value, null, slots));
        }

        public void Serial(int join, string text, params byte[] slots)
        {
            Send(CipWire.JOIN, CipWire.Join(CnsMsgType.eSerial, join, -1, text, slots));
        }
    }
}

namespace UtsSlaveMgr.Tests
{
    /// <summary>
    /// The cloud room-management server on a port of 127.0.0.1: it speaks CIP as a part does, to
    /// the last connection it accepted, and adds "connected" for each connection.
    /// </summary>
    public class Cloud : Part
    {
        private readonly TcpListener m_listener;

        public Cloud(int port)
        {
            m_listener = new TcpListener(System.Net.IPAddress.Loopback, port);
            m_listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Client = m_listener.AcceptTcpClient();
                        Start(Client.GetStream());
                        Add("connected");
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public override void Dispose()
        {
            m_listener.Stop();
            if (Client != null)
            {
                Client.Close();
            }
        }
    }

    /// <summary>
    /// The cloud registration service that stubs/settings/fitc.ini names (port 49500): answers
    /// every request with Answer, in FITCUtil's format.
    /// </summary>
    public static class Registration
    {
        public static volatile string Answer = "";
        public static volatile string Request = "";
        private static System.Net.HttpListener s_listener;

        public static void Start()
        {
            if (s_listener != null)
            {
                return;
            }
            s_listener = new System.Net.HttpListener();
            s_listener.Prefixes.Add("http://127.0.0.1:49500/");
            s_listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = s_listener.GetContext();
                    Request = context.Request.RawUrl;
                    byte[] body = System.Text.Encoding.UTF8.GetBytes(Answer);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }
    }
}
