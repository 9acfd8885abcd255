/*
 * Runs a local IPC endpoint that firmware connects to, routes the firmware's messages to slave
 * servers kept per type, and sends slave joins back to the firmware. Initialize starts the TCP
 * listener, whose socket events arrive in OnFirmwareEvent. Parse events go to OnFirmwareData,
 * which frames each message and hands it to ProcessFirmwareRequest, which picks a reader by
 * message type. The reader consumes the payload and forwards it to the slave registered for the
 * header's slave type, or to every slave for slotted messages. Slaves live in one dictionary keyed
 * by SlaveType and call back into the OnXxxSlave methods, which write to the single firmware
 * connection stored on Connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security;
using Microsoft.Win32;
using Crestron.Net.Utils;
using Crestron.Net.Socket;


namespace Crestron.UtsSlaveMgr
{
    public class IpcServer : IDisposable
    {
        private MainWindow m_mainWnd;

        /// <summary>
        /// Listener that accepts the firmware's connection; its SocketEvent is the only entry point
        /// for incoming data.
        /// </summary>
        private CnTcpServer<CnTcpCipServerSocketPseudo> m_ipcServer;
        /// <summary>
        /// The one firmware connection currently in use, set on Connect and cleared on Disconnect;
        /// every outgoing send goes through it, and FirmwareConnected reports whether it is set.
        /// </summary>
        private CnTcpCipServerSocketPseudo m_ipcFirmware;

        /// <summary>
        /// At most one slave per SlaveType, because both CreateSlaveServer and the lookups key on
        /// the type; slotted messages are broadcast over all of its values.
        /// </summary>
        private Dictionary<SlaveType, SlaveServerBase> m_dictSlaves = new Dictionary<SlaveType, SlaveServerBase>();

        /// <summary>
        /// Stops the listener before the slaves are disposed.
        /// </summary>
        public void Dispose()
        {
            DisposeIpcServer();
            DisposeTSVServer();
        }
        /// <summary>
        /// Each step is wrapped so that a failing Dispose is only traced, and the field is set to
        /// null only when Dispose succeeds, so a later call can try again.
        /// </summary>
        public void DisposeIpcServer()
        {
            try
            {
                if (m_ipcServer != null)
                {
                    m_ipcServer.Dispose();
                    m_ipcServer = null;
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Failed to dispose MpTcpServer, err={0}", ex.Message);
            }
        }
        /// <summary>
        /// Disposes every registered slave, whatever its type, and then drops the whole dictionary
        /// reference.
        /// </summary>
        public void DisposeTSVServer()
        {
            try
            {
                foreach (var v in m_dictSlaves)
                {
                    v.Value.Dispose();
                }
                m_dictSlaves = null;
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Failed to dispose MpTcpServer, err={0}", ex.Message);
            }
        }
        /// <summary>
        /// Must run before any other member is used, because it supplies the window handed to every
        /// slave created later.
        /// </summary>
        public void Initialize(MainWindow wnd)
        {


            m_mainWnd = wnd;

            try
            {
                // initialize ipc port
                m_ipcServer = new CnTcpServer<CnTcpCipServerSocketPseudo>();
                // The handler is attached before the listener is initialized, so events from the
                // first connection onward reach OnFirmwareEvent.
                m_ipcServer.SocketEvent += OnFirmwareEvent;
                m_ipcServer.Initialize(49302);

                // Create slave manager
                var slave = new SlaveMgr(this, m_mainWnd, SlaveType.SlaveMgr);
                // The manager slave is registered here directly; CreateSlaveServer has no case
                // that builds one. It is added before its Initialize runs, so a lookup during
                // initialization already finds it.
                m_dictSlaves.Add(SlaveType.SlaveMgr, slave);
                slave.Initialize();
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Failed to initialize IPC server, err={0}", ex.Message);
            }
        }
        /// <summary>
        /// Dispatches listener events. Exceptions are caught here so a bad message or callback does
        /// not escape into the socket layer.
        /// </summary>
        private void OnFirmwareEvent(object sender, SocketEventArgs args)
        {
            try
            {
                switch (args.SocketEventType)
                {
                    case SocketEventType.Parse:
                        OnFirmwareData(sender, args);
                        break;
                    case SocketEventType.Connect:
                        // The as-cast leaves the field null if CustParam is not a server socket; a
                        // second Connect replaces the earlier connection.
                        m_ipcFirmware = args.CustParam as CnTcpCipServerSocketPseudo;
                        DbgTrace.TraceAlways("Connected by firmware");
                        break;
                    case SocketEventType.Disconnect:
                        m_ipcFirmware = null;
                        DbgTrace.TraceAlways("Disconnected by firmware");
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Failed to proc OnFirmwareEvent, err={0}", ex.Message);
            }
        }

        /// <summary>
        /// True only when the registry value is exactly "G1". A missing value gives the default "",
        /// a missing key gives null, and a non-string value throws on the cast and is caught; all
        /// of these give false.
        /// </summary>
        private bool IsSecureMode()
        {
            bool bRet = false;
            try
            {
                const string subKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Crestron Electronics Inc.\UTS\";
                string strSecureType = (string)Registry.GetValue(subKey, "Secure Type", "");
                if (strSecureType == "G1")
                {
                    bRet = true;
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception on IsSecureMode, err={0}", ex.Message);
            }
            return bRet;
        }
        /// <summary>
        /// Reads console.ini from the folder named by CRESTRON_SETTINGS, or from a fixed default
        /// folder when the variable is unset. Any non-empty Disable value under the FITC section
        /// counts as disabled, even "0".
        /// </summary>
        private bool IsFusionDisable()
        {
            bool bRet = false;
            string strPath = string.Empty;

            strPath = Environment.GetEnvironmentVariable("CRESTRON_SETTINGS");
            if (strPath == null)
            {
                strPath = @"D:\SETTINGS\";
            }
            strPath += @"\console.ini";

            string strDisable = IniReadValue("FITC", "Disable", strPath);
            if (strDisable.Length > 0)
            {
                bRet = true;
            }
            return bRet;
        }
        
        /// <summary>
        /// iIndex arrives pointing at the payload, just past the header. Each reader advances it
        /// past what it consumes, but the caller moves to the next message by the header's length,
        /// not by this index.
        /// </summary>
        void ProcessFirmwareRequest(IpcMsgType type, ref int iIndex, SlaveType sType, int iDataLen, byte[] data)
        {
            switch (type)
            {
                case IpcMsgType.GenericDigital:
                    SendDigital(data, ref iIndex, sType);
                    break;
                case IpcMsgType.GenericAnalog:
                    SendAnalog(data, ref iIndex, sType);
                    break;
                case IpcMsgType.Cmd:
                    // Console commands are the only handler that also receives the payload length.
                    OnConsoleCmd(data, iDataLen, ref iIndex);
                    break;
                case IpcMsgType.CreateSlaveServer:
                    // Needs no payload; the slave type comes from the header alone.
                    CreateSlaveServer(sType);
                    break;
                case IpcMsgType.RequestSlaveCalibrate:
                    RequestSlaveCalibrate(data, ref iIndex, sType);
                    break;
                case IpcMsgType.GenericSerial:
                    SendSerial(data, ref iIndex, sType);
                    break;
                case IpcMsgType.Slotted_Digital:
                    SendDigitalSlotted(data, ref iIndex, sType);
                    break;
                case IpcMsgType.Slotted_Analog:
                    SendAnalogSlotted(data, ref iIndex, sType);
                    break;
                case IpcMsgType.Slotted_Serial:
                    SendSerialSlotted(data, ref iIndex, sType);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Frames one message, starting at args.IntValue and ending before the limit passed in
        /// CustParam. The header holds a UInt16 message type, a UInt16 whose high byte is the slave
        /// type, and an Int32 payload length. If either the header or the full payload is not yet
        /// buffered, it sets NoPacket and leaves IntValue unchanged.
        /// </summary>
        void OnFirmwareData(object sender, SocketEventArgs args)
        {
            try
            {
                int iLimit = (int)args.CustParam;
                int iIndex = args.IntValue;
                // For example, with a limit of 100 and a start index of 98, two bytes remain; if
                // that is less than the header length, nothing is read yet.
                if (iLimit - iIndex < IpcConst.QUEUE_MSG_HEADER_LEN)
                {
                    args.ParseResult = ParseResult.NoPacket;
                    return;
                }
                byte[] buf = args.Data;
                var msgType = (IpcMsgType)DH.ReadUInt16(buf, ref iIndex);
                UInt16 wval = DH.ReadUInt16(buf, ref iIndex);
                int iDataLen = DH.ReadInt32(buf, ref iIndex);
                // iIndex now sits past the three header fields. With a limit of 100, iIndex at 98
                // and a length of 20, only 2 bytes are present, so the message is left for a later
                // parse.
                if (iLimit - iIndex < iDataLen)
                {
                    args.ParseResult = ParseResult.NoPacket;
                    return;
                }
                // Only the high byte selects the slave; for example 0x0305 gives slave type 3, and
                // the low byte is not used.
                var sType = (SlaveType)(wval >> 8);
                ProcessFirmwareRequest(msgType, ref iIndex, sType, iDataLen, buf);
                // Advancing by header plus declared length keeps the next message aligned even
                // when a handler reads less, such as when no slave matches and nothing is
                // consumed. If a handler throws, this line is skipped and the catch only traces
                // the error.
                args.IntValue += IpcConst.QUEUE_MSG_HEADER_LEN + iDataLen;
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception on proc ipc socket data, err={0}", ex.Message);
            }
        }
        /// <summary>
        /// Reads an Int16 command code. Shutdown takes no action here; Trace reads an Int32 and
        /// installs it as the trace flags. Other codes are ignored.
        /// </summary>
        public void OnConsoleCmd(byte[] data, int iLen, ref int iIndex)
        {
            try
            {
                var cType = (CmpType)DH.ReadInt16(data, ref iIndex);
                switch (cType)
                {
                    case CmpType.Shutdown:
                        break;
                    case CmpType.Trace:
                        int iTF = DH.ReadInt32(data, ref iIndex);
                        DbgTrace.SetTraceFlags(iTF);
                        DbgTrace.TraceError("OnConsoleCmd - trace, ivalue={0}", iTF);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception on proc suspend msg, err={0}", ex.Message);
            }
        }
        /// <summary>
        /// Does nothing if a slave of this type is already registered, so repeated requests never
        /// create duplicates. Types that fall to an empty case leave slave null, and nothing is
        /// added.
        /// </summary>
        internal void CreateSlaveServer(SlaveType type)
        {
            DbgTrace.TraceAlways("CreateSlaveServer, type={0}", type);
            try
            {
                SlaveServerBase slave = null;
                if (!m_dictSlaves.TryGetValue(type, out slave))
                {
                    switch (type)
                    {
                        case SlaveType.TSV:
                            slave = new SlaveServerTSV(this, m_mainWnd, SlaveType.TSV);
                            break;
                        case SlaveType.Lync:
                            slave = new SlaveLync(this, m_mainWnd, SlaveType.Lync);
                            break;
                        case SlaveType.DmTx:
                            slave = new SlaveDmTx(this, m_mainWnd, SlaveType.DmTx);
                            break;
                        case SlaveType.FusionRV:
                            slave = new SlaveFusion(this, m_mainWnd, SlaveType.FusionRV);
                            break;
                        case SlaveType.AVBoard:
                            slave = new SlaveAVBoard(this, m_mainWnd, SlaveType.AVBoard);
                            break;
                        case SlaveType.CCSTx:
                            slave = new SlaveCCSTx(this, m_mainWnd, SlaveType.CCSTx);
                            break;
                        case SlaveType.VMK:
                            slave = new SlaveVMK(this, m_mainWnd, SlaveType.VMK);
                            break;
                        case SlaveType.RigelDock:
                            slave = new SlaveRigelDock(this, m_mainWnd, SlaveType.RigelDock);
                            break;
                        case SlaveType.FITC:
                            // Only the secure-mode and disable checks decide whether the FITC
                            // slave starts; the URL check only feeds the trace message.
                            bool bHaveUrl = HaveFITCUrl();
                            bool bSecureMode = IsSecureMode();
                            bool bFusionDisabled = IsFusionDisable();
                            if (!bSecureMode && !bFusionDisabled)
                            {
                                slave = new SlaveFITC(this, m_mainWnd, SlaveType.FITC);
                            }
                            else
                            {
                                DbgTrace.TraceAlways("FITC not started, HaveFITCUrl={0}  IsSecureMode={1} IsFusionDisable {2}",
                                    bHaveUrl.ToString(), bSecureMode.ToString(), bFusionDisabled.ToString());
                            }
                            break;
                        case SlaveType.SCPcToPlasma:
                            break;
                        case SlaveType.ScPlasmaToDisplay:
                            break;
                        case SlaveType.SwitcherConsole:
                            break;
                        case SlaveType.UCComponent:
                            break;
                        case SlaveType.SlaveMgr:
                            break;
                        case SlaveType.SharedCommandArea:
                            break;
                        case SlaveType.Serial_calibration:
                            break;
                        default:
                            break;
                    }
                    if (slave != null)
                    {
                        // The slave is registered before its Initialize runs. If Initialize
                        // throws, the catch only traces it and the entry stays in the dictionary.
                        m_dictSlaves.Add(type, slave);
                        slave.Initialize();
                    }
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception OnCreateSlaveServer, err={0}", ex.Message);
            }
        }
        /// <summary>
        /// Payload is three Int32 values, left, top and start, read only when a slave of that type
        /// exists; otherwise the payload is skipped through the header length.
        /// </summary>
        internal void RequestSlaveCalibrate(byte[] buf, ref int iIndex, SlaveType type)
        {
            try
            {
                SlaveServerBase slave;
                if (m_dictSlaves.TryGetValue(type, out slave))
                {
                    int left = DH.ReadInt32(buf, ref iIndex);
                    int top = DH.ReadInt32(buf, ref iIndex);
                    int start = DH.ReadInt32(buf, ref iIndex);
                    DbgTrace.TraceAlways("RequestSlaveCalibrate, left={0}, top={1}, start={2}", left, top, start);
                    slave.RequestCalibration(left, top, start);
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception RequestSlaveCalibrate, err={0}", ex.Message);
            }
        }
        /// <summary>
        /// Payload is an Int32 join and an Int16 value. It is forwarded only to the slave matching
        /// the header's type; if none exists, the message is dropped without reading.
        /// </summary>
        void SendDigital(byte[] buf, ref int iIndex, SlaveType type)
        {
            SlaveServerBase slave;
            if (m_dictSlaves.TryGetValue(type, out slave))
            {
                int join = DH.ReadInt32(buf, ref iIndex);
                short value = DH.ReadInt16(buf, ref iIndex);
                DbgTrace.TraceVerbose("Digital from firmware, join={0},value={1}, target={2}", join, value, type.ToString());
                slave.SendDigital(join, value);
            }
        }
        void SendAnalog(byte[] buf, ref int iIndex, SlaveType type)
        {
            SlaveServerBase slave;
            if (m_dictSlaves.TryGetValue(type, out slave))
            {
                int join = DH.ReadInt32(buf, ref iIndex);
                short value = DH.ReadInt16(buf, ref iIndex);
                DbgTrace.TraceVerbose("Analog from firmware, join={0},value={1}, target={2}", join, value, type.ToString());
                slave.SendAnalog(join, value);
            }
        }
        /// <summary>
        /// Payload is an Int32 join, an Int16 byte count and that many string bytes. A count of
        /// zero or less yields an empty string and reads nothing more.
        /// </summary>
        void SendSerial(byte[] buf, ref int iIndex, SlaveType type)
        {
            SlaveServerBase slave;
            if (m_dictSlaves.TryGetValue(type, out slave))
            {
                int join = DH.ReadInt32(buf, ref iIndex);
                int len = DH.ReadInt16(buf, ref iIndex);
                string value = "";
                if (len > 0)
                {
                    value = DH.ReadString(buf, ref iIndex, len);
                }
                DbgTrace.TraceVerbose("Serial from firmware, join={0},value={1}, target={2}", join, value, type.ToString());
                slave.SendSerial(join, value);
            }
        }

        /// <summary>
        /// Payload starts with a one-byte slot count and that many slot bytes, followed by the join
        /// and value. The type argument is not used: every registered slave receives the message
        /// and the same slot list.
        /// </summary>
        void SendDigitalSlotted(byte[] buf, ref int iIndex, SlaveType type)
        {
            List<byte> slots = new List<byte>();
            int len = DH.ReadByte(buf, ref iIndex);
            for (int i = 0; i < len; i++)
            {
                byte v = DH.ReadByte(buf, ref iIndex);
                slots.Add(v);
            }
            int join = DH.ReadInt32(buf, ref iIndex);
            short value = DH.ReadInt16(buf, ref iIndex);
            DbgTrace.TraceVerbose("Slotted Digital from firmware, join={0}, value={1}, Slots={2}", join, value, slots.ToString());
            foreach (var v in m_dictSlaves.Values)
            {
                v.OnSlottedDigitalFromFirmware(join, value, slots);
            }
        }

        /// <summary>
        /// Same layout and broadcast as the slotted digital message, with the Int16 treated as an
        /// analog value.
        /// </summary>
        void SendAnalogSlotted(byte[] buf, ref int iIndex, SlaveType type)
        {
            List<byte> slots = new List<byte>();
            int len = DH.ReadByte(buf, ref iIndex);
            for (int i = 0; i < len; i++)
            {
                byte v = DH.ReadByte(buf, ref iIndex);
                slots.Add(v);
            }
            int join = DH.ReadInt32(buf, ref iIndex);
            short value = DH.ReadInt16(buf, ref iIndex);
            DbgTrace.TraceVerbose("Slotted Analog from firmware, join={0}, value={1}, Slots={2}", join, value, slots.ToString());
            foreach (var v in m_dictSlaves.Values)
            {
                v.OnSlottedAnalogFromFirmware(join, value, slots);
            }
        }

        /// <summary>
        /// Slot list as in the other slotted messages, followed by a serial payload laid out as in
        /// SendSerial.
        /// </summary>
        void SendSerialSlotted(byte[] buf, ref int iIndex, SlaveType type)
        {
            List<byte> slots = new List<byte>();
            int len = DH.ReadByte(buf, ref iIndex);
            for (int i = 0; i < len; i++)
            {
                byte v = DH.ReadByte(buf, ref iIndex);
                slots.Add(v);
            }

            int join = DH.ReadInt32(buf, ref iIndex);
            int len1 = DH.ReadInt16(buf, ref iIndex);
            string value = "";
            if (len1 > 0)
            {
                value = DH.ReadString(buf, ref iIndex, len1);
            }
            DbgTrace.TraceVerbose("Slotted Serial from firmware, join={0}, value={1}, Slots={2}", join, value, slots.ToString());
            foreach (var v in m_dictSlaves.Values)
            {
                v.OnSlottedSerialFromFirmware(join, value, slots);
            }
        }
        /// <summary>
        /// Reads fitc.ini from the same settings folder as IsFusionDisable; true when the FITC
        /// section has a non-empty URL.
        /// </summary>
        bool HaveFITCUrl()
        {
            bool bRet = false;
            string strPath = string.Empty;

            strPath = Environment.GetEnvironmentVariable("CRESTRON_SETTINGS");
            if (strPath == null)
            {
                strPath = @"D:\SETTINGS\";
            }
            strPath += @"\fitc.ini";

            string strUrl = IniReadValue("FITC", "URL", strPath);
            if (strUrl.Length>0)
            {
                bRet = true;
            }

            return bRet;

        }
        /// <summary>
        /// Win32 profile read with "" as the default, so a missing file, section or key returns an
        /// empty string. The 255-character buffer caps the length of the value returned.
        /// </summary>
        private string IniReadValue(string Section, string Key, string path)
        {
            System.Text.StringBuilder temp = new System.Text.StringBuilder(255);
            Crestron.Net.Utils.Win32.PInvoke.GetPrivateProfileString(Section, Key, "", temp, 255, path);
            return temp.ToString();
        }

        #region mp->fw

        internal void OnSlaveUpdateRequest(SlaveType iSrcId)
        {
            // Packs into a fixed 256-byte buffer. The first ID_HEADER_LEN bytes are left free,
            // ahead of the message header.
            var buf = new byte[256];
            int iIndex = 0;

            iIndex += IpcConst.ID_HEADER_LEN;
            DH.PackInt16(buf, ref iIndex, (int)IpcMsgType.SlaveUpdateRequest);
            DH.PackByte(buf, ref iIndex, (byte)iSrcId);
            DH.PackByte(buf, ref iIndex, (byte)SlaveRequest.Update);
            // The payload length is zero because an update request carries no payload.
            DH.PackInt32(buf, ref iIndex, 0);
            // The length sent excludes the reserved prefix. With a prefix of H bytes, iIndex is
            // H+8 after the header fields, so 8 bytes are reported.
            m_ipcFirmware.SendData(buf, iIndex - IpcConst.ID_HEADER_LEN, IpcConst.CPORT_MANAGER_PORT);

            DbgTrace.TraceAlways("OnSlaveUpdateRequest, slave={0}", iSrcId.ToString());
        }
        /// <summary>
        /// Sends an end-of-update notice carrying a 4-byte port payload. The source byte is 0
        /// rather than a slave type. Nothing is sent when no firmware is connected.
        /// </summary>
        internal void OnEndofUpdateSlave(int iPort)
        {
            try
            {
                if (m_ipcFirmware != null)
                {
                    var buf = new byte[256];
                    int iIndex = IpcConst.ID_HEADER_LEN;
                    DH.PackInt16(buf, ref iIndex, (int)IpcMsgType.SlaveUpdateRequest);
                    DH.PackByte(buf, ref iIndex, 0);
                    DH.PackByte(buf, ref iIndex, (byte)SlaveRequest.EndOfUpdate);
                    DH.PackInt32(buf, ref iIndex, 4);
                    DH.PackInt32(buf, ref iIndex, iPort);
                    // Here iIndex is H+12: the 8-byte header plus the 4-byte port, so a length of
                    // 12 is reported.
                    m_ipcFirmware.SendData(buf, iIndex - IpcConst.ID_HEADER_LEN, IpcConst.CPORT_MANAGER_PORT);
                    DbgTrace.TraceAlways("OnEndofUpdateSlave, port={0}", iPort);
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception - OnEndofUpdateSlave, err={0}", ex.Message);
            }
        }
        /// <summary>
        /// Called by slaves to push a digital join to firmware. A non-null slot list selects the
        /// slotted send overload. Without a connection the value is dropped, and send errors are
        /// only traced.
        /// </summary>
        internal void OnDigitalSlave(Digital iJoin, short iValue, SlaveType iSrcId, List<byte> slots = null)
        {
            try
            {
                if (m_ipcFirmware != null)
                {
                    if (slots != null)
                    {
                        m_ipcFirmware.SendDigital(slots, (int)iJoin, iValue, (byte)iSrcId);
                    }
                    else
                    {
                        m_ipcFirmware.SendDigital((int)iJoin, iValue, (byte)iSrcId);
                    }
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception - OnDigitalSlave, err={0}", ex.Message);
            }
        }
        /// <summary>
        /// Analog counterpart of OnDigitalSlave, with the same slot and connection handling.
        /// </summary>
        internal void OnAnalogSlave(Analog iJoin, short iValue, SlaveType iSrcId, List<byte> slots = null)
        {
            try
            {
                if (m_ipcFirmware != null)
                {
                    if (slots != null)
                    {
                        m_ipcFirmware.SendAnalog(slots, (int)iJoin, iValue, (byte)iSrcId);
                    }
                    else
                    {
                        m_ipcFirmware.SendAnalog((int)iJoin, iValue, (byte)iSrcId);
                    }
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception - OnAnalogSlave, err={0}", ex.Message);
            }
        }
        /// <summary>
        /// Serial counterpart of OnDigitalSlave, with the same slot and connection handling.
        /// </summary>
        internal void OnSerialSlave(Serial iJoin, string strValue, SlaveType iSrcId, List<byte> slots = null)
        {
            try
            {
                if (m_ipcFirmware != null)
                {
                    if (slots != null)
                    {
                        m_ipcFirmware.SendSerial(slots, (int)iJoin, strValue, (byte)iSrcId);
                    }
                    else
                    {
                        m_ipcFirmware.SendSerial((int)iJoin, strValue, (byte)iSrcId);
                    }
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception - OnSerialSlave, err={0}", ex.Message);
            }
        }

        #endregion
        /// <summary>
        /// Returns null when no slave of that type is registered.
        /// </summary>
        internal SlaveServerBase GetSlave(SlaveType type)
        {
            SlaveServerBase slave;
            if (m_dictSlaves.TryGetValue(type, out slave))
            {
                return slave;
            }
            return null;
        }
        /// <summary>
        /// Matches the enum member's name exactly and case-sensitively against the given string;
        /// returns null when none matches.
        /// </summary>
        internal SlaveServerBase GetSlave(String strSlaveName)
        {
            try
            {
                // choose entry from dictionary
                foreach (var v in m_dictSlaves)
                {
                    if (v.Key.ToString() == strSlaveName)
                    {
                        return v.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Failed to dispose MpTcpServer, err={0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Reflects only the last Connect or Disconnect event seen by OnFirmwareEvent.
        /// </summary>
        public bool FirmwareConnected()
        {
            return m_ipcFirmware != null;
        }
        /// <summary>
        /// Appends the type names of all registered slaves to the caller's list without clearing it
        /// first, so entries already in the list are kept.
        /// </summary>
        internal void GetSlaves(ref List<string> str)
        {
            try
            {
                // choose entry from dictionary
                foreach (var v in m_dictSlaves)
                {
                    str.Add(v.Key.ToString());
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Failed to dispose MpTcpServer, err={0}", ex.Message);
            }
        }
    }
}
