/*
 * Relays joins between a Fusion connection and the IPC server through a FusionJoinMapping. Inbound
 * digital, analog and serial messages have their ids looked up in the map and are forwarded as
 * FusionRV joins. Outbound sends are looked up the other way before the base class sends them. In
 * both directions a lookup result of -1 drops the message. Initialize must run first, since every
 * handler dereferences the map.
 */
using System;
using Crestron.UtsSlaveMgr;
using Crestron.Net.Utils;
using System.Net.Sockets;
using Crestron.Net.Socket;

namespace Crestron.UtsSlaveMgr
{
    class SlaveFusion : SlaveServerBase
    {
           

        public SlaveFusion(IpcServer ipcServer, MainWindow mainWindow, SlaveType type)
            : base(ipcServer, mainWindow, type)
        {
            
        }
        /// <summary>
        /// Built once by InitializeJoinMap and shared by all inbound and outbound lookups; it stays
        /// null until Initialize has run.
        /// </summary>
        protected FusionJoinMapping m_JoinMap;

        public override void Initialize()
        {
            try
            {
                // The map is built before listening starts; if building it throws, StartListen is
                // skipped and the error is only logged.
                InitializeJoinMap();
                StartListen(49400);
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception Slavefusion Initialize, err={0}", e.Message);
            }
        }

        protected void InitializeJoinMap()
        {
            // The null check keeps repeated Initialize calls from rebuilding the map.
            if (m_JoinMap == null)
            {
                m_JoinMap = new FusionJoinMapping(this);
                m_JoinMap.Initialize();
            }
        }
        

        protected override void OnClearAll(TcpCipEventArgs args)
        {
			base.OnClearAll(args);
        }

		
		protected override void OnDigital(TcpCipEventArgs args)
        {
			try
			{
                DbgTrace.TraceError("From fusion digital={0}, value{1}", args.CnsMsg.MsgId, args.CnsMsg.IntValue);
                // Unlike the AV board, the inbound handlers here never call the base
                // implementation, so only mapped joins go anywhere.
                int iMappedJoin = m_JoinMap.GetMappedInboundDigitalJoin(args.CnsMsg.MsgId);
				if(iMappedJoin != -1)
				{	
					m_ipcServer.OnDigitalSlave(
						(Digital)iMappedJoin, 
						(short)args.CnsMsg.IntValue, 
						SlaveType.FusionRV);
				}
			}
			catch (Exception err)
			{
                DbgTrace.TraceError("Exception on SlaveFusion OnDigital, err={0}", err.Message);
			}
        }

        
        protected override void OnAnalog(TcpCipEventArgs args)
        {
			try
			{
                DbgTrace.TraceVerbose("From fusion analog={0}, value{1}", args.CnsMsg.MsgId, args.CnsMsg.IntValue);

                int iMappedJoin = m_JoinMap.GetMappedInboundAnalogJoin(args.CnsMsg.MsgId);
				if(iMappedJoin != -1)
				{	
					m_ipcServer.OnAnalogSlave(
						(Analog)iMappedJoin, 
						(short)args.CnsMsg.IntValue, 
						SlaveType.FusionRV);
				}
			}
			catch (Exception err)
			{
                DbgTrace.TraceError("Exception on SlaveFusion OnAnalog, err={0}", err.Message);
			}
        }
        

        protected override void OnSerial(TcpCipEventArgs args)
        {
			try
			{
                DbgTrace.TraceVerbose("From fusion serial={0}, value{1}", args.CnsMsg.MsgId, args.CnsMsg.StringValue);

                int iMappedJoin = m_JoinMap.GetMappedInboundSerialJoin(args.CnsMsg.MsgId);
				if(iMappedJoin != -1)
				{	
					m_ipcServer.OnSerialSlave(
						(Serial)iMappedJoin, 
						args.CnsMsg.StringValue, 
						SlaveType.FusionRV);
				}
			}
			catch (Exception err)
			{
                DbgTrace.TraceError("Exception SlaveFusion OnSerial, err={0}", err.Message);
			}
        }
        
        public override void SendDigital(int iJoinOut, int iValue)
        {
            // There is no try here: an exception from the lookup reaches the caller, and a null
            // map throws NullReferenceException.
            int iJoin = m_JoinMap.GetMappedOutboundDigitalJoin(iJoinOut);
            if (iJoin != -1)
            {
                base.SendDigital(iJoin, iValue);
            }
        }

        public override void SendAnalog(int iJoinOut, int iValue)
        {
            int iJoin = m_JoinMap.GetMappedOutboundAnalogJoin(iJoinOut);
            if (iJoin != -1)
            {
                base.SendAnalog(iJoin, iValue);
            }
        }

        public override void SendSerial(int iJoinOut, string str)
        {
            int iJoin = m_JoinMap.GetMappedOutboundSerialJoin(iJoinOut);
            if (iJoin != -1)
            {
                base.SendSerial(iJoin, str);
            }
        }
    }
}
