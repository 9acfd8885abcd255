/*
 * Acts as the server side of a touch panel link: it listens on TCP port 49350, hands incoming CIP
 * digital, analog and serial joins to the IPC server, and sends joins back through the base class.
 * Hard-button joins go to the IPC server, and buttons 2 to 4 are also mirrored to the Lync slave.
 * Calibration status analogs and target serials drive a hidden calibration window that Initialize
 * creates on the main window's UI thread. A shared lock lets a 5-second timer callback and
 * OnAppButtonRelease agree on whether a press became a setup trigger or a window toggle.
 */
using System;
using System.Timers;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Threading;
using Crestron.Net.Socket;
using Crestron.Net.Utils;
using Crestron.Net.Utils.Win32;

namespace Crestron.UtsSlaveMgr
{
    //
    //  SlaveServerTSV - The server communicating with 
    //                   TSV AP firmware
    //
    public class SlaveServerTSV : SlaveServerBase
    {
        /// <summary>
        /// Panel resolution in pixels, used by OnCalibTarget to scale 16-bit normalized calibration
        /// targets into screen coordinates.
        /// </summary>
        private const int DISPLAY_WIDTH = 1280;
        private const int DISPLAY_HEIGHT = 800;

        /// <summary>
        /// Static, so one lock is shared by every instance; it guards m_bEnteredSetup and stopping
        /// the timer, because the Elapsed callback runs on a thread-pool thread.
        /// </summary>
        private static Object m_appTimerSyncObj = new Object();

        /// <summary>
        /// Stays null until CreateCalibWindow runs inside Initialize; the calibration handlers
        /// below dereference it without a null check.
        /// </summary>
        internal TsvCalibrateWnd m_calibWnd = null;

        /// <summary>
        /// Created in Initialize; its Elapsed handler stops it, so each start yields at most one
        /// setup trigger despite AutoReset.
        /// </summary>
        System.Timers.Timer m_appTimer = null;
        /// <summary>
        /// True once OnAppTimer has fired the setup pulse; OnAppButtonRelease skips the window
        /// toggle while it is set.
        /// </summary>
        bool m_bEnteredSetup = false;

        /// <summary>
        /// Construction
        /// </summary>
        /// <param name="ipcServer"></param>
        public SlaveServerTSV(IpcServer ipcServer, MainWindow mainWindow, SlaveType type)
            : base(ipcServer, mainWindow, type)
        {                
        }

        /// <summary>
        /// Create tcp listener to wait connection from touch panel
        /// </summary>
        public override void Initialize()
        {
            // Fixed port the panel connects to.
            StartListen(49350);

            // AP timer
            m_appTimer = new System.Timers.Timer(5000);
            m_appTimer.AutoReset = true;
            // The handler runs off the UI thread, which is why OnAppTimer and OnAppButtonRelease
            // take m_appTimerSyncObj.
            m_appTimer.Elapsed += new ElapsedEventHandler(OnAppTimer);
        
            TsvCalibrateWnd.TsvWndMsgDelegate d = new TsvCalibrateWnd.TsvWndMsgDelegate(CreateCalibWindow);
            // Invoke runs CreateCalibWindow synchronously on the thread that owns the main window,
            // so the form belongs to the UI message loop before any calibration message arrives.
            m_mainWindow.Invoke(d);
        }

