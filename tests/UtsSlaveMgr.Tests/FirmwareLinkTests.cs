/*
 * Drives the program's IPC link from the fake firmware side: create-slave commands, a trace
 * console command whose frame arrives in two pieces, and slave joins and update messages passed to
 * the firmware. Each test waits for a log line or an expected firmware line before asserting, so
 * the checks run only after the program has handled the input.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.Net.Socket;
using Crestron.UtsSlaveMgr;
using Xunit;

namespace UtsSlaveMgr.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one at a time and gives them the same App, so
    /// slaves created by an earlier test may still exist here.
    /// </summary>
    [Collection("App")]
    public class FirmwareLinkTests
    {
        private readonly App m_app;

        public FirmwareLinkTests(App app)
        {
            m_app = app;
            // Clears the firmware side's recorded lines so that this test's expectations see only
            // its own traffic.
            m_app.Fw.Clear();
        }

        [Fact]
        public void CreateSlaveServerCreatesTheSlaveOnceAndIgnoresUnknownTypes()
        {
            m_app.Create(SlaveType.DmTx);
            SlaveServerBase first = m_app.Ipc.GetSlave(SlaveType.DmTx);
            // The connection to 49349 succeeds only once the DmTx slave is listening.
            using (new TcpClient("127.0.0.1", 49349))
            {
            }

            m_app.Fw.Send(IpcConst.CREATE_SLAVE_SERVER, SlaveType.DmTx, new byte[0]);
            m_app.Fw.Send(IpcConst.CREATE_SLAVE_SERVER, (SlaveType)7, new byte[0]);
            // Waiting for the type 7 log line means both commands before it have been handled.
            m_app.Fw.WaitLog("CreateSlaveServer, type=7");

            Assert.Same(first, m_app.Ipc.GetSlave(SlaveType.DmTx));
            Assert.Null(m_app.Ipc.GetSlave((SlaveType)7));
        }

        [Fact]
        public void TraceCommandSetsTheFlagsAndAFrameSplitAcrossSendsIsHandledOnceWhole()
        {
            m_app.Create(SlaveType.DmTx);
            m_app.Fw.Trace(0);
            m_app.Fw.WaitLog("OnConsoleCmd - trace, ivalue=0");
            m_app.Fw.Digital(SlaveType.DmTx, 7001, 1);

            // Six bytes: a 16-bit command type followed by a 32-bit value.
            var payload = new byte[6];
            int i = 0;
            Crestron.Net.Utils.DH.PackInt16(payload, ref i, (int)CmpType.Trace);
            Crestron.Net.Utils.DH.PackInt32(payload, ref i, 2);
            byte[] frame = IpcConst.Frame(IpcConst.CMD, 0, payload);
            // The first five bytes and, after a pause, the rest go out as separate sends, so the
            // program has to keep the partial frame until the rest arrives.
            m_app.Fw.Send(frame.Take(5).ToArray());
            Thread.Sleep(300);
            m_app.Fw.Send(frame.Skip(5).ToArray());
            m_app.Fw.WaitLog("OnConsoleCmd - trace, ivalue=2");
            m_app.Fw.Digital(SlaveType.DmTx, 7002, 1);
            m_app.Fw.WaitLog("Digital from firmware, join=7002,value=1, target=DmTx");

            string log = App.LogText();
            // Exactly one match shows that the frame was handled once and not once per piece; the
            // \b keeps longer numbers from matching.
            Assert.Single(Regex.Matches(log, "trace, ivalue=2\\b").Cast<Match>());
            // Join 7001 was sent while the trace value was 0, so it must not be logged.
            Assert.DoesNotContain("join=7001", log);
        }

        [Fact]
        public void SlaveJoinsAndUpdateMessagesReachTheFirmwareAsSent()
        {
            IpcServer ipc = m_app.Ipc;
            ipc.OnDigitalSlave((Digital)27304, 1, SlaveType.TSV);
            ipc.OnDigitalSlave((Digital)5, -2, SlaveType.DmTx, new List<byte> { 1, 1, 3 });
            ipc.OnSerialSlave(Serial.HDCS_Lync_Client_Username, "Pat Lee", SlaveType.Lync);
            // The comma and the non-ASCII text reach the firmware unchanged.
            ipc.OnSerialSlave((Serial)20, "é,ü", SlaveType.DmTx, new List<byte> { 1, 1 });
            ipc.OnSlaveUpdateRequest(SlaveType.TSV);
            ipc.OnEndofUpdateSlave(49350);

            m_app.Fw.Expect("digital from TSV(42) join=27304 value=1");
            m_app.Fw.Expect("digital from DmTx(50) join=5 value=-2 slots=[1,1,3]");
            m_app.Fw.Expect("serial from Lync(49) join=17905 text=\"Pat Lee\"");
            m_app.Fw.Expect("serial from DmTx(50) join=20 text=\"é,ü\" slots=[1,1]");
            m_app.Fw.Expect("update request from TSV(42)");
            m_app.Fw.Expect("end of update port=49350");
        }
    }
}
