using System;
using System.Linq;

namespace Crestron.UtsSlaveMgr
{
    /// <summary>
    /// Input Join Numbers
    /// </summary>
    enum Analog
    {
        // TS-770-CH Comm modules
        System_Stdy_To = 17203,
        System_LCD_Brt = 17201,         // OnChange LCD Brightness     
                                        // TS-770-CI Comm modules:
        System_Touch_Cal_Stat = 17260,  // Touchscren Calibration Status:
                                        // -1 = Not Fitted, 0 = Idle, 1 = In progress, 2 = Error

        TraceFlag = 21633,

        // Huddle - HDCS_Lync_App_Helper_Device_FB 
        HDCS_Lync_Conversation_Importance = 18502,
        HDCS_Lync_AV_Render_Volume = 18503,
        HDCS_Lync_AV_Capture_Volume = 18504,
        HDCS_Lync_AV_Audio_Network_Quality = 18505, 
        HDCS_Lync_AV_Audio_Bandwidth_Quality = 18506,
        HDCS_Lync_AV_Audio_Device_Quality = 18507,
        HDCS_Lync_AV_Video_Network_Quality = 18508, 
        HDCS_Lync_AV_Video_Bandwidth_Quality = 18509,
        HDCS_Lync_AV_Video_Device_Quality = 18510,

        HDCS_Lync_Client_State = 18511,
        HDCS_Lync_Client_Presence = 18512,
        HDCS_Lync_Conversation_State = 18513,
        HDCS_Lync_AV_State = 18514,
        HDCS_Lync_App_Share_State = 18515,
        HDCS_Lync_Content_Share_State = 18516,
        HDCS_Lync_Conversation_Num_Participants = 18517,

        AV_BOARD_Video_Source = 3,
        /// <summary>
        /// Video source values travel as plain numbers, so the order of the source enum has to
        /// match on both ends.
        /// </summary>
        CCS200_Video_Input_Source = 19436,      // (CSS200 source) value of the enum VideoSelectMode
        CCS200_Active_Video_Input_Source = 19437,      

        AV_BOARD_Video_Res_Horz = 402,           
        AV_BOARD_Video_Res_Vert = 403,           

        CCS200_Panel_Brightness = 17261,        // Control TS770 LCD backlight

        AV_BOARD_Setup_LED_Flash_Rate = 301,    // Control Setup LED
        CCS200_Setup_LED_Flash_Rate = 27211,



    }

    /// <summary>
    /// Calibration properties/status
    /// </summary>
    public static class CalibDef
    {
        public const int Timer_Animate = 7;         // animation timer period (Hz)
        public const int Timeout_Calib = 30;        // total timeout for the calibration 
        public const int Timeout_Calib_Tick = 1000; // progress tick inverval
        public const int Max_Space = 200;           // target space in pixels
        public const int Animate_Speed = 10;        // animation speed
        /// <summary>
        /// At 7 the grid has 7 squared, that is 49, targets.
        /// </summary>
        public const int Target_Size = 7;           // number of targets = (n^2)
        public const int Hash_Length = 40;          // hash string length in bytes
        
        // states
        public const int Calib_Stat_Idle = 0;           // not calibrating
        public const int Calib_Stat_In_Progress = 1;    // calibrating
        public const int Calib_Stat_Error = 2;          // calibration failed
        
        // prompts
        public const string Calib_Msg_In_Progress = "Please firmly touch the center of each target as it appears.\r\nTimeout in {0} seconds or press ESC to abort";
        public const string Calib_Msg_Error = "Calibration Failed. \r\nPress anywhere on the screen to exit.";
        
    }

    /// <summary>
    /// Miscellaneous Commands
    /// </summary>
    public enum CmpType
    {
        Trace = 21627,
        Shutdown = 17998
    }

    /// <summary>
    /// Input Join Numbers
    /// </summary>
    enum Digital
    {
        System_Touch_Cal = 17222,
        System_Backlight_On = 17229,
        System_Backlight_Off = 17230,
        System_Run_Setup = 17242,         
        Audio_MasterVol_Up = 17329,
        Audio_MasterVol_Dn = 17330,

