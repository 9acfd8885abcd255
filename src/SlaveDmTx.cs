/*
 * Bridges a DmTx slave endpoint and the IPC server in both directions. Digital, analog and serial
 * join messages received over the network go to the IPC server with their slot bytes prefixed by a
 * fixed two-byte header, and then to the base handler. Firmware values carrying a slot list travel
 * the other way. Only lists that begin with that same header are sent on, and an optional third
 * byte selects a slotted send. Listening starts only once Initialize is called.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using Crestron.Net.Socket;
using Crestron.Net.Utils;

#endregion

namespace Crestron.UtsSlaveMgr
{
    /// <summary>
    /// Slave server for the DmTx type; its send and reserved-join overrides only defer to the base
    /// class.
    /// </summary>
    class SlaveDmTx : SlaveServerBase
    {
        #region Constructors

        public SlaveDmTx(IpcServer ipcServer, MainWindow mainWindow, SlaveType type)
            : base(ipcServer, mainWindow, type)
        {
        }

        #endregion

        #region Public Method

        public override void Initialize()
        {
            // Starts listening on this fixed port; the On handlers below receive messages only
            // after this.
            StartListen(49349);
        }

        #endregion

        #region Event handle

        protected override void OnEndofReservedJoinQueryReply()
        {
            base.OnEndofReservedJoinQueryReply();
        }

        protected override void OnDigital (TcpCipEventArgs args)
        {
            try
            {
                // Builds the upstream slot list: the two header bytes first, then any slots in the
                // message, so incoming slots {5} are forwarded as {0x01, 0x01, 5}.
                List<byte> slots = new List<byte> ();
                slots.Add(0x01);        //IPID in hex
                slots.Add(0x01);        //Should be 1 if used for DmTx, 2 for DmRx

                // A message with no slots is forwarded with just the two header bytes.
                if (args.CnsMsg.Slots != null)
                {
                    foreach (byte b in args.CnsMsg.Slots)
                    {
                        slots.Add(b);
                    }
                }

                // The message id is cast to the Digital join type and the integer value is
                // narrowed to short before the hand-off.
                m_ipcServer.OnDigitalSlave((Digital) args.CnsMsg.MsgId, (short) args.CnsMsg.IntValue, SlaveType.DmTx, slots);
            }
            catch (Exception ex)
            {
                // A failure here is only logged; the base handler below still runs for the
                // message.
                DbgTrace.TraceError("Exception on SlaveDmTX OnDigital, err={0}", ex.Message);
            }

            base.OnDigital (args);
        }

        protected override void OnAnalog (TcpCipEventArgs args)
        {
            try
            {
                // Same slot list layout as in OnDigital.
                List<byte> slots = new List<byte> ();
                slots.Add(0x01);        //IPID in hex
                slots.Add(0x01);        //Should be 1 if used for DmTx, 2 for DmRx

                if (args.CnsMsg.Slots != null)
                {
                    foreach (byte b in args.CnsMsg.Slots)
                    {
                        slots.Add(b);
                    }
                }

                // The message id is cast to the Analog join type, and the value is narrowed to
                // short as for digitals.
                m_ipcServer.OnAnalogSlave((Analog) args.CnsMsg.MsgId, (short) args.CnsMsg.IntValue, SlaveType.DmTx, slots);
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError ("Exception on SlaveDmTX OnAnalog, err={0}", ex.Message);
            }

            base.OnAnalog (args);
        }

        protected override void OnSerial (TcpCipEventArgs args)
        {
            try
            {
                // Same slot list layout as in OnDigital.
                List<byte> slots = new List<byte> ();
                slots.Add(0x01);        //IPID in hex
                slots.Add(0x01);        //Should be 1 if used for DmTx, 2 for DmRx

                if (args.CnsMsg.Slots != null)
                {
                    foreach (byte b in args.CnsMsg.Slots)
                    {
                        slots.Add(b);
                    }
                }

                // Serial joins pass the string value through without conversion.
                m_ipcServer.OnSerialSlave ((Serial) args.CnsMsg.MsgId, args.CnsMsg.StringValue, SlaveType.DmTx, slots);
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError ("Exception on SlaveDmTX OnSerial, err={0}", ex.Message);
            }

            base.OnSerial (args);
        }

        public override void SendDigital(int iJoin, int iValue)
        {
            base.SendDigital (iJoin, iValue);
        }

        public override void SendAnalog(int iJoin, int iValue)
        {
            base.SendAnalog (iJoin, iValue);
        }

        public override void SendSerial(int iJoin, string str)
        {
            base.SendSerial (iJoin, str);
        }

        #endregion

        #region Slotted IPID Support

        /// <summary>
        /// Only slot lists starting with the header that OnDigital adds are acted on; any other
        /// list is dropped silently, and a null list throws.
        /// </summary>
        public override void OnSlottedDigitalFromFirmware (int iJoin, int iValue, List<byte> lSlots)
        {
            if (lSlots.Count == 2 && lSlots[0] == 0x01 && lSlots[1] == 0x01)
            {
                DbgTrace.TraceVerbose ("Slotted digital to DMTX: Join {0} Value {1} Slots {2}", iJoin, iValue, lSlots.ToString());
                // Exactly two bytes means no sub-slot, so the plain send is used.
                SendDigital(iJoin, iValue);
            }


            // A third byte names the sub-slot, so {0x01, 0x01, 5} sends iValue on join iJoin to
            // slot 5. Counts of 2 and 3 exclude each other, so at most one send happens.
            if (lSlots.Count == 3 && lSlots[0] == 0x01 && lSlots[1] == 0x01)
            {
                DbgTrace.TraceVerbose ("Slotted digital to DMTX: Join {0} Value {1} Slots {2}", iJoin, iValue, lSlots.ToString());
                SendDigital(lSlots[2], iJoin, iValue);
            }
        }

        /// <summary>
        /// Same slot checks as OnSlottedDigitalFromFirmware, applied to analog values.
        /// </summary>
        public override void OnSlottedAnalogFromFirmware (int iJoin, int iValue, List<byte> lSlots)
        {
            if (lSlots.Count == 2 && lSlots[0] == 0x01 && lSlots[1] == 0x01)
            {
                DbgTrace.TraceVerbose ("Slotted analog to DMTX: Join {0} Value {1} Slots {2}", iJoin, iValue, lSlots.ToString());
                SendAnalog(iJoin, iValue);
            }

            if (lSlots.Count == 3 && lSlots[0] == 0x01 && lSlots[1] == 0x01)
            {
                DbgTrace.TraceVerbose ("Slotted analog to DMTX: Join {0} Value {1} Slots {2}", iJoin, iValue, lSlots.ToString());
                SendAnalog(lSlots[2], iJoin, iValue);
            }
        }

        /// <summary>
        /// Same slot checks as OnSlottedDigitalFromFirmware, applied to serial strings.
        /// </summary>
        public override void OnSlottedSerialFromFirmware (int iJoin, string str, List<byte> lSlots)
        {
            if (lSlots.Count == 2 && lSlots[0] == 0x01 && lSlots[1] == 0x01)
            {
                DbgTrace.TraceVerbose ("Slotted serial to DMTX: Join {0} Value {1} Slots {2}", iJoin, str, lSlots.ToString());
                SendSerial(iJoin, str);
            }

            if (lSlots.Count == 3 && lSlots[0] == 0x01 && lSlots[1] == 0x01)
            {
                DbgTrace.TraceVerbose ("Slotted serial to DMTX: Join {0} Value {1} Slots {2}", iJoin, str, lSlots.ToString());
                SendSerial(lSlots[2], iJoin, str);
            }
        }
        #endregion
    }
}
