using System;
using Crestron.Net.Socket;
using Crestron.Net.Utils;

namespace Crestron.UtsSlaveMgr
{
    /// <summary>
    /// Passes joins between a CCS transmitter and the firmware: the part's digital, analog and
    /// serial joins go to the firmware under this slave's type, and the firmware's joins go to the
    /// part unchanged through the base class.
    /// </summary>
    class SlaveCCSTx : SlaveServerBase
    {
        public SlaveCCSTx(IpcServer ipcServer, MainWindow mainWindow, SlaveType type)
            : base(ipcServer, mainWindow, type)
        {
        }

        /// <summary>
        /// The port the part connects on.
        /// </summary>
        protected virtual int ListenPort
        {
            get { return 49351; }
        }

        public override void Initialize()
        {
            StartListen(ListenPort);
        }

        protected override void OnDigital(TcpCipEventArgs args)
        {
            try
            {
                m_ipcServer.OnDigitalSlave((Digital)args.CnsMsg.MsgId, (short)args.CnsMsg.IntValue, m_slaveType);
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception on {0} OnDigital, err={1}", m_slaveType, ex.Message);
            }
        }

        protected override void OnAnalog(TcpCipEventArgs args)
        {
            try
            {
                m_ipcServer.OnAnalogSlave((Analog)args.CnsMsg.MsgId, (short)args.CnsMsg.IntValue, m_slaveType);
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception on {0} OnAnalog, err={1}", m_slaveType, ex.Message);
            }
        }

        protected override void OnSerial(TcpCipEventArgs args)
        {
            try
            {
                m_ipcServer.OnSerialSlave((Serial)args.CnsMsg.MsgId, args.CnsMsg.StringValue, m_slaveType);
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception on {0} OnSerial, err={1}", m_slaveType, ex.Message);
            }
        }
    }
}
