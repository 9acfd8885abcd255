/*
 * Tests the Lync slave against a client whose state comes from the file named by LYNC_CLIENT.
 * Deleting the file takes the client away, and writing a copy of stubs/settings/lync-client.txt
 * with chosen user, presence and call subject brings one up. The tests then wait for the serial
 * and analog joins the slave sends the firmware, send joins back to it, and check that a SlaveMgr
 * command hides and restores the client's windows. Since changes are seen only at the next poll,
 * the first expectation after each file change waits Poll milliseconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Crestron.UtsSlaveMgr;
using Xunit;

namespace UtsSlaveMgr.Tests
{
    /// <summary>
    /// The Lync slave polls the client every 5 s (10 s once one runs), so these tests wait long.
    /// </summary>
    [Collection("App")]
    public class LyncTests
    {
        /// <summary>
        /// 25 s leaves room for more than two of the slower 10 s polls.
        /// </summary>
        private const int Poll = 25000;
        private readonly App m_app;
        /// <summary>
        /// Every test needs this variable set, because File.Delete and File.WriteAllText throw on a
        /// null path.
        /// </summary>
        private readonly string m_file = Environment.GetEnvironmentVariable("LYNC_CLIENT");

        public LyncTests(App app)
        {
            m_app = app;
            m_app.Fw.Clear();
        }

        /// <summary>
        /// Stops the client, if one runs, and waits until the slave has let it go.
        /// </summary>
        private void StopClient()
        {
            // File.Delete does nothing when the file is already gone, so this works with or
            // without a running client.
            File.Delete(m_file);
            m_app.Create(SlaveType.Lync);
            SlaveServerBase lync = m_app.Ipc.GetSlave(SlaveType.Lync);
            // The slave's private client reference is read by reflection; it turns null once the
            // slave has let the client go.
            FieldInfo client = lync.GetType().GetField("m_LyncClient", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.True(SpinWait.SpinUntil(() => client.GetValue(lync) == null, Poll), "Lync client not released");
        }

        private void StartClient(string user, string presence, string subject)
        {
            // Stopping first makes the slave drop any earlier client, so the new file is seen as a
            // fresh client.
            StopClient();
            // Each Replace changes text only if the template still holds that exact default value;
            // otherwise the default stays in the file.
            string text = File.ReadAllText(Path.Combine(App.RepoRoot(), "stubs", "settings", "lync-client.txt"))
                .Replace("User=Huddle Room", "User=" + user)
                .Replace("Presence=Available", "Presence=" + presence)
                .Replace("call.Subject=Weekly sync", "call.Subject=" + subject);
            File.WriteAllText(m_file, text);
        }

        [Fact]
        public void NoClientGivesInvalidAndNone()
        {
            // Waiting for the user name first makes sure a client was known before it is taken
            // away.
            StartClient("Someone", "Busy", "s");
            m_app.Fw.Expect("serial from Lync(49) join=17905 text=\"Someone\"", Poll);
            StopClient();
            // With no client, the slave reports Invalid, None for both user and presence, and 255
            // on 18512.
            m_app.Fw.Expect("serial from Lync(49) join=17903 text=\"Invalid\"");
            m_app.Fw.Expect("serial from Lync(49) join=17905 text=\"None\"");
            m_app.Fw.Expect("serial from Lync(49) join=17904 text=\"None\"");
            m_app.Fw.Expect("analog from Lync(49) join=18512 value=255");
        }

        [Fact]
        public void SignedInUserPresenceAndCallReachTheFirmware()
        {
            StartClient("Kim Park", "Do not disturb", "Budget review");
            m_app.Fw.Expect("serial from Lync(49) join=17903 text=\"SignedIn\"", Poll);
            m_app.Fw.Expect("serial from Lync(49) join=17905 text=\"Kim Park\"");
            m_app.Fw.Expect("serial from Lync(49) join=17904 text=\"Do not disturb\"");
            // This presence gives 3 on 18512; the change below to Out to lunch gives 0.
            m_app.Fw.Expect("analog from Lync(49) join=18512 value=3");
            m_app.Fw.Expect("serial from Lync(49) join=17910 text=\"Budget review\"");
            m_app.Fw.Expect("serial from Lync(49) join=17911 text=\"Pat Lee\"");
            // Participants arrive as one string: for each, the name and its addresses, each
            // followed by a bar, with a semicolon closing the entry.
            m_app.Fw.Expect("serial from Lync(49) join=17909 text=\"Pat Lee|sip:pat@example.com|;Sam Roe|sip:sam@example.com|tel:+15550100|;\"");
            m_app.Fw.Expect("analog from Lync(49) join=18517 value=2");
            m_app.Fw.Expect("serial from Lync(49) join=17912 text=\"Connected\"");

            // Only the presence line is changed in place, so the client stays the same and the
            // next poll reports the new presence.
            File.WriteAllText(m_file, File.ReadAllText(m_file).Replace("Presence=Do not disturb", "Presence=Out to lunch"));
            m_app.Fw.Expect("serial from Lync(49) join=17904 text=\"Out to lunch\"", Poll);
            m_app.Fw.Expect("analog from Lync(49) join=18512 value=0");

            // Every poll checks the user again; the presence handler stays attached once.
            SlaveServerBase lync = m_app.Ipc.GetSlave(SlaveType.Lync);
            var self = (Microsoft.Lync.Model.Self)lync.GetType().GetField("m_Self", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(lync);
            // A field-like event is stored in a private field of the same name, so its delegate's
            // invocation list counts the attached handlers.
            FieldInfo handler = typeof(Microsoft.Lync.Model.Contact).GetField("ContactInformationChanged", BindingFlags.Instance | BindingFlags.NonPublic);
            // A poll may be between detaching and attaching it just now.
            Assert.True(SpinWait.SpinUntil(() => ((Delegate)handler.GetValue(self.Contact))?.GetInvocationList().Length == 1, 5000), "presence handler not attached once");
        }

        [Fact]
        public void FirmwareMutesRampsAndPausesTheCall()
        {
            StartClient("Lee Moss", "Available", "Standup");
            m_app.Fw.Expect("serial from Lync(49) join=17910 text=\"Standup\"", Poll);

            // Each firmware join is expected back from the slave with the same number and value.
            m_app.Fw.Digital(SlaveType.Lync, 18518, 1);
            m_app.Fw.Expect("digital from Lync(49) join=18518 value=1");
            m_app.Fw.Digital(SlaveType.Lync, 18533, 1);
            m_app.Fw.Expect("digital from Lync(49) join=18533 value=1");

            // Clearing here leaves only the ramp's lines in Lines for the checks below.
            m_app.Fw.Clear();
            m_app.Fw.Digital(SlaveType.Lync, 27306, 1);
            // Join 27306 held at 1 ramps the volume on 18503; this waits until it reaches -1.
            m_app.Fw.Expect("analog from Lync(49) join=18503 value=-1");
            // The join is then held for 7.5 s more before release, to show the value does not move
            // past -1.
            Thread.Sleep(7500);
            m_app.Fw.Digital(SlaveType.Lync, 27306, 0);
            string[] volumes = m_app.Fw.Lines.Where(l => l.StartsWith("analog from Lync(49) join=18503 ")).ToArray();
            // The ramp's first report is 32184.
            Assert.Equal("analog from Lync(49) join=18503 value=32184", volumes.First());
            // Held past the step's growth to overflow, the volume stays at full.
            Assert.Single(volumes, "analog from Lync(49) join=18503 value=-1");
        }

        [Fact]
        public void SlaveMgrHidesAndRestoresTheClientsWindows()
        {
            StartClient("Ann Tie", "Available", "Review");
            m_app.Fw.Expect("serial from Lync(49) join=17905 text=\"Ann Tie\"", Poll);
            Form[] windows = null;
            // The forms are listed on the UI thread, which may be opening them meanwhile.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                // OnUi runs the lookup on the UI thread, where Application.OpenForms and the forms
                // may be read.
                m_app.OnUi(() => windows = Application.OpenForms.Cast<Form>()
                    .Where(f => f.Text == "Console Screen Container" || f.GetType().Name == "CommunicatorMainWindowClass").ToArray());
                // The client opens two windows: one titled Console Screen Container and one of the
                // CommunicatorMainWindowClass type.
                return windows.Length == 2;
            }, 5000), "windows not shown");

            // 0x0100 on join 21633 hides both windows and 0x0200 shows them again.
            m_app.Fw.Analog(SlaveType.SlaveMgr, 21633, 0x0100);
            Assert.True(SpinWait.SpinUntil(() => windows.All(w => !w.Visible), 5000), "windows not hidden");
            m_app.Fw.Analog(SlaveType.SlaveMgr, 21633, 0x0200);
            Assert.True(SpinWait.SpinUntil(() => windows.All(w => w.Visible), 5000), "windows not restored");
        }
    }
}
