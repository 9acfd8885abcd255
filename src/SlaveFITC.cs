/*
 * Runs one slave link to a cloud server: after a delayed start it fetches a server group list
 * through FITCUtil, records it in console.ini, opens a TCP/CIP client to the server at
 * ServerConnectIndex and relays mapped joins to it. Control moves from Initialize to
 * OnDelayedStartTimer to InitializeDelayed, then either to InitializeTcpClientCipServer and
 * InitConnect or, when no list is obtained, into a chain of retry timers that repeat
 * InitializeFITCList. Failed reconnects, redirects and not-licensed replies dispose m_Client and
 * set it to null. The Send methods and InitConnect check for null, and the failed-reconnect and
 * redirect handlers rebuild the client from m_FITCDetails. CIP callbacks from the base class drive
 * the clear-all sync, the CSI reply and the end-of-update signal to the IPC server.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Crestron.Net.Socket;
using Crestron.Net.Utils;
using Crestron.Net.Utils.Http.Client.FITC;
using Crestron.Net.Utils.Win32;
using System.Timers;

namespace Crestron.UtsSlaveMgr
{
    class SlaveFITC : SlaveFusion
    {
        private CnTcpClientCipServerSocket m_Client;
        private FITCUtil m_FITCDetails;
        /// <summary>
        /// Index into m_FITCDetails.GroupServers of the server now in use. OnConnectFailedEvent
        /// advances it and resets it to 0 when it runs past the end, and a redirect also resets it
        /// to 0.
        /// </summary>
        private int ServerConnectIndex;

        private Timer m_RetryTimer;
        private Timer m_DelayStartTimer;
        /// <summary>
        /// Counts failed list fetches since the last logged attempt; m_RetryTimer_Elapsed logs a
        /// fetch only when this reaches 20, then resets it to 0.
        /// </summary>
        private int FITCDetailsRetryCounter;

        /// <summary>
        /// OnProgramReady sends these in the CSI packet as the AppID and IPID.
        /// </summary>
        private short m_DefaultAPID = 10;
        private short m_DefaultIPID = 2;


        public SlaveFITC(IpcServer ipcServer, MainWindow mainWindow, SlaveType type)
            : base(ipcServer, mainWindow, type)
        {
        }

        /// <summary>
        /// Releases the client and both timers, and logs any exception without rethrowing it.
        /// m_Client is set to null so later Send calls skip it.
        /// </summary>
        protected override void Dispose(bool bDisposing)
        {
            try
            {
                if (m_Client != null)
                {
                    m_Client.Dispose();
                    m_Client = null;
                }
                if (m_DelayStartTimer != null)
                {
                    m_DelayStartTimer.Stop();
                    m_DelayStartTimer.Dispose();
                }
                if (m_RetryTimer != null)
                {
                    m_RetryTimer.Stop();
                    m_RetryTimer.Dispose();
                }

                
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on SlaveFITC Dispose, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Disconnect is only Dispose(true).
        /// </summary>
        public override void Disconnect()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only arms a 60-second single-shot timer (AutoReset false); the list fetch and connect
        /// run later on a timer thread in OnDelayedStartTimer.
        /// </summary>
        public override void Initialize()
        {

            //Initialize Timer - starts 60sec after the app being started.
            m_DelayStartTimer = new Timer(60000);
            m_DelayStartTimer.AutoReset = false;
            m_DelayStartTimer.Elapsed += new ElapsedEventHandler(OnDelayedStartTimer);
            m_DelayStartTimer.Start();

        }



        /// <summary>
        /// Runs once on the timer thread. InitializeDelayed runs before the timer is disposed, and
        /// the field is cleared last so Dispose skips the finished timer.
        /// </summary>
        private void OnDelayedStartTimer(object sender, ElapsedEventArgs e)
        {
            
            //Stop the timer - this will help it not start again
            m_DelayStartTimer.Stop();
            
            //Finish Initializing
            InitializeDelayed();

            //Remove timer
            m_DelayStartTimer.Dispose();

            m_DelayStartTimer = null;
        }

        /// <summary>
        /// Loads the join map, then tries to fetch the server list; any exception in these steps is
        /// caught and logged.
        /// </summary>
        private void InitializeDelayed()
        {
            
            try
            {
                DbgTrace.TraceAlways("Starting FITC Slave");

                //sync firmware states
                InitializeJoinMap();

                // On failure the counter becomes 1 and a retry timer takes over; no client is
                // created until a list with servers is obtained.
                bool result = InitializeFITCList();
                if (!result)
                {
                    this.FITCDetailsRetryCounter += 1;
                    DbgTrace.TraceAlways("Unable to get FITC Details will try every 5 minutes now. But will only log error every 20 tries to avoid filling the log file.");
                    this.CreateRetryTimer();
                    return;

                }
                else
                {

                    //create TCP/CIP client
                    InitializeTcpClientCipServer();

                    //Init FITC connection
                    InitConnect();
                }
            }
            catch (Exception e)
            {
                DbgTrace.TraceAlways("Exception SlaveFITC Initialize, err={0}", e.Message);
            }
        }

        /// <summary>
        /// The timer is AutoReset, but its handler stops and replaces it at the first tick, so each
        /// instance fires once (after 360000 ms). A new one is created after every failed attempt.
        /// </summary>
        private void CreateRetryTimer()
        {
            this.m_RetryTimer = new Timer(360000);
            this.m_RetryTimer.AutoReset = true;
            this.m_RetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.m_RetryTimer_Elapsed);
            this.m_RetryTimer.Start();
        }

        private void m_RetryTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            //Stop the timer - this will help it not start again
            this.m_RetryTimer.Stop();

            // The field is nulled before the fetch so CreateRetryTimer can assign a fresh timer
            // and Dispose sees no stale one.
            this.m_RetryTimer.Dispose();
            this.m_RetryTimer.Close();
            this.m_RetryTimer = null;


            //only issue the log message every 20 tries else DbgTrace will drop log entries at a time
            bool result;
            // The fetch is quiet unless the counter is 20. Trace: the first failure leaves 1,
            // attempts at 1 to 19 are silent, at 20 the counter resets to 0 and that fetch logs
            // its failures, and a failure then makes it 1 again, so one attempt in twenty logs.
            if (this.FITCDetailsRetryCounter != 20)
            {
                result = InitializeFITCList(false);
            }
            else
            {
                FITCDetailsRetryCounter = 0;
                result = InitializeFITCList();
            }
                

            // A failure counts up and arms another timer. Success builds the client and connects,
            // and no further retry timer is created.
            if (result == false)
            {
                this.FITCDetailsRetryCounter += 1;
                this.CreateRetryTimer();
                return;
                
            }
            else
            {

                //create TCP/CIP client
                InitializeTcpClientCipServer();

                //Init FITC connection
                InitConnect();
            }

            
        }

        /// <summary>
        /// Creates m_Client for the server at ServerConnectIndex only when it is null. Secure picks
        /// plain TCP or the TLS cloud mode, and any other value leaves m_Client null, which
        /// InitConnect then reports before stopping. An empty list does nothing. Handlers are
        /// attached once per new client, so a disposed client must be set to null before this is
        /// called again.
        /// </summary>
        private void InitializeTcpClientCipServer()
        {
            if (m_FITCDetails.GroupServers.Count > 0)
            {
                DbgTrace.TraceAlways("Initializing connection to FITC Server Index = {0} Host={1} Port={2} SecureMode={3}",
                    ServerConnectIndex,
                    m_FITCDetails.GroupServers[ServerConnectIndex].Host,
                    m_FITCDetails.GroupServers[ServerConnectIndex].Port,
                    m_FITCDetails.GroupServers[ServerConnectIndex].Secure.ToString());
                if (m_FITCDetails.GroupServers[ServerConnectIndex].Secure == CLOUD_FITC_SCEURE.NO_SECURE)
                {
                    if (m_Client == null)
                    {
                        m_Client = new CnTcpClientCipServerSocket();

                        m_Client.CipSocket.CipEvent += new Action<object, TcpCipEventArgs>(OnCipEvent);
                        m_Client.SocketEvent += new Action<object, SocketEventArgs>(m_client_SocketEvent);
                    }
                }
                else if (m_FITCDetails.GroupServers[ServerConnectIndex].Secure == CLOUD_FITC_SCEURE.TLS12_CLOUD)
                {
                    if (m_Client == null)
                    {
                        m_Client = new CnTcpClientCipServerSocket(SecureMode.TLS_CLOUD);

                        m_Client.CipSocket.CipEvent += new Action<object, TcpCipEventArgs>(OnCipEvent);
                        m_Client.SocketEvent += new Action<object, SocketEventArgs>(m_client_SocketEvent);

                    }
                }
            }
        }

        /// <summary>
        /// Needs InitializeTcpClientCipServer to have run first; sets the reconnect limit from
        /// console.ini and starts connecting to the current server.
        /// </summary>
        private void InitConnect()
        {
            if (m_Client == null)
            {
                DbgTrace.TraceError("Trying to init FITC Connection but client is not Initialized");
                return;
            }

            //Set Max retries from settings
            string strRetryCount = GetConnectRetryCount();

            // An empty setting means a limit of 0; int.Parse throws on a value that is not a
            // number.
            if (strRetryCount.Length < 1)
            {
                m_Client.ConnectRetrialCountMax = 0;
            }
            else
            {
                m_Client.ConnectRetrialCountMax = int.Parse(strRetryCount);
            }

            string strHost = m_FITCDetails.GroupServers[ServerConnectIndex].Host;
            int iPort = (int)m_FITCDetails.GroupServers[ServerConnectIndex].Port;
            ConnectToFITC(strHost, iPort);
        }

        /// <summary>
        /// Only CLIENT_RECONNECT_FAILED is handled, and it moves on to the next server; other
        /// socket events are ignored.
        /// </summary>
        private void m_client_SocketEvent(object sender, SocketEventArgs args)
        {
            
            switch(args.SocketEventType)
            {
                case Crestron.Net.Socket.SocketEventType.CLIENT_RECONNECT_FAILED:
                    OnConnectFailedEvent();
                    break;
            }
            
        }


        /// <summary>
        /// Initialize on the client starts the connection; exceptions are logged and swallowed, and
        /// m_Client stays in place.
        /// </summary>
        private void ConnectToFITC(string strHost, int iPort)
        {
            try
            {
                if (m_Client != null)
                {
                    //Connect to FITC
                    m_Client.Initialize(strHost, iPort);
                }
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on ConnectToFITC, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Reads MAXRETRIES from the FITC section of console.ini, found under CRESTRON_SETTINGS or
        /// the default settings folder. When the value is missing or empty it writes 5 back to the
        /// file and returns 5, so the setting exists after the first start.
        /// </summary>
        public string GetConnectRetryCount()
        {
            string Path = string.Empty;
            Path = System.Environment.GetEnvironmentVariable("CRESTRON_SETTINGS");
            if (Path == null)
                Path = @"d:\settings";
            
            Path = Path + @"\console.ini";
            string strValue = IniReadValue("FITC", "MAXRETRIES", Path);
            if (strValue.Length < 1)
            {
                IniWriteValue("FITC", "MAXRETRIES", "5", Path);
                return "5";
            }
            else
            {
                return IniReadValue("FITC", "MAXRETRIES", Path);
            }
        }

        //Settings path = D:/Settings/console.ini
        public bool SetFITCSetting(string key, string value)
        {
            // Uses the same path lookup as GetConnectRetryCount; every key goes into the FITC
            // section, and the Win32 write result is returned.
            string Path = string.Empty;

            Path = System.Environment.GetEnvironmentVariable("CRESTRON_SETTINGS");
            if (Path == null)
                Path = @"d:\settings";

            Path = Path + @"\console.ini";
            return IniWriteValue("FITC", key, value, Path);
        }

        /// <summary>
        /// Values longer than the 254 characters that fit in the buffer are cut off; a missing key
        /// or file gives the empty default.
        /// </summary>
        public string IniReadValue(string Section, string Key, string path)
        {
            StringBuilder temp = new StringBuilder(255);
            PInvoke.GetPrivateProfileString(Section, Key, "", temp, 255, path);
            return temp.ToString();
        }

        public bool IniWriteValue(string Section, string Key, string value, string path)
        {
            return PInvoke.WritePrivateProfileString(Section, Key, value, path);
        }

        /// <summary>
        /// Both version readers use UpxTaskMgr.ini under CRESTRON_FIRMWARE or the default bin
        /// folder, and return an empty string when the key is missing.
        /// </summary>
        public string FirmwareVersionString()
        {
            string Path = string.Empty;
            Path = System.Environment.GetEnvironmentVariable("CRESTRON_FIRMWARE");
            if (Path == null)
                Path = @"c:\crestron\bin";

            Path = Path + @"\UpxTaskMgr.ini";
            return IniReadValue("version", "PackageVersion", Path);
        }

        public string FITCDeviceTypeVersionString()
        {
            string Path = string.Empty;
            Path = System.Environment.GetEnvironmentVariable("CRESTRON_FIRMWARE");
            if (Path == null)
                Path = @"c:\crestron\bin";

            Path = Path + @"\UpxTaskMgr.ini";
            return IniReadValue("upxpanel", "FITCDeviceType", Path);

        }

        /// <summary>
        /// Reads URL from fitc.ini under the settings folder and falls back to the built-in
        /// registration address when it is empty.
        /// </summary>
        public string FITCURLString()
        {
            string Path = string.Empty;
            Path = System.Environment.GetEnvironmentVariable("CRESTRON_SETTINGS");
            if (Path == null)
                Path = @"D:\SETTINGS\";

            Path = Path + @"\fitc.ini";
            string defaultUrl = @"https://api.my.crestron.com/api/Registration";
            string strValue = this.IniReadValue("FITC", "URL", Path);

            if (strValue.Length > 0)
            {
                return strValue;
            }
            else
            {
                return defaultUrl;
            }

        }

        /// <summary>
        /// Sets NUMBERofFITC to 0 first so console.ini shows no servers if the fetch fails, then
        /// builds a new FITCUtil that replaces any earlier list. logStatus only mutes the failure
        /// messages and is passed on to GetFitcDetails; the URL is logged either way.
        /// </summary>
        private bool InitializeFITCList(bool logStatus = true)
        {
            this.SetFITCSetting("NUMBERofFITC", "0");
            bool result = false;

            m_FITCDetails = new FITCUtil();
            m_FITCDetails.DeviceTypeVersion = this.FITCDeviceTypeVersionString();
            m_FITCDetails.FirmwareVersion = this.FirmwareVersionString();
            string CloudURL = this.FITCURLString();
            DbgTrace.TraceAlways("Attempting FITC connection to CloudURL: "+ CloudURL);

            if (!m_FITCDetails.GetFitcDetails(CloudURL, logStatus))
                return false;


            // Only a non-empty list counts as success. Each server is written as GroupURLn, with n
            // counted from 1, in the form url: host:port,secure. Two servers give NUMBERofFITC=2,
            // GroupURL1 and GroupURL2.
            if (m_FITCDetails.GroupServers.Count > 0)
            {
                this.SetFITCSetting("NUMBERofFITC", m_FITCDetails.GroupServers.Count.ToString());
                string val = string.Empty;
                int index = 1;

                for (int i = 0; i < m_FITCDetails.GroupServers.Count; i++)
                {
                    val = "url: ";
                    val += m_FITCDetails.GroupServers[i].Host;
                    val += ":";
                    val += m_FITCDetails.GroupServers[i].Port.ToString();
                    val += ",";
                    val += m_FITCDetails.GroupServers[i].Secure.ToString();

                    this.SetFITCSetting("GroupURL" + index.ToString(), val);
                    index++;
                }
                result = true;
            }
            else
            {
                // An empty list returns false whichever message is present; for the log, LastError
                // takes priority over LastStatus.
                if (m_FITCDetails.LastError.Length > 0)
                {
                    if(logStatus)
                        DbgTrace.TraceAlways("Unable to get FITC connection details. msg = " + m_FITCDetails.LastError);
                    result = false;
                }
                else if (m_FITCDetails.LastStatus.Length > 0)
                {
                    if (logStatus)
                        DbgTrace.TraceAlways(m_FITCDetails.LastStatus);
                    result = false;
                }
            }

            return result; 
        }

        /// <summary>
        /// Clears all joins on the server, queries reserved joins 25 to 28, then asks the IPC
        /// server to resend this slave's state; exceptions are logged.
        /// </summary>
        protected override void OnClearAll(TcpCipEventArgs args)
        {
            try
            {
                DbgTrace.TraceAlways("OnClearAll in FITC Slave");
                if (m_Client != null)
                {
                    DbgTrace.TraceAlways("OnClearAll in FITC Slave and Send Clear All");
                    m_Client.CipSocket.SendClearAll();
                    m_Client.CipSocket.SendReservedJoinQuery(CntCmdType.RESERVED_UTS25, null);
                    m_Client.CipSocket.SendReservedJoinQuery(CntCmdType.RESERVED_UTS26, null);
                    m_Client.CipSocket.SendReservedJoinQuery(CntCmdType.RESERVED_UTS27, null);
                    m_Client.CipSocket.SendReservedJoinQuery(CntCmdType.RESERVED_UTS28, null);


                }
                if (m_ipcServer != null)
                {
                    //Notify Firmware
                    DbgTrace.TraceAlways("FITC Slave Notify firmware to sync with slave");
                    m_ipcServer.OnSlaveUpdateRequest(m_slaveType);
                }
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception SlaveServerFITC-OnClearAll, err={0}", e.Message);
            }
        }

        /// <summary>
        /// After the reserved query replies end, sends the plain RESERVED query, then reports the
        /// end of the initial sync for m_iPort to the IPC server. The IPC call is made even when
        /// m_Client is null.
        /// </summary>
        protected override void OnEndofReservedJoinQueryReply()
        {
            DbgTrace.TraceAlways("OnEndofReservedJoinQueryReply in FITC Slave, port={0}", m_iPort);
            if (m_Client != null)
            {
                DbgTrace.TraceAlways("FITC Slave Notify firmware Send Reserved JoinQuery");
                m_Client.CipSocket.SendReservedJoinQuery(CntCmdType.RESERVED, null);
            }

            //Tell the main client to Tell the Firmware that the run is done - initial sync
            m_ipcServer.OnEndofUpdateSlave(m_iPort);
        }
        /// <summary>
        /// Drops the client without reconnecting; the Send methods skip sending while m_Client is
        /// null.
        /// </summary>
        protected override void  OnFITCNotLic(TcpCipEventArgs args)
        {
            m_Client.Dispose();
            m_Client = null;
            DbgTrace.TraceAlways("Receive Device not License from FITC Closing down connection");
        }


        /// <summary>
        /// Replaces the whole server list with the single redirected server from args.CustParam and
        /// reconnects to it at index 0. The old client is dropped first so
        /// InitializeTcpClientCipServer builds a new one.
        /// </summary>
        protected override void OnFITCRedirect(TcpCipEventArgs args)
        {
            m_Client.Dispose();
            m_Client = null;
            ServerConnectIndex = 0;

            m_FITCDetails.GroupServers.Clear();
            m_FITCDetails.GroupServers.Add(args.CustParam as GroupServer);
            DbgTrace.TraceAlways("Receive Fitc Redirect host={0} port={1} secure={2}", m_FITCDetails.GroupServers[0].Host, m_FITCDetails.GroupServers[0].Port, m_FITCDetails.GroupServers[0].Secure.ToString());
            InitializeTcpClientCipServer();
            InitConnect();
        }

        /// <summary>
        /// Answers Program Ready with a CSI packet carrying the default IPID and AppID, the MAC
        /// from m_FITCDetails and the machine name.
        /// </summary>
        protected override void OnProgramReady(TcpCipEventArgs args)
        {
            DbgTrace.TraceAlways("Receive Program Ready from FITC");
            //IPID, MAC, AppID, HostName
            m_Client.CipSocket.SendCSI(m_DefaultIPID, m_FITCDetails.MacBytes, m_DefaultAPID, Environment.MachineName);
            DbgTrace.TraceAlways("Sent CSI Packet to FITC");
        }

        /// <summary>
        /// Moves to the next server in the list and wraps to the first after the last. With three
        /// servers, a failure at index 2 makes the index 3, which is not below 3, so it resets to 0
        /// and the cycle starts over with no limit.
        /// </summary>
        private void OnConnectFailedEvent()
        {
            m_Client.Dispose();
            m_Client = null;

            ServerConnectIndex++;
            if (ServerConnectIndex < m_FITCDetails.GroupServers.Count)
            {
                InitializeTcpClientCipServer();
                InitConnect();
            }
            else
            {
                DbgTrace.TraceAlways("Unable to connect to any of the FITC servers. Will now reset retries counters and start again.");
                ServerConnectIndex = 0;
                InitializeTcpClientCipServer();
                InitConnect();
            }
        }

        /// <summary>
        /// Each Send maps the join through m_JoinMap. -1 means no mapping and the value is dropped,
        /// as it is when there is no client.
        /// </summary>
        public override void SendDigital(int iJoinOut, int iValue)
        {
            if (m_JoinMap != null)
            {
                int outJoin = m_JoinMap.GetMappedOutboundDigitalJoin(iJoinOut);
                if ((outJoin != -1) && (m_Client != null))
                {
                    m_Client.CipSocket.SendDigital(outJoin, iValue);
                }
            }
        }

        public override void SendAnalog(int iJoinOut, int iValue)
        {
            if (m_JoinMap != null)
            {
                int outJoin = m_JoinMap.GetMappedOutboundAnalogJoin(iJoinOut);
                if ((outJoin != -1) && (m_Client != null))
                {
                    m_Client.CipSocket.SendAnalog(outJoin, iValue);
                }
            }
        }

        public override void SendSerial(int iJoinOut, string str)
        {
            if (m_JoinMap != null)
            {
                int outJoin = m_JoinMap.GetMappedOutboundSerialJoin(iJoinOut);
                if ((outJoin != -1) && (m_Client != null))
                {
                    m_Client.CipSocket.SendSerial(outJoin, str);
                }
            }
        }

        /// <summary>
        /// Sends a CSI packet with values supplied by the caller instead of OnProgramReady's
        /// defaults; nothing is sent without a client.
        /// </summary>
        public void SendCSI(short IPID, byte[] MAC, short AppID, string strHost)
        {
            if (m_Client != null)
            {
                m_Client.CipSocket.SendCSI(IPID, MAC, AppID, strHost);
            }
        }
    }
}
