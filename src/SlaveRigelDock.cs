/*
 * Bridges a dock device that speaks CIP over TCP with the application side, which it reaches
 * through the IPC server. Initialize opens the listener and fills a join translation table keyed
 * by join number, slot and join type. Each inbound digital, analog or serial event is looked up by
 * its join and its first slot. A hit is forwarded to the IPC server under the translated join,
 * tagged as the Rigel dock, and every event then goes on to the base handler. Outbound sends look
 * up the join at slot 0, send any translation, and then send the original join as well.
 */
using System;
using Crestron.Net.Socket;
using Crestron.Net.Utils;

namespace Crestron.UtsSlaveMgr
{
    internal class SlaveRigelDock : SlaveServerBase
    {
        /// <summary>
        /// Translation table shared by the inbound handlers and the outbound sends; it is created
        /// empty in the constructor and only Initialize adds entries to it.
        /// </summary>
        JoinTranslator JT;

        public SlaveRigelDock(IpcServer ipcServer, MainWindow mainWindow, SlaveType type) : base(ipcServer, mainWindow, type)
        {
            JT = new JoinTranslator();
        }

        /// <summary>
        /// Adds every entry this class registers, so the lookups in the handlers and sends depend
        /// on it having run. Each Add pairs a dock-side node with an application-side node, and
        /// every node here is Digital, so no Analog or Serial entries are registered by this class.
        /// </summary>
        public override void Initialize()
        {
            DbgTrace.TraceAlways("Starting Rigel Dock Slave");
            StartListen(49354);

            // Join Numbers Translation
            // Mapping signals from the dock firmware slots to
            // the application join numbers
            JT.Add(new JoinNode(1, 0, JoinType.Digital),
                new JoinNode(27708, 0, JoinType.Digital));

            JT.Add(new JoinNode(2, 0, JoinType.Digital),
                new JoinNode(27709, 0, JoinType.Digital));

            // Rigel_FrontPanelConnected is 4 and Rigel_DockBoardConnected is 5, so these two
            // entries are dock joins 4 and 5 at slot 0, mapped to 27700 and 27701; slot-0 join 3
            // gets no entry at all.
            JT.Add(new JoinNode((int)Digital.Rigel_FrontPanelConnected, 0, JoinType.Digital),
                new JoinNode((int)Digital.CCS300_FRONT_PANEL_CONNECTED, 0, JoinType.Digital));

            JT.Add(new JoinNode((int)Digital.Rigel_DockBoardConnected, 0, JoinType.Digital),
                new JoinNode((int)Digital.CCS300_DOCK_BOARD_CONNECTED, 0, JoinType.Digital));

            JT.Add(new JoinNode(6, 0, JoinType.Digital),
                new JoinNode(27710, 0, JoinType.Digital));

            JT.Add(new JoinNode(7, 0, JoinType.Digital),
                new JoinNode(27725, 0, JoinType.Digital));


            // Sensor entries reuse dock join numbers 1 to 6 and differ only by slot: Sensors is
            // slot 2, so join 1 at slot 2 maps to 27702, while join 1 at slot 0 maps to 27708
            // above.
            JT.Add(new JoinNode(1, (int)RigelSlot.Sensors, JoinType.Digital),
                new JoinNode((int)Digital.CCS300_MOTION_SENSE_DOCK_CONNECTED, 0, JoinType.Digital));

            JT.Add(new JoinNode(2, (int)RigelSlot.Sensors, JoinType.Digital),
                new JoinNode((int)Digital.CCS300_MOTION_SENSE_1_CONNECTED, 0, JoinType.Digital));

            JT.Add(new JoinNode(3, (int)RigelSlot.Sensors, JoinType.Digital),
                new JoinNode((int)Digital.CCS300_MOTION_SENSE_2_CONNECTED, 0, JoinType.Digital));

            JT.Add(new JoinNode(4, (int)RigelSlot.Sensors, JoinType.Digital),
                new JoinNode((int)Digital.CCS300_MOTION_SENSE_DOCK_TRIGGERED, 0, JoinType.Digital));

            JT.Add(new JoinNode(5, (int)RigelSlot.Sensors, JoinType.Digital),
                new JoinNode((int)Digital.CCS300_MOTION_SENSE_1_TRIGGERED, 0, JoinType.Digital));

            JT.Add(new JoinNode(6, (int)RigelSlot.Sensors, JoinType.Digital),
                new JoinNode((int)Digital.CCS300_MOTION_SENSE_2_TRIGGERED, 0, JoinType.Digital));


            // Audio is slot 1 and only joins 1, 3, 5 and 6 are mapped; events for joins 2 or 4 on
            // that slot find no entry and reach only the base handler.
            JT.Add(new JoinNode(1, (int)RigelSlot.Audio, JoinType.Digital),
                new JoinNode(27711, 0, JoinType.Digital));

            JT.Add(new JoinNode(3, (int)RigelSlot.Audio, JoinType.Digital),
                new JoinNode(27712, 0, JoinType.Digital));

            JT.Add(new JoinNode(5, (int)RigelSlot.Audio, JoinType.Digital),
                new JoinNode(27713, 0, JoinType.Digital));

            JT.Add(new JoinNode(6, (int)RigelSlot.Audio, JoinType.Digital),
                new JoinNode(27714, 0, JoinType.Digital));



            // The video slots take the explicit enum values DMInput 17, HDMIInput 18, DMOutput 19
            // and HDMIOutput 20, and their joins map in order onto 27715 through 27723.
            JT.Add(new JoinNode(1, (int)RigelSlot.DMInput, JoinType.Digital),
                new JoinNode(27715, 0, JoinType.Digital));

            JT.Add(new JoinNode(2, (int)RigelSlot.DMInput, JoinType.Digital),
                new JoinNode(27716, 0, JoinType.Digital));

            JT.Add(new JoinNode(3, (int)RigelSlot.DMInput, JoinType.Digital),
                new JoinNode(27717, 0, JoinType.Digital));


            JT.Add(new JoinNode(1, (int)RigelSlot.HDMIInput, JoinType.Digital),
                new JoinNode(27718, 0, JoinType.Digital));

            JT.Add(new JoinNode(2, (int)RigelSlot.HDMIInput, JoinType.Digital),
                new JoinNode(27719, 0, JoinType.Digital));


            JT.Add(new JoinNode(1, (int)RigelSlot.DMOutput, JoinType.Digital),
                new JoinNode(27720, 0, JoinType.Digital));

            JT.Add(new JoinNode(2, (int)RigelSlot.DMOutput, JoinType.Digital),
                new JoinNode(27721, 0, JoinType.Digital));


            JT.Add(new JoinNode(1, (int)RigelSlot.HDMIOutput, JoinType.Digital),
                new JoinNode(27722, 0, JoinType.Digital));

            JT.Add(new JoinNode(2, (int)RigelSlot.HDMIOutput, JoinType.Digital),
                new JoinNode(27723, 0, JoinType.Digital));

            DbgTrace.TraceAlways("Rigel Dock Join translation table initialized.");

        }

