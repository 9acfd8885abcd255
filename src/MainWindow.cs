/*
 * Runs a test window for the slave manager. The constructor sets up the log file, the join
 * mouse/key server and the IPC server, raises the start event and registers the window for monitor
 * power notifications. WndProc turns each monitor off or on notification into a backlight join
 * pulse for the TSV and CCSTx slaves, plus a standby enter or exit notice through the IPC server,
 * and can arm a timer that wakes the display again 30 seconds later. The buttons either send
 * digital or analog joins to a chosen slave or feed them into the IPC server as if a source slave
 * had sent them. DisposeServers, called from Dispose, releases the notification, servers and
 * timers.
 */
using System;
using System.Windows.Forms;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using Crestron.Net.Utils;
using Crestron.Net.Utils.Win32;
using Crestron.Net.Utils.SystemInput;

namespace Crestron.UtsSlaveMgr
{
    /// <summary>
    /// Summary description for MainWindow.
    /// </summary>
    public partial class MainWindow : System.Windows.Forms.Form
    {
        /// <summary>
        /// Checked for null by Dispose in the designer part and disposed there only when disposing
        /// is true.
        /// </summary>
        private System.ComponentModel.IContainer components;

        // used for safety lock.
        private object m_syncObj = new object();

        // handle of the power setting registration.
        private IntPtr m_hPowerRegHandle = IntPtr.Zero;

        // true on power on.
        private bool m_bMonitorStat = true;

        // used for monitor power setting sync.
        private object m_syncPower = new object();

        // Monitor power on setting.
        private static Guid GUID_MONITOR_POWER_ON = 
            new Guid(0x02731015, 0x4510, 0x4526, 0x99, 0xe6, 0xe5, 0xa1, 0x7e, 0xbd, 0x1a, 0xea);

        /// <summary>
        /// The calibration buttons below call straight into the TSV slave's calibration window and
        /// are wired up in InitializeComponent.
        /// </summary>
        private System.Windows.Forms.Button Start_Calib;
        private System.Windows.Forms.Button DrawTarget_1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button EndOK;
        private System.Windows.Forms.Button EndError;
        private System.Windows.Forms.Button DrawThirdTarget;
        private System.Windows.Forms.Button DrawSecondTarget;

        /// <summary>
        /// Created in Initialize and given this window; WndProc and every join button reach slaves
        /// through GetSlave on it, and most callers check the returned slave for null before use.
        /// </summary>
        private IpcServer m_ipcServer;
        /// <summary>
        /// One-shot wake timer: StartTestTimer creates it with a 70000 ms interval, and OnTestTimer
        /// disposes it on its first tick.
        /// </summary>
        private System.Timers.Timer m_testTimer;
        private int m_iTestTimerTick;
        private System.Windows.Forms.Button VolDown;
        private System.Windows.Forms.Button VolUpBtn;
        private System.Windows.Forms.Button MuteBtn;
        private System.Windows.Forms.Button Power_Off;
        private System.Windows.Forms.Button Power_On;
        private System.Windows.Forms.Button Btn_SendDigital;
        private System.Windows.Forms.Button Btn_SendAnalog;
        private System.Windows.Forms.RichTextBox DigitalJoin;
        private System.Windows.Forms.Button AppButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.RichTextBox AnalogJoin;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.RichTextBox AnalogValue;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button StopDisplayTest;
        private System.Windows.Forms.Button StartDisplayTest;
        private System.Windows.Forms.Button BtnStartVideo;
        private System.Windows.Forms.Button BtnStopVideo;
        private System.Windows.Forms.ComboBox JoinTest_Source;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox JoinTest_Target;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label5;
        /// <summary>
        /// Created by InitializeJoinMKSrv; OnSysKey forwards keys to it and DisposeJoinMKSrv
        /// releases it.
        /// </summary>
        private JoinMouseKeySrv m_joinMouseKeySrv;

        /// <summary>
        /// Timer used to simulate standby mode, after monitor off, and 
        /// touch panel standby timeout, SM will not tune on monitor. 
        /// This test case verify monitor stand by mode.
        /// </summary>
        private System.Timers.Timer m_testTimerStby;