        System_Enter_Standby = 17941,     // General purpose input 
        System_Exit_Standby = 17982,      // General purpose input 

        Hdcs_Toggle_Project = 18512,      // NC

        System_Hardbutton_1 = 27304,    // Button Pressed for single button 
        System_Hardbutton_2 = 27305,    // Button Pressed for two button 
        System_Hardbutton_3 = 27306,
        System_Hardbutton_4 = 27307,    // Button Pressed for three button 
        System_Hardbutton_5 = 27308,
        
        Audio_Mic_Toggle = 17399,  // local Mic toggle

        // External Joins proved by UC-ENGINE-CI
        // ---------- HDCS_Lync_App_Helper_Device_FB ----------
        HDCS_Lync_Conversation_Join_Dialog_Completed = 18500,
        HDCS_Lync_AV_Render_Mute = 18516,
        HDCS_Lync_AV_Render_Mute_OFF = 18517,
        HDCS_Lync_AV_Capture_Mute = 18518,
        HDCS_Lync_AV_Capture_Mute_OFF = 18519,
        HDCS_Lync_AV_Can_Call_Computer = 18520,
        HDCS_Lync_AV_Can_Not_Call_Computer = 18521,
        HDCS_Lync_Conversation_Join_Dialog_Not_Completed = 18522,
        HDCS_Lync_AV_Can_Call_Telephone = 18523,
        HDCS_Lync_AV_Can_Not_Call_Telephone = 18524,
        HDCS_Lync_AV_Call_Auto_Accepted = 18525,
        HDCS_Lync_AV_Call_Not_Auto_Accepted = 18526,
        HDCS_Lync_AV_Emergency_Call = 18527,
        HDCS_Lync_AV_Not_Emergency_Call = 18528,
        HDCS_Lync_AV_OutgoingVideo_Enabled = 18532,
        HDCS_Lync_AV_OutgoingVideo_Disabled = 18533,

        // Touchscreen connect for Huddle
        HDCS_TS_CIP_Connected = 18535,
        HDCS_TS_CIP_Disconnected = 18559,

        // AV Board connect for Huddle
        CCS200_AV_Board_CIP_Connected = 18536,
        CCS200_AV_Board_CIP_Disconnected = 18560,

        // AV Board
        CCS200_HDMI_1_Output_Enable = 27334,        // Enable the HDMI 1 or DM output
        CCS200_HDMI_1_Output_Disable = 27335,       // Disable the HDMI 1 or DM output
        CCS200_HDMI_2_Output_Enable = 27336,        // Enable the HDMI 2 ouput
        CCS200_HDMI_2_Output_Disable = 27337,       // Disable the HDMI 2 ouput
        CCS200_HDMI_1_EDID_Valid = 27331,           // Active only when HDMI 1 or DM is being used as the input
        CCS200_HDMI_2_EDID_Valid = 27332,           // Active only when HDMI 2 is being used as the input
        CCS200_DM_EDID_Valid = 27333,               // Active only when DM is being used as the input
        CCS200_Analog_Mic_Phantom_Power_On = 27340, // Enables phantom power on the RCA mic or 3.5mm jack inputs. UC-ENGINE sends join 
        CCS200_Analog_Mic_Phantom_Power_Off = 27341,// Disables phantom power on the RCA mic or 3.5mm jack inputs. UC-ENGINE sends join
        CCS200_AV_Board_Update_Complete = 27343,    // On Join 1 = The AV update has been completed. On Join 0 = The AV update is in the process.
        
        AV_BOARD_HDCP_Support_On = 422,
        AV_BOARD_HDCP_Support_Off = 423,
        AV_BOARD_DM_Out_EDID_Valid = 480,          // DM (IN/OUT) is Connected
        AV_BOARD_DM_Output_Enabled = 482,          // DM Video Output Enabled
        AV_BOARD_DM_Output_Disabled = 483,         // DM Video Output Disabled
        AV_BOARD_Mic_Phantom_Power_On = 4,         // Enables phantom power on the RCA mic or 3.5mm jack inputs.
        AV_BOARD_Mic_Phantom_Power_Off = 5,        // Disables phantom power on the RCA mic or 3.5mm jack inputs.
        AV_BOARD_Setup_Button = 301,
        CCS200_Setup_Button = 27349,