        protected override void OnCipConnect(TcpCipEventArgs args)
        {
            // Base connect handling runs first; a failure in the IPC notifications below is traced
            // and neither undoes nor skips that base work.
            base.OnCipConnect(args);

            try
            {
                // The connected join is sent as 1 and then 0, in that order, so receivers see a
                // pulse rather than a level left high; the source is reported as the AV board
                // type, not the Rigel dock.
                this.m_ipcServer.OnDigitalSlave(Digital.CCS200_AV_Board_CIP_Connected, 1, SlaveType.AVBoard); // for CE
                this.m_ipcServer.OnDigitalSlave(Digital.CCS200_AV_Board_CIP_Connected, 0, SlaveType.AVBoard); // for app to send init

            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception on OnCipConnect, err={0}", ex.Message);
            }
        }

        protected override void OnCipDisconnect(TcpCipEventArgs args)
        {
            // Mirrors OnCipConnect: base handling first, then a 1-then-0 pulse on the disconnected
            // join, with IPC exceptions only traced.
            base.OnCipDisconnect(args);

            try
            {
                this.m_ipcServer.OnDigitalSlave(Digital.CCS200_AV_Board_CIP_Disconnected, 1, SlaveType.AVBoard); // for CE
                this.m_ipcServer.OnDigitalSlave(Digital.CCS200_AV_Board_CIP_Disconnected, 0, SlaveType.AVBoard); // for app
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception on OnCipConnect, err={0}", ex.Message);
            }
        }

