/*
 * Drives the room-management slaves end to end: a FusionRV slave through a connected part, and the
 * FITC cloud link through a local Cloud listener and the Registration HTTP stub that hands the
 * link its server list. Each test sends traffic on one side and expects lines on the other, using
 * the shared App fixture's firmware connection. The cloud tests either let the firmware create the
 * slave and wait out its start delay, or use StartCloudLink to build a link of their own and start
 * it at once.
 */
using System;
using System.IO;
using System.Reflection;
using Crestron.Net.Socket;
using Crestron.Net.Utils.Http.Client.FITC;
using Crestron.UtsSlaveMgr;
using Xunit;

namespace UtsSlaveMgr.Tests
{
    [Collection("App")]
    public class RoomManagementTests
    {
        private readonly App m_app;

        public RoomManagementTests(App app)
        {
            m_app = app;
            // Each test starts from an empty firmware line list, so an Expect cannot be met by
            // lines left from an earlier test. Registration.Start returns at once after its first
            // call.
            m_app.Fw.Clear();
            Registration.Start();
        }

        [Fact]
        public void FusionMapsJoinsBothWaysAndDropsUnmappedOnes()
        {
            m_app.Create(SlaveType.FusionRV);
            using (Part fusion = m_app.Connect(49400, 50))
            {
                fusion.Join(CnsMsgType.eDigital, 9, 1);
                fusion.Join(CnsMsgType.eDigital, 1, 1);
                fusion.Join(CnsMsgType.eAnalog, 1, 3);
                // Joins from the part reach the firmware renumbered: digital 1 arrives as 17941
                // and analog 1 as 19437. Digital 9 has no mapping and never reaches the firmware.
                m_app.Fw.Expect("digital from FusionRV(52) join=17941 value=1");
                m_app.Fw.Expect("analog from FusionRV(52) join=19437 value=3");
                Assert.DoesNotContain(m_app.Fw.Lines, l => l.Contains("join=9 "));

                // In the reverse direction, firmware joins 17910 and 17982 each reach the part as
                // join 2 of their own kind, and digital 5 is dropped.
                m_app.Fw.Digital(SlaveType.FusionRV, 5, 1);
                m_app.Fw.Serial(SlaveType.FusionRV, 17910, "Weekly sync");
                m_app.Fw.Digital(SlaveType.FusionRV, 17982, 1);
                fusion.Expect("serial join=2 text=\"Weekly sync\" slots=[]");
                fusion.Expect("digital join=2 value=1 slots=[]");
                Assert.DoesNotContain(fusion.Lines, l => l.Contains("join=5 "));
            }
        }

        [Fact]
        public void CloudLinkStartsAfterItsDelayFromTheRegisteredServerList()
        {
            // The answer has to be set before the slave exists, because the link takes its server
            // list from the registration reply.
            Registration.Answer = "server 127.0.0.1 49420 NO_SECURE\n";
            using (var cloud = new Cloud(49420))
            {
                m_app.Create(SlaveType.FITC);
                // The long timeout covers the delay before the link starts.
                cloud.Expect("connected", 80000);
                Assert.Contains("deviceType=UTS&firmware=1.0.0.0&", Registration.Request);
                string ini = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("CRESTRON_SETTINGS"), "console.ini"));
                Assert.Contains("NUMBERofFITC=1", ini);
                Assert.Contains("GroupURL1=url: 127.0.0.1:49420,NO_SECURE", ini);
                Assert.Contains("MAXRETRIES=5", ini);

                cloud.Send(CipWire.PROGRAM_READY, null);
                cloud.Expect(string.Format("CSI ipid=2 appid=10 mac={0} host={1}", BitConverter.ToString(new FITCUtil().MacBytes), Environment.MachineName));
                // This is the clear-all handshake. The link sends reserved join query 28 and the
                // firmware gets an update request. After the explicit END_OF_RESERVED_JOIN_REPLY,
                // the link sends query 0 and the firmware sees end of update on port 0.
                cloud.Send(CipWire.CLEAR_ALL, null);
                cloud.Expect("clear-all reply");
                cloud.Expect("reserved join query 28");
                m_app.Fw.Expect("update request from FITC(56)");
                cloud.Send(CipWire.END_OF_RESERVED_JOIN_REPLY, null);
                cloud.Expect("reserved join query 0");
                m_app.Fw.Expect("end of update port=0");

                // Cloud serial join 1 reaches the firmware as a FusionRV(52) serial on 17904.
                // Firmware digital 17982 addressed to FITC comes back to the cloud as join 2.
                cloud.Serial(1, "Away");
                m_app.Fw.Expect("serial from FusionRV(52) join=17904 text=\"Away\"");
                m_app.Fw.Digital(SlaveType.FITC, 17982, 1);
                cloud.Expect("digital join=2 value=1 slots=[]");
            }
        }

        /// <summary>
        /// A cloud link of the test's own, started as the delay timer starts it.
        /// </summary>
        private SlaveServerBase StartCloudLink(string answer)
        {
            Registration.Answer = answer;
            var fitc = new SlaveFITC(m_app.Ipc, m_app.Window, SlaveType.FITC);
            // InitializeDelayed is private, so reflection calls it at once instead of waiting for
            // the delay timer. The caller's using block disposes the returned slave.
            typeof(SlaveFITC).GetMethod("InitializeDelayed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(fitc, null);
            return fitc;
        }

        [Fact]
        public void RedirectMovesTheLinkToTheNamedServer()
        {
            using (var first = new Cloud(49421))
            using (var second = new Cloud(49422))
            using (StartCloudLink("server 127.0.0.1 49421 NO_SECURE\n"))
            {
                first.Expect("connected");
                // The redirect names the second listener, and the link drops the first connection
                // before it connects there.
                first.Send(CipWire.REDIRECT, CipWire.Redirect("127.0.0.1", 49422, CLOUD_FITC_SCEURE.NO_SECURE));
                first.Expect("disconnected");
                second.Expect("connected");
            }
        }

        [Fact]
        public void NotLicensedClosesTheLinkForGood()
        {
            using (var cloud = new Cloud(49423))
            using (StartCloudLink("server 127.0.0.1 49423 NO_SECURE\n"))
            {
                cloud.Expect("connected");
                // Clearing removes the first "connected", so the later ExpectNone can only match a
                // reconnect.
                cloud.Clear();
                cloud.Send(CipWire.NOT_LICENSED, null);
                cloud.Expect("disconnected");
                // If 2.5 s pass with no new connection, the link has not retried after
                // NOT_LICENSED.
                cloud.ExpectNone("connected", 2500);
            }
        }

        [Fact]
        public void ServerThatCannotBeReachedIsPassedForTheNext()
        {
            using (var cloud = new Cloud(49425))
            using (StartCloudLink("server 127.0.0.1 49424 NO_SECURE\nserver 127.0.0.1 49425 NO_SECURE\n"))
            {
                // Nothing listens on 49424, so the link fails there and moves on to the second
                // server line. The 20 s timeout allows for that failed attempt.
                cloud.Expect("connected", 20000);
            }
        }

        [Fact]
        public void UnregisteredDeviceGetsNoLink()
        {
            using (SlaveServerBase fitc = StartCloudLink("status Device is not registered\n"))
            {
                // A "status" answer instead of server lines is written to the log. The private
                // m_Client field stays null, so the link made no connection.
                m_app.Fw.WaitLog("Device is not registered");
                Assert.Null(typeof(SlaveFITC).GetField("m_Client", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(fitc));
            }
        }
    }
}
