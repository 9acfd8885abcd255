/*
 * Handles console commands sent to the local slave as analog joins. Only the trace-flag analog is
 * acted on: it sets the trace flags, then uses the value's upper byte to toggle a saved
 * standby-test setting and to hide or show top-level windows found by title or class. Initialize
 * restores the standby-test state from the debug ini, so it survives restarts. Digital and serial
 * joins are accepted and ignored.
 */
using System;
using Crestron.Net.Utils;
using Crestron.Net.Utils.Win32;

namespace Crestron.UtsSlaveMgr
{
    class SlaveMgr:SlaveServerBase
    {
        /// <summary>
        /// The standby-test flag lives under the Debug section of this ini file; Initialize reads
        /// it and OnTraceFlagSpecial writes it.
        /// </summary>
        private string Ini_DebugSection = "Debug";
        private string Ini_StandbyTestKey = "EnableStandbyTest";
        private string Ini_File = @"d:\settings\~debug.ini";

        /// <summary>
        /// Each value is the upper byte of a trace-flag analog. OnTraceFlagSpecial shifts the value
        /// right by 8 and switches on the result, so 0x0900 selects HideLyncBackground (9).
        /// </summary>
        public enum SpecialTraceFlag
        {
            HideLync = 0x0001,
            RestoreLync = 0x0002,
            HideSetup = 0x0003,
            RestoreSetup = 0x0004,
            HideLyncCurtain = 0x0005,
            RestoreLyncCurtain = 0x0006,
            HideLyncAlertNotification = 0x0007,
            RestoreLyncAlertNotification = 0x0008,
            HideLyncBackground = 0x0009,
            RestoreLyncBackground = 0x000A
        }

        public SlaveMgr(IpcServer ipcServer, MainWindow mainWindow, SlaveType type)
            : base(ipcServer, mainWindow, type)
        {

        }

        /// <summary>
        /// GetPrivateProfileInt returns the default 0 when the key or file is missing. Only a
        /// stored 1 enables the test, so 2 or any other number leaves it off.
        /// </summary>
        public override void Initialize()
        {
            //use to synchronize features between Slave Server and Slave Client

            //Turn on/off Std Test Feature
            uint nEnable = PInvoke.GetPrivateProfileInt(Ini_DebugSection, Ini_StandbyTestKey, 0, Ini_File);
            m_mainWindow.EnableStbyTest = nEnable == 1;
            DbgTrace.TraceVerbose("Enable Standby test = {0}", nEnable);
        }

        public override void SendDigital(int iJoin, int iValue)
        {
        }

        /// <summary>
        /// The join number is cast to the Analog enum, and joins other than TraceFlag are ignored.
        /// The full value becomes the trace flags before the special handler reads its upper byte.
        /// </summary>
        public override void SendAnalog(int iJoin, int iValue)
        {
            Analog ana = (Analog)iJoin;

            switch (ana)
            {
                case Analog.TraceFlag:
                    DbgTrace.SetTraceFlags(iValue);
                    DbgTrace.TraceAlways("OnConsoleCmd - trace, ivalue={0}", iValue);
                    OnTraceFlagSpecial((short)iValue);
                    break;
            }
        }

        public override void SendSerial(int iJoin, string str)
        {
        }