        /// <summary>
        /// Release resources
        /// </summary>
        /// <param name="bDisposing"></param>
        protected override void Dispose(bool bDisposing)
        {
            // Base resources go first; the calibration window is released only on a managed
            // dispose, and any failure there is swallowed.
            base.Dispose(bDisposing);

            try
            {
                if (bDisposing)
                {
                    if (m_calibWnd != null)
                    {
                        m_calibWnd.Dispose();
                        m_calibWnd = null;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Push join change in UTS -- CIP -- TSV JAM -- UI1, CONNECT/DISCONNECT bits
        /// are changed
        /// </summary>
        protected override void OnCipConnect(TcpCipEventArgs args)
        {
            base.OnCipConnect(args);

            try
            {
                // A 1 then 0 pulse makes an edge on the join, and it is reported with
                // SlaveType.AVBoard rather than TSV.
                m_ipcServer.OnDigitalSlave(Digital.HDCS_TS_CIP_Connected, 1, SlaveType.AVBoard);
                m_ipcServer.OnDigitalSlave(Digital.HDCS_TS_CIP_Connected, 0, SlaveType.AVBoard);
            }

            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on OnCipConnect, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Push join change in UTS -- CIP -- TSV JAM -- UI1, CONNECT/DISCONNECT bits
        /// are changed
        /// </summary>
        protected override void OnCipDisconnect(TcpCipEventArgs args)
        {
            base.OnCipDisconnect(args);

            try
            {
                m_ipcServer.OnDigitalSlave(Digital.HDCS_TS_CIP_Disconnected, 1, SlaveType.AVBoard);
                m_ipcServer.OnDigitalSlave(Digital.HDCS_TS_CIP_Disconnected, 0, SlaveType.AVBoard);
            }

            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on OnCipConnect, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Clear joins
        /// </summary>
        protected override void OnClearAll(TcpCipEventArgs args)
        {
            base.OnClearAll(args);

            try
            {
                // Clear analog
                SendAnalog((int)Analog.System_Stdy_To, 0);

                // Trigger clear all
                SendDigital((int)Digital.System_Backlight_On, 1);
                SendDigital((int)Digital.System_Backlight_On, 0);
            }

            catch (Exception e)
            {
                DbgTrace.TraceError("Exception SlaveServerTSV-OnClearAll, err={0}", e.Message);
            }
        }

        protected override void OnDigital(TcpCipEventArgs args)
        {
            try
            {
                // The raw message id is reinterpreted as a Digital join; ids with no matching case
                // go to the base handler.
                Digital rcvdDigital = (Digital)args.CnsMsg.MsgId;

                switch (rcvdDigital)
                {
                    case Digital.System_Hardbutton_1:
                        // Button 1 is traced and forwarded to the IPC server only, while buttons 2
                        // to 4 are also sent on to the Lync slave; a null from GetSlave would
                        // throw and be logged by the catch below.
                        DbgTrace.TraceError("OnDigital System_Hardbutton_1, join={0}, value={1}, slave={2}", (UInt16)args.CnsMsg.MsgId, args.CnsMsg.IntValue, m_slaveType);
                        m_ipcServer.OnDigitalSlave((Digital)args.CnsMsg.MsgId, (short)args.CnsMsg.IntValue, SlaveType.TSV);             
                    break;

                    case Digital.System_Hardbutton_2:
                        m_ipcServer.OnDigitalSlave((Digital)args.CnsMsg.MsgId, (short)args.CnsMsg.IntValue, SlaveType.TSV);
                        m_ipcServer.GetSlave(SlaveType.Lync).SendDigital((int)Digital.System_Hardbutton_2, (short)args.CnsMsg.IntValue);                      
                    break;

                    case Digital.System_Hardbutton_3:
                        m_ipcServer.OnDigitalSlave((Digital)args.CnsMsg.MsgId, (short)args.CnsMsg.IntValue, SlaveType.TSV);
                        m_ipcServer.GetSlave(SlaveType.Lync).SendDigital((int)Digital.System_Hardbutton_3, (short)args.CnsMsg.IntValue);                        
                    break;

                    case Digital.System_Hardbutton_4:
                        m_ipcServer.OnDigitalSlave((Digital)args.CnsMsg.MsgId, (short)args.CnsMsg.IntValue, SlaveType.TSV);
                        m_ipcServer.GetSlave(SlaveType.Lync).SendDigital((int)Digital.System_Hardbutton_4, (short)args.CnsMsg.IntValue);                        
                    break;

                    case Digital.System_Hardbutton_5:
                        // Button 5 forwards the press and also raises Hdcs_Toggle_Project with the
                        // same press or release value.
                        m_ipcServer.OnDigitalSlave((Digital)args.CnsMsg.MsgId, (short)args.CnsMsg.IntValue, SlaveType.TSV);

                        // Add toggle projector functionality....this should create a feedback to 
                        // change the icon of the button pressed by the user.
                        m_ipcServer.OnDigitalSlave(Digital.Hdcs_Toggle_Project, (short)args.CnsMsg.IntValue, SlaveType.TSV);
                        break;
                        
                    case Digital.System_Backlight_On:
                        // The backlight-on value is treated as leaving standby: OnStandby with
                        // false sends System_Exit_Standby carrying this value.
                        OnStandby(args.CnsMsg.IntValue, false);
                        break;

                    // Backlight-off is consumed here and never reaches the base handler.
                    case Digital.System_Backlight_Off:
                        break;

                    default:
                        base.OnDigital(args);
                        break;
                }
            }

            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on SlaveServerTSV OnDigital, err={0}", e.Message);
            }
        }    

        protected override void OnAnalog(TcpCipEventArgs args)
        {
            try
            {
                Analog rcvdAnalog = (Analog)args.CnsMsg.MsgId;

                switch (rcvdAnalog)
                {
                    // LCD brightness breaks out of the switch, so it still reaches base.OnAnalog
                    // below.
                    case Analog.System_LCD_Brt:
                        break;

                    case Analog.System_Touch_Cal_Stat:
                        // Status 1 starts, 0 succeeds and 2 fails; other values are ignored, and
                        // the return keeps all of them from the base handler. If the window call
                        // throws, the catch logs it and execution falls through to base.OnAnalog.
                        if (args.CnsMsg.IntValue == 1) // calibration started
                        {
                            m_calibWnd.OnCalibStart();
                        }
                        else if (args.CnsMsg.IntValue == 0) // calibration succeeded
                        {
                            m_calibWnd.OnCalibSucceeded();
                        }
                        else if (args.CnsMsg.IntValue == 2) // calibration failed
                        {
                            m_calibWnd.OnCalibFailed();
                        }
                        return;

                    default:
                        break;
                }
            }

            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on SlaveServerTSV OnAnalog, err={0}", e.Message);
            }

            base.OnAnalog(args);
        }

        protected override void OnSerial(TcpCipEventArgs args)
        {
            try
            {
                // The id is narrowed to ushort before the enum cast.
                Serial rcvdSerial = (Serial)(ushort)args.CnsMsg.MsgId;

                switch (rcvdSerial)
                {
                    case Serial.System_Touch_Cal_Target:
                        // A parse failure in OnCalibTarget is swallowed silently, and the message
                        // then goes to base.OnSerial because the return is skipped.
                        OnCalibTarget(args.CnsMsg.StringValue);
                        return;
                }
            }

            catch (Exception)
            {
            }

            base.OnSerial(args);
        }

        /// <summary>
        /// OnCalibTarget
        /// </summary>
        /// <param name="str"></param>
        private void OnCalibTarget(String str)
        {
            // Extract the x, y values from serial string
            String[] arrLabel = str.Split(',');
            // The string must hold at least two comma-separated integers; fewer fields or
            // non-numeric text throws, and any extra fields are ignored.
            int x = Convert.ToInt32(arrLabel[0]);
            int y = Convert.ToInt32(arrLabel[1]);

            // (x,y) is normalized, convert it to (x', y') which is the position on the touch panel
            x = (x * DISPLAY_WIDTH) >> 16;
            // The fixed-point scale maps 0 to 65535 onto the panel: x = 32768 gives 32768*1280 >>
            // 16 = 640, and y = 65535 gives 52428000 >> 16 = 799.
            y = (y * DISPLAY_HEIGHT) >> 16;

            // The window receives pixel coordinates, not the normalized values.
            m_calibWnd.OnNewTarget(x, y);
        }

        /// <summary>
        /// OnStandby - Slaves have entered or is exiting standby mode
        /// </summary>
        internal void OnStandby(int iJoinValue, bool bEnterStandby)
        {
            // The flag only selects the enter or exit join; the join value is forwarded unchanged
            // as a short, and in this class the only caller passes false.
            if (bEnterStandby)
            {
                DbgTrace.TraceAlways("OnStandby System_Exit_Standby - Notify firmware to enter standby mode");
                
                // Notify fw that the TSV has entered standby
                m_ipcServer.OnDigitalSlave(Digital.System_Enter_Standby, (short)iJoinValue, SlaveType.TSV);
            }

            else
            {
                DbgTrace.TraceAlways("OnStandby System_Exit_Standby - Notify firmware to exit standby mode");

                // Notify fw that the TSV is exiting standby
                m_ipcServer.OnDigitalSlave(Digital.System_Exit_Standby, (short)iJoinValue, SlaveType.TSV);
            }         
        }

        public override void RequestCalibration(int iLeft, int iTop, int iStart)
        {
            // A positive iStart positions and arms the window before asking the panel to calibrate
            // with System_Touch_Cal = 1; zero or negative aborts only in the local window and
            // sends nothing to the panel.
            if (iStart > 0) // start calibration
            {
                m_calibWnd.CalibWndLeft = iLeft;
                m_calibWnd.CalibWndTop = iTop;
                m_calibWnd.OnCalibStart();
                SendDigital((int)Digital.System_Touch_Cal, 1);
                DbgTrace.TraceVerbose("SendDigital, join={0}", Digital.System_Touch_Cal);
            }
            else // abort calibration
            {
                m_calibWnd.OnCalibAborted();
            }
        }

        /// <summary>
        /// The null guard stops repeated calls from creating a second window, and Show followed by
        /// Hide creates the form and its handle while leaving it invisible.
        /// </summary>
        private void CreateCalibWindow()
        {
            // Create touch calibration window
            if (m_calibWnd == null)
            {
                m_calibWnd = new TsvCalibrateWnd(this);
                m_calibWnd.Initialize();
                m_calibWnd.Show();
                m_calibWnd.Hide();
            }
        }

        /// <summary>
        /// Start app timer once ipc is connected
        /// </summary>
        private void StartAppTimer()
        {
            // This only resets the setup flag under the shared lock, so the next button release is
            // handled as a window toggle rather than being skipped.
            try
            {
                lock (m_appTimerSyncObj)
                {
                    m_bEnteredSetup = false;
                }
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on StartAppTimer, err={0}", e.Message);
            }
        }

        private void OnAppTimer(Object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (m_appTimerSyncObj)
                {
                    // Stopping inside the lock means a release waiting on the lock sees
                    // m_bEnteredSetup already true and does not also toggle the window.
                    m_appTimer.Stop();

                    m_bEnteredSetup = true;
                    m_ipcServer.OnDigitalSlave(Digital.System_Run_Setup, 1, SlaveType.TSV);
                    m_ipcServer.OnDigitalSlave(Digital.System_Run_Setup, 0, SlaveType.TSV);
                }

                DbgTrace.TraceVerbose("OnAppTimer kicked off");
            }

            catch (Exception err)
            {
                DbgTrace.TraceError("Exception on OnTestTimer, err={0}", err.Message);
            }
        }

        /// <summary>
        /// OnAppButtonRelease
        /// </summary>
        internal void OnAppButtonRelease()
        {
            try
            {
                lock (m_appTimerSyncObj)
                {
                    // Stopping first cancels a pending setup trigger; the toggle runs only if the
                    // timer has not fired since the flag was last cleared.
                    m_appTimer.Stop();

                    if (!m_bEnteredSetup)
                    {
                        // The window is found by class name alone, since the null title matches
                        // any title; if none exists, nothing happens.
                        IntPtr hwnd = PInvoke.FindWindow("ApolloRuntimeContentWindow", null);
                        if (hwnd != IntPtr.Zero)
                        {
                            if (PInvoke.IsWindowVisible(hwnd))
                            {
                                DbgTrace.TraceVerbose("Hide XPanel Core3ui");
                                // A visible window is hidden; a hidden one is brought back as
                                // topmost, keeping its size and position.
                                PInvoke.ShowWindow(hwnd, (uint)PInvoke.ShowWindowStyles.HIDE);
                            }
                            else
                            {
                                DbgTrace.TraceVerbose("Show XPanel Core3ui");
                                PInvoke.SetWindowPos(hwnd, PInvoke.TOPMOST, 0, 0, 0, 0, 0x0043u); // SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW
                            }
                        } // if hwnd is valid
                    } // if not entered setup trigger
                }
            }

            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on StartAppTimer, err={0}", e.Message);
            }
        }

        public override void SendAnalog(int iJoin, int iValue)
        {
            Analog join = (Analog)iJoin;

            // The brightness join is renamed to the panel's System_LCD_Brt; every other join
            // passes through unchanged.
            if (join == Analog.CCS200_Panel_Brightness)
            {
                // Always send TSV
                base.SendAnalog((int)Analog.System_LCD_Brt, iValue);
            }
            else
            {
                base.SendAnalog(iJoin, iValue);
            }
        }
    } // SlaveServerTSV
} // UtsSlaveMgr
