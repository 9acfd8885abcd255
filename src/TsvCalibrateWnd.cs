/*
 * Shows a borderless, top-most touch calibration screen: a crosshair whose arms slide in toward
 * each new point, a countdown message, and an error message that waits for a tap. Calibration
 * events arrive through OnCalibStart, OnNewTarget, OnCalibFailed, OnCalibSucceeded and
 * OnCalibAborted. Two System.Timers.Timer instances drive the arm animation and the countdown on
 * pool threads. All of these share the target, spacing, countdown and state fields under
 * m_objSync, and OnPaint reads them under the same lock. Initialize must run before any
 * calibration call, since it creates the timers and drawing objects.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using Crestron.Net.Utils;

namespace Crestron.UtsSlaveMgr
{
    public partial class TsvCalibrateWnd : Form
    {
        /// <summary>
        /// Parameterless delegate type so that methods such as ShowCalibWnd or Hide can be handed
        /// to Invoke and BeginInvoke.
        /// </summary>
        public delegate void TsvWndMsgDelegate();

        /// <summary>
        /// Countdown shown in the in-progress message; reset to Timeout_Calib on start and on each
        /// new target, and lowered by one per timeout tick.
        /// </summary>
        private int m_iCalibTimeoutTick = CalibDef.Timeout_Calib;
        /// <summary>
        /// Guards every field below that the UI thread, the timer threads and the server callbacks
        /// all touch.
        /// </summary>
        private object m_objSync = new object();
        /// <summary>
        /// Extra distance between the centre square and each arm; OnNewTarget resets it to
        /// Max_Space and the animation timer shrinks it so the arms slide inward.
        /// </summary>
        private int m_space = CalibDef.Max_Space;
        /// <summary>
        /// Both target coordinates are -1 when there is no target, and DrawTarget then draws
        /// nothing.
        /// </summary>
        private int m_iTargetX = -1;
        private int m_iTargetY = -1;
        private Font m_font;
        private StringFormat m_strFormat;
        private SolidBrush m_brushHash;
        private SolidBrush m_brushRed;
        private System.Timers.Timer m_animateTimer;
        private System.Timers.Timer m_calibTimeoutTimer;
        private SlaveServerTSV m_tsvServer;
        /// <summary>
        /// Written only under m_objSync; the in-progress value lets OnNewTarget accept targets, and
        /// the error value lets OnClick dismiss the screen.
        /// </summary>
        private int m_iCalibStat;	// 0: not active; 1: active; 2: failed.
        private int m_iLeft;
        private int m_iTop;

        /// <summary>
        /// Screen position applied by ShowCalibWnd, so it must be set before OnCalibStart.
        /// </summary>
        public int CalibWndLeft
        {
            set { m_iLeft = value; }
            get { return m_iLeft; }
        }

        public int CalibWndTop {
            set { m_iTop = value; }
            get { return m_iTop; }
        }

        /// <summary>
        /// The server is used only to send TPCALIBBEGIN as 0 when calibration is aborted or times
        /// out.
        /// </summary>
        public TsvCalibrateWnd(SlaveServerTSV tsvServer)
        {
            m_tsvServer = tsvServer;
            InitializeComponent();
        }

        /// <summary>
        /// Releases the two timers and the drawing objects and nulls them, so a second call does
        /// nothing; the designer's Dispose(bool) calls this when disposing.
        /// </summary>
        public void Dispose()
        {
            if (m_animateTimer != null)
            {
                m_animateTimer.Dispose();
                m_animateTimer.Close();
                m_animateTimer = null;
            }

            if (m_calibTimeoutTimer != null)
            {
                m_calibTimeoutTimer.Dispose();
                m_calibTimeoutTimer.Close();
                m_calibTimeoutTimer = null;
            }

            // Created together in Initialize.
            if (m_font != null)
            {
                // Only m_font is tested and nulled, so all four objects are released together
                // exactly once.
                m_font.Dispose();
                m_brushHash.Dispose();
                m_brushRed.Dispose();
                m_strFormat.Dispose();
                m_font = null;
            }
        }

        /// <summary>
        /// On load the form is parked as a single pixel at the screen origin; ShowCalibWnd later
        /// gives it its place and full size.
        /// </summary>
        private void Onload(Object sender, EventArgs e)
        {
            this.Left = 0;
            this.Top = 0;
            this.Width = 1;
            this.Height = 1;
        }

        public void Initialize()
        {
            // AutoReset makes both timers fire repeatedly until stopped. Their Elapsed handlers
            // run on pool threads, which is why they take m_objSync.
            m_animateTimer = new System.Timers.Timer(CalibDef.Timer_Animate);
            m_animateTimer.AutoReset = true;
            m_animateTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnAnimateTimer);

            m_calibTimeoutTimer = new System.Timers.Timer(CalibDef.Timeout_Calib_Tick);
            m_calibTimeoutTimer.AutoReset = true;
            m_calibTimeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnCalibTimeoutTimer);

            m_font = new Font(FontFamily.GenericSansSerif, 18, FontStyle.Bold);
            m_brushHash = new SolidBrush(Color.FromArgb(0, 76, 153));
            m_brushRed = new SolidBrush(Color.Red);
            m_strFormat = new StringFormat();
            m_strFormat.LineAlignment = StringAlignment.Center;
            m_strFormat.Alignment = StringAlignment.Center;
            // Until OnCalibStart the state already reads in progress, so OnNewTarget accepts
            // targets right after Initialize.
            m_iCalibStat = CalibDef.Calib_Stat_In_Progress;
        }

        private void OnClick(Object sender, EventArgs e)
        {
            try
            {
                lock (m_objSync)
                {
                    // A tap only matters while the failure message is shown. It then returns to
                    // idle, clears the target, stops the timers and hides the window.
                    if (m_iCalibStat == CalibDef.Calib_Stat_Error)
                    {
                        m_iCalibStat = CalibDef.Calib_Stat_Idle;
                        PostCalibCleanup();
                        OnCalibComplete();
                    }
                }
            }
            catch (Exception ee)
            {
                DbgTrace.TraceError("Exception OnClick, err={0}", ee.Message);
            }
        }

        private void OnKeyPress(Object sender, KeyPressEventArgs e)
        {
            // Escape aborts from the keyboard, which also tells the server to end calibration.
            if (e.KeyChar == 27) //// (char)27 is ESC
            {
                try
                {
                    AbortCalibration();
                }
                catch (Exception ee)
                {
                    DbgTrace.TraceError("Exception OnKeyPress, err={0}", ee.Message);
                }
            }
        }


        public void OnCalibStart()
        {
            DbgTrace.TraceAlways("OnCalibStart");

            try
            {
                lock (m_objSync)
                {
                    // Stop followed by Start restarts the timeout interval from zero.
                    m_iCalibStat = CalibDef.Calib_Stat_In_Progress;
                    m_iCalibTimeoutTick = CalibDef.Timeout_Calib;
                    m_calibTimeoutTimer.Stop();
                    m_calibTimeoutTimer.Start();
                }

                // Invoke is called after the lock is released, because it waits for the UI thread,
                // and that thread may itself be waiting for the lock in OnPaint.
                TsvWndMsgDelegate d = ShowCalibWnd;
                this.Invoke(d);
            }
            catch (Exception ee)
            {
                DbgTrace.TraceError("Exception OnCalibStart, err={0}", ee.Message);
            }
        }

        public void OnCalibFailed()
        {
            try
            {
                // Any exception here is dropped without a trace.
                TsvWndMsgDelegate d = OnPostCalibFailed;
                this.Invoke(d);
            }
            catch (Exception)
            {
            }
        }

        public void OnCalibSucceeded()
        {
            try
            {
                lock (m_objSync)
                {
                    PostCalibCleanup();
                    m_iCalibStat = CalibDef.Calib_Stat_Idle;
                    OnCalibComplete();
                }
            }
            catch (Exception ee)
            {
                DbgTrace.TraceError("Exception on OnCalibSucceeded, err={0}", ee.Message);
            }
        }

        public void AbortCalibration()
        {
            try
            {
                lock (m_objSync)
                {
                    // Sends TPCALIBBEGIN as 0 to the server before the local cleanup; both the
                    // Escape key and OnCalibAborted arrive here on the UI thread.
                    m_tsvServer.SendDigital(TSVBooleanSignal.TPCALIBBEGIN, 0);                    
                    PostCalibCleanup();
                    m_iCalibStat = CalibDef.Calib_Stat_Idle;
                    OnCalibComplete();
                } 
            }
            catch (Exception ee)
            {
                DbgTrace.TraceError("Exception on AbortCalibration, err={0}", ee.Message);
            }
        }

        public void OnCalibAborted()
        {
            DbgTrace.TraceAlways("Calibration aborted by system.");
            try
            {
                TsvWndMsgDelegate d = AbortCalibration;
                this.Invoke(d);
            }
            catch (Exception)
            {
            }
        }

        public void OnNewTarget(int x, int y)
        {
            try
            {
                lock (m_objSync)
                {
                    // Targets that arrive after failure, success or abort are ignored.
                    if (m_iCalibStat != CalibDef.Calib_Stat_In_Progress)
                        return;
                    
                    m_iTargetX = x;
                    m_iTargetY = y;
                    // Each new point starts with its arms at full spacing, and the animation then
                    // slides them in.
                    m_space = CalibDef.Max_Space;
                    m_animateTimer.Stop();
                    m_animateTimer.Start();
                    m_iCalibTimeoutTick = CalibDef.Timeout_Calib;
                    m_calibTimeoutTimer.Stop();
                    m_calibTimeoutTimer.Start();
                }

                this.Invalidate();
            }
            catch (Exception ee)
            {
                DbgTrace.TraceError("Exception OnNewTarget, err={0}", ee.Message);
            }
        }

        private void OnCalibTimeoutTimer(Object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                bool bRefresh = false;
                lock (m_objSync)
                {
                    // The calibration ends on the tick after the count reaches zero, so a start
                    // value of n allows n+1 timer intervals.
                    if (m_iCalibTimeoutTick == 0)
                    {
                        m_calibTimeoutTimer.Stop();
                        m_tsvServer.SendDigital(TSVBooleanSignal.TPCALIBBEGIN, 0);                        
                        PostCalibCleanup();
                        m_iCalibStat = CalibDef.Calib_Stat_Idle;
                        OnCalibComplete();
                    }
                    else
                    {
                        m_iCalibTimeoutTick--;
                        bRefresh = true;
                    }
                }
                if (bRefresh)
                {
                    // Repaints only the middle of the form, where the countdown text sits. For
                    // 1280 by 800 this is x 320, y 200, width 800, height 500.
                    Rectangle rt = new Rectangle(this.Width/4, this.Height/4, this.Width*5/8, this.Height*5/8);
                    this.Invalidate(rt);
                }
            }
            catch (Exception ee)
            {
                DbgTrace.TraceError("Exception OnCalibTimeout, err={0}", ee.Message);
            }
        }

        private void OnAnimateTimer(Object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                Rectangle rt = Rectangle.Empty;
                lock (m_objSync)
                {
                    if (m_space > 0)
                    {
                        // Covers the whole crosshair at the current spacing, from x-57-space to
                        // x+58-space, and the same span vertically. It is computed before the
                        // spacing shrinks, so the old, wider arms are erased and the new ones fall
                        // inside it.
                        rt = new Rectangle(m_iTargetX - 3 - 14 - 40 - m_space,
                            m_iTargetY - 3 - 14 - 40 - m_space, 115 + m_space * 2, 115 + m_space * 2);
                        // The spacing never reaches zero. With, say, spacing 25 and speed 10 it
                        // goes 25, 15, 5, and then the timer stops with 5 left.
                        if (m_space - CalibDef.Animate_Speed > 0)
                            m_space -= CalibDef.Animate_Speed;
                        else
                            m_animateTimer.Stop();
                    }
                }

                if (rt != Rectangle.Empty)
                {
                    this.Invalidate(rt);
                }
            }
            catch (Exception ee)
            {
                DbgTrace.TraceError("Exception OnAnimateTimer, err={0}", ee.Message);
            }
        }

        private void OnPaint(Object sender, PaintEventArgs e)
        {
            try
            {
                // Drawing under the lock keeps the target, spacing and countdown from changing
                // halfway through a paint.
                lock (m_objSync)
                {
                    e.Graphics.Clear(Color.Black);
                    DrawTarget(e.Graphics, m_iTargetX, m_iTargetY);
                    DrawMessage(e.Graphics);
                }
            }
            catch (Exception ee)
            {
                DbgTrace.TraceError("Exception OnPaint, err={0}", ee.Message);
            }
        }

        private void DrawTarget(Graphics g, int x, int y)
        {
            // This checks the fields, not the parameters; OnPaint passes the same values.
            if (m_iTargetX == -1 || m_iTargetY == -1)
                return;

            g.FillRectangle(m_brushHash, x - 3, y - 3, 7, 7); /// the central part of the target.
            g.FillRectangle(m_brushHash,                                                    /// Left horizontal.
                x - 3 - 14 - 40 - m_space, y - 3, 47, 7);
            g.FillRectangle(m_brushHash,                                                    /// Right horizontal.
                x + 3 + 7 + m_space, y - 3, 47, 7);
            g.FillRectangle(m_brushHash,                                                    /// Upper vertical.
                x - 3, y - 3 - 14 - 40 - m_space, 7, 47);
            g.FillRectangle(m_brushHash,                                                    /// Lower vertical.
                x - 3, y - 3 + 14 + m_space, 7, 47);
        }

        private void DrawMessage(Graphics g)
        {
            if (m_iCalibStat == CalibDef.Calib_Stat_In_Progress)
            {
                // The in-progress text is formatted with the remaining countdown and drawn centred
                // on the form by m_strFormat. In the idle state nothing is drawn.
                string strMsg = string.Format(CalibDef.Calib_Msg_In_Progress, m_iCalibTimeoutTick);
                g.DrawString(strMsg, m_font, m_brushHash, this.Width / 2, this.Height / 2, m_strFormat);
                return;
            }

            if (m_iCalibStat == CalibDef.Calib_Stat_Error)
            {
                g.DrawString(CalibDef.Calib_Msg_Error,
                    m_font, m_brushHash, this.Width / 2, this.Height / 2, m_strFormat);
            }
        }

        private void ShowCalibWnd()
        {
            // Runs on the UI thread through Invoke. The fixed size matches the designer's
            // ClientSize, and the form has no border.
            this.Left = m_iLeft;
            this.Top = m_iTop;
            this.Width = 1280;
            this.Height = 800;
            Show();
        }

        /// <summary>
        /// Every caller already holds m_objSync. The state is left as it is, since each caller sets
        /// it.
        /// </summary>
        private void PostCalibCleanup()
        {
            try
            {
                m_iTargetX = -1;
                m_iTargetY = -1;
                m_animateTimer.Stop();
                m_calibTimeoutTimer.Stop();
            }
            catch (Exception ee)
            {
                DbgTrace.TraceError("Exception OnCalibTimeout, err={0}", ee.Message);
            }
        }

        /// <summary>
        /// Only hides the window. Callers clear the target and set the state first, and any thread
        /// may call it.
        /// </summary>
        public void OnCalibComplete()
        {
            try
            {
                TsvWndMsgDelegate d = this.Hide;/// Hide the calibration window.
                // Posted, not sent: callers hold m_objSync, which OnPaint takes on the UI thread,
                // so waiting here for the UI thread could deadlock.
                this.BeginInvoke(d);
            }
            catch (Exception ee)
            {
                DbgTrace.TraceError("Exception OnCalibComplete, err={0}", ee.Message);
            }
        }

        /// <summary>
        /// Runs on the UI thread. State 2 keeps the failure message on screen until a tap, so the
        /// countdown stops.
        /// </summary>
        private void OnPostCalibFailed()
        {
            // Clearing the target leaves only the error message on the repaint. OnNewTarget now
            // ignores new targets, and only a tap in OnClick returns the screen to idle.
            try
            {
                lock (m_objSync)
                {
                    m_iTargetX = -1;
                    m_iTargetY = -1;
                    m_iCalibStat = CalibDef.Calib_Stat_Error;
                    m_calibTimeoutTimer.Stop();
                }
                this.Invalidate();
            }
            catch (Exception ee)
            {
                DbgTrace.TraceError("Exception OnPostCalibFailed, err={0}", ee.Message);
            }
        }
    }
}
