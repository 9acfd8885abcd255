/*
 * Tests the TSV touch-panel slave through a Part on port 49350 that stands in for the panel. It
 * checks join traffic between panel and firmware, the clear-all handshake and the calibration
 * window. xUnit builds the class anew for each test, so each time the constructor sends the create
 * request and clears the firmware lines. Each test then connects a fresh part through Panel and
 * disposes it at the end. Calibration state is read straight from the slave's TsvCalibrateWnd,
 * with its private fields reached by reflection.
 */
using System;
using System.Reflection;
using System.Threading;
using Crestron.Net.Socket;
using Crestron.UtsSlaveMgr;
using Xunit;

namespace UtsSlaveMgr.Tests
{
    [Collection("App")]
    public class TouchPanelTests
    {
        private readonly App m_app;

        public TouchPanelTests(App app)
        {
            m_app = app;
            m_app.Create(SlaveType.TSV);
            // Clearing after Create keeps lines from the slave's creation out of the firmware's
            // expectations.
            m_app.Fw.Clear();
        }

        private Part Panel()
        {
            var panel = new Part(49350, 3);
            // This firmware line shows that the slave has taken the panel's connect, so the tests
            // only start sending after it.
            m_app.Fw.Expect("digital from AVBoard(43) join=18535 value=0");
            return panel;
        }

        [Fact]
        public void ClearAllHandshake()
        {
            using (Part panel = Panel())
            {
                // Expect only checks that a line is present, so the loop proves that each
                // handshake line arrives, not their order. The part answers
                // END_OF_RESERVED_JOIN_QUERY by itself, which lets the slave go on to its update
                // and "end of update".
                panel.Send(CipWire.CLEAR_ALL, null);
                foreach (string line in new[] { "clear-all reply", "reserved digital query", "reserved analog query", "reserved serial query",
                    "end of reserved-join query", "analog join=17203 value=0 slots=[]", "digital join=17229 value=1 slots=[]",
                    "digital join=17229 value=0 slots=[]", "end of update" })
                {
                    panel.Expect(line);
                }
                m_app.Fw.Expect("update request from TSV(42)");
                m_app.Fw.Expect("end of update port=49350");
            }
            // Once the using block disposes the panel, the firmware sees AVBoard(43) digital 18559
            // set to 1.
            m_app.Fw.Expect("digital from AVBoard(43) join=18559 value=1");
        }

        [Fact]
        public void HardButtonsAndBacklightReachTheFirmware()
        {
            using (Part panel = Panel())
            {
                // Joins 27304 and 27308 pass through unchanged. The other two arrive as 18512 and
                // 17982, and 17230 never reaches the firmware under its own number.
                panel.Join(CnsMsgType.eDigital, 27304, 1);
                panel.Join(CnsMsgType.eDigital, 27308, 1);
                panel.Join(CnsMsgType.eDigital, 17230, 1);
                panel.Join(CnsMsgType.eDigital, 17229, 1);
                m_app.Fw.Expect("digital from TSV(42) join=27304 value=1");
                m_app.Fw.Expect("digital from TSV(42) join=27308 value=1");
                m_app.Fw.Expect("digital from TSV(42) join=18512 value=1");
                m_app.Fw.Expect("digital from TSV(42) join=17982 value=1");
                Assert.DoesNotContain(m_app.Fw.Lines, l => l.Contains("join=17230"));
            }
        }

        [Fact]
        public void PanelBrightnessGoesOutAsLcdBrightness()
        {
            using (Part panel = Panel())
            {
                // Firmware analog 17261 goes to the panel as 17201 with its value kept, while
                // 17300 passes unchanged.
                m_app.Fw.Analog(SlaveType.TSV, 17261, 120);
                m_app.Fw.Analog(SlaveType.TSV, 17300, 7);
                panel.Expect("analog join=17201 value=120 slots=[]");
                panel.Expect("analog join=17300 value=7 slots=[]");
            }
        }

        [Fact]
        public void CalibrationStartedByThePanelIsAbortedByTheFirmware()
        {
            // The slave's m_calibWnd field is read directly, so the test watches the same window
            // that the slave shows and hides.
            TsvCalibrateWnd wnd = ((SlaveServerTSV)m_app.Ipc.GetSlave(SlaveType.TSV)).m_calibWnd;
            using (Part panel = Panel())
            {
                // Analog 17260 set to 1 opens calibration. The serial on 33016 gives the target as
                // "x,y"; here the test expects it drawn at X 640, Y 200.
                panel.Join(CnsMsgType.eAnalog, 17260, 1);
                Assert.True(SpinWait.SpinUntil(() => wnd.Visible, 5000), "calibration window not shown");
                panel.Serial(33016, "32768,16384");
                Assert.True(SpinWait.SpinUntil(() => TargetX(wnd) == 640, 5000), "target not drawn");
                Assert.Equal(200, Field(wnd, "m_iTargetY"));

                // The firmware's calibrate request, with a 12-byte payload, aborts calibration.
                // The panel gets digital 17222 cleared, the window hides and the target X resets
                // to -1.
                var payload = new byte[12];
                m_app.Fw.Send(IpcConst.REQUEST_SLAVE_CALIBRATE, SlaveType.TSV, payload);
                panel.Expect("digital join=17222 value=0 slots=[]");
                Assert.True(SpinWait.SpinUntil(() => !wnd.Visible, 5000), "calibration window not hidden");
                Assert.Equal(-1, TargetX(wnd));
            }
        }

        [Fact]
        public void TargetWithoutCommaLeavesTheCalibrationAsItWas()
        {
            TsvCalibrateWnd wnd = ((SlaveServerTSV)m_app.Ipc.GetSlave(SlaveType.TSV)).m_calibWnd;
            using (Part panel = Panel())
            {
                panel.Join(CnsMsgType.eAnalog, 17260, 1);
                // A target with no comma is ignored: the window stays up with m_iCalibStat at 1,
                // and only the later "0,0" moves the target. Analog 17260 set to 0 then closes the
                // window.
                panel.Serial(33016, "32768");
                panel.Serial(33016, "0,0");
                Assert.True(SpinWait.SpinUntil(() => TargetX(wnd) == 0, 5000), "later target not drawn");
                Assert.True(wnd.Visible);
                Assert.Equal(1, Field(wnd, "m_iCalibStat"));
                panel.Join(CnsMsgType.eAnalog, 17260, 0);
                Assert.True(SpinWait.SpinUntil(() => !wnd.Visible, 5000), "calibration window not hidden");
            }
        }

        private static int TargetX(TsvCalibrateWnd wnd)
        {
            return Field(wnd, "m_iTargetX");
        }

        private static int Field(TsvCalibrateWnd wnd, string name)
        {
            // GetField returns null for a wrong name, so a misspelt field fails the test with a
            // NullReferenceException. The cast also needs the field to be an int.
            return (int)typeof(TsvCalibrateWnd).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(wnd);
        }
    }
}
