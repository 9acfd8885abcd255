/*
 * Drives MainWindow through its controls on the UI thread, while a fake firmware and a connected
 * panel record what the program sends. The tests cover the power buttons, the standby-test setting
 * kept in /settings/~debug.ini, the join test panel, the buttons whose slave is missing, and
 * closing the window. Tests that close the app start it again, so later tests in the collection
 * find it running.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Crestron.Net.Socket;
using Crestron.UtsSlaveMgr;
using Xunit;

namespace UtsSlaveMgr.Tests
{
    [Collection("App")]
    public class MainWindowTests
    {
        private readonly App m_app;

        public MainWindowTests(App app)
        {
            m_app = app;
            m_app.Fw.Clear();
        }

        /// <summary>
        /// WinForms controls must be used on the thread that owns them, so the click is run through
        /// OnUi.
        /// </summary>
        private void Click(string button)
        {
            m_app.OnUi(() => m_app.Control<Button>(button).PerformClick());
        }

        [Fact]
        public void PowerButtonsTurnTheMonitorOffAndOn()
        {
            m_app.Window.EnableStbyTest = false;
            m_app.Create(SlaveType.TSV);
            // The panel connects to 49350, the port of the TSV slave created above.
            using (Part panel = m_app.Connect(49350, 60))
            {
                // Power off reaches the panel as join 17230 and the firmware as 17941, and clears
                // MonitorStat; power on uses 17229 and 17982 and sets it.
                Click("Power_Off");
                panel.Expect("digital join=17230 value=0 slots=[]");
                m_app.Fw.Expect("digital from SlaveMgr(48) join=17941 value=1");
                Assert.False(m_app.Window.MonitorStat);

                Click("Power_On");
                panel.Expect("digital join=17229 value=0 slots=[]");
                m_app.Fw.Expect("digital from SlaveMgr(48) join=17982 value=1");
                Assert.True(m_app.Window.MonitorStat);
            }
        }

        [Fact]
        public void StandbyTestSettingIsSavedAndReadAgainAtStart()
        {
            // 0x400 turns the standby test on and 0x800 turns it off.
            foreach (int command in new[] { 0x400, 0x800 })
            {
                bool enabled = command == 0x400;
                // Starting from the opposite value makes the change visible.
                m_app.Window.EnableStbyTest = !enabled;
                m_app.Fw.Analog(SlaveType.SlaveMgr, 21633, (short)command);
                // Waits for both the property and the saved file, since the two may be updated at
                // different times.
                Assert.True(SpinWait.SpinUntil(() => m_app.Window.EnableStbyTest == enabled && DebugIni().Contains("EnableStandbyTest=" + (enabled ? 1 : 0)), 5000));

                m_app.Window.EnableStbyTest = !enabled;
                // A new SlaveMgr's Initialize has to read the value back from the file, since the
                // property was just set to the opposite.
                new SlaveMgr(m_app.Ipc, m_app.Window, SlaveType.SlaveMgr).Initialize();
                Assert.Equal(enabled, m_app.Window.EnableStbyTest);
            }

            // A window command whose bits include 0x400 leaves the test off.
            m_app.Fw.Analog(SlaveType.SlaveMgr, 21633, 0x600);
            // 0x600 is 1536 in decimal; waiting for this log line makes sure the command was
            // handled before the checks.
            m_app.Fw.WaitLog("OnConsoleCmd - trace, ivalue=1536");
            Assert.False(m_app.Window.EnableStbyTest);
            Assert.Contains("EnableStandbyTest=0", DebugIni());
        }

        /// <summary>
        /// Reads the file at the local path that WinPath gives for d:\settings\~debug.ini.
        /// </summary>
        private static string DebugIni()
        {
            try
            {
                return File.ReadAllText("/settings/~debug.ini");
            }
            catch (IOException)
            {
                // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
                // a missing file gives an empty string and the polling waits keep trying.
                return "";
            }
        }

        [Fact]
        public void SendDigitalFeedsTheJoinToTheFirmwareAndLogsAnEmptyJoin()
        {
            m_app.Create(SlaveType.TSV);
            m_app.OnUi(() =>
            {
                m_app.Control<ComboBox>("JoinTest_Source").SelectedItem = "TSV";
                m_app.Control<ComboBox>("JoinTest_Target").SelectedItem = "Firmware";
                m_app.Control<RichTextBox>("DigitalJoin").Text = "27307";
            });
            Click("Btn_SendDigital");
            // One send reaches the firmware as a press and then a release of the same join.
            m_app.Fw.Expect("digital from TSV(42) join=27307 value=1");
            m_app.Fw.Expect("digital from TSV(42) join=27307 value=0");

            m_app.Fw.Clear();
            // With an empty join field the click handler logs an exception and sends nothing to
            // the firmware.
            m_app.OnUi(() => m_app.Control<RichTextBox>("DigitalJoin").Text = "");
            Click("Btn_SendDigital");
            m_app.Fw.WaitLog("Exception on Btn_SendDigital_Click");
            Assert.Empty(m_app.Fw.Lines);
        }

        [Fact]
        public void MuteVolumeAndCalibrationButtonsDoNothingWithoutTheirSlave()
        {
            m_app.Close();
            // A restart leaves no Lync slave, so these handlers run with their slave missing.
            m_app.Start();
            Assert.Null(m_app.Ipc.GetSlave(SlaveType.Lync));
            foreach (string handler in new[] { "OnMouseDownMute", "OnMouseUpVolUp", "OnMouseDownVolDown" })
            {
                // The handlers are private, so they are called by reflection with a null sender
                // and null event arguments.
                m_app.OnUi(() => typeof(MainWindow).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(m_app.Window, new object[] { null, null }));
            }
            Click("DrawTarget_1");
            Click("EndOK");
        }

        [Fact]
        public void ClosingTheWindowReleasesTheServers()
        {
            m_app.Create(SlaveType.TSV);
            m_app.Create(SlaveType.DmTx);
            m_app.Close();
            try
            {
                // TSV listens on 49350 and DmTx on 49349; after Close none of the three ports
                // accepts a connection.
                foreach (int port in new[] { 49302, 49350, 49349 })
                {
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
                }
            }
            finally
            {
                // Runs even when an assertion fails, so that later tests find the app running.
                m_app.Start();
            }
        }
    }
}
