// Stands in for the Lync SDK's conversation types: the call that the client file of
// LyncClient.cs describes, its modalities, participants and outgoing video channel. The
// program's requests change the call and raise the events the client would raise.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Lync.Model.Conversation.Sharing;

namespace Microsoft.Lync.Model.Conversation
{
    public enum ConversationState
    {
        Inactive,
        Active,
        Parked,
        Terminated
    }

    public enum ConversationProperty
    {
        Subject,
        Importance,
        Inviter,
        JoinDialogCompleted,
        Participants
    }

    public enum ModalityTypes
    {
        InstantMessage,
        AudioVideo,
        ApplicationSharing,
        ContentSharing
    }

    public enum ModalityState
    {
        Invalid,
        Disconnected,
        Connecting,
        Notified,
        Connected,
        OnHold,
        Disconnecting
    }

    public enum ModalityAction
    {
        /// <summary>
        /// Only one action is defined in this stub, while the SDK's ModalityAction enumeration
        /// lists many actions.
        /// </summary>
        SetModalityProperty
    }

    public enum ModalityProperty
    {
        AVModalityAudioRenderVolume,
        AVModalityAudioRenderMute,
        AVModalityAudioCaptureVolume,
        AVModalitySelfMuted,
        AVModalityCanCallAComputer,
        AVModalityCanCallATelephone,
        AVModalityAudioDeviceURI,
        AVModalityIsAutoAcceptEnabled,
        AVModalitySelfNetworkQuality,
        AVModalitySelfBandwidthQuality,
        AVModalityAudioDeviceQuality,
        AVModalityVideoNetworkQuality,
        AVModalityVideoBandwidthQuality,
        AVModalityVideoDeviceQuality,
        AVModalityIsEmergencyCall
    }

    public class ConversationStateChangedEventArgs : EventArgs
    {
        public ConversationState NewState { get; internal set; }
    }

    public class ConversationPropertyChangedEventArgs : EventArgs
    {
        public ConversationProperty Property { get; internal set; }
    }

    public class ParticipantCollectionChangedEventArgs : EventArgs
    {
        public Participant Participant { get; internal set; }
    }

    public class ModalityStateChangedEventArgs : EventArgs
    {
        public ModalityState NewState { get; internal set; }
    }

    public class ModalityPropertyChangedEventArgs : EventArgs
    {
        public ModalityProperty Property { get; internal set; }
        public object Value { get; internal set; }
    }

    public class Participant
    {
        private readonly Conversation m_conv;

        internal Participant(Conversation conv, Contact contact)
        {
            m_conv = conv;
            Contact = contact;
        }

        public Contact Contact { get; private set; }

        /// <summary>
        /// Mutes or unmutes the call's microphone: the AV modality's SelfMuted property.
        /// </summary>
        public void BeginSetMute(bool bMute, AsyncCallback callback, object state)
        {
            // The change takes effect at once and the callback and state are ignored, whereas the
            // SDK's BeginSetMute completes asynchronously and then calls the callback.
            m_conv.Modalities[ModalityTypes.AudioVideo].SetProperty(ModalityProperty.AVModalitySelfMuted, bMute);
        }
    }

    public class Modality
    {
        public event EventHandler<ModalityStateChangedEventArgs> ModalityStateChanged;

        public ModalityState State { get; private set; }

        public IDictionary<ModalityProperty, object> Properties { get; private set; }

        internal Modality()
        {
            State = ModalityState.Disconnected;
            Properties = new Dictionary<ModalityProperty, object>();
        }

        /// <summary>
        /// Properties can be set while the modality is connected.
        /// </summary>
        public bool CanInvoke(ModalityAction action)
        {
            // The action argument is ignored here, so every action gets the same answer from the
            // modality's state alone, whereas the SDK answers for the action asked about.
            return State == ModalityState.Connected;
        }

        public void BeginSetProperty(ModalityProperty property, object value, AsyncCallback callback, object state)
        {
            // Unlike the SDK's BeginSetProperty, this sets the property at once, returns nothing
            // and never calls the callback or uses the state; the SDK's version completes
            // asynchronously and calls the callback when done.
            SetProperty(property, value);
        }

        internal void SetState(ModalityState state)
        {
            State = state;
            var handler = ModalityStateChanged;
            if (handler != null)
            {
                handler(this, new ModalityStateChangedEventArgs { NewState = state });
            }
        }

        internal void SetProperty(ModalityProperty property, object value)
        {
            Properties[property] = value;
            OnPropertyChanged(new ModalityPropertyChangedEventArgs { Property = property, Value = value });
        }

