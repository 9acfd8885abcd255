/*
 * Bridges an AV board's CIP connection and the IPC server. Inbound digital, analog and serial
 * joins from the board are translated to CCS200 joins where a case exists. Anything arriving on
 * slot 1 is also forwarded with a slot list of one entry. Outbound CCS200 joins go the other way:
 * SendDigital, SendAnalog and SendSerial rewrite them to board joins and slots before the base
 * class sends them. Connection, disconnection and end-of-update events are reported as one-shot
 * pulses. Three per-input flags built from horizontal resolution reports decide the active video
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.UtsSlaveMgr;
using Crestron.Net.Utils;
using System.Net.Sockets;
using Crestron.Net.Socket;

namespace Crestron.UtsSlaveMgr
{
    /// <summary>
    /// Most overrides also call the base implementation, so base handling still runs around the
    /// translation done here.
    /// </summary>
    class SlaveAVBoard : SlaveServerBase
    {
        public SlaveAVBoard(IpcServer ipcServer, MainWindow mainWindow, SlaveType type)
            : base(ipcServer, mainWindow, type)
        {
        }

        public override void Initialize()
        {
            // Initialize only starts the listener on a fixed port; the board's connection and join
            // events then arrive through the overrides below.
            StartListen(49348);
        }
        
        protected override void OnCipConnect(TcpCipEventArgs args)
        {
            // Base handling runs first, so the pulse below is reported after the base class has
            // processed the connection.
            base.OnCipConnect(args);

            try
            {
                // Writing 1 then 0 makes a single pulse: the IPC side sees the join rise and fall,
                // and the join is left low for the next connect event.
                m_ipcServer.OnDigitalSlave(Digital.CCS200_AV_Board_CIP_Connected, 1, SlaveType.AVBoard, null);
                m_ipcServer.OnDigitalSlave(Digital.CCS200_AV_Board_CIP_Connected, 0, SlaveType.AVBoard, null);
            }
            catch (Exception err)
            {
                DbgTrace.TraceError("Exception on OnCipConnect, err={0}", err.Message);
            }
        }
        protected override void OnCipDisconnect(TcpCipEventArgs args)
        {
            base.OnCipDisconnect(args);

            try
            {
                // Same 1-then-0 pulse as on connect, on the disconnected join; a failure in either
                // write is logged and not rethrown.
                m_ipcServer.OnDigitalSlave(Digital.CCS200_AV_Board_CIP_Disconnected, 1, SlaveType.AVBoard, null);
                m_ipcServer.OnDigitalSlave(Digital.CCS200_AV_Board_CIP_Disconnected, 0, SlaveType.AVBoard, null);
            }
            catch (Exception err)
            {
                DbgTrace.TraceError("Exception on OnCipConnect, err={0}", err.Message);
            }
        }

        protected override void OnClearAll(TcpCipEventArgs args)
        {
            base.OnClearAll(args);
            try
            {
                // After the base clear, HDCP support off is sent high on slots 1 and 2, so a
                // cleared board starts with that join set on both slots.
                SendDigital(1, (int)Digital.AV_BOARD_HDCP_Support_Off, 1);
                SendDigital(2, (int)Digital.AV_BOARD_HDCP_Support_Off, 1);
            }
            catch (Exception err)
            {
                DbgTrace.TraceError("Exception SlaveAVBoard-OnClearAll, err={0}", err.Message);
            }
        }

        
        #region QUERYREPLY_ENDING_MESSAGE
        protected override void OnEndofReservedJoinQueryReply()
        {
            base.OnEndofReservedJoinQueryReply();
            try
            {
                // This pulse marks the end of the reserved-join query reply, telling the IPC side
                // that the board's state update is complete.
                m_ipcServer.OnDigitalSlave(Digital.CCS200_AV_Board_Update_Complete, 1, SlaveType.AVBoard, null);
                m_ipcServer.OnDigitalSlave(Digital.CCS200_AV_Board_Update_Complete, 0, SlaveType.AVBoard, null);
            }
            catch (Exception err)
            {
                DbgTrace.TraceError("Exception SlaveAVBoard-OnEndofReservedJoinQueryReply, err={0}", err.Message);
            }
        }
        #endregion

        #region OnDigital
        protected override void OnDigital(TcpCipEventArgs args)
        {
			try
            {
                // The switch translates only a few board joins to CCS200 joins; every other id
                // goes straight to the slot-1 forward below.
                switch ((Digital)args.CnsMsg.MsgId)
                {
                    case Digital.AV_BOARD_Mic_Phantom_Power_On:
                        // Phantom power reports count only from the audio board slot; from any
                        // other slot this case forwards nothing, but the message still reaches the
                        // slot-1 check and base.OnDigital.
                        if ((Slot)args.CnsMsg.GetSlot(0) == Slot.AudioBoard)
                        {
                            DbgTrace.TraceError("AV Board Phantom Power On - Slot:{0} Value:{1}", args.CnsMsg.GetSlot(0), args.CnsMsg.IntValue);
                            m_ipcServer.OnDigitalSlave(Digital.CCS200_Analog_Mic_Phantom_Power_On, (short)args.CnsMsg.IntValue, SlaveType.AVBoard);
                        }
                        break;
                    case Digital.AV_BOARD_Mic_Phantom_Power_Off:
                        if ((Slot)args.CnsMsg.GetSlot(0) == Slot.AudioBoard)
                        {
                            DbgTrace.TraceAlways("AV Board Phantom Power Off - Slot:{0} Value:{1}", args.CnsMsg.GetSlot(0), args.CnsMsg.IntValue);
                            m_ipcServer.OnDigitalSlave(Digital.CCS200_Analog_Mic_Phantom_Power_Off, (short)args.CnsMsg.IntValue, SlaveType.AVBoard);
                        }
                        break;
                    case Digital.AV_BOARD_Setup_Button:
                        if ((Slot)args.CnsMsg.GetSlot(0) == Slot.AVBoard)
                        {
                            DbgTrace.TraceAlways("AV Board Setup Button - Slot:{0} Value:{1}", args.CnsMsg.GetSlot(0),
                                args.CnsMsg.IntValue);
                            m_ipcServer.OnDigitalSlave(Digital.CCS200_Setup_Button, (short)args.CnsMsg.IntValue, SlaveType.AVBoard);
                        }
                        break;
                    case Digital.AV_BOARD_DM_Out_EDID_Valid:
                        DbgTrace.TraceAlways("AV Board EDID Join - Slot:{0} Value:{1}", args.CnsMsg.GetSlot(0), args.CnsMsg.IntValue);
                        // EDID validity is reported per output slot, and each slot maps to its own
                        // CCS200 join; a slot other than the three listed is only logged.
                        switch ((Slot)(byte)args.CnsMsg.GetSlot(0))
				        {
					        case Slot.DMOutput:
                                m_ipcServer.OnDigitalSlave(Digital.CCS200_DM_EDID_Valid, (short)args.CnsMsg.IntValue, SlaveType.AVBoard);
						        break;
                            case Slot.HDMIOutput1:
                                m_ipcServer.OnDigitalSlave(Digital.CCS200_HDMI_1_EDID_Valid, (short)args.CnsMsg.IntValue, SlaveType.AVBoard);
						        break;
                            case Slot.HDMIOutput2:
                                m_ipcServer.OnDigitalSlave(Digital.CCS200_HDMI_2_EDID_Valid, (short)args.CnsMsg.IntValue, SlaveType.AVBoard);
						        break;
				        }

                        // Returns rather than breaks, so EDID messages skip both the slot-1
                        // forward and base.OnDigital.
                        return;
                    default:
                        break;
                }
				

				// Any digital from slot 1 is also passed through with its own board join id and a
				// one-element slot list. This tells the firmware which slot it came from, and it
				// also runs for the translated joins above when they arrive on slot 1.
				if ((byte)args.CnsMsg.GetSlot(0) == 1)
				{
					List<byte> lSlots;
					lSlots = new List<byte>();
					lSlots.Add(1);
					m_ipcServer.OnDigitalSlave((Digital)args.CnsMsg.MsgId, (short)args.CnsMsg.IntValue, SlaveType.AVBoard, lSlots);
				}
                // base.OnDigital sits inside the try, so its exceptions are logged here as well.
                base.OnDigital(args);
			}
			catch (Exception err)
			{
                DbgTrace.TraceError("Exception on SlaveAVBoard OnDigital, err={0}", err.Message);
			}
        }
        #endregion

        #region OnAnalog
        protected override void OnAnalog(TcpCipEventArgs args)
        {
			try
			{
				switch ((Analog)args.CnsMsg.MsgId)
				{
					// Video source reports get no translation here, but they still reach the
					// slot-1 forward and base.OnAnalog.
					case Analog.AV_BOARD_Video_Source:
                        break;

					case Analog.AV_BOARD_Video_Res_Horz:
                        // Horizontal resolution feeds the active-source tracking; the message slot
                        // says which input reported it.
                        OnHorzVideoResolution((int)args.CnsMsg.IntValue, (Slot)(byte)args.CnsMsg.GetSlot(0));
						break;
					default:
						break;
				}

				if ((byte)args.CnsMsg.GetSlot(0) == 1)
				{
					List<byte> lSlots;
					lSlots = new List<byte>();
					lSlots.Add(1);
					m_ipcServer.OnAnalogSlave((Analog)args.CnsMsg.MsgId, (short)args.CnsMsg.IntValue, SlaveType.AVBoard, lSlots);
				}
			}
			catch (Exception err)
			{
                DbgTrace.TraceError("Exception on SlaveAVBoard OnAnalog, err={0}", err.Message);
			}
            // Unlike in OnDigital, base.OnAnalog is called outside the try, so an exception from
            // it is not caught in this method.
            base.OnAnalog(args);
        }
        #endregion

        #region OnSerial
        protected override void OnSerial(TcpCipEventArgs args)
        {
			try
			{
				// Serial joins have no translation; only strings from slot 1 are forwarded,
				// keeping the board's join id.
				if ((byte)args.CnsMsg.GetSlot(0) == 1)
				{
					List<byte> lSlots;
					lSlots = new List<byte>();
					lSlots.Add(1);
					m_ipcServer.OnSerialSlave((Serial)args.CnsMsg.MsgId, args.CnsMsg.StringValue, SlaveType.AVBoard, lSlots);
				}
			}
			catch (Exception err)
			{
                DbgTrace.TraceError("Exception on SlaveAVBoard OnSerial, err={0}", err.Message);
			}
            // As in OnAnalog, the base call sits outside the try.
            base.OnSerial(args);
        }
        #endregion

        public override void SendDigital(int iJoin, int iValue)
        {
            //For Slotted Digital Values, set them here before passing it on to the base class to perform the actual send
            try
            {
                // Both edges of these joins are moved to their slotted joins, so the board sees
                // each pulse rise and fall.
                if (iValue == 1 || iValue == 0)
                {
                    // Only reached for values 0 and 1; any other value skips the mapping and is
                    // sent on the unmapped join by the last line.
                    switch ((Digital)iJoin)
                    {
                        case Digital.CCS200_HDMI_1_Output_Enable:
                            // Both HDMI outputs use the same board enable and disable joins; the
                            // slot number picks which output they act on.
                            base.SendDigital((byte)Slot.HDMIOutput1, (int)Digital.AV_BOARD_DM_Output_Enabled, iValue);
                            return;
                        case Digital.CCS200_HDMI_1_Output_Disable:
                            base.SendDigital((byte)Slot.HDMIOutput1, (int)Digital.AV_BOARD_DM_Output_Disabled, iValue);
                            return;
                        case Digital.CCS200_HDMI_2_Output_Enable:
                            base.SendDigital((byte)Slot.HDMIOutput2, (int)Digital.AV_BOARD_DM_Output_Enabled, iValue);
                            return;
                        case Digital.CCS200_HDMI_2_Output_Disable:
                            base.SendDigital((byte)Slot.HDMIOutput2, (int)Digital.AV_BOARD_DM_Output_Disabled, iValue);
                            return;
                        case Digital.CCS200_Analog_Mic_Phantom_Power_On:
                            DbgTrace.TraceAlways("Phantom Power On from Firmware");
                            // Phantom power goes to the audio board slot, the same slot OnDigital
                            // accepts phantom power reports from.
                            base.SendDigital((byte)Slot.AudioBoard, (int)Digital.AV_BOARD_Mic_Phantom_Power_On, iValue);
                            return;
                        case Digital.CCS200_Analog_Mic_Phantom_Power_Off:
                            DbgTrace.TraceAlways("Phantom Power Off from Firmware");
                            base.SendDigital((byte)Slot.AudioBoard, (int)Digital.AV_BOARD_Mic_Phantom_Power_Off, iValue);
                            return;
                        default:
                            break;
                    }
                }
            }
            catch (Exception err)
            {
                DbgTrace.TraceError("Exception SlaveAVBoard-SendDigital, err={0}", err.Message);
            }

            // Reached for unmapped joins and for non-binary values. It is also reached after a
            // caught exception, in which case the original join goes out without a slot.
            base.SendDigital(iJoin, iValue);
        }

        public override void SendAnalog(int iJoin, int iValue)
        {
            //For Slotted Analog Values, set them here before passing it on to the base class to perform the actual send
            try
            {
                // These analog joins are renamed to board joins but sent without a slot through
                // the two-argument base call; any value passes through.
                switch ((Analog)iJoin)
                {
                    case Analog.CCS200_Video_Input_Source:
                        base.SendAnalog((int)Analog.AV_BOARD_Video_Source, iValue);
                        return;
                    case Analog.CCS200_Setup_LED_Flash_Rate:
                        base.SendAnalog((int)Analog.AV_BOARD_Setup_LED_Flash_Rate, iValue);
                        return;
                    default:
                        break;
                }
            }

            catch (Exception err)
            {
                DbgTrace.TraceError("Exception SlaveAVBoard-SendAnalog, err={0}", err.Message);
            }

            base.SendAnalog(iJoin, iValue);
        }

        public override void SendSerial(int iJoin, string str)
        {
            //For Slotted Serial Values, set them here before passing it on to the base class to perform the actual send
            try
            {
                Serial nJoin = (Serial)iJoin;
                switch (nJoin)
                {
                    case Serial.CCS200_HDMI_1_CEC_Send:
                        // The CEC string goes out on the output's slot only.
                        base.SendSerial((byte)Slot.HDMIOutput1, 284, str);
                        return;
                    case Serial.CCS200_HDMI_2_CEC_Send:
                        // Both HDMI outputs share the same board serial join and differ only by
                        // slot.
                        base.SendSerial((byte)Slot.HDMIOutput2, 284, str);
                        return;
                    default:
                        break;
                }
            }
            catch (Exception err)
            {
                DbgTrace.TraceError("Exception SlaveAVBoard-SendSerial, err={0}", err.Message);
            }

            // Serial joins without a case here go out on the same join id.
            base.SendSerial(iJoin, str);
        }

		public override void OnSlottedDigitalFromFirmware(int iJoin, int iValue, List<byte> lSlots)
		{
            // Only a slot list of exactly one entry equal to 1 is accepted; an empty list, another
            // slot or several slots drop the message silently. The accepted slot is then passed to
            // the three-argument send, the reverse of the slot-1 forwarding in OnDigital.
            if (lSlots.Count == 1 && lSlots[0] == 1)
            {
                DbgTrace.TraceVerbose("Slotted digital to AV Board: Join {0} Value {1} Slot {2}", iJoin, iValue, lSlots.ToString());
                SendDigital(1, iJoin, iValue);
            }
            
		}

		public override void OnSlottedAnalogFromFirmware(int iJoin, int iValue, List<byte> lSlots)
		{
            // Same single-slot-1 filter as the digital path; anything else is dropped.
            if (lSlots.Count == 1 && lSlots[0] == 1)
            {
                DbgTrace.TraceVerbose("Slotted analog to AV Board: Join {0} Value {1} Slots {2}", iJoin, iValue, lSlots.ToString());
                SendAnalog(1, iJoin, iValue);
            }
		}

		public override void OnSlottedSerialFromFirmware(int iJoin, string str, List<byte> lSlots)
		{
            // Same single-slot-1 filter as the digital path, for strings.
            if (lSlots.Count == 1 && lSlots[0] == 1)
            {
                DbgTrace.TraceVerbose("Slotted serial to AV Board: Join {0} Value {1} Slots {2}", iJoin, str, lSlots.ToString());
                SendSerial(1, iJoin, str);
            }
		}


        /// <summary>
        /// Each flag records whether its input last reported a nonzero horizontal resolution. The
        /// flags persist across calls, so the source choice reflects the latest report from all
        /// three inputs.
        /// </summary>
        bool m_bDMInputStatus = false;
        bool m_bHDMIInputStatus = false;
        bool m_bVGAInputStatus = false;
        public void OnHorzVideoResolution(int nResolution, Slot nSourceSlot)
        {
            // Reports from any other slot change no flag and send nothing.
            if (nSourceSlot == Slot.DMInput || nSourceSlot == Slot.HDMIInput || nSourceSlot == Slot.VGAInput)
            {
                DbgTrace.TraceAlways("AV Board: OnHorzVideoResolution: Resolution {0} Slot {1}", nResolution, nSourceSlot);
                switch (nSourceSlot)
                {
                    case Slot.DMInput:
                        m_bDMInputStatus = nResolution != 0;
                        break;
                    case Slot.HDMIInput:
                        m_bHDMIInputStatus = nResolution != 0;
                        break;
                    case Slot.VGAInput:
                        m_bVGAInputStatus = nResolution != 0;
                        break;
                    default:
                        break;
                }
                // The checks run VGA, then HDMI, then DM, so later ones win: DM beats HDMI, which
                // beats VGA. Example: DM reported 0, HDMI 1920 and VGA 1024, so the result is
                // HDMI; once DM reports a nonzero value, it becomes DM.
                VideoSource src = VideoSource.None;
                if (m_bVGAInputStatus)
                {
                    src = VideoSource.VGA;
                }
                if (m_bHDMIInputStatus)
                {
                    src = VideoSource.HDMI;
                }
                if (m_bDMInputStatus)
                {
                    src = VideoSource.DM;
                }


				// The active source is sent on every accepted report, even when unchanged; None
				// goes out once all three inputs have reported 0.
				m_ipcServer.OnAnalogSlave(
					Analog.CCS200_Active_Video_Input_Source, 
					(byte)src,
					SlaveType.AVBoard);
            }
        }
	}
}