        protected override void OnDigital(TcpCipEventArgs args)
        {
            // Logs the raw join, the message's first slot and the value before any lookup, so
            // untranslated events still show up in the trace.
            DbgTrace.TraceAlways("**RigelDock: OnDigital, join={0}, slot={1}, value={2}", 
                (ushort)args.CnsMsg.MsgId, args.CnsMsg.GetSlot(0), args.CnsMsg.IntValue);

            int iTransJoin;
            int iTransSlot;

            // Looks up by join type, message id and the first slot of the message. Example: dock
            // join 2 at slot 2 (Sensors) translates to 27703, CCS300_MOTION_SENSE_1_CONNECTED, and
            // its value is forwarded under that join.
            if (JT.TranslateJoin(JoinType.Digital, args.CnsMsg.MsgId, args.CnsMsg.GetSlot(0), out iTransJoin, out iTransSlot))
            {
                // The translated slot is only logged; the IPC forward carries the join and the
                // value, with the value narrowed to short.
                DbgTrace.TraceAlways("**RigelDock: Join Translated to, join={0}, slot={1}, value={2}, Sending", 
                    iTransJoin, iTransSlot, args.CnsMsg.IntValue);

                // On translation Start a new message with the traslated join
                // and send it on the ipc
                this.m_ipcServer.OnDigitalSlave((Digital)iTransJoin, (short)args.CnsMsg.IntValue, SlaveType.RigelDock);
            }

            // Runs whether or not a translation matched, so the base handler sees every event
            // under its original join.
            base.OnDigital(args);
        }

        protected override void OnAnalog(TcpCipEventArgs args)
        {
            DbgTrace.TraceAlways("**RigelDock: OnAnalog, join={0}, slot={1}, value={2}",
                (ushort)args.CnsMsg.MsgId, args.CnsMsg.GetSlot(0), args.CnsMsg.IntValue);

            int iTransJoin;
            int iTransSlot;

            // Same lookup as OnDigital but with the Analog type; Initialize registers no Analog
            // entries.
            if (JT.TranslateJoin(JoinType.Analog, args.CnsMsg.MsgId, args.CnsMsg.GetSlot(0), out iTransJoin, out iTransSlot))
            {
                DbgTrace.TraceAlways("**RigelDock: Join Translated to, join={0}, slot={1}, value={2}, Sending", 
                    iTransJoin, iTransSlot, args.CnsMsg.IntValue);

                // On translation Start a new message with the traslated join and send it
                this.m_ipcServer.OnAnalogSlave((Analog)iTransJoin, (short)args.CnsMsg.IntValue, SlaveType.RigelDock);
            }

            // Reached for every analog event, translated or not.
            base.OnAnalog(args);
        }

