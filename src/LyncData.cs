/*
 * Keeps a cache of Lync client, conversation, audio/video, app-share and content-share state and
 * pushes each value to the connected firmware through an IpcServer as serial (text), analog
 * (number) or digital (pulse) joins. Every public property is write-only; its setter compares the
 * new value with the cached field and sends it only when it differs or when bInit is set.
 * InitConversationData raises bInit around ResetConversationData, so every conversation default is
 * sent even if unchanged, while a plain ResetConversationData sends only the defaults that differ.
 * The cache is updated even while the firmware is disconnected, so a value changed in that window
 * is not resent by a later identical set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.Net.Utils;

using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;

namespace Crestron.UtsSlaveMgr
{
    /// <summary>
    /// Holds no getters, so callers can only push values in; the cached fields exist solely to
    /// suppress duplicate sends to the firmware.
    /// </summary>
    public class LyncData
    {
        /// <summary>
        /// Receives every outgoing join and reports whether the firmware link is up; the same
        /// instance is used for all sends.
        /// </summary>
        private IpcServer m_ipcServer;
        /// <summary>
        /// While true, every setter sends its value even when it equals the cached one; only
        /// InitConversationData sets it, and it resets it straight after.
        /// </summary>
        private bool bInit;
        /// <summary>
        /// The cached fields start at their language defaults (null strings, zero numbers, false
        /// flags, the zero value of each enum), so a first set of "" to a string property still
        /// counts as a change and is sent.
        /// </summary>
        private string userName;
        private string userPresence;
        private ClientState clientState;
        private string audioDevice;
        private string videoDevice;
        private ConversationState conversationState;
        private string participantList;
        private string conversationSubject;
        private string conversationInviter;
        private int conversationImportance;
        private bool conversationJoinDialogCompleted;
        private int conversationNumParticipants;
        private ModalityState avModalityState;
        private int avAudioRenderVolume;
        private bool avAudioRenderMute;
        private int avAudioCaptureVolume;
        private bool avAudioCaptureMute;
        private bool avCanCallComputer;
        private bool avCanCallTelephone;
        private string avAudioDeviceURI;
        private bool avIsAutoAccept;
        private int avAudioNetworkQuality;
        private int avAudioBandwidthQuality;
        private int avAudioDeviceQuality;
        private int avVideoNetworkQuality;
        private int avVideoBandwidthQuality;
        private int avVideoDeviceQuality;
        private bool avIsEmergencyCall;
        private bool avOutgoingVideoOn;
        private ModalityState appShareModalityState;
        private string appShareController;
        private string appShareLocalSharedResources;
        private string appShareShareableResources;
        private string appShareSharer;
        private ModalityState contentShareModalityState;
        private string contentShareActivePresenter;
        private string contentShareActiveContent;

        /// <summary>
        /// Maps presence text to the analog presence value; matching is exact, and any text not
        /// listed here is sent as 0. The "None" entry's -1 is sent as 255 by SendFirmwareAnalog.
        /// </summary>
        private Dictionary<string, int> PresenceAnalogValues = new Dictionary<string, int>()
        {
            { "None", -1 },
            { "Unknown", 0 },
            { "Available", 1 },
            { "Busy", 2 },
            { "Do not disturb", 3 },
            { "Be right back", 4 },
            { "In a conference call", 5 },
            { "Away", 6 },
            { "Offline", 7 },
            { "Inactive", 8 },
            { "In a call", 9 }
        };

        /// <summary>
        /// Only stores the server; with bInit false, setters send values only when they change
        /// until InitConversationData is called.
        /// </summary>
        public LyncData(IpcServer ipcServer)
        {
            m_ipcServer = ipcServer;
        }

        /// <summary>
        /// Traces the send whether or not the firmware is connected; strDesc is used only in the
        /// trace text and never reaches the firmware.
        /// </summary>
        private void SendFirmwareSerial(Serial serialJoin, string strValue, string strDesc = "")
        {
            DbgTrace.TraceVerbose("SlaveLync Sending - {0}(S{1}): {2}", strDesc, (int)serialJoin, strValue);
            if (m_ipcServer.FirmwareConnected())
            {
                m_ipcServer.OnSerialSlave(serialJoin, strValue, SlaveType.Lync);
            }
        }

        /// <summary>
        /// A value of -1 is turned into 255 before the cast to short, so for example presence
        /// "None" (-1) reaches the firmware as 255. The substitution happens only inside the
        /// connected branch, so the trace still shows -1.
        /// </summary>
        private void SendFirmwareAnalog(Analog analogJoin, int nValue, string strDesc = "")
        {
            DbgTrace.TraceVerbose("SlaveLync Sending - {0}(A{1}): {2}", strDesc, (int)analogJoin, nValue);
            if (m_ipcServer.FirmwareConnected())
            {
                if (nValue == -1)
                    nValue = 255;
                m_ipcServer.OnAnalogSlave(analogJoin, (short)nValue, SlaveType.Lync);
            }
        }

        /// <summary>
        /// Encodes a boolean as a pulse of 1 on one of two joins rather than 1 or 0 on a single
        /// join: true picks digitalJoinTrue, false picks digitalJoinFalse. For example
        /// AVAudioRenderMute = false sends 1 on HDCS_Lync_AV_Render_Mute_OFF. Neither join is ever
        /// sent 0 here, and the trace always prints "ACTIVE".
        /// </summary>
        private void SendFirmwareDigital(Digital digitalJoinTrue, Digital digitalJoinFalse, bool bValue, string strDesc = "")
        {
            Digital digitalJoin = (bValue) ? digitalJoinTrue : digitalJoinFalse;
            DbgTrace.TraceVerbose("SlaveLync Sending - {0}(D{1}): {2}", strDesc, (int)digitalJoin, "ACTIVE");
            if (m_ipcServer.FirmwareConnected())
            {
                m_ipcServer.OnDigitalSlave(digitalJoin, 1, SlaveType.Lync);
            }
        }

        /// <summary>
        /// The client-level properties here and down to VideoDevice are never assigned by
        /// ResetConversationData, so bInit cannot force them out; they are sent only when their
        /// value changes.
        /// </summary>
        public string UserName
        {
            set
            {
                if ((userName != value) || bInit)
                {
                    userName = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_Client_Username, value, "UserName");
                }
            }
        }

        /// <summary>
        /// Sends the presence twice, as the raw text and as its analog code. For example "Away"
        /// sends the string "Away" and analog 6, while text not in PresenceAnalogValues sends the
        /// string and analog 0.
        /// </summary>
        public string UserPresence
        {
            set
            {
                if ((userPresence != value) || bInit)
                {
                    userPresence = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_Client_Presence_String, value, "Presence");

                    int analogValue = 0;
                    if (PresenceAnalogValues.Keys.Contains(value))
                        analogValue = PresenceAnalogValues[value];
                    SendFirmwareAnalog(Analog.HDCS_Lync_Client_Presence, analogValue, "Presence");
                }
            }
        }

        /// <summary>
        /// Sends the enum's name as text and its underlying integer on the analog join, so both
        /// joins always describe the same state.
        /// </summary>
        public ClientState ClientState
        {
            set
            {
                if ((clientState != value) || bInit)
                {
                    clientState = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_Client_State_String, value.ToString(), "Client State");
                    SendFirmwareAnalog(Analog.HDCS_Lync_Client_State, (int)value, "Client State");
                }
            }
        }

        /// <summary>
        /// Sent only as text; no analog or digital form exists for the audio device.
        /// </summary>
        public string AudioDevice
        {
            set
            {
                if ((audioDevice != value) || bInit)
                {
                    audioDevice = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_Audio_Device, value, "Audio Device");
                }
            }
        }

        public string VideoDevice
        {
            set
            {
                if ((videoDevice != value) || bInit)
                {
                    videoDevice = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_Video_Device, value, "Video Device");
                }
            }
        }

        /// <summary>
        /// Like ClientState, pairs the enum name with its integer value; ResetConversationData
        /// returns it to ConversationState.Inactive.
        /// </summary>
        public ConversationState ConversationState
        {
            set
            {
                if ((conversationState != value) || bInit)
                {
                    conversationState = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_Conversation_State_String, value.ToString(), "Conversation State");
                    SendFirmwareAnalog(Analog.HDCS_Lync_Conversation_State, (int)value, "Conversation State");
                }
            }
        }

        /// <summary>
        /// The list arrives already formatted as a single string and is forwarded unchanged;
        /// ConversationNumParticipants carries the count separately.
        /// </summary>
        public string ParticipantList
        {
            set
            {
                if ((participantList != value) || bInit)
                {
                    participantList = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_Conversation_Participant_List, value, "Participants");
                }
            }
        }

        public string ConversationSubject
        {
            set
            {
                if ((conversationSubject != value) || bInit)
                {
                    conversationSubject = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_Conversation_Subject, value, "Conv Subject");
                }
            }
        }

        public string ConversationInviter
        {
            set
            {
                if ((conversationInviter != value) || bInit)
                {
                    conversationInviter = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_Conversation_Inviter, value, "Conv Inviter");
                }
            }
        }

        /// <summary>
        /// Forwarded as a raw integer; a value of -1 would reach the firmware as 255.
        /// </summary>
        public int ConversationImportance
        {
            set
            {
                if ((conversationImportance != value) || bInit)
                {
                    conversationImportance = value;
                    SendFirmwareAnalog(Analog.HDCS_Lync_Conversation_Importance, value, "Conv Importance");
                }
            }
        }

        /// <summary>
        /// Drives the Completed join on true and the Not_Completed join on false, each as a pulse.
        /// </summary>
        public bool ConversationJoinDialogCompleted
        {
            set
            {
                if ((conversationJoinDialogCompleted != value) || bInit)
                {
                    conversationJoinDialogCompleted = value;
                    SendFirmwareDigital(Digital.HDCS_Lync_Conversation_Join_Dialog_Completed, Digital.HDCS_Lync_Conversation_Join_Dialog_Not_Completed, value, "Conv Join Dialog");
                }
            }
        }

        /// <summary>
        /// Set last in ResetConversationData, after every other conversation field has been sent.
        /// </summary>
        public int ConversationNumParticipants
        {
            set
            {
                if ((conversationNumParticipants != value) || bInit)
                {
                    conversationNumParticipants = value;
                    SendFirmwareAnalog(Analog.HDCS_Lync_Conversation_Num_Participants, value, "Conv Num Participants");
                }
            }
        }


        /// <summary>
        /// Reports the audio/video modality state as name and integer, mirroring ConversationState;
        /// the reset value is ModalityState.Invalid.
        /// </summary>
        public ModalityState AVModalityState
        {
            set
            {
                if ((avModalityState != value) || bInit)
                {
                    avModalityState = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_AV_State_String, value.ToString(), "AV Modality State");
                    SendFirmwareAnalog(Analog.HDCS_Lync_AV_State, (int)value, "AV Modality State");
                }
            }
        }

        /// <summary>
        /// Sent as given with no range check; only -1 is remapped, to 255.
        /// </summary>
        public int AVAudioRenderVolume
        {
            set
            {
                if ((avAudioRenderVolume != value) || bInit)
                {
                    avAudioRenderVolume = value;
                    SendFirmwareAnalog(Analog.HDCS_Lync_AV_Render_Volume, value, "AV Render Volume");
                }
            }
        }

        /// <summary>
        /// true pulses HDCS_Lync_AV_Render_Mute, false pulses HDCS_Lync_AV_Render_Mute_OFF.
        /// </summary>
        public bool AVAudioRenderMute
        {
            set
            {
                if ((avAudioRenderMute != value) || bInit)
                {
                    avAudioRenderMute = value;
                    SendFirmwareDigital(Digital.HDCS_Lync_AV_Render_Mute, Digital.HDCS_Lync_AV_Render_Mute_OFF, value, "AV Render Mute");
                }
            }
        }

        /// <summary>
        /// Handled like AVAudioRenderVolume but on the capture join.
        /// </summary>
        public int AVAudioCaptureVolume
        {
            set
            {
                if ((avAudioCaptureVolume != value) || bInit)
                {
                    avAudioCaptureVolume = value;
                    SendFirmwareAnalog(Analog.HDCS_Lync_AV_Capture_Volume, value, "AV Capture Volume");
                }
            }
        }

        /// <summary>
        /// true pulses HDCS_Lync_AV_Capture_Mute, false pulses HDCS_Lync_AV_Capture_Mute_OFF.
        /// </summary>
        public bool AVAudioCaptureMute
        {
            set
            {
                if ((avAudioCaptureMute != value) || bInit)
                {
                    avAudioCaptureMute = value;
                    SendFirmwareDigital(Digital.HDCS_Lync_AV_Capture_Mute, Digital.HDCS_Lync_AV_Capture_Mute_OFF, value, "AV Capture Mute");
                }
            }
        }

        /// <summary>
        /// Each capability flag is sent as a pulse on either its Can or Can_Not join, never as a
        /// level.
        /// </summary>
        public bool AVCanCallComputer
        {
            set
            {
                if ((avCanCallComputer != value) || bInit)
                {
                    avCanCallComputer = value;
                    SendFirmwareDigital(Digital.HDCS_Lync_AV_Can_Call_Computer, Digital.HDCS_Lync_AV_Can_Not_Call_Computer, value, "AV Can Call Computer");
                }
            }
        }

        public bool AVCanCallTelephone
        {
            set
            {
                if ((avCanCallTelephone != value) || bInit)
                {
                    avCanCallTelephone = value;
                    SendFirmwareDigital(Digital.HDCS_Lync_AV_Can_Call_Telephone, Digital.HDCS_Lync_AV_Can_Not_Call_Telephone, value, "AV Can Call Telephone");
                }
            }
        }

        /// <summary>
        /// Sent only as text; reset to "" with the rest of the conversation data.
        /// </summary>
        public string AVAudioDeviceURI
        {
            set
            {
                if ((avAudioDeviceURI != value) || bInit)
                {
                    avAudioDeviceURI = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_AV_Audio_Device_URI, value, "AV Audio Device URI");
                }
            }
        }

        /// <summary>
        /// true pulses the Auto_Accepted join, false the Not_Auto_Accepted join.
        /// </summary>
        public bool AVIsAutoAccept
        {
            set
            {
                if ((avIsAutoAccept != value) || bInit)
                {
                    avIsAutoAccept = value;
                    SendFirmwareDigital(Digital.HDCS_Lync_AV_Call_Auto_Accepted, Digital.HDCS_Lync_AV_Call_Not_Auto_Accepted, value, "AV Is Auto Accept");
                }
            }
        }

        /// <summary>
        /// The six quality values below are each forwarded as raw integers on their own analog
        /// join; a -1 from the caller becomes 255, and all six reset to 0.
        /// </summary>
        public int AVAudioNetworkQuality
        {
            set
            {
                if ((avAudioNetworkQuality != value) || bInit)
                {
                    avAudioNetworkQuality = value;
                    SendFirmwareAnalog(Analog.HDCS_Lync_AV_Audio_Network_Quality, value, "AV Audio Network Quality");
                }
            }
        }
        public int AVAudioBandwidthQuality
        {
            set
            {
                if ((avAudioBandwidthQuality != value) || bInit)
                {
                    avAudioBandwidthQuality = value;
                    SendFirmwareAnalog(Analog.HDCS_Lync_AV_Audio_Bandwidth_Quality, value, "AV Audio Bandwidth Quality");
                }
            }
        }
        public int AVAudioDeviceQuality
        {
            set
            {
                if ((avAudioDeviceQuality != value) || bInit)
                {
                    avAudioDeviceQuality = value;
                    SendFirmwareAnalog(Analog.HDCS_Lync_AV_Audio_Device_Quality, value, "AV Audio Device Quality");
                }
            }
        }
        public int AVVideoNetworkQuality
        {
            set
            {
                if ((avVideoNetworkQuality != value) || bInit)
                {
                    avVideoNetworkQuality = value;
                    SendFirmwareAnalog(Analog.HDCS_Lync_AV_Video_Network_Quality, value, "AV Video Network Quality");
                }
            }
        }
        public int AVVideoBandwidthQuality
        {
            set
            {
                if ((avVideoBandwidthQuality != value) || bInit)
                {
                    avVideoBandwidthQuality = value;
                    SendFirmwareAnalog(Analog.HDCS_Lync_AV_Video_Bandwidth_Quality, value, "AV Video Bandwidth Quality");
                }
            }
        }
        public int AVVideoDeviceQuality
        {
            set
            {
                if ((avVideoDeviceQuality != value) || bInit)
                {
                    avVideoDeviceQuality = value;
                    SendFirmwareAnalog(Analog.HDCS_Lync_AV_Video_Device_Quality, value, "AV Video Device Quality");
                }
            }
        }
        /// <summary>
        /// true pulses the Emergency_Call join, false the Not_Emergency_Call join.
        /// </summary>
        public bool AVIsEmergencyCall
        {
            set
            {
                if ((avIsEmergencyCall != value) || bInit)
                {
                    avIsEmergencyCall = value;
                    SendFirmwareDigital(Digital.HDCS_Lync_AV_Emergency_Call, Digital.HDCS_Lync_AV_Not_Emergency_Call, value, "AV Is Emergency Call");
                }
            }
        }

        /// <summary>
        /// Not assigned by ResetConversationData, so its cached value and the last state sent to
        /// the firmware carry over from one conversation to the next.
        /// </summary>
        public bool AVOutgoingVideoOn
        {
            set
            {
                if ((avOutgoingVideoOn != value) || bInit)
                {
                    avOutgoingVideoOn = value;
                    SendFirmwareDigital(Digital.HDCS_Lync_AV_OutgoingVideo_Enabled, Digital.HDCS_Lync_AV_OutgoingVideo_Disabled, value, "AV Outgoing Video");
                }
            }
        }


        /// <summary>
        /// Reports the app-share modality state as name and integer; reset to
        /// ModalityState.Invalid.
        /// </summary>
        public ModalityState AppShareModalityState
        {
            set
            {
                if ((appShareModalityState != value) || bInit)
                {
                    appShareModalityState = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_App_Share_State_String, value.ToString(), "App Share Modality State");
                    SendFirmwareAnalog(Analog.HDCS_Lync_App_Share_State, (int)value, "App Share Modality State");
                }
            }
        }

        /// <summary>
        /// The app-share strings below are forwarded unchanged as text and reset to "".
        /// </summary>
        public string AppShareController
        {
            set
            {
                if ((appShareController != value) || bInit)
                {
                    appShareController = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_App_Share_Controller, value, "App Share Controller");
                }
            }
        }

        public string AppShareLocalSharedResources
        {
            set
            {
                if ((appShareLocalSharedResources != value) || bInit)
                {
                    appShareLocalSharedResources = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_App_Share_Local_Shared_Resources, value, "App Share Local Shared Resources");
                }
            }
        }

        public string AppShareShareableResources
        {
            set
            {
                if ((appShareShareableResources != value) || bInit)
                {
                    appShareShareableResources = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_App_Share_Shareable_Resources, value, "App Share Shareable Resources");
                }
            }
        }

        public string AppShareSharer
        {
            set
            {
                if ((appShareSharer != value) || bInit)
                {
                    appShareSharer = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_App_Share_Sharer, value, "App Share Sharer");
                }
            }
        }

        /// <summary>
        /// Reports the content-share modality state as name and integer; reset to
        /// ModalityState.Invalid.
        /// </summary>
        public ModalityState ContentShareModalityState
        {
            set
            {
                if ((contentShareModalityState != value) || bInit)
                {
                    contentShareModalityState = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_Content_Share_State_String, value.ToString(), "Content Share Modality State");
                    SendFirmwareAnalog(Analog.HDCS_Lync_Content_Share_State, (int)value, "Content Share Modality State");
                }
            }
        }

        /// <summary>
        /// Sent on the HDCS_Lync_App_Share_Active_Presenter serial join.
        /// </summary>
        public string ContentShareActivePresenter
        {
            set
            {
                if ((contentShareActivePresenter != value) || bInit)
                {
                    contentShareActivePresenter = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_App_Share_Active_Presenter, value, "Content Share Active Presenter");
                }
            }
        }

        /// <summary>
        /// Sent on the HDCS_Lync_App_Share_Active_Content serial join.
        /// </summary>
        public string ContentShareActiveContent
        {
            set
            {
                if ((contentShareActiveContent != value) || bInit)
                {
                    contentShareActiveContent = value;
                    SendFirmwareSerial(Serial.HDCS_Lync_App_Share_Active_Content, value, "Content Share Active Content");
                }
            }
        }

        /// <summary>
        /// Forces a full resend of every conversation default, for example when the firmware must
        /// be brought fully in sync. Without raising bInit, fields whose cache already held the
        /// default (such as a volume already at 0) would stay silent. bInit is cleared afterwards
        /// so later sets go back to sending only changes.
        /// </summary>
        public void InitConversationData()
        {
            bInit = true;
            ResetConversationData();
            bInit = false;
        }

        /// <summary>
        /// Assigns defaults through the public setters instead of the fields, so each change also
        /// reaches the firmware. Called alone it sends only the values that differ from the cache;
        /// through InitConversationData it sends all of them.
        /// </summary>
        public void ResetConversationData()
        {
            // Conversation-level values are reset first, then audio/video, then app and content
            // share, with the participant count last.
            ConversationState = ConversationState.Inactive;
            ParticipantList = "";
            ConversationSubject = "";
            ConversationInviter = "";
            ConversationImportance = 0;
            ConversationJoinDialogCompleted = false;

            // Each modality state goes back to Invalid rather than the enum's zero value, so after
            // a reset the firmware sees Invalid as both text and number.
            AVModalityState = ModalityState.Invalid;
            AVAudioRenderVolume = 0;
            AVAudioRenderMute = false;
            AVAudioCaptureVolume = 0;
            AVAudioCaptureMute = false;
            AVCanCallComputer = false;
            AVCanCallTelephone = false;
            AVAudioDeviceURI = "";
            AVIsAutoAccept = false;
            AVAudioNetworkQuality = 0;
            AVAudioBandwidthQuality = 0;
            AVAudioDeviceQuality = 0;
            AVVideoNetworkQuality = 0;
            AVVideoBandwidthQuality = 0;
            AVVideoDeviceQuality = 0;
            AVIsEmergencyCall = false;

            // App share and content share are reset as separate groups, each with its own modality
            // state and strings.
            AppShareModalityState = ModalityState.Invalid;
            AppShareController = "";
            AppShareLocalSharedResources = "";
            AppShareShareableResources = "";
            AppShareSharer = "";
            ContentShareModalityState = ModalityState.Invalid;
            ContentShareActivePresenter = "";
            ContentShareActiveContent = "";

            // Sent after the participant list has already been cleared to "".
            ConversationNumParticipants = 0;
        }
    }
}