        /// <summary>
        /// Seven matches dock join 7 at slot 0, which the table maps to 27725.
        /// </summary>
        RIGEL_DOCK_SWAP_BUTTON = 7,

        /// <summary>
        /// Sensor enum members here are the application-side targets of the Sensors slot entries in
        /// the Rigel Dock table.
        /// </summary>
        CCS300_FRONT_PANEL_CONNECTED = 27700,         // Hardware Detection: Digital Outputs. The first (1) digital output is high when the front panel is detected, otherwise low.
        CCS300_DOCK_BOARD_CONNECTED = 27701,          // Hardware Detection: Digital Outputs. The second (2) digital output is high when the dock is detected, otherwise low.
        CCS300_MOTION_SENSE_DOCK_CONNECTED = 27702,   // Hardware Detection: Digital Outputs. The third (3) digital output is high when the dock's motion sensor is detected, otherwise low.
        CCS300_MOTION_SENSE_1_CONNECTED = 27703,      // Hardware Detection: Digital Outputs. The fourth (4) digital output is high when the first motion sensor is detected, otherwise low.
        CCS300_MOTION_SENSE_2_CONNECTED = 27704,      // Hardware Detection: Digital Outputs. The fifth (5) digital output is high when the second motion sensor is detected, otherwise low.
        CCS300_MOTION_SENSE_DOCK_TRIGGERED = 27705,   // The sixth (11) digital output is high when the dock's motion sensor detects motion, otherwise low. 
        CCS300_MOTION_SENSE_1_TRIGGERED = 27706,      // The seventh (12) digital output is high when the first motion sensor detects motion, otherwise low.
        CCS300_MOTION_SENSE_2_TRIGGERED = 27707,      // The eighth (13) digital output is high when the second motion sensor detects motion, otherwise low.



        // Mapping signals from official Control system app to firmware 
        // These signals can be processed to signal the custom firmware
        // since custom firmware is not exposing some signals as above
        Rigel_FrontPanelConnected = 4,               // FrontPanelConnected        0 4
        Rigel_DockBoardConnected = 5,                // DockBoardConnected         0 5

        Rigel_MotionSenseDockConnected = 1,          // MotionSenseDockConnected   2 1
        Rigel_MotionSense1Connected = 2,             // MotionSense1Connected      2 2
        Rigel_MotionSense2Connected = 3,             // MotionSense2Connected      2 3
        
        Rigel_MotionSenseDockTriggered = 4,          // MotionSenseDockTriggered   2 4
        Rigel_MotionSense1Triggered = 5,             // MotionSense1Triggered      2 5
        Rigel_MotionSense2Triggered = 6,             // MotionSense2Triggered      2 6

    }

    enum DigitalState
    {
        Inactive = 0,
        Active = 1
    }

    /// <summary>
    /// IPC Message Type
    /// </summary>
    enum IpcMsgType
    {
        /// <summary>
        /// The values are wire codes, so changing one breaks the peer that reads them.
        /// </summary>
        GenericDigital = 0x21,          // 33
        GenericAnalog = 0x22,           // 34
        Cmd = 0x3B,                     // 59
        CreateSlaveServer = 0x42,       // 66
        GenericSerial = 0x43,           // 67
        RequestSlaveCalibrate = 0x44,   // 68
        SlaveUpdateRequest = 0x54,      // 84
        Slotted_Digital = 0x57,         // 87
        Slotted_Analog = 0x58,          // 88
        Slotted_Serial = 0x59,          // 89
    }

    /// <summary>
    /// Request byte of a SlaveUpdateRequest message
    /// </summary>
    enum SlaveRequest
    {
        Update = 1,
        EndOfUpdate = 2
    }

    /// <summary>
    /// Join type
    /// </summary>
    enum JoinType
    {
        Digital,
        Analog,
        Serial
    }

    /// <summary>
    ///  Rigel control system slot reference
    /// </summary>
    enum RigelSlot : byte
    {
        Dock,
        Audio,
        Sensors,
        USB,
        DMInput = 17,
        HDMIInput,
        DMOutput,
        HDMIOutput
    }

} // end of namespace
