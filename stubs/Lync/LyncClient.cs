// Stands in for the desktop Lync client and its SDK (Microsoft.Lync.Model). A client runs while
// the file named by the LYNC_CLIENT environment variable exists; GetClient throws otherwise, as
// the SDK does when no client runs. The file holds key=value lines ('#' starts a comment):
//   State=SignedIn                       ClientState
//   User=..., Presence=...               the signed-in user's name and availability text
//   AudioDevice=..., VideoDevice=...     the active devices
//   call.State=Active                    a call is present while this key is
//   call.Subject, call.Importance, call.Inviter, call.JoinDialogCompleted
//   call.Participant=Name|uri|uri        one line a participant
//   av.State=Connected                   the AV modality's ModalityState
//   av.<property>=value                  an AV property: ModalityProperty's name without its
//                                        "AVModality" prefix, e.g. av.AudioRenderVolume=30000
//   video.State=SendReceive              the outgoing video channel's ChannelState
//   appShare.State, contentShare.State   the sharing modalities' ModalityState
// Reading State polls the file: a key whose value changed since the last read (all keys at the
// first read) is applied and raises the event the client would raise. The program's requests (BeginSetProperty,
// BeginSetMute, BeginPause, BeginResume) change the call and raise the change events.
// While the client runs, its windows are open in the program as plain empty forms: those captioned
// "Console Screen Container", "Curtain" and "Background", and the form type
// CommunicatorMainWindowClass (FindWindow matches a class name by type name).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Device;
using Conv = Microsoft.Lync.Model.Conversation.Conversation;

namespace Microsoft.Lync.Model
{
    public enum ClientState
    {
        Invalid = -1,
        Uninitialized,
        SignedOut,
        SigningIn,
        SignedIn,
        SigningOut,
        ShuttingDown
    }

    public enum ContactInformationType
    {
        DisplayName,
        Availability,
        AllEndpoints
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        public ClientState OldState { get; internal set; }
        public ClientState NewState { get; internal set; }
    }

    public class ContactInformationChangedEventArgs : EventArgs
    {
        public IEnumerable<ContactInformationType> ChangedContactInformation { get; internal set; }
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        public Conv Conversation { get; internal set; }
    }

    public class ContactEndpoint
    {
        public string Uri { get; internal set; }
    }

    public class Contact
    {
        private readonly Dictionary<ContactInformationType, object> m_info = new Dictionary<ContactInformationType, object>();

        public event EventHandler<ContactInformationChangedEventArgs> ContactInformationChanged;

        /// <summary>
        /// A contact from "Name|uri|uri".
        /// </summary>
        internal Contact(string strSpec)
        {
            string[] parts = strSpec.Split('|');
            m_info[ContactInformationType.DisplayName] = parts[0];
            m_info[ContactInformationType.AllEndpoints] = parts.Skip(1).Select(u => (object)new ContactEndpoint { Uri = u }).ToList();
        }

        public object GetContactInformation(ContactInformationType type)
        {
            object value;
            return m_info.TryGetValue(type, out value) ? value : null;
        }

        internal void Set(ContactInformationType type, string strValue)
        {
            if (strValue == null || Equals(GetContactInformation(type), strValue))
            {
                return;
            }
            m_info[type] = strValue;
            var handler = ContactInformationChanged;
            if (handler != null)
            {
                handler(this, new ContactInformationChangedEventArgs { ChangedContactInformation = new[] { type } });
            }
        }
    }

    public class Self
    {
        public Contact Contact { get; internal set; }
    }

    public class ConversationManager
    {
        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;
        public event EventHandler<ConversationManagerEventArgs> ConversationRemoved;

        public IList<Conv> Conversations { get; private set; }

        internal ConversationManager()
        {
            Conversations = new List<Conv>();
        }

        internal void Add(Conv conv)
        {
            Conversations.Add(conv);
            Raise(ConversationAdded, conv);
        }

        internal void Remove(Conv conv)
        {
            Conversations.Remove(conv);
            Raise(ConversationRemoved, conv);
        }

        private void Raise(EventHandler<ConversationManagerEventArgs> handler, Conv conv)
        {
            if (handler != null)
            {
                handler(this, new ConversationManagerEventArgs { Conversation = conv });
            }
        }
    }

    /// <summary>
    /// The client's main window, found by its class name.
    /// </summary>
    public class CommunicatorMainWindowClass : Form
    {
    }

    public class LyncClient
    {
        private static LyncClient s_client;

        private readonly string m_strFile;
        private Dictionary<string, List<string>> m_last = new Dictionary<string, List<string>>();
        private ClientState m_state = ClientState.Uninitialized;
        private bool m_bPolling;
        private readonly List<Form> m_windows = new List<Form>();
        private Form m_uiForm;

        public event EventHandler<ClientStateChangedEventArgs> StateChanged;

        public ConversationManager ConversationManager { get; private set; }
        public DeviceManager DeviceManager { get; private set; }
        public Self Self { get; private set; }

        private LyncClient(string strFile)
        {
            m_strFile = strFile;
            ConversationManager = new ConversationManager();
            DeviceManager = new DeviceManager();
            Self = new Self { Contact = new Contact("") };
        }

        /// <summary>
        /// The running client; throws when none runs (no client file).
        /// </summary>
        public static LyncClient GetClient(bool bSideBySide)
        {
            lock (typeof(LyncClient))
            {
                string strFile = Environment.GetEnvironmentVariable("LYNC_CLIENT");
                if (strFile == null || !File.Exists(strFile))
                {
                    throw new InvalidOperationException("The Lync client is not running.");
                }
                if (s_client == null || s_client.m_state == ClientState.Invalid || s_client.m_strFile != strFile)
                {
                    s_client = new LyncClient(strFile);
                }
                s_client.ShowWindows();
                return s_client;
            }
        }

