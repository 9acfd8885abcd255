// Replaces the utility library's Win32 PInvoke wrappers with managed stand-ins:
// - the profile (INI) functions work on the local file that the Windows-paths rule gives;
// - the window functions act on this process's open forms, since other programs' windows are not
//   on this machine (a class name matches a form's type name, a caption its Text);
// - the display is a stand-in monitor: WM_SYSCOMMAND/SC_MONITORPOWER turns it off and injected
//   mouse input (SysInputMouse) wakes it; each change reaches every window registered with
//   RegisterPowerSettingNotification as WM_POWERBROADCAST on that window's UI thread;
// - no named event exists on this machine, so OpenEvent finds none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Crestron.Net.Utils.Win32
{
    public static class PInvoke
    {
        public const uint WM_SYSCOMMAND = 0x0112;
        public const uint WM_POWERBROADCAST = 0x0218;
        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        public const uint EVENT_ALL_ACCESS = 0x1F0003;
        public static readonly IntPtr TOPMOST = new IntPtr(-1);

        private const int SC_MONITORPOWER = 0xF170;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private const uint SWP_SHOWWINDOW = 0x0040;

        public enum ShowWindowStyles : uint
        {
            HIDE = 0,
            SHOWNOACTIVATE = 4
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int x1;
            public int y1;
            public int x2;
            public int y2;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public int DataLength;
            public int Data;
        }

        #region Profile

        public static uint GetPrivateProfileInt(string strSection, string strKey, int iDefault, string strFile)
        {
            string strValue = ReadProfile(strSection, strKey, strFile);
            int iValue;
            if (strValue != null && int.TryParse(strValue, out iValue))
            {
                // A negative key value comes back here as its wrapped uint, whereas Win32
                // GetPrivateProfileInt returns zero for a value below zero.
                return (uint)iValue;
            }
            return (uint)iDefault;
        }

        public static uint GetPrivateProfileString(string strSection, string strKey, string strDefault,
            StringBuilder sbReturned, int iSize, string strFile)
        {
            // A null section or key makes Win32 list the section or key names instead. This stub
            // only ever looks up a single key and does not produce such lists.
            string strValue = ReadProfile(strSection, strKey, strFile) ?? strDefault ?? "";
            if (strValue.Length > iSize - 1)
            {
                strValue = strValue.Substring(0, Math.Max(iSize - 1, 0));
            }
            sbReturned.Clear();
            sbReturned.Append(strValue);
            return (uint)strValue.Length;
        }

        public static bool WritePrivateProfileString(string strSection, string strKey, string strValue, string strFile)
        {
            string strPath = WinPath.ToLocal(strFile);
            lock (typeof(PInvoke))
            {
                string strDir = Path.GetDirectoryName(strPath);
                if (!string.IsNullOrEmpty(strDir))
                {
                    Directory.CreateDirectory(strDir);
                }
                List<string> lines = File.Exists(strPath) ? File.ReadAllLines(strPath).ToList() : new List<string>();
                // A null strValue writes the key with an empty value here, whereas Win32 deletes
                // the key. A null key does not remove the section either, as it does in Win32.
                string strLine = strKey + "=" + strValue;
                int iSection = lines.FindIndex(l => IsSection(l, strSection));
                if (iSection < 0)
                {
                    lines.Add("[" + strSection + "]");
                    lines.Add(strLine);
                }
                else
                {
                    int iEnd = iSection + 1;
                    while (iEnd < lines.Count && !lines[iEnd].TrimStart().StartsWith("["))
                    {
                        iEnd++;
                    }
                    int iKey = lines.FindIndex(iSection + 1, iEnd - iSection - 1, l => KeyOf(l) == strKey.ToLowerInvariant());
                    if (iKey >= 0)
                    {
                        lines[iKey] = strLine;
                    }
                    else
                    {
                        lines.Insert(iEnd, strLine);
                    }
                }
                File.WriteAllLines(strPath, lines);
            }
            return true;
        }

        private static bool IsSection(string strLine, string strSection)
        {
            return string.Equals(strLine.Trim(), "[" + strSection + "]", StringComparison.OrdinalIgnoreCase);
        }

        private static string KeyOf(string strLine)
        {
            int i = strLine.IndexOf('=');
            return i < 0 ? null : strLine.Substring(0, i).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The value of the key, or null when the file, section or key is missing.
        /// </summary>
        private static string ReadProfile(string strSection, string strKey, string strFile)
        {
            string strPath = WinPath.ToLocal(strFile);
            lock (typeof(PInvoke))
            {
                if (!File.Exists(strPath))
                {
                    return null;
                }
                bool bInSection = false;
                foreach (string strLine in File.ReadAllLines(strPath))
                {
                    if (strLine.TrimStart().StartsWith("["))
                    {
                        bInSection = IsSection(strLine, strSection);
                    }
                    else if (bInSection && KeyOf(strLine) == strKey.ToLowerInvariant())
                    {
                        return strLine.Substring(strLine.IndexOf('=') + 1).Trim();
                    }
                }
            }
            return null;
        }

        #endregion

        #region Windows

        public static IntPtr FindWindow(string strClassName, string strWindowName)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if ((strClassName == null || form.GetType().Name == strClassName) &&
                    (strWindowName == null || form.Text == strWindowName))
                {
                    return form.Handle;
                }
            }
            return IntPtr.Zero;
        }

        public static bool ShowWindow(IntPtr hWnd, uint nCmdShow)
        {
            Control ctrl = Control.FromHandle(hWnd);
            if (ctrl == null)
            {
                return false;
            }
            bool bWasVisible = ctrl.Visible;
            // Any nCmdShow other than HIDE just makes the control visible here. Win32 also
            // minimizes, maximizes or activates the window, depending on the command.
            ctrl.Invoke(new Action(() => ctrl.Visible = (nCmdShow != (uint)ShowWindowStyles.HIDE)));
            return bWasVisible;
        }

        public static bool IsWindowVisible(IntPtr hWnd)
        {
            Control ctrl = Control.FromHandle(hWnd);
            return ctrl != null && ctrl.Visible;
        }

        public static bool GetWindowRect(IntPtr hWnd, out RECT rect)
        {
            rect = new RECT();
            Control ctrl = Control.FromHandle(hWnd);
            if (ctrl == null)
            {
                return false;
            }
            // Left and Top are screen coordinates only for a top-level form. For a child control
            // they are relative to its parent, whereas Win32 GetWindowRect always gives screen
            // coordinates.
            rect.x1 = ctrl.Left;
            rect.y1 = ctrl.Top;
            rect.x2 = ctrl.Right;
            rect.y2 = ctrl.Bottom;
            return true;
        }

        /// <summary>
        /// Only the placement in the z-order (TOPMOST) and SWP_SHOWWINDOW are acted on.
        /// </summary>
        public static bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags)
        {
            Form form = Control.FromHandle(hWnd) as Form;
            if (form == null)
            {
                return false;
            }
            form.Invoke(new Action(() =>
            {
                if (hWndInsertAfter == TOPMOST)
                {
                    form.TopMost = true;
                }
                if ((uFlags & SWP_SHOWWINDOW) != 0)
                {
                    form.Visible = true;
                }
            }));
            return true;
        }

        #endregion

        #region Power

        private static readonly Dictionary<IntPtr, KeyValuePair<IntPtr, Guid>> s_powerRegs = new Dictionary<IntPtr, KeyValuePair<IntPtr, Guid>>();
        private static int s_iNextReg = 1;
        private static bool s_bMonitorOn = true;

        public static IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid powerSetting, int iFlags)
        {
            // iFlags is ignored and hRecipient is always taken as a window. The returned value is
            // a running counter, not a Win32 handle.
            lock (s_powerRegs)
            {
                IntPtr hReg = new IntPtr(s_iNextReg++);
                s_powerRegs[hReg] = new KeyValuePair<IntPtr, Guid>(hRecipient, powerSetting);
                return hReg;
            }
        }

        public static bool UnregisterPowerSettingNotification(IntPtr hReg)
        {
            lock (s_powerRegs)
            {
                return s_powerRegs.Remove(hReg);
            }
        }

        /// <summary>
        /// Only SC_MONITORPOWER is acted on: lParam 2 turns the stand-in monitor off, -1 on.
        /// </summary>
        public static bool PostMessage(IntPtr hWnd, uint uMsg, int wParam, int lParam)
        {
            // Win32 also takes lParam 1 (low power) for SC_MONITORPOWER. Here that value, like
            // every other message, changes nothing. True is returned even for a window handle that
            // does not exist, where Win32 PostMessage fails.
            if (uMsg == WM_SYSCOMMAND && wParam == SC_MONITORPOWER)
            {
                if (lParam == 2)
                {
                    SetMonitorPower(false);
                }
                else if (lParam == -1)
                {
                    SetMonitorPower(true);
                }
            }
            return true;
        }

        /// <summary>
        /// Changes the stand-in monitor's state and, on a change, posts WM_POWERBROADCAST with the
        /// new state (0 off, 1 on) to each registered window.
        /// </summary>
        internal static void SetMonitorPower(bool bOn)
        {
            List<KeyValuePair<IntPtr, Guid>> regs;
            lock (s_powerRegs)
            {
                if (s_bMonitorOn == bOn)
                {
                    return;
                }
                s_bMonitorOn = bOn;
                regs = s_powerRegs.Values.ToList();
            }
            foreach (var reg in regs)
            {
                Control ctrl = Control.FromHandle(reg.Key);
                if (ctrl != null)
                {
                    Guid guid = reg.Value;
                    ctrl.BeginInvoke(new Action(() => DeliverPowerSetting(ctrl, guid, bOn ? 1 : 0)));
                }
            }
        }

        private static void DeliverPowerSetting(Control ctrl, Guid guid, int iData)
        {
            var pbs = new POWERBROADCAST_SETTING { PowerSetting = guid, DataLength = sizeof(int), Data = iData };
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(POWERBROADCAST_SETTING)));
            try
            {
                Marshal.StructureToPtr(pbs, ptr, false);
                // WndProc is called by reflection on the UI thread instead of the message reaching
                // the window procedure. A NativeWindow that subclasses the handle therefore never
                // sees this WM_POWERBROADCAST.
                Message m = Message.Create(ctrl.Handle, (int)WM_POWERBROADCAST, new IntPtr(PBT_POWERSETTINGCHANGE), ptr);
                MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
                wndProc.Invoke(ctrl, new object[] { m });
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        #endregion

        #region Events

        public static IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string strName)
        {
            return IntPtr.Zero;
        }

        public static bool SetEvent(IntPtr hEvent)
        {
            return false;
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            // False comes back for every handle here, whereas Win32 CloseHandle returns nonzero
            // after closing a valid one.
            return false;
        }

        #endregion
    }
}