        protected override void OnSerial(TcpCipEventArgs args)
        {
            DbgTrace.TraceAlways("**RigelDock: OnSerial, join={0}, slot={1}, value={2}",
                (ushort)args.CnsMsg.MsgId, args.CnsMsg.GetSlot(0), args.CnsMsg.StringValue);

            int iTransJoin;
            int iTransSlot;

            // Serial lookup; the string is forwarded unchanged under the translated join, and
            // Initialize registers no Serial entries.
            if (JT.TranslateJoin(JoinType.Serial, args.CnsMsg.MsgId, args.CnsMsg.GetSlot(0), out iTransJoin, out iTransSlot))
            {
                DbgTrace.TraceAlways("**RigelDock: Join Translated to, join={0}, slot={1}, value={2}, Sending", 
                    iTransJoin, iTransSlot, args.CnsMsg.StringValue);

                // On translation Start a new message with the traslated join and send it
                this.m_ipcServer.OnSerialSlave((Serial)iTransJoin, args.CnsMsg.StringValue, SlaveType.RigelDock);
            }

            base.OnSerial(args);
        }

        /// <summary>
        /// Outbound digital: the application join is looked up at slot 0, any translation is sent,
        /// and then the original join is sent too, so a matched join produces two messages.
        /// </summary>
        public override void SendDigital(int iJoin, int iValue)
        {
            try
            {
                int iTransJoin;
                int iTransSlot;

                if (JT.TranslateJoin(JoinType.Digital, iJoin, 0 /* dock slot */, out iTransJoin, out iTransSlot))
                {
                    DbgTrace.TraceAlways("**RigelDock: Firmware Join {0} Translated to, join={1}, slot={2}, value={3}, Sending",
                        iJoin, iTransJoin, iTransSlot, iValue);

                    // On translation Start a new message with the traslated join and send it. A
                    // slot 0 join goes out unslotted through the base, not back through this
                    // override, which would translate it again without end.
                    if (iTransSlot != 0)
                        base.SendDigital((byte)iTransSlot, iTransJoin, iValue);
                    else
                        base.SendDigital(iTransJoin, iValue);
                }
            }
            catch (Exception ex)
            {
                // A failing lookup or translated send is only traced; the original join below is
                // still sent.
                DbgTrace.TraceError("Exception SlaveRigelDock-SendDigital, err={0}", ex.Message);
            }

            // Sits outside the try, so it goes out after a successful translation, after no match
            // and after a caught exception alike.
            base.SendDigital(iJoin, iValue);
        }

        /// <summary>
        /// Same two-step send as SendDigital, but the translated value always goes through the
        /// slotted overload, slot 0 included, with the slot narrowed to byte.
        /// </summary>
        public override void SendAnalog(int iJoin, int iValue)
        {
            try
            {
                int iTransJoin;
                int iTransSlot;

                if (JT.TranslateJoin(JoinType.Analog, iJoin, 0 /* dock slot */, out iTransJoin, out iTransSlot))
                {
                    DbgTrace.TraceAlways("**RigelDock: Firmware Join {0} Translated to, join={1}, slot={2}, value={3}, Sending",
                        iJoin, iTransJoin, iTransSlot, iValue);

                    // On translation Start a new message with the traslated join and send it
                    base.SendAnalog((byte)iTransSlot, iTransJoin, iValue);
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception SlaveRigelDock-SendAnalog, err={0}", ex.Message);
            }

            // The original join is sent whatever the lookup's outcome.
            base.SendAnalog(iJoin, iValue);
        }

        /// <summary>
        /// Serial counterpart of SendAnalog: the translated string goes through the slotted
        /// overload, then the original join is sent with the same string.
        /// </summary>
        public override void SendSerial(int iJoin, string str)
        {
            try
            {
                int iTransJoin;
                int iTransSlot;

                if (JT.TranslateJoin(JoinType.Serial, iJoin, 0 /* dock slot */, out iTransJoin, out iTransSlot))
                {
                    DbgTrace.TraceAlways("**RigelDock: Firmware Join {0} Translated to, join={1}, slot={2}, value={3}, Sending",
                        iJoin, iTransJoin, iTransSlot, str);

                    // On translation Start a new message with the traslated join and send it
                    base.SendSerial((byte)iTransSlot, iTransJoin, str);
                }

            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception SlaveRigelDock-SendSerial, err={0}", ex.Message);
            }

            base.SendSerial(iJoin, str);
        }
    }
}