        /// <summary>
        /// Reading the state polls the client file first; Invalid once the file is gone.
        /// </summary>
        public ClientState State
        {
            get
            {
                Poll();
                return m_state;
            }
        }

        private void Poll()
        {
            lock (this)
            {
                if (m_bPolling)
                {
                    return;
                }
                m_bPolling = true;
                try
                {
                    if (!File.Exists(m_strFile))
                    {
                        SetState(ClientState.Invalid);
                        CloseWindows();
                        return;
                    }
                    var now = ReadFile(m_strFile);
                    var last = m_last;
                    m_last = now;
                    Func<string, bool> changed = key => !Values(now, key).SequenceEqual(Values(last, key));
                    Self.Contact.Set(ContactInformationType.DisplayName, Value(now, "User"));
                    Self.Contact.Set(ContactInformationType.Availability, Value(now, "Presence"));
                    DeviceManager.Set(Value(now, "AudioDevice"), Value(now, "VideoDevice"));
                    if (changed("State"))
                    {
                        SetState((ClientState)Enum.Parse(typeof(ClientState), Value(now, "State") ?? "SignedOut"));
                    }

                    Conv conv = ConversationManager.Conversations.FirstOrDefault();
                    bool bHasCall = Value(now, "call.State") != null;
                    if (conv == null && bHasCall)
                    {
                        conv = new Conv();
                        conv.Apply(now, new Dictionary<string, List<string>>(), k => true);
                        ConversationManager.Add(conv);
                        conv.SetParticipants(Values(now, "call.Participant"));
                    }
                    else if (conv != null && !bHasCall)
                    {
                        ConversationManager.Remove(conv);
                    }
                    else if (conv != null)
                    {
                        conv.Apply(now, last, changed);
                        if (changed("call.Participant"))
                        {
                            conv.SetParticipants(Values(now, "call.Participant"));
                        }
                    }
                }
                finally
                {
                    m_bPolling = false;
                }
            }
        }

        /// <summary>
        /// Opens the client's windows, unless they are open, on the UI thread of the program's
        /// first open form.
        /// </summary>
        private void ShowWindows()
        {
            lock (m_windows)
            {
                Form uiForm = Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (uiForm == null || (m_windows.Count > 0 && !m_windows.Any(w => w.IsDisposed)))
                {
                    return;
                }
                m_uiForm = uiForm;
                m_windows.Clear();
                m_windows.AddRange(new[] { new Form { Text = "Console Screen Container" }, new CommunicatorMainWindowClass(),
                    new Form { Text = "Curtain" }, new Form { Text = "Background" } });
                Form[] windows = m_windows.ToArray();
                uiForm.BeginInvoke(new Action(() => Array.ForEach(windows, w => w.Show())));
            }
        }

        private void CloseWindows()
        {
            lock (m_windows)
            {
                Form[] windows = m_windows.ToArray();
                m_windows.Clear();
                if (windows.Length > 0 && !m_uiForm.IsDisposed)
                {
                    m_uiForm.BeginInvoke(new Action(() => Array.ForEach(windows, w => w.Close())));
                }
            }
        }

        private void SetState(ClientState state)
        {
            if (m_state == state)
            {
                return;
            }
            var args = new ClientStateChangedEventArgs { OldState = m_state, NewState = state };
            m_state = state;
            var handler = StateChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private static Dictionary<string, List<string>> ReadFile(string strFile)
        {
            var values = new Dictionary<string, List<string>>();
            foreach (string strLine in File.ReadAllLines(strFile))
            {
                int i = strLine.IndexOf('=');
                if (strLine.TrimStart().StartsWith("#") || i < 0)
                {
                    continue;
                }
                string strKey = strLine.Substring(0, i).Trim();
                if (!values.ContainsKey(strKey))
                {
                    values[strKey] = new List<string>();
                }
                values[strKey].Add(strLine.Substring(i + 1).Trim());
            }
            return values;
        }

        internal static List<string> Values(Dictionary<string, List<string>> values, string strKey)
        {
            List<string> list;
            return values.TryGetValue(strKey, out list) ? list : new List<string>();
        }

        internal static string Value(Dictionary<string, List<string>> values, string strKey)
        {
            return Values(values, strKey).LastOrDefault();
        }
    }
}

namespace Microsoft.Lync.Model.Device
{
    public class Device
    {
        public string Name { get; internal set; }
    }

    public class DeviceManager
    {
        public IList<Device> AudioDevices { get; private set; }
        public IList<Device> VideoDevices { get; private set; }
        public Device ActiveAudioDevice { get; private set; }
        public Device ActiveVideoDevice { get; private set; }

        internal DeviceManager()
        {
            AudioDevices = new List<Device>();
            VideoDevices = new List<Device>();
        }

        internal void Set(string strAudio, string strVideo)
        {
            ActiveAudioDevice = strAudio == null ? null : new Device { Name = strAudio };
            ActiveVideoDevice = strVideo == null ? null : new Device { Name = strVideo };
            AudioDevices = ActiveAudioDevice == null ? new List<Device>() : new List<Device> { ActiveAudioDevice };
            VideoDevices = ActiveVideoDevice == null ? new List<Device>() : new List<Device> { ActiveVideoDevice };
        }
    }
}