        /// <summary>
        /// Two independent steps run on the same value: first the standby check on bits 8 to 15,
        /// then the window switch on the value shifted right by 8.
        /// </summary>
        private void OnTraceFlagSpecial(short iValue)
        {
            // The standby commands are 0x400 and 0x800 in the command byte (bits 8 and up), so a
            // window command such as 0x500 leaves the test as it is; the chosen state is saved so
            // Initialize loads it again on the next start.
            if ((iValue & 0xFF00) == 0x400)
            {
                m_mainWindow.EnableStbyTest = true;
                DbgTrace.TraceAlways("Enable Standby test");

                //Save to file
                PInvoke.WritePrivateProfileString(Ini_DebugSection, Ini_StandbyTestKey, "1", Ini_File);
            }
            else if ((iValue & 0xFF00) == 0x800)
            {
                m_mainWindow.EnableStbyTest = false;
                DbgTrace.TraceAlways("Disable Standby test");

                //Save to file
                PInvoke.WritePrivateProfileString(Ini_DebugSection, Ini_StandbyTestKey, "0", Ini_File);
            }

            // Example: 0x0A00 >> 8 gives 10, RestoreLyncBackground. A value with no case below,
            // such as 0x1000, which gives 16, changes no window.
            SpecialTraceFlag cmd = (SpecialTraceFlag)(iValue >> 8);

            switch (cmd)
            {
                case SpecialTraceFlag.HideLync:
                    {
                        // The window is found by its title; if it is not present, the hide is
                        // skipped without a message.
                        IntPtr hWnd = PInvoke.FindWindow(null, "Console Screen Container");
                        if (hWnd != IntPtr.Zero)
                        {
                            PInvoke.RECT rect = new PInvoke.RECT();
                            // The rectangle is read only for the trace message below.
                            PInvoke.GetWindowRect(hWnd, out rect);
                            // Restoring uses SHOWNOACTIVATE so the window does not take focus.
                            PInvoke.ShowWindow(hWnd, (uint)PInvoke.ShowWindowStyles.HIDE);
                            DbgTrace.TraceInformation("Hide Lync window, l={0}, t={1}, r={2}, b={3}", rect.x1, rect.y1, rect.x2, rect.y2);
                        }

                        //Hide the alert window
                        IntPtr hWndAlert = PInvoke.FindWindow("CommunicatorMainWindowClass", null);
                        if (hWndAlert != IntPtr.Zero)
                        {
                            PInvoke.ShowWindow(hWndAlert, (uint)PInvoke.ShowWindowStyles.HIDE);
                        }
                    }
                    break;

                case SpecialTraceFlag.RestoreLync:
                    {
                        IntPtr hWnd = PInvoke.FindWindow(null, "Console Screen Container");
                        if (hWnd != IntPtr.Zero)
                        {
                            PInvoke.ShowWindow(hWnd, (uint)PInvoke.ShowWindowStyles.SHOWNOACTIVATE);
                            // The logged position is fixed at zero; the window is only shown
                            // again, not moved.
                            DbgTrace.TraceInformation("Restore Lync window, l={0}, t={1}", 0, 0);
                        }

                        //Show the alert window
                        IntPtr hWndAlert = PInvoke.FindWindow("CommunicatorMainWindowClass", null);
                        if (hWndAlert != IntPtr.Zero)
                        {
                            PInvoke.ShowWindow(hWndAlert, (uint)PInvoke.ShowWindowStyles.SHOWNOACTIVATE);
                        }
                    }
                    break;
                

                // The Curtain and Background windows are toggled by title in the same way, each on
                // its own.
                case SpecialTraceFlag.HideLyncCurtain:
                    {
                        IntPtr hWnd = PInvoke.FindWindow(null, "Curtain");
                        if (hWnd != IntPtr.Zero)
                        {
                            PInvoke.ShowWindow(hWnd, (uint)PInvoke.ShowWindowStyles.HIDE);
                        }
                    }
                    break;
                case SpecialTraceFlag.RestoreLyncCurtain:
                    {
                        IntPtr hWnd = PInvoke.FindWindow(null, "Curtain");
                        if (hWnd != IntPtr.Zero)
                        {
                            PInvoke.ShowWindow(hWnd, (uint)PInvoke.ShowWindowStyles.SHOWNOACTIVATE);
                        }
                    }
                    break;

                case SpecialTraceFlag.HideLyncBackground:
                    {
                        IntPtr hWnd = PInvoke.FindWindow(null, "Background");
                        if (hWnd != IntPtr.Zero)
                        {
                            PInvoke.ShowWindow(hWnd, (uint)PInvoke.ShowWindowStyles.HIDE);
                        }
                    }
                    break;

                case SpecialTraceFlag.RestoreLyncBackground:
                    {
                        IntPtr hWnd = PInvoke.FindWindow(null, "Background");
                        if (hWnd != IntPtr.Zero)
                        {
                            PInvoke.ShowWindow(hWnd, (uint)PInvoke.ShowWindowStyles.SHOWNOACTIVATE);
                        }
                    }
                    break;


            }
        }
    }
}
