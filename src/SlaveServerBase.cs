/*
 * Abstract base for a slave endpoint. It listens on a TCP port for CIP connections, remembers the
 * IP id and host of the device that connected, and passes join traffic in both directions.
 * StartListen creates the CIP server and routes all of its events through OnCipEvent, which holds
 * a lock and dispatches to virtual handlers that subclasses override. The clear-all handshake
 * sends reserved join queries and asks the IPC server for updates from other slaves; the device's
 * end-of-query reply then triggers end-of-update. The Send methods address the stored id and host,
 * so they depend on StartListen and a prior connect.
 */
using System;
using System.Collections.Generic;
using Crestron.Net.Socket;
using Crestron.Net.Utils;

namespace Crestron.UtsSlaveMgr
{
    public abstract class SlaveServerBase : IDisposable
    {
        #region Field

        /// <summary>
        /// Used to ask other slaves for updates during the clear-all handshake and to report end of
        /// update.
        /// </summary>
        protected IpcServer m_ipcServer;
        protected MainWindow m_mainWindow;
        /// <summary>
        /// Created only by StartListen; set back to null by Dispose and Disconnect, and every send
        /// goes through it.
        /// </summary>
        private CnTcpCipServer m_serverCip;
        /// <summary>
        /// IP id taken from the last connect event; every outgoing join and reserved query is
        /// addressed to it.
        /// </summary>
        private int m_iIpId;
        /// <summary>
        /// Set by StartListen; used in traces and to identify this slave to the IPC server at end
        /// of update.
        /// </summary>
        protected int m_iPort;
        protected SlaveType m_slaveType;
        /// <summary>
        /// Host address from the last connect event; stays empty until a device connects.
        /// </summary>
        private string m_strHostName = "";
        /// <summary>
        /// Serializes OnCipEvent, so handlers never run concurrently and never see the stored id
        /// and host half updated.
        /// </summary>
        private Object m_objSync = new Object();

        #endregion


        #region Property

        public SlaveType SlaveType
        {
            get
            {
                return m_slaveType;
            }
        }

        #endregion


        #region Constructor and Dispose

        /// <summary>
        /// Only stores references; nothing listens until StartListen is called.
        /// </summary>
        public SlaveServerBase(IpcServer ipcServer, MainWindow mainWindow, SlaveType type)
        {
            m_mainWindow = mainWindow;
            m_ipcServer = ipcServer;
            m_slaveType = type;
        }
               
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the CIP server only when reached through Dispose (bDisposing true). Exceptions
        /// are logged and not rethrown, so Dispose does not throw. Overrides should call this base
        /// version to release the server.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            try
            {
                if (bDisposing && m_serverCip != null)
                {
                    m_serverCip.Dispose();
                    m_serverCip = null;
                }
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on SlaveServerBase Dispose, err={0}", e.Message);
            }
        }

        #endregion


        #region Interfaces for MainWindow

        /// <summary>
        /// Empty hook for subclasses.
        /// </summary>
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// The handler is attached before Initialize, so events raised from then on reach
        /// OnCipEvent.
        /// </summary>
        public void StartListen(int iPort)
        {
            m_iPort = iPort;
            m_serverCip = new CnTcpCipServer();
            m_serverCip.CipEvent += new Action<object, TcpCipEventArgs>(OnCipEvent);
            m_serverCip.Initialize(iPort);
        }

        /// <summary>
        /// After this call, sends need StartListen to run again, because the server reference is
        /// null.
        /// </summary>
        public virtual void Disconnect()
        {
            if (m_serverCip != null)
            {
                m_serverCip.Dispose();
                m_serverCip = null;
            }
        }

        #endregion


        #region Handle Events from Firmware

