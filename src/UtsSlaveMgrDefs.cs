namespace Crestron.UtsSlaveMgr {
    /// <summary>
    /// Holds the start event's name as a compile-time constant, so every referencing assembly
    /// embeds this same string literal.
    /// </summary>
    public static class USMDef {
        public const string StartEvent = "UtsSlaveMgrStartEvent";
    }

    /// <summary>
    /// Digital joins the calibration window sends to the touch panel.
    /// </summary>
    public static class TSVBooleanSignal {
        /// <summary>
        /// The join number comes from casting the Digital.System_Touch_Cal member to int, so it
        /// follows any renumbering of that enum.
        /// </summary>
        public const int TPCALIBBEGIN = (int)Digital.System_Touch_Cal;   // raised by RequestCalibration to start calibration
    }

    /// <summary>
    /// Byte-backed, with sparse values (0, 1, 2, 7, 16 to 19); a byte cast to Slot outside these
    /// eight has no named member.
    /// </summary>
    enum Slot : byte {
        AVBoard = 0,
        DMInput = 1,
        HDMIInput = 2,
        AudioBoard = 7,
        VGAInput = 16,
        DMOutput = 17,
        HDMIOutput1 = 18,
        HDMIOutput2 = 19,   
    }

    /// <summary>
    /// Values are sparse: only 0 sits below 42, and gaps such as 44 to 47, 51, 53 and 57 to 58 have
    /// no named member.
    /// </summary>
    public enum SlaveType {
        Firmware = 0,
        TSV = 42,
        AVBoard = 43,
        SlaveMgr = 48,
        Lync = 49,
        DmTx = 50,
        FusionRV = 52,
        CCSTx = 54,
        VMK = 55,
        FITC = 56,
        RigelDock = 59,
        SCPcToPlasma = 60,
        ScPlasmaToDisplay = 61,
        SwitcherConsole = 62,
        UCComponent = 63,
        SharedCommandArea = 64,
        Serial_calibration = 65
    }


    /// <summary>
    /// Members are not listed in numeric order; the HDCS_Lync entries run consecutively from 17903
    /// to 17921.
    /// </summary>
    enum Serial {
        System_Touch_Cal_Target = 33016,
        HDCS_Lync_Client_State_String = 17903,
        HDCS_Lync_Client_Presence_String = 17904,
        HDCS_Lync_Client_Username = 17905,
        HDCS_Lync_Audio_Device = 17906,
        HDCS_Lync_Video_Device = 17907,
        HDCS_Lync_Conversation_State_String = 17908,
        HDCS_Lync_Conversation_Participant_List = 17909,
        HDCS_Lync_Conversation_Subject = 17910,
        HDCS_Lync_Conversation_Inviter = 17911,
        HDCS_Lync_AV_State_String = 17912,
        HDCS_Lync_AV_Audio_Device_URI = 17913,
        HDCS_Lync_App_Share_State_String = 17914,
        HDCS_Lync_App_Share_Controller = 17915,
        HDCS_Lync_App_Share_Local_Shared_Resources = 17916,
        HDCS_Lync_App_Share_Shareable_Resources = 17917,
        HDCS_Lync_App_Share_Sharer = 17918,
        HDCS_Lync_Content_Share_State_String = 17919,
        HDCS_Lync_App_Share_Active_Presenter = 17920,
        HDCS_Lync_App_Share_Active_Content = 17921,
        CCS200_HDMI_1_CEC_Send = 20018,
        CCS200_HDMI_2_CEC_Send = 20019,
        AV_BOARD_CEC_Send = 283,
    }

}