        // used to simulate system enter standby mode.
        private object m_syncObjStbyTest = new object();
        /// <summary>
        /// Read by WndProc on each monitor-off event to decide whether to start m_testTimerStby;
        /// access goes through EnableStbyTest.
        /// </summary>
        private bool m_bEnableStbyTest = false;

        /// <summary>
        /// True on monitor on.
        /// </summary>
        internal bool MonitorStat
        {
            // Read and written under m_syncPower because TurnOnDisplay can read it on a timer
            // thread while WndProc writes it on the UI thread. It starts true, so TurnOffDisplay
            // acts before any power notification has arrived.
            get
            {
                bool bRtn = true;
                lock (m_syncPower)
                {
                    bRtn = m_bMonitorStat;
                }
                return bRtn;
            }
            set
            {
                lock (m_syncPower)
                {
                    m_bMonitorStat = value;
                }
            }
        }

        /// <summary>
        /// Internal so other code can switch the standby test on; the value only matters at the
        /// moment a monitor-off notification is handled.
        /// </summary>
        internal bool EnableStbyTest
        {
            get
            {
                bool bRtn = false;
                lock (m_syncObjStbyTest)
                {
                    bRtn = m_bEnableStbyTest;
                }
                return bRtn;
            }
            set
            {
                lock (m_syncObjStbyTest)
                {
                    m_bEnableStbyTest = value;
                }
            }
        }

        /// <summary>
        /// Begin main window.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Initialize reads this.Handle when registering for power notifications, which makes
            // WinForms create the native window if it does not exist yet, so notifications have a
            // target before the form is shown.
            Initialize();
        }

        /// <summary>
        /// Initialize.
        /// </summary>
        private void Initialize()
        {
            try
            {
                string strLogFilePath = string.Empty;
                // The log folder comes from the CRESTRON_LOGS environment variable, with a fixed
                // fallback when it is unset; the file name is appended after a backslash, so
                // CRESTRON_LOGS=D:\logs gives D:\logs\UtsSlaveMgr.log.
                strLogFilePath = System.Environment.GetEnvironmentVariable("CRESTRON_LOGS");
                if (strLogFilePath == null)
                {
                    strLogFilePath = "E:\\logs";
                }
                strLogFilePath += "\\UtsSlaveMgr.log";
                // Set before any other step, so traces from the later steps, including a failure
                // caught below, go to this file.
                DbgTrace.SetLogFilePath(strLogFilePath, true);
                DbgTrace.TraceAlways("MainWindow - Initialize");

                // start join-mouse/key server.
                InitializeJoinMKSrv();

                // start ipc server.
                m_ipcServer = new IpcServer();
                // The IPC server receives a reference to this window. WndProc and all the join
                // buttons reach slaves through it, so they depend on this step having succeeded.
                m_ipcServer.Initialize(this);

                // raise USM start event.
                RaiseUSMEvent(USMDef.StartEvent);

                // setup power chage.
                m_hPowerRegHandle = PInvoke.RegisterPowerSettingNotification(this.Handle,
                    ref GUID_MONITOR_POWER_ON, PInvoke.DEVICE_NOTIFY_WINDOW_HANDLE);

                // create stand by test timer.
                CreateStbyTestTimer();
            }
            catch (Exception e)
            {
                // A failure in any step skips every step after it. For example, an exception from
                // the IPC server leaves the power notification unregistered and the standby timer
                // uncreated, while the window still opens.
                DbgTrace.TraceError("Exception on Initialize, message={0}", e.Message);
            }
        }

