using Crestron.Net.Utils;

namespace Crestron.UtsSlaveMgr
{
    /// <summary>
    /// Maps room-management joins to firmware joins (inbound) and back (outbound). The
    /// room-management side of each pair sits at slot 1 and the firmware side at slot 0, so a join
    /// number is only looked up on the side it comes from.
    /// </summary>
    class FusionJoinMapping
    {
        private const int FusionSide = 1;
        private const int FirmwareSide = 0;

        private SlaveServerBase m_slave;
        private JoinTranslator JT = new JoinTranslator();

        public FusionJoinMapping(SlaveServerBase slave)
        {
            m_slave = slave;
        }

        public void Initialize()
        {
            Add(JoinType.Digital, 1, (int)Digital.System_Enter_Standby);
            Add(JoinType.Digital, 2, (int)Digital.System_Exit_Standby);
            Add(JoinType.Digital, 3, (int)Digital.HDCS_TS_CIP_Connected);
            Add(JoinType.Digital, 4, (int)Digital.HDCS_TS_CIP_Disconnected);

            Add(JoinType.Analog, 1, (int)Analog.CCS200_Active_Video_Input_Source);

            Add(JoinType.Serial, 1, (int)Serial.HDCS_Lync_Client_Presence_String);
            Add(JoinType.Serial, 2, (int)Serial.HDCS_Lync_Conversation_Subject);

            DbgTrace.TraceAlways("Fusion join map initialized, slave={0}", m_slave.SlaveType);
        }

        private void Add(JoinType type, int iFusionJoin, int iFirmwareJoin)
        {
            JT.Add(new JoinNode(iFusionJoin, FusionSide, type), new JoinNode(iFirmwareJoin, FirmwareSide, type));
        }

        /// <summary>
        /// Returns the other side's join, or -1 when the map does not know the join on this side.
        /// </summary>
        private int Map(JoinType type, int iJoin, int iFromSide)
        {
            int iNewJoin;
            int iNewSlot;
            return JT.TranslateJoin(type, iJoin, iFromSide, out iNewJoin, out iNewSlot) ? iNewJoin : -1;
        }

        public int GetMappedInboundDigitalJoin(int iJoin) { return Map(JoinType.Digital, iJoin, FusionSide); }

        public int GetMappedInboundAnalogJoin(int iJoin) { return Map(JoinType.Analog, iJoin, FusionSide); }

        public int GetMappedInboundSerialJoin(int iJoin) { return Map(JoinType.Serial, iJoin, FusionSide); }

        public int GetMappedOutboundDigitalJoin(int iJoin) { return Map(JoinType.Digital, iJoin, FirmwareSide); }

        public int GetMappedOutboundAnalogJoin(int iJoin) { return Map(JoinType.Analog, iJoin, FirmwareSide); }

        public int GetMappedOutboundSerialJoin(int iJoin) { return Map(JoinType.Serial, iJoin, FirmwareSide); }
    }
}