        protected virtual void OnPropertyChanged(ModalityPropertyChangedEventArgs args)
        {
        }
    }

    public class Conversation
    {
        public event EventHandler<ConversationStateChangedEventArgs> StateChanged;
        public event EventHandler<ConversationPropertyChangedEventArgs> PropertyChanged;
        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantAdded;
        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantRemoved;

        private static readonly ConversationProperty[] s_fileProperties =
            { ConversationProperty.Subject, ConversationProperty.Importance, ConversationProperty.Inviter, ConversationProperty.JoinDialogCompleted };

        private readonly Dictionary<string, Participant> m_participants = new Dictionary<string, Participant>();

        public ConversationState State { get; private set; }
        public IDictionary<ConversationProperty, object> Properties { get; private set; }
        public IDictionary<ModalityTypes, Modality> Modalities { get; private set; }
        public Participant SelfParticipant { get; private set; }

        public IList<Participant> Participants
        {
            get { return m_participants.Values.ToList(); }
        }

        internal Conversation()
        {
            Properties = new Dictionary<ConversationProperty, object>
            {
                { ConversationProperty.Subject, "" },
                { ConversationProperty.Importance, 0 },
                { ConversationProperty.Inviter, null },
                { ConversationProperty.JoinDialogCompleted, false }
            };
            Modalities = new Dictionary<ModalityTypes, Modality>
            {
                { ModalityTypes.InstantMessage, new Modality() },
                { ModalityTypes.AudioVideo, new AVModality() },
                { ModalityTypes.ApplicationSharing, new ApplicationSharingModality() },
                { ModalityTypes.ContentSharing, new ContentSharingModality() }
            };
            // The self participant has a null Contact in this stub, unlike the SDK, where it
            // carries the signed-in user's contact.
            SelfParticipant = new Participant(this, null);
        }

        /// <summary>
        /// Applies the call's keys of the client file that changed since the last read.
        /// </summary>
        internal void Apply(Dictionary<string, List<string>> now, Dictionary<string, List<string>> last, Func<string, bool> changed)
        {
            Func<string, string> value = key => LyncClient.Value(now, key);
            if (changed("call.State") && value("call.State") != null)
            {
                State = Parse<ConversationState>(value("call.State"));
                Raise(StateChanged, new ConversationStateChangedEventArgs { NewState = State });
            }
            foreach (ConversationProperty prop in s_fileProperties)
            {
                string strKey = "call." + prop;
                if (changed(strKey) && value(strKey) != null)
                {
                    Properties[prop] = prop == ConversationProperty.Inviter ? new Contact(value(strKey)) : ParseValue(value(strKey));
                    Raise(PropertyChanged, new ConversationPropertyChangedEventArgs { Property = prop });
                }
            }
            var av = (AVModality)Modalities[ModalityTypes.AudioVideo];
            foreach (string strKey in now.Keys.Where(k => k.StartsWith("av.") && k != "av.State" && changed(k)))
            {
                ModalityProperty prop = Parse<ModalityProperty>("AVModality" + strKey.Substring(3));
                av.SetProperty(prop, ParseValue(value(strKey)));
            }
            ApplyState(av, "av.State", value, changed);
            ApplyState(Modalities[ModalityTypes.ApplicationSharing], "appShare.State", value, changed);
            ApplyState(Modalities[ModalityTypes.ContentSharing], "contentShare.State", value, changed);
            if (changed("video.State") && value("video.State") != null)
            {
                av.VideoChannel.SetState(Parse<ChannelState>(value("video.State")));
            }
        }

        private static void ApplyState(Modality modality, string strKey, Func<string, string> value, Func<string, bool> changed)
        {
            if (changed(strKey) && value(strKey) != null)
            {
                modality.SetState(Parse<ModalityState>(value(strKey)));
            }
        }

        /// <summary>
        /// Makes the participants those given ("Name|uri|uri" each), raising an event for each one
        /// added or removed.
        /// </summary>
        internal void SetParticipants(List<string> specs)
        {
            foreach (string strSpec in m_participants.Keys.Except(specs).ToList())
            {
                Participant p = m_participants[strSpec];
                m_participants.Remove(strSpec);
                Raise(ParticipantRemoved, new ParticipantCollectionChangedEventArgs { Participant = p });
            }
            foreach (string strSpec in specs.Except(m_participants.Keys).ToList())
            {
                var p = new Participant(this, new Contact(strSpec));
                m_participants[strSpec] = p;
                Raise(ParticipantAdded, new ParticipantCollectionChangedEventArgs { Participant = p });
            }
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler != null)
            {
                handler(this, args);
            }
        }