        /// <summary>
        /// Start join-mouse/key server.
        /// </summary>
        private void InitializeJoinMKSrv()
        {
            try
            {
                // Its own try keeps a failure here from stopping Initialize. The field is left
                // null if the constructor throws, or set to the new object if its Initialize
                // throws.
                m_joinMouseKeySrv = new JoinMouseKeySrv();
                m_joinMouseKeySrv.Initialize();
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on InitializeJoinMKSrv, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Create and start the test timer.
        /// </summary>
        private void StartTestTimer()
        {
            // System.Timers.Timer intervals are in milliseconds, so this is 70 seconds. AutoReset
            // is true, but OnTestTimer disposes the timer on its first tick, so it fires once.
            m_testTimer = new System.Timers.Timer(70000);
            m_testTimer.AutoReset = true;
            m_testTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTestTimer);
            m_testTimer.Start();
        }

        /// <summary>
        /// Create the stand by test timer.
        /// </summary>
        private void CreateStbyTestTimer()
        {
            // 30000 ms is 30 seconds. The timer is created but not started: WndProc starts it on a
            // monitor-off event when EnableStbyTest is true, and OnStbyTestTimer stops it on the
            // first tick, so each off event yields at most one wake.
            m_testTimerStby = new System.Timers.Timer(30000);
            m_testTimerStby.AutoReset = true;
            m_testTimerStby.Elapsed += new System.Timers.ElapsedEventHandler(OnStbyTestTimer);
        }

        /// <summary>
        /// Release servers, timers and power notification.
        /// </summary>
        public void DisposeServers()
        {
            // Called from Dispose whatever the disposing flag. The IPC server and timers are
            // nulled after release, so a second call skips them. The whole body shares one try, so
            // an exception in an earlier step skips the later ones.
            try
            {
                if (m_hPowerRegHandle != IntPtr.Zero)
                {
                    PInvoke.UnregisterPowerSettingNotification(m_hPowerRegHandle);
                }

                if (m_ipcServer != null)
                {
                    m_ipcServer.Dispose();
                    m_ipcServer = null;
                }

                // Timers are released after the IPC server and before the join mouse/key server;
                // DisposeJoinMKSrv catches its own errors, so they never reach the catch here.
                DisposeTestTimer();
                DisposeJoinMKSrv();
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on DisposeServers, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Release test timers.
        /// </summary>
        private void DisposeTestTimer()
        {
            // Handles both timers independently. Each field is nulled, so a later call, including
            // the one made from OnTestTimer, finds nothing left to release.
            if (m_testTimer != null)
            {
                m_testTimer.Dispose();
                m_testTimer.Close();
                m_testTimer = null;
            }

            if (m_testTimerStby != null)
            {
                m_testTimerStby.Dispose();
                m_testTimerStby.Close();
                m_testTimerStby = null;
            }
        }

        /// <summary>
        /// Release join-mouse/key server.
        /// </summary>
        private void DisposeJoinMKSrv()
        {
            try
            {
                // A failure here is written to the console rather than the trace log, and the
                // field keeps its reference if Dispose throws.
                if (m_joinMouseKeySrv != null)
                {
                    m_joinMouseKeySrv.Dispose();
                    m_joinMouseKeySrv = null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to dispose join-mk mgr, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Call back to handle WM_POWERBROADCAST messages.
        /// 
        /// Data Structures
        /// 
        /// typedef struct _POWERBROADCAST_SETTING {
        ///     GUID PowerSetting;
        ///     DWORD DataLength;
        ///     UCHAR Data[1];
        /// }POWERBROADCAST_SETTING,*PPOWERBROADCAST_SETTING;
        /// 
        /// A Power Setting GUID structure accompanied by data that indicates the power
        /// setting and whether the device is being turned on or off or some other device
        /// state.
        /// 
        /// Members
        /// 
        /// PowerSetting
        /// A GUID structure for the power setting.
        /// 
        /// DataLength
        /// Size, in bytes, of the Data field.
        /// 
        /// Data[1]
        /// The power setting data of DataLength bytes.
        /// 
        /// Header: Declared in WinUser.h, include Windows.h.
        /// </summary>
        /// <param name="m"></param>
        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        protected override void WndProc(ref Message m)
        {
            // Any exception in this handling is traced and swallowed, so base.WndProc below still
            // runs for every message, including WM_POWERBROADCAST.
            try
            {
                // windows message.
                if (m.Msg == (int)PInvoke.WM_POWERBROADCAST)
                {
                    // LParam points to a POWERBROADCAST_SETTING. Only the monitor power GUID
                    // registered in Initialize is handled, and only when its payload is exactly
                    // the size of an int (4 bytes); other settings and sizes fall through
                    // untouched.
                    PInvoke.POWERBROADCAST_SETTING pbs = 
                        (PInvoke.POWERBROADCAST_SETTING)Marshal.PtrToStructure(
                            m.LParam, typeof(PInvoke.POWERBROADCAST_SETTING));
                    DbgTrace.TraceVerbose("WM_POWERBROADCAST event, data={0}, tick={1}", 
                        pbs.Data, DateTime.Now.Ticks);

                    // monitor power event event.
                    if ((pbs.PowerSetting == GUID_MONITOR_POWER_ON) && 
                        (pbs.DataLength == Marshal.SizeOf(typeof(int))))
                    {
                        // monitor power off event
                        if (pbs.Data == 0)
                        {
                            // Data 0 marks monitor off and 1 marks on; any other value is ignored.
                            // The state is stored before the joins go out, so TurnOffDisplay and
                            // TurnOnDisplay see the new value.
                            MonitorStat = false;

                            // send message to TSV.
                            DbgTrace.TraceVerbose("Send to TSV, j={0}, v={1}", 
                                (int)Digital.System_Backlight_Off, 1);
                            // Each join is sent as 1 then 0, a pulse that leaves the join low.
                            // Monitor off uses backlight off and monitor on uses backlight on.
                            DbgTrace.TraceVerbose("Send to TSV, j={0}, v={1}", 
                                (int)Digital.System_Backlight_Off, 0);
                            // Each slave is looked up and null-checked separately, so a missing
                            // TSV slave does not stop the CCSTx pulse or the standby notice.
                            SlaveServerBase slave = m_ipcServer.GetSlave(SlaveType.TSV);
                            if (slave != null)
                            {
                                m_ipcServer.GetSlave(SlaveType.TSV).SendDigital((int)Digital.System_Backlight_Off, 1);
                                m_ipcServer.GetSlave(SlaveType.TSV).SendDigital((int)Digital.System_Backlight_Off, 0);
                            }

                            // send message to CCS.
                            slave = m_ipcServer.GetSlave(SlaveType.CCSTx);
                            if (slave != null)
                            {
                                m_ipcServer.GetSlave(SlaveType.CCSTx).SendDigital((int)Digital.System_Backlight_Off, 1);
                                m_ipcServer.GetSlave(SlaveType.CCSTx).SendDigital((int)Digital.System_Backlight_Off, 0);
                            }

                            // notify sink of system enter standby.
                            m_ipcServer.OnDigitalSlave(Digital.System_Enter_Standby, 1, SlaveType.SlaveMgr, null);

                            // The standby notice above goes through the IPC server with SlaveMgr
                            // as the source and only the value 1, not a pulse. With EnableStbyTest
                            // on, the standby timer starts here and OnStbyTestTimer wakes the
                            // display 30 seconds later.
                            if (EnableStbyTest)
                            {
                                m_testTimerStby.Start();
                            }
                        }
                        // monitor power on event.
                        else if (pbs.Data == 1)
                        {
                            // Power-on mirrors the off path using the backlight on join and ends
                            // with an exit standby notice. It does not stop m_testTimerStby, which
                            // stops itself on its tick.
                            MonitorStat = true;

                            // send exit standby message to TSV.
                            DbgTrace.TraceVerbose("Send to TSV, j={0}, v={1}", 
                                (int)Digital.System_Backlight_On, 1);
                            DbgTrace.TraceVerbose("Send to TSV, j={0}, v={1}", 
                                (int)Digital.System_Backlight_On, 0);
                            SlaveServerBase slave = m_ipcServer.GetSlave(SlaveType.TSV);
                            if (slave != null)
                            {
                                // Same 1-then-0 pulse as for power off, on backlight on.
                                slave.SendDigital((int)Digital.System_Backlight_On, 1);
                                slave.SendDigital((int)Digital.System_Backlight_On, 0);
                            }

                            // send exit standby message to CCS.
                            slave = m_ipcServer.GetSlave(SlaveType.CCSTx);
                            if (slave != null)
                            {
                                m_ipcServer.GetSlave(SlaveType.CCSTx).SendDigital((int)Digital.System_Backlight_On, 1);
                                m_ipcServer.GetSlave(SlaveType.CCSTx).SendDigital((int)Digital.System_Backlight_On, 0);
                            }

                            // notify sink of system exit standby.
                            m_ipcServer.OnDigitalSlave(Digital.System_Exit_Standby, 1, SlaveType.SlaveMgr, null);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors in marshaling or sending are only traced; the message is still passed to
                // the base handler below.
                DbgTrace.TraceError("Exception on WndProc, err={0}", e.Message);
            }

            // default windows message processor.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Raise event.
        /// </summary>
        /// <param name="strEventName"></param>
        private void RaiseUSMEvent(string strEventName)
        {
            // OpenEvent only opens an existing named event, so when none has this name the handle
            // is zero and nothing is signalled. The handle is closed right after SetEvent.
            try
            {
                IntPtr hdl = PInvoke.OpenEvent(PInvoke.EVENT_ALL_ACCESS, false, strEventName);
                if (hdl != IntPtr.Zero)
                {
                    PInvoke.SetEvent(hdl);
                    PInvoke.CloseHandle(hdl);
                }
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Failed to raise CMP event, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Send out power settting.
        /// </summary>
        private void EnterStandby(bool bOff)
        {
            // draw on Main window's thread.
            if (bOff)
            {
                // Invoke runs the delegate on the window's thread and blocks until it returns.
                // OnTestTimer runs on a pool thread and reaches the display code this way.
                MainWndMsgDelegate dlg = new MainWndMsgDelegate(TurnOffDisplay);
                this.Invoke(dlg);
            }
            else
            {
                MainWndMsgDelegate dlg = new MainWndMsgDelegate(TurnOnDisplay);
                this.Invoke(dlg);
            }
        }

        /// <summary>
        /// Turn off display.
        /// </summary>
        private void TurnOffDisplay()
        {
            // use wm_systemcommand to turn off monitor.
            if (MonitorStat)
            {
                // Skipped when MonitorStat already says off. PostMessage returns at once, so
                // MonitorStat stays true until the monitor-off notification reaches WndProc.
                DbgTrace.TraceVerbose("Post WM_SYSCOMMAND, v=turn off");
                // Posts a system command to this window with the given command and parameter
                // values; the resulting power change comes back later through WndProc.
                PInvoke.PostMessage(this.Handle, PInvoke.WM_SYSCOMMAND, 0xf170, 0x00000002);
            }
        }

        /// <summary>
        /// Turn on display.
        /// </summary>
        private void TurnOnDisplay()
        {
            // Skipped when the monitor is already on. The second move uses the negated offsets of
            // the first, so the two injected moves net to zero.
            if (!MonitorStat)
            {
                // from csharp code sample, 
                // http://msdn.microsoft.com/en-us/library/windows/desktop/dd375731(v=VS.85).aspx
                // a very small mouse move wakes the display up again.
                DbgTrace.TraceVerbose("Mouse event, v=turn on");
                SysInputMouse.InjectMouseMoveEvent(1, 1, false);
                SysInputMouse.InjectMouseMoveEvent(-1, -1, false);
            }
        }

        #region TSV calibration test code, please keep for a while.
        /// <summary>
        /// Casts the TSV slave to SlaveServerTSV. A null slave or a slave of another type throws,
        /// and the catch traces it.
        /// </summary>
        private void StartCalibration(object sender, EventArgs e)
        {
            try
            {
                ((SlaveServerTSV)m_ipcServer.GetSlave(SlaveType.TSV)).RequestCalibration(0, 0, 1);
            }
            catch (Exception e1)
            {
                DbgTrace.TraceError("Exception on StartCalibration, err={0}", e1.Message);
            }
        }

        /// <summary>
        /// The targets are fixed pixel points: this one at (160, 100), the next two at (1120, 100)
        /// and (1120, 700). The ?. skips the call when no TSV slave is returned.
        /// </summary>
        private void DrawTarget1(object sender, EventArgs e)
        {
            // this is point in 13.3 inch monitor.
            ((SlaveServerTSV)m_ipcServer.GetSlave(SlaveType.TSV))?.m_calibWnd.OnNewTarget(160, 100);   
        }

        /// <summary>
        /// Reports success to the TSV calibration window; EndError_Click reports failure the same
        /// way. Both do nothing when no TSV slave is returned.
        /// </summary>
        private void EndOK_Click(object sender, EventArgs e)
        {
            ((SlaveServerTSV)m_ipcServer.GetSlave(SlaveType.TSV))?.m_calibWnd.OnCalibSucceeded();
        }

        private void EndError_Click(object sender, EventArgs e)
        {
            ((SlaveServerTSV)m_ipcServer.GetSlave(SlaveType.TSV))?.m_calibWnd.OnCalibFailed();
        }

        private void DrawSecondTarget_Click(object sender, EventArgs e)
        {
            ((SlaveServerTSV)m_ipcServer.GetSlave(SlaveType.TSV))?.m_calibWnd.OnNewTarget(1120, 100);   
        }

        private void DrawThirdTarget_Click(object sender, EventArgs e)
        {
            ((SlaveServerTSV)m_ipcServer.GetSlave(SlaveType.TSV))?.m_calibWnd.OnNewTarget(1120, 700);   
        }

        #endregion // end TSV calibration test code.

        private void OnMouseDownMute(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // MouseDown sends 1 and MouseUp sends 0, so the join stays high for as long as the
            // button is held. Without a Lync slave the buttons do nothing.
            m_ipcServer.GetSlave(SlaveType.Lync)?.SendDigital((int)Digital.System_Hardbutton_2, 1);
        }

        private void OnMouseUpMute(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Releasing Mute sends 0, lowering the join that OnMouseDownMute raised.
            m_ipcServer.GetSlave(SlaveType.Lync)?.SendDigital((int)Digital.System_Hardbutton_2, 0);
        }

        /// <summary>
        /// Vol Up holds hard button 3 high while the mouse button is down.
        /// </summary>
        private void OnMouseDownVolUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            m_ipcServer.GetSlave(SlaveType.Lync)?.SendDigital((int)Digital.System_Hardbutton_3, 1);
        }

        private void OnMouseUpVolUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            m_ipcServer.GetSlave(SlaveType.Lync)?.SendDigital((int)Digital.System_Hardbutton_3, 0);
        }

        /// <summary>
        /// Vol Down uses hard button 4 in the same way.
        /// </summary>
        private void OnMouseDownVolDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            m_ipcServer.GetSlave(SlaveType.Lync)?.SendDigital((int)Digital.System_Hardbutton_4, 1);
        }

        private void OnMouseUpVolDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            m_ipcServer.GetSlave(SlaveType.Lync)?.SendDigital((int)Digital.System_Hardbutton_4, 0);
        }

        /// <summary>
        /// Timer used to test standby stuffs.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTestTimer(Object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // The lock on m_syncObj keeps two ticks from running this body at once. The timer
                // is disposed first so it cannot fire again, and then EnterStandby(false) wakes
                // the display on the UI thread.
                lock (m_syncObj)
                {
                    DisposeTestTimer();
                    DbgTrace.TraceError("before inject mousemove");
                    EnterStandby(false);
                    DbgTrace.TraceError("after inject mouse move");
                }
            }
            catch (Exception e1)
            {
                DbgTrace.TraceError("Exception on OnTestTimer, err={0}", e1.Message);
            }
        }

        /// <summary>
        /// Stand by test timer. test case use the time gap, after main window 
        /// power off, then check the standby behavior of SM, for example, some
        /// event should be passed to system gui, some not.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnStbyTestTimer(Object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Stopping first makes the auto-reset timer give a single wake per monitor-off.
                // TurnOnDisplay runs here on the timer's thread rather than through Invoke, and it
                // reads MonitorStat under its lock.
                m_testTimerStby.Stop();
                // simulate exit standby.
                TurnOnDisplay();
            }
            catch (Exception e1)
            {
                DbgTrace.TraceError("Exception on OnTestTimer, err={0}", e1.Message);
            }
        }

        private void Power_Off_Click(object sender, EventArgs e)
        {
            // Runs directly on the UI thread and does nothing if the monitor is already off;
            // Power_On_Click likewise does nothing if it is already on.
            TurnOffDisplay();
        }

        private void Power_On_Click(object sender, EventArgs e)
        {
            TurnOnDisplay();
        }

        internal void OnSysKey(DMKJ iJoin, int iValue)
        {
            // Forwards the key join and value to the join mouse/key server, which
            // InitializeJoinMKSrv must have created.
            m_joinMouseKeySrv.OnDigitalKey(iJoin, iValue);
        }

        /// <summary>
        /// These rounting is very complex, need to use the vb to debug.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_SendDigital_Click(object sender, EventArgs e)
        {
            try
            {
                string strSourceSelect = JoinTest_Source.SelectedItem as string;
                // Both lookups use the combo text, which OnLoad fills with SlaveType names.
                SlaveServerBase slvSrvSource = m_ipcServer.GetSlave(strSourceSelect);

                string strTargetSelect = JoinTest_Target.SelectedItem as string;
                SlaveServerBase slvSrvTarget = m_ipcServer.GetSlave(strTargetSelect);

                DbgTrace.TraceVerbose("Simulat digital msg, source={0}, target={1}", strSourceSelect, strTargetSelect);

                // With Firmware as target, the join is fed into the IPC server as a 1-then-0 pulse
                // from the source slave. This path needs a source slave; without one, reading its
                // SlaveType throws and the catch traces it. Other targets get the pulse directly:
                // target TSV with join text 17 sends SendDigital(17, 1) then SendDigital(17, 0).
                if (strTargetSelect == SlaveType.Firmware.ToString())
                {
                    // Convert.ToInt32 throws on empty or non-numeric text, which ends the click
                    // with only a trace entry.
                    int j = Convert.ToInt32(DigitalJoin.Text);
                    m_ipcServer.OnDigitalSlave((Digital)j, 1, slvSrvSource.SlaveType, null);
                    m_ipcServer.OnDigitalSlave((Digital)j, 0, slvSrvSource.SlaveType, null);
                }
                else if (slvSrvTarget != null)
                {                    
                    int j = Convert.ToInt32(DigitalJoin.Text);
                    // The target slave is fetched again by its SlaveType before each send.
                    m_ipcServer.GetSlave(slvSrvTarget.SlaveType).SendDigital(j, 1);
                    m_ipcServer.GetSlave(slvSrvTarget.SlaveType).SendDigital(j, 0);
                }
            }
            catch (Exception e1)
            {
                DbgTrace.TraceError("Exception on Btn_SendDigital_Click, err={0}", e1.Message);
            }
        }

        /// <summary>
        /// Uses the same source and target routing as Btn_SendDigital_Click, but sends one value
        /// instead of a pulse.
        /// </summary>
        private void Btn_SendAnalog_Click(object sender, EventArgs e)
        {
            try
            {
                string strSourceSelect = JoinTest_Source.SelectedItem as string;
                SlaveServerBase slvSrvSource = m_ipcServer.GetSlave(strSourceSelect);

                string strTargetSelect = JoinTest_Target.SelectedItem as string;
                SlaveServerBase slvSrvTarget = m_ipcServer.GetSlave(strTargetSelect);

                DbgTrace.TraceVerbose("Simulate analog msg, source={0}, target={1}", strSourceSelect, strTargetSelect);

                if (strTargetSelect == SlaveType.Firmware.ToString())
                {
                    int j = Convert.ToInt32(AnalogJoin.Text);
                    // Convert.ToInt16 limits the value to -32768 through 32767. Text such as 40000
                    // throws an OverflowException, which the catch traces, and nothing is sent.
                    short v = Convert.ToInt16(AnalogValue.Text);
                    m_ipcServer.OnAnalogSlave((Analog)j, v, slvSrvSource.SlaveType, null);
                }
                else if (slvSrvTarget != null)
                {
                    int j = Convert.ToInt32(AnalogJoin.Text);
                    short v = Convert.ToInt16(AnalogValue.Text);
                    m_ipcServer.GetSlave(slvSrvTarget.SlaveType).SendAnalog(j, v);
                }
            }
            catch (Exception e1)
            {
                DbgTrace.TraceError("Exception on Btn_SendAnalog_Click, err={0}", e1.Message);
            }
        }

        private void AppButton_Click(object sender, EventArgs e)
        {
            // Simulates two pulses arriving from the TSV slave: first hard button 5, then the
            // project toggle join, each as 1 followed by 0.
            m_ipcServer.OnDigitalSlave(Digital.System_Hardbutton_5, 1, SlaveType.TSV, null);
            m_ipcServer.OnDigitalSlave(Digital.System_Hardbutton_5, 0, SlaveType.TSV, null);
            m_ipcServer.OnDigitalSlave(Digital.Hdcs_Toggle_Project, 1, SlaveType.TSV, null);
            m_ipcServer.OnDigitalSlave(Digital.Hdcs_Toggle_Project, 0, SlaveType.TSV, null);
        }

        private void StartDisplayTest_Click(object sender, EventArgs e)
        {
            try
            {
                SlaveServerBase slvBase = m_ipcServer.GetSlave(SlaveType.SlaveMgr);
                if (slvBase != null)
                {
                    // Start and stop use the same trace flag join and differ only in the value:
                    // 1033 starts the test, 2057 stops it.
                    slvBase.SendAnalog((int)Analog.TraceFlag, 1033);
                }
            }
            catch (Exception e1)
            {
                DbgTrace.TraceError("Exception on StartDisplayTest_Click, err={0}", e1.Message);
            }
        }

        private void StopDisplayTest_Click(object sender, EventArgs e)
        {
            try
            {
                SlaveServerBase slvBase = m_ipcServer.GetSlave(SlaveType.SlaveMgr);
                if (slvBase != null)
                {
                    // Same trace flag join as StartDisplayTest_Click, with the stop value. Nothing
                    // is sent when no SlaveMgr slave is returned.
                    slvBase.SendAnalog((int)Analog.TraceFlag, 2057);
                }
            }
            catch (Exception e1)
            {
                DbgTrace.TraceError("Exception on StopDisplayTest_Click, err={0}", e1.Message);
            }
        }

        private void BtnStartVideo_Click(object sender, EventArgs e)
        {
            try
            {
                SlaveServerBase slvBase = m_ipcServer.GetSlave(SlaveType.Lync);
                if (slvBase != null)
                {
                    // Sets the enabled join to 1 and leaves it there. Stopping uses the separate
                    // disabled join rather than resetting this one, and likewise leaves that join
                    // at 1.
                    slvBase.SendDigital((int)Digital.HDCS_Lync_AV_OutgoingVideo_Enabled, 1);
                }
            }
            catch (Exception e1)
            {
                DbgTrace.TraceError("Exception on BtnStartVideo_Click, err={0}", e1.Message);
            }
        }

        private void BtnStopVideo_Click_1(object sender, EventArgs e)
        {
            try
            {
                SlaveServerBase slvBase = m_ipcServer.GetSlave(SlaveType.Lync);
                if (slvBase != null)
                {
                    slvBase.SendDigital((int)Digital.HDCS_Lync_AV_OutgoingVideo_Disabled, 1);
                }
            }
            catch (Exception e1)
            {
                DbgTrace.TraceError("Exception on BtnStopVideo_Click, err={0}", e1.Message);
            }
        }

        /// <summary>
        /// Load runs after the constructor, so Initialize has finished by the time the lists are
        /// filled.
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            try
            {
                // Items are SlaveType names, so the join test handlers can compare the target text
                // with SlaveType.Firmware.ToString(). The target list also offers FITC, which the
                // source list lacks.
                JoinTest_Source.Items.Add(SlaveType.Firmware.ToString());
                JoinTest_Source.Items.Add(SlaveType.AVBoard.ToString());
                JoinTest_Source.Items.Add(SlaveType.DmTx.ToString());
                JoinTest_Source.Items.Add(SlaveType.FusionRV.ToString());
                JoinTest_Source.Items.Add(SlaveType.Lync.ToString());
                JoinTest_Source.Items.Add(SlaveType.TSV.ToString());
                JoinTest_Source.Items.Add(SlaveType.CCSTx.ToString());

                JoinTest_Target.Items.Add(SlaveType.FITC.ToString());
                JoinTest_Target.Items.Add(SlaveType.Firmware.ToString());
                JoinTest_Target.Items.Add(SlaveType.AVBoard.ToString());
                JoinTest_Target.Items.Add(SlaveType.DmTx.ToString());
                JoinTest_Target.Items.Add(SlaveType.FusionRV.ToString());
                JoinTest_Target.Items.Add(SlaveType.Lync.ToString());
                JoinTest_Target.Items.Add(SlaveType.TSV.ToString());
                JoinTest_Target.Items.Add(SlaveType.CCSTx.ToString());
                
                // Index 0 preselects Firmware as the source and FITC as the target, so neither
                // handler starts with an empty selection.
                JoinTest_Source.SelectedIndex = 0;
                JoinTest_Target.SelectedIndex = 0;
            }
            catch (Exception e1)
            {
                DbgTrace.TraceError("Exception on MainWindow Onload, err={0}", e1.Message);
            }
        }
    }
}