        /// <summary>
        /// The lock is held for the whole handler, including network sends and IPC calls.
        /// Exceptions from any handler are logged here, which also covers handlers that have no try
        /// block of their own. Event types not listed fall through without action.
        /// </summary>
        protected void OnCipEvent(Object sender, TcpCipEventArgs args)
        {
            try
            {
                lock (m_objSync)
                {
                    switch (args.CipEventType)
                    {
                        case TcpCipEventType.eCipConnect:
                            OnCipConnect(args);
                            break;

                        case TcpCipEventType.eCipDisconnect:
                            OnCipDisconnect(args);
                            break;

                        // These three event types all start the same handshake in OnClearAll, and
                        // the trace reads "On ClearAll" for each of them.
                        case TcpCipEventType.eCipClearAll:
                        case TcpCipEventType.eCipQueryIpHostID:
                        case TcpCipEventType.eCipQuerySendCrestronDataToLogFile:
                            DbgTrace.TraceAlways("On ClearAll, port={0}", m_iPort);
                            OnClearAll(args);
                            break;

                        // The device's answer to the end-of-reserved-join query sent in
                        // OnClearAll; this finishes the handshake.
                        case TcpCipEventType.eCipQueryEndOfReservedJoinReply:
                            DbgTrace.TraceAlways("EndofJoinReply, port={0}", m_iPort);
                            OnEndofReservedJoinQueryReply();
                            break;

                        case TcpCipEventType.eCipData:
                            OnData(args);
                            break;

                        case TcpCipEventType.eCipQueryIpNotLicensed:
                            OnFITCNotLic(args);
                            break;

                        case TcpCipEventType.eCipQueryIpRedirect:
                            OnFITCRedirect(args);
                            break;

                        case TcpCipEventType.eCipQueryIpProgramCompleted:
                            OnProgramReady(args); 
                            break;

                        //don't care about following event
                        case TcpCipEventType.eSaaConnect:
                        case TcpCipEventType.eSaaDisconnect:
                        case TcpCipEventType.eSaaData:
                        case TcpCipEventType.eSaaClearAll:
                        case TcpCipEventType.eClientConnect:
                        case TcpCipEventType.eClientDisconnect:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception Slave-OnCipEvent, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Overrides should call base, because the Send methods rely on the id and host stored
        /// here.
        /// </summary>
        protected virtual void OnCipConnect(TcpCipEventArgs args)
        {
            try
            {
                m_iIpId = args.DeviceId;
                m_strHostName = args.DeviceAddr;
                DbgTrace.TraceAlways("OnConnect, ipid={0}, host={1}, port={2}", m_iIpId, m_strHostName, m_iPort);
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on OnCipConnect, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Only logs. The stored id and host are kept, so later sends still target the last
        /// connected device.
        /// </summary>
        protected virtual void OnCipDisconnect(TcpCipEventArgs args)
        {
            try
            {
                DbgTrace.TraceAlways("OnDisConnect, ipid={0}, host={1}, port={2}", m_iIpId, m_strHostName, m_iPort);
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on OnCipConnect, err={0}", e.Message);
            }
        }

        /// <summary>
        /// The clear-all reply goes to the id and address carried in args, while the queries that
        /// follow use the stored ones. Order matters: digital, analog and serial reserved queries
        /// (null payload), then end-of-reserved-join query; the device's reply comes back as
        /// eCipQueryEndOfReservedJoinReply. The IPC request then pulls current values from the
        /// other slaves.
        /// </summary>
        protected virtual void OnClearAll(TcpCipEventArgs args)
        {
            try
            {
                //reply clearall
                m_serverCip.SendClearAll(args.DeviceId, args.DeviceAddr);
                m_serverCip.SendReservedDigitalQuery(m_iIpId, m_strHostName, null);
                m_serverCip.SendReservedAnalogQuery(m_iIpId, m_strHostName, null);
                m_serverCip.SendReservedSerialQuery(m_iIpId, m_strHostName, null);
                m_serverCip.SendEndofReservedJoinQuery(m_iIpId, m_strHostName);
                //update from other slaves
                m_ipcServer.OnSlaveUpdateRequest(m_slaveType);
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on OnCipConnect, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Sends end-of-update to the device, then tells the IPC server which port finished,
        /// identified by m_iPort.
        /// </summary>
        protected virtual void OnEndofReservedJoinQueryReply()
        {
            //kick off sending initial updates and reply endofupdate
            DbgTrace.TraceAlways("OnEndofReservedJoinQueryReply, port={0}", m_iPort);
            m_serverCip.SendEndofUpdate(m_iIpId, m_strHostName);
            //inform other slave eofupdate arrived
            m_ipcServer.OnEndofUpdateSlave(m_iPort);
        }

        /// <summary>
        /// A digital removal is handled by OnDigital, the same as a digital value. Verbose tracing
        /// is skipped for TSV slaves only; message types other than the listed ones are ignored.
        /// </summary>
        private void OnData(TcpCipEventArgs args)
        {
            try
            {
                switch (args.CnsMsg.MsgType)
                {
                    case CnsMsgType.eDigital:
                    case CnsMsgType.eDigitalRemoval:
                        if (m_slaveType != SlaveType.TSV)
                            DbgTrace.TraceVerbose("OnDigital, join={0}, value={1}, slave={2}, slot={3}", 
                                (UInt16)args.CnsMsg.MsgId, args.CnsMsg.IntValue, m_slaveType, args.CnsMsg.GetSlot(0));
                        OnDigital(args);
                        break;

                    case CnsMsgType.eAnalog:
                        if (m_slaveType != SlaveType.TSV)
                            DbgTrace.TraceVerbose("OnAnalog, join={0}, value={1}, slave={2}, slot={3}",
                                (UInt16)args.CnsMsg.MsgId, args.CnsMsg.IntValue, m_slaveType, args.CnsMsg.GetSlot(0));
                        OnAnalog(args);
                        break;

                    case CnsMsgType.eSerial:
                        if (m_slaveType != SlaveType.TSV)
                            DbgTrace.TraceVerbose("OnSerial, join={0}, value={1}, slave={2}, slot={3}",
                                (UInt16)args.CnsMsg.MsgId, args.CnsMsg.StringValue, m_slaveType, args.CnsMsg.GetSlot(0));
                        OnSerial(args);
                        break;
                }
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception on OnData, port={0}, err={1}", m_iPort, e.Message);
            }
        }

        /// <summary>
        /// Default join handlers do nothing; subclasses override them to act on incoming values.
        /// </summary>
        protected virtual void OnDigital(TcpCipEventArgs args) { }

        protected virtual void OnAnalog(TcpCipEventArgs args) { }

        protected virtual void OnSerial(TcpCipEventArgs args) { }

        /// <summary>
        /// Licensing, redirect and program-complete queries are also no-ops unless overridden.
        /// </summary>
        protected virtual void OnFITCNotLic(TcpCipEventArgs args) { }

        protected virtual void OnFITCRedirect(TcpCipEventArgs args) { }

        protected virtual void OnProgramReady(TcpCipEventArgs args) { }

        /// <summary>
        /// No-op in the base class; subclasses may override it.
        /// </summary>
        public virtual void RequestCalibration(int iLeft, int iTop, int iStart) { }

        #endregion


        #region Handle Events from other slave or Macro

        /// <summary>
        /// Sends a digital join with an explicit slot list; the string argument to SendJoin is null
        /// for non-serial joins.
        /// </summary>
        public virtual void SendDigital(int iJoin, int iValue, List<Byte> lSlots)
        {
            m_serverCip.SendJoin(CnsMsgType.eDigital, m_strHostName, m_iIpId, iJoin, iValue, null, lSlots);
            DbgTrace.TraceVerbose("Digital to host={0}, join={1}, value={2}, slots={3}, IPId={4}", m_strHostName, iJoin, iValue, lSlots.ToString(), m_iIpId);
        }

        /// <summary>
        /// Slot 0 means "no slot". For example, bSlot 3 sends with the list {3}, while bSlot 0
        /// falls back to the overload without slots (null list).
        /// </summary>
        public virtual void SendDigital(Byte bSlot, int iJoin, int iValue)
        {
            if (bSlot != 0)
            {
                List<Byte> slots = new List<Byte>();
                slots.Add(bSlot);
                m_serverCip.SendJoin(CnsMsgType.eDigital, m_strHostName, m_iIpId, iJoin, iValue, null, slots);
                DbgTrace.TraceVerbose("Digital to host={0}, join={1}, value={2}, slot={3}, IPId={4}", m_strHostName, iJoin, iValue, bSlot, m_iIpId);
            }
            else
                SendDigital(iJoin, iValue);
        }

        /// <summary>
        /// Passes null for both the string and the slot list.
        /// </summary>
        public virtual void SendDigital(int iJoin, int iValue)
        {
            m_serverCip.SendJoin(CnsMsgType.eDigital, m_strHostName, m_iIpId, iJoin, iValue, null, null);
            DbgTrace.TraceVerbose("Digital to host={0}, join={1}, value={2}, IPId={3}", m_strHostName, iJoin, iValue, m_iIpId);
        }

        /// <summary>
        /// Same pattern as SendDigital, with message type eAnalog.
        /// </summary>
        public virtual void SendAnalog(int iJoin, int iValue, List<Byte> lSlots)
        {
            m_serverCip.SendJoin(CnsMsgType.eAnalog, m_strHostName, m_iIpId, iJoin, iValue, null, lSlots);
            DbgTrace.TraceVerbose("Analog to host={0}, join={1}, value={2}, slots={3}, IPId={4}", m_strHostName, iJoin, iValue, lSlots.ToString(), m_iIpId);
        }

        /// <summary>
        /// Slot 0 falls back to the overload without slots; any other value becomes a one-element
        /// list.
        /// </summary>
        public virtual void SendAnalog(Byte bSlot, int iJoin, int iValue)
        {
            if (bSlot != 0)
            {
                List<Byte> slots = new List<Byte>();
                slots.Add(bSlot);
                m_serverCip.SendJoin(CnsMsgType.eAnalog, m_strHostName, m_iIpId, iJoin, iValue, null, slots);
                DbgTrace.TraceVerbose("Analog to host={0}, join={1}, value={2}, slot={3}, IPId={4}", m_strHostName, iJoin, iValue, bSlot, m_iIpId);
            }
            else
                SendAnalog(iJoin, iValue);
        }

        /// <summary>
        /// Passes null for both the string and the slot list.
        /// </summary>
        public virtual void SendAnalog(int iJoin, int iValue)
        {
            m_serverCip.SendJoin(CnsMsgType.eAnalog, m_strHostName, m_iIpId, iJoin, iValue, null, null);
            DbgTrace.TraceVerbose("Analog to host={0}, join={1}, value={2}, IPId={3}", m_strHostName, iJoin, iValue, m_iIpId);
        }

        /// <summary>
        /// Serial joins pass -1 as the integer value and carry their content in str.
        /// </summary>
        public virtual void SendSerial(int iJoin, string str, List<Byte> lSlots)
        {
            m_serverCip.SendJoin(CnsMsgType.eSerial, m_strHostName, m_iIpId, iJoin, -1, str, lSlots);
            DbgTrace.TraceVerbose("Serial to host={0}, join={1}, value={2}, slots={3}, IPId={4}", m_strHostName, iJoin, str, lSlots.ToString(), m_iIpId);
        }

        /// <summary>
        /// Slot 0 falls back to the overload without slots; e.g. bSlot 2 sends with the list {2}.
        /// </summary>
        public virtual void SendSerial(Byte bSlot, int iJoin, string str)
        {
            if (bSlot != 0)
            {
                List<Byte> slots = new List<Byte>();
                slots.Add(bSlot);
                m_serverCip.SendJoin(CnsMsgType.eSerial, m_strHostName, m_iIpId, iJoin, -1, str, slots);
                DbgTrace.TraceVerbose("Serial to host={0}, join={1}, value={2}, slot={3}, IPId={4}", m_strHostName, iJoin, str, bSlot, m_iIpId);
            }
            else
                SendSerial(iJoin, str);
        }

        /// <summary>
        /// Passes null as the slot list.
        /// </summary>
        public virtual void SendSerial(int iJoin, string str)
        {
            m_serverCip.SendJoin(CnsMsgType.eSerial, m_strHostName, m_iIpId, iJoin, -1, str, null);
            DbgTrace.TraceVerbose("Serial to host={0}, join={1}, value={2}, IPId={3}", m_strHostName, iJoin, str, m_iIpId);
        }

        #endregion


        #region Handle Events from Other Slaves

        /// <summary>
        /// Empty hooks for slotted digital, analog and serial joins; subclasses that need them
        /// override these.
        /// </summary>
        public virtual void OnSlottedDigitalFromFirmware(Int32 iJoin, Int32 iValue, List<Byte> lSlots)
        {
        }

        public virtual void OnSlottedAnalogFromFirmware(Int32 iJoin, Int32 iValue, List<Byte> lSlots)
        {
        }

        public virtual void OnSlottedSerialFromFirmware(Int32 iJoin, string str, List<Byte> lSlots)
        {
        }

        #endregion

    }
}