        internal static T Parse<T>(string strValue)
        {
            return (T)Enum.Parse(typeof(T), strValue, true);
        }

        /// <summary>
        /// A file value as bool or int where it reads as one, else as text.
        /// </summary>
        internal static object ParseValue(string strValue)
        {
            bool b;
            int i;
            if (bool.TryParse(strValue, out b))
            {
                return b;
            }
            if (int.TryParse(strValue, out i))
            {
                return i;
            }
            return strValue;
        }
    }
}

namespace Microsoft.Lync.Model.Conversation.AudioVideo
{
    public enum ChannelState
    {
        None,
        Connecting,
        Notified,
        Send,
        Receive,
        SendReceive,
        Inactive
    }

    public enum ChannelAction
    {
        Pause,
        Resume
    }

    public class ChannelStateChangedEventArgs : EventArgs
    {
        public ChannelState NewState { get; internal set; }
    }

    public class AVModality : Modality
    {
        public event EventHandler<ModalityPropertyChangedEventArgs> AVModalityPropertyChanged;

        public VideoChannel VideoChannel { get; private set; }

        internal AVModality()
        {
            VideoChannel = new VideoChannel();
        }

        protected override void OnPropertyChanged(ModalityPropertyChangedEventArgs args)
        {
            var handler = AVModalityPropertyChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }

    /// <summary>
    /// The outgoing video channel: pausing stops sending, resuming sends again.
    /// </summary>
    public class VideoChannel
    {
        public event EventHandler<ChannelStateChangedEventArgs> StateChanged;

        public ChannelState State { get; private set; }

        private bool Sending
        {
            get { return State == ChannelState.Send || State == ChannelState.SendReceive; }
        }

        public bool CanInvoke(ChannelAction action)
        {
            return action == ChannelAction.Pause ? Sending : !Sending;
        }

        public void BeginPause(AsyncCallback callback, object state)
        {
            // The pause takes effect at once and the callback and state are ignored, whereas the
            // SDK's BeginPause completes asynchronously and then calls the callback.
            SetState(State == ChannelState.SendReceive ? ChannelState.Receive : ChannelState.Inactive);
        }

        public void BeginResume(AsyncCallback callback, object state)
        {
            // Like BeginPause, this switches the channel state at once and never calls the
            // callback, unlike the SDK's asynchronous BeginResume.
            SetState(State == ChannelState.Receive ? ChannelState.SendReceive : ChannelState.Send);
        }

        internal void SetState(ChannelState state)
        {
            State = state;
            var handler = StateChanged;
            if (handler != null)
            {
                handler(this, new ChannelStateChangedEventArgs { NewState = state });
            }
        }
    }
}

namespace Microsoft.Lync.Model.Conversation.Sharing
{
    // The client file gives only the sharing modalities' states, so the events below, which the
    // program subscribes to, are not raised by this stand-in.
#pragma warning disable 0067
    public class SharingResource
    {
        public string Name { get; internal set; }
    }

    public class ShareableContent
    {
        public string Title { get; internal set; }
    }

    public class ControllerChangedEventArgs : EventArgs
    {
        public string ControllerName { get; internal set; }
    }

    public class SharerChangedEventArgs : EventArgs
    {
        public string SharerName { get; internal set; }
    }

    public class LocalSharedResourcesChangedEventArgs : EventArgs
    {
        public IEnumerable<SharingResource> ResourceList { get; internal set; }
    }

    public class ActiveContentChangedEventArgs : EventArgs
    {
        public ShareableContent ActiveContent { get; internal set; }
    }

    public class ActivePresenterChangedEventArgs : EventArgs
    {
        public Participant ActivePresenter { get; internal set; }
    }

    public class ApplicationSharingModality : Modality
    {
        public event EventHandler<ControllerChangedEventArgs> ControllerChanged;
        public event EventHandler<LocalSharedResourcesChangedEventArgs> LocalSharedResourcesChanged;
        public event EventHandler<SharerChangedEventArgs> SharerChanged;

        internal ApplicationSharingModality()
        {
        }
    }

    public class ContentSharingModality : Modality
    {
        public event EventHandler<ActiveContentChangedEventArgs> ActiveContentChanged;
        public event EventHandler<ActivePresenterChangedEventArgs> ActivePresenterChanged;

        internal ContentSharingModality()
        {
        }
    }
#pragma warning restore 0067
}
