/*
 * Connects a running Lync client to a LyncData object built on the IPC server, passing commands
 * one way and state the other. Incoming digital and analog joins become calls on the connected
 * audio/video conversation: capture and render mute, capture and render volume, outgoing video,
 * and a press-and-hold volume ramp driven by a repeating timer. A one-shot state timer, re-armed
 * after each tick, keeps a LyncClient reference current and publishes client state, active device
 * names and the signed-in user. Acquiring a client also attaches its conversation events, whose
 * handlers copy conversation, audio/video, application-sharing and content-sharing values into
 * LyncData, seeding each from its current value when a conversation is added. Initialize must run
 * before any timer-driven behaviour works.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Crestron.Net.Utils;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Lync.Model.Conversation.Sharing;
using Microsoft.Lync.Model.Device;

namespace Crestron.UtsSlaveMgr
{
	class SlaveLync : SlaveServerBase
	{
		/// <summary>
		/// The first repeat of a held volume button waits 500 ms; OnVolTimer then drops the
		/// interval to the 100 ms ramping rate.
		/// </summary>
		private const int mc_iInitialVolTimerInterval = 500;		//ms
		private const int mc_iRampingVolTimerInterval = 100;		//ms
		private const int mc_iStateTimerQuickInterval = 5000;		//ms (check state quickly until lync client is detected.)
		private const int mc_iStateTimerSlowInterval = 10000;		//ms (check state slowly once lync client is connected.)

		/// <summary>
		/// Bounds that AdjustVol clamps the render volume to; VOLUME_STEPS only sets the first
		/// step, 65535 / 30 = 2184 by integer division.
		/// </summary>
		private const int MAX_VOLUME = 65535;
		private const int MIN_VOLUME = 0;
		private const int VOLUME_STEPS = 30;

		/// <summary>
		/// Static, so ramp start, stop and timer ticks of every SlaveLync instance are serialized
		/// through one lock; it guards m_bRampingVolUp, m_iVolStep and the timer interval.
		/// </summary>
		private static object m_volSyncObj = new object();
		private bool m_bRampingVolUp = true;
		private System.Timers.Timer m_volTimer				= null;
		private LyncClient m_LyncClient						= null;
		private Self m_Self									= null;
		/// <summary>
		/// Current ramp increment; reset to 2184 at each press and grown by AdjustVol after every
		/// applied step.
		/// </summary>
		private int m_iVolStep;

		private LyncData m_LyncData							= null;
		private System.Timers.Timer m_ClientStateTimer		= null;
		/// <summary>
		/// Last client state seen by either the poll or the StateChanged event; both compare
		/// against it to decide whether a sign-in re-initialises conversation data, and
		/// OnStateTimer uses it to choose the polling rate.
		/// </summary>
		private ClientState m_LastClientState				= ClientState.Invalid;

		public SlaveLync(IpcServer ipcServer, MainWindow mainWindow, SlaveType type) : base(ipcServer, mainWindow, type)
		{
			// Created in the constructor so m_LyncData is set before any timer or Lync event can
			// write to it.
			m_LyncData = new LyncData(ipcServer);
		}

		public override void Initialize()
		{
			// The volume timer is only configured here and is started by StartVolRamping; the
			// state timer starts at once, so the first client poll happens after 5 s.
			try
			{
				// Initialize the Volume Adjust Timer
				m_volTimer = new System.Timers.Timer(mc_iRampingVolTimerInterval);
				m_volTimer.AutoReset = true;
				m_volTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnVolTimer);

				// Setup the State timer - check ClientState at regular intervals.
				m_ClientStateTimer = new System.Timers.Timer(mc_iStateTimerQuickInterval);
				// AutoReset false makes each poll a one-shot; OnStateTimer restarts it in its
				// finally block, so a new poll is only scheduled after the previous one has
				// finished.
				m_ClientStateTimer.AutoReset = false;
				m_ClientStateTimer.Elapsed += new ElapsedEventHandler(OnStateTimer);
				m_ClientStateTimer.Start();
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on SlaveLync initialize, err={0}", ex.Message);
			}

			return;
		}

		protected override void Dispose(bool bDisposing)
		{
			// The base is disposed first; the timers are released only on an explicit dispose
			// (bDisposing true), and each field is set to null afterwards.
			base.Dispose(bDisposing);
			try
			{
				if (bDisposing && (m_ClientStateTimer != null))
				{
					m_ClientStateTimer.Dispose();
					m_ClientStateTimer.Close();
					m_ClientStateTimer = null;
				}
				if (bDisposing && (m_volTimer != null))
				{
					m_volTimer.Dispose();
					m_volTimer = null;
				}
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on SlaveLync Dispose, err={0}", ex.Message);
			}
			return;
		}

		/// <summary>
		/// Each join is treated as a button: mute and video actions fire only on a value of 1
		/// (press) and ignore release, while hardbuttons 3 and 4 ramp volume up or down while held
		/// and stop on any other value. Joins not listed are ignored.
		/// </summary>
		public override void SendDigital(int iJoin, int iValue)
		{
			Digital sigDigital = (Digital)iJoin;
			switch (sigDigital)
			{
				case Digital.HDCS_Lync_AV_Capture_Mute:
					if (1 == iValue)
					{
						DbgTrace.TraceVerbose("SlaveLync REC - Capture Mute ON");
						this.DoMute();
					}
					break;
				case Digital.HDCS_Lync_AV_Capture_Mute_OFF:
					if (1 == iValue)
					{
						DbgTrace.TraceVerbose("SlaveLync REC - Capture Mute OFF");
						this.DoUnMute();
					}
					break;
				case Digital.HDCS_Lync_AV_Render_Mute:
					if (1 == iValue)
					{
						DbgTrace.TraceVerbose("SlaveLync REC - Render Mute ON");
						this.SetRenderMute(true);
					}
					break;
				case Digital.HDCS_Lync_AV_Render_Mute_OFF:
					if (1 == iValue)
					{
						DbgTrace.TraceVerbose("SlaveLync REC - Render Mute OFF");
						this.SetRenderMute(false);
					}
					break;
				case Digital.HDCS_Lync_AV_OutgoingVideo_Enabled:
					if (1 == iValue)
					{
						DbgTrace.TraceVerbose("SlaveLync REC - Outgoing Video ON");
						this.SetOutgoingVideo(true);
					}
					break;
				case Digital.HDCS_Lync_AV_OutgoingVideo_Disabled:
					if (1 == iValue)
					{
						DbgTrace.TraceVerbose("SlaveLync REC - Outgoing Video OFF");
						this.SetOutgoingVideo(false);
					}
					break;
				// The toggle reads the current self-mute flag of the active call and requests the
				// opposite.
				case Digital.System_Hardbutton_2:
					if (iValue == 1)
					{
						this.ToggleMicMute();
					}
					break;
				case Digital.System_Hardbutton_3:
					if (iValue == 1)
					{
						this.StartVolRamping(true);
					}
					else
					{
						this.StopVolRamping();
					}
					break;
				case Digital.System_Hardbutton_4:
					if (iValue == 1)
					{
						this.StartVolRamping(false);
					}
					else
					{
						this.StopVolRamping();
					}
					break;
			}

			return;
		}

		/// <summary>
		/// The cast to UInt16 keeps the low 16 bits in an unchecked context, so for example 65536
		/// becomes 0 and -1 becomes 65535 before being passed on as an int.
		/// </summary>
		public override void SendAnalog(int iJoin, int iValue)
		{
			Analog sigAnalog = (Analog)iJoin;
			UInt16 u16Val = (UInt16)iValue;
			switch (sigAnalog)
			{
				case Analog.HDCS_Lync_AV_Capture_Volume:
					DbgTrace.TraceVerbose("SlaveLync REC - Set Capture Volume: {0}", u16Val);
					this.SetCaptureVolume(u16Val);
					break;
				case Analog.HDCS_Lync_AV_Render_Volume:
					DbgTrace.TraceVerbose("SlaveLync REC - Set Render Volume: {0}", u16Val);
					this.SetRenderVolume(u16Val);
					break;
			}

			return;
		}

		public override void SendSerial(int iJoin, string str)
		{
		}

		/// <summary>
		/// Applies one step at once so a short press still changes the volume, then arms the timer
		/// with the longer initial delay for repeats. The step is reset to 2184 on every press, so
		/// each hold starts slow. If Initialize has not run, m_volTimer is null; the step is still
		/// applied and the resulting exception is logged.
		/// </summary>
		private void StartVolRamping(bool bIncr)
		{
			try
			{
				lock (SlaveLync.m_volSyncObj)
				{
					m_bRampingVolUp = bIncr;
					m_iVolStep = (MAX_VOLUME/VOLUME_STEPS);
					this.AdjustVol();
					m_volTimer.Interval = mc_iInitialVolTimerInterval;
					m_volTimer.Start();
				}
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on StartVolRamping, err={0}", ex.Message);
			}
			return;
		}

		/// <summary>
		/// Stopping under the same lock as OnVolTimer means no tick is mid-adjustment while the
		/// timer is stopped, though a tick already raised may still run once it gets the lock.
		/// </summary>
		private void StopVolRamping()
		{
			try
			{
				lock (SlaveLync.m_volSyncObj)
				{
					m_volTimer.Stop();
				}
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on StopVolRamping, err={0}", ex.Message);
			}
			return;
		}

		/// <summary>
		/// Runs on a thread-pool thread for each tick. The first tick after a press arrives after
		/// 500 ms; it switches the interval to 100 ms, so the ramp continues at that rate until
		/// StopVolRamping.
		/// </summary>
		private void OnVolTimer(object sender, ElapsedEventArgs e)
		{
			try
			{
				lock (SlaveLync.m_volSyncObj)
				{
					this.AdjustVol();
					// Comparing against the initial interval makes the switch happen once per
					// press; later ticks leave 100 ms in place.
					if (m_volTimer.Interval == mc_iInitialVolTimerInterval)
						m_volTimer.Interval = mc_iRampingVolTimerInterval;
				}
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on OnVolTimer, err={0}", ex.Message);
			}
			return;
		}

		/// <summary>
		/// Reads the render volume live from the active conversation instead of a cached value, so
		/// changes made elsewhere are the starting point of the next step. Nothing happens when
		/// there is no active conversation or its audio/video modality is not connected, and the
		/// step then does not grow.
		/// </summary>
		private void AdjustVol()
		{
			try
			{
				Conversation conversation = this.GetActiveConversation();
				if (null != conversation)
				{
					IDictionary<ModalityTypes, Modality> dictionary = conversation.Modalities;
					Modality modality = dictionary[ModalityTypes.AudioVideo];

					int volume = 0;			// Volume integer value (0-65535)
					if (modality.State == ModalityState.Connected)
					{
						volume = (int)((IDictionary<ModalityProperty, object>)modality.Properties)[ModalityProperty.AVModalityAudioRenderVolume];

						// Example ramping up from 30000: the first step gives 32184, then the step
						// becomes 2708 (2184 * 1.24 truncated) for 34892, then 3357 for 38249,
						// then 4162, and so on until clamped at 65535.
						if (m_bRampingVolUp == true)
						{
							volume += m_iVolStep;
							volume = Math.Min(volume, MAX_VOLUME);
						}
						else
						{
							volume -= m_iVolStep;
							volume = Math.Max(volume, MIN_VOLUME);
						}

						// Simulate exponential adjustment, up to the full range
						m_iVolStep = Math.Min((int)(m_iVolStep * 1.24), MAX_VOLUME);

						DbgTrace.TraceVerbose("Setting volume: {0}", volume);

						// The set is asynchronous with no callback, so its completion or failure
						// is not observed here; the next step reads back whatever value the
						// modality then reports.
						modality.BeginSetProperty(ModalityProperty.AVModalityAudioRenderVolume, volume, null, null); //no state needed
					}
				}
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on AdjustVol, err={0}", ex.Message);
			}
			return;
		}

		/// <summary>
		/// With no connected call GetCurrentMuteStatus returns false, so this calls DoMute, which
		/// also does nothing without an active conversation.
		/// </summary>
		private void ToggleMicMute()
		{
			if (this.GetCurrentMuteStatus() == true)
				this.DoUnMute();
			else
				this.DoMute();
		}

		/// <summary>
		/// Re-acquires the client only when none is held or the held one reports Invalid or
		/// Uninitialized, so the handlers below are attached once per client object. Exceptions are
		/// swallowed; if GetClient throws, m_LyncClient stays null and callers treat that as no
		/// client.
		/// </summary>
		private void UpdateLyncClient()
		{
			try
			{
				if (m_LyncClient != null)
				{
					// release the old Lync client if disconnected.
					if ((m_LyncClient.State == ClientState.Invalid) || (m_LyncClient.State == ClientState.Uninitialized))
					{
						m_LyncClient = null;
					}
				}

				if (m_LyncClient == null)
				{
					m_LyncClient = LyncClient.GetClient(false);

					// connect to appropriate event handlers
					m_LyncClient.StateChanged += new EventHandler<ClientStateChangedEventArgs>(LyncClient_StateChanged);
					m_LyncClient.ConversationManager.ConversationAdded += new EventHandler<ConversationManagerEventArgs>(LyncClient_ConversationAdded);
					m_LyncClient.ConversationManager.ConversationRemoved += new EventHandler<ConversationManagerEventArgs>(LyncClient_ConversationRemoved);
				}
			}
			catch (Exception)
			{}
			return;
		}

		/// <summary>
		/// Takes the self-muted flag from the last conversation, in enumeration order, whose
		/// audio/video modality is connected; false when none is. Any exception, including when no
		/// client is held, is logged and the value found so far is returned.
		/// </summary>
		private bool GetCurrentMuteStatus()
		{
			bool bStatus = false;
			this.UpdateLyncClient();

			try
			{
				foreach (Conversation c in m_LyncClient.ConversationManager.Conversations)
				{
					IDictionary<ModalityTypes, Modality> dictionary = c.Modalities;
					Modality avModality = dictionary[ModalityTypes.AudioVideo];

					if (avModality.State == ModalityState.Connected)
					{
						bStatus = (bool)((IDictionary<ModalityProperty, object>)avModality.Properties)[ModalityProperty.AVModalitySelfMuted];
					}
				}
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on GetCurrentMuteStatus, err={0}", ex.Message);
			}
			return bStatus;
		}

		/// <summary>
		/// Returns the last conversation in enumeration order whose audio/video modality is
		/// connected, or null when there is no client, no such conversation, or an exception is
		/// thrown and logged. Every control method goes through here, so each call also refreshes
		/// the client reference.
		/// </summary>
		private Conversation GetActiveConversation()
		{
			Conversation conversation = null;
			this.UpdateLyncClient();

			try
			{
				if (null != m_LyncClient)
				{
					foreach (Conversation c in m_LyncClient.ConversationManager.Conversations)
					{
						IDictionary<ModalityTypes, Modality> dictionary = c.Modalities;
						Modality avModality = dictionary[ModalityTypes.AudioVideo];

						if (avModality.State == ModalityState.Connected)
						{
							conversation = c;
						}
					}
				}
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on GetActiveConversation, err={0}", ex.Message);
			}
			return conversation;
		}

		/// <summary>
		/// Mutes through the self participant; like the other setters it is asynchronous and does
		/// nothing without an active conversation.
		/// </summary>
		private void DoMute()
		{
			Conversation conversation = this.GetActiveConversation();
			if (null != conversation)
			{
				conversation.SelfParticipant.BeginSetMute(true, null, null);
			}
		}

		/// <summary>
		/// Unmuting clears the self-muted modality property, and only when the modality currently
		/// allows SetModalityProperty; otherwise the request is dropped without any log.
		/// </summary>
		private void DoUnMute()
		{
			Conversation conversation = this.GetActiveConversation();
			if (null != conversation)
			{
				IDictionary<ModalityTypes, Modality> dictionary = conversation.Modalities;
				Modality avModality = dictionary[ModalityTypes.AudioVideo];

				bool bResult = avModality.CanInvoke(ModalityAction.SetModalityProperty);
				if (bResult)
				{
					avModality.BeginSetProperty(ModalityProperty.AVModalitySelfMuted, false, null, null);
				}
			}
		}

		/// <summary>
		/// Uses the same SetModalityProperty guard as DoUnMute before writing the render-mute flag.
		/// </summary>
		private void SetRenderMute(bool bMute)
		{
			Conversation conversation = this.GetActiveConversation();
			if (null != conversation)
			{
				IDictionary<ModalityTypes, Modality> dictionary = conversation.Modalities;
				Modality avModality = dictionary[ModalityTypes.AudioVideo];

				bool bResult = avModality.CanInvoke(ModalityAction.SetModalityProperty);
				if (bResult)
				{
					avModality.BeginSetProperty(ModalityProperty.AVModalityAudioRenderMute, bMute, null, null);
				}
			}
		}

		/// <summary>
		/// Receives the analog value as delivered, 0 to 65535 after the UInt16 cast in SendAnalog;
		/// no clamping or scaling happens here.
		/// </summary>
		private void SetRenderVolume(int nValue)
		{
			Conversation conversation = this.GetActiveConversation();
			if (null != conversation)
			{
				IDictionary<ModalityTypes, Modality> dictionary = conversation.Modalities;
				Modality avModality = dictionary[ModalityTypes.AudioVideo];

				bool bResult = avModality.CanInvoke(ModalityAction.SetModalityProperty);
				if (bResult)
				{
					DbgTrace.TraceVerbose("Setting AVModalityAudioRenderVolume property to {0}", nValue);
					avModality.BeginSetProperty(ModalityProperty.AVModalityAudioRenderVolume, nValue, null, null);
				}
			}
		}

		/// <summary>
		/// Writes the capture volume with the same guard and value range as SetRenderVolume.
		/// </summary>
		private void SetCaptureVolume(int nValue)
		{
			Conversation conversation = this.GetActiveConversation();
			if (null != conversation)
			{
				IDictionary<ModalityTypes, Modality> dictionary = conversation.Modalities;
				Modality avModality = dictionary[ModalityTypes.AudioVideo];

				bool bResult = avModality.CanInvoke(ModalityAction.SetModalityProperty);
				if (bResult)
				{
					avModality.BeginSetProperty(ModalityProperty.AVModalityAudioCaptureVolume, nValue, null, null);
				}
			}
		}

		/// <summary>
		/// Outgoing video counts as on when the channel state is Send or SendReceive. Disabling
		/// pauses only an active channel and enabling resumes only an inactive one, each only when
		/// the channel allows that action, so repeating the same request does nothing.
		/// </summary>
		private void SetOutgoingVideo(bool bEnabled)
		{
			Conversation conversation = this.GetActiveConversation();
			if (null != conversation)
			{
				IDictionary<ModalityTypes, Modality> dictionary = conversation.Modalities;
				AVModality avModality = (AVModality)dictionary[ModalityTypes.AudioVideo];

				VideoChannel videoChannel = avModality.VideoChannel;
				bool bIsActive = false;
				if ((videoChannel.State == ChannelState.Send) || (videoChannel.State == ChannelState.SendReceive))
				{
					bIsActive = true;
				}

				// pause the video if requested to disable, and the video is active.
				if ((bIsActive == true) && (bEnabled == false) && (videoChannel.CanInvoke(ChannelAction.Pause) == true))
				{
					videoChannel.BeginPause(null, ChannelState.Receive);
				}

				// resume the video if enabled and it was not active
				if (bIsActive == false)
				{
					if ((bEnabled == true) && (videoChannel.CanInvoke(ChannelAction.Resume) == true))
					{
						videoChannel.BeginResume(null, ChannelState.SendReceive);
					}
				}
			}
		}

		/// <summary>
		/// Polls once, then picks the next interval: 5 s while the last state is Invalid (also the
		/// case when no client is held), 10 s otherwise. The finally block re-arms the one-shot
		/// timer even when the poll throws.
		/// </summary>
		private void OnStateTimer(object sender, ElapsedEventArgs e)
		{
			try
			{
				UpdateClientState();
				if (ClientState.Invalid == m_LastClientState)
				{
					m_ClientStateTimer.Interval = mc_iStateTimerQuickInterval;
				}
				else
				{
					m_ClientStateTimer.Interval = mc_iStateTimerSlowInterval;
				}
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on OnStateTimer, err={0}", ex.Message);
			}
			finally
			{
				m_ClientStateTimer.Start();
			}
		}

		/// <summary>
		/// Refreshes the client and publishes its state, the names of the active audio and video
		/// devices, and the current user. With no client, both the published and the last state
		/// become Invalid, which puts the poll back on the quick interval.
		/// </summary>
		private void UpdateClientState()
		{
			try
			{
				this.UpdateLyncClient();

				if (m_LyncClient != null)
				{
					// ClientState is published on every poll, even when it has not changed.
					m_LyncData.ClientState = m_LyncClient.State;
					// A sign-in that the poll sees before its event re-initialises the
					// conversation data here, as LyncClient_StateChanged would.
					if ((m_LyncClient.State == ClientState.SignedIn) && (m_LastClientState != ClientState.SignedIn))
					{
						m_LyncData.InitConversationData();
					}
					m_LastClientState = m_LyncClient.State;

					// Update any other properties that need to be shared.
					if (m_LyncClient.DeviceManager.AudioDevices.Count() > 0)
					{
						if (m_LyncClient.DeviceManager.ActiveAudioDevice != null)
						{
							m_LyncData.AudioDevice = m_LyncClient.DeviceManager.ActiveAudioDevice.Name;
						}
					}

					if (m_LyncClient.DeviceManager.VideoDevices.Count() > 0)
					{
						if (m_LyncClient.DeviceManager.ActiveVideoDevice != null)
						{
							m_LyncData.VideoDevice = m_LyncClient.DeviceManager.ActiveVideoDevice.Name;
						}
					}
				}
				else
				{
					m_LyncData.ClientState = ClientState.Invalid;
					m_LastClientState = ClientState.Invalid;
				}

				// Called on every poll whether or not a client exists, so user name and presence
				// fall back to None when the client is gone.
				CheckCurrentUser();
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on UpdateClientState, err={0}", ex.Message);
			}
		}

		/// <summary>
		/// Publishes the new state and refreshes the user right away instead of waiting up to 10 s
		/// for the next poll.
		/// </summary>
		private void LyncClient_StateChanged(object sender, ClientStateChangedEventArgs e)
		{
			try
			{
				// Events that repeat the last known state, including one already seen by the poll
				// (which then re-initialises the conversation data itself), are ignored.
				if (m_LastClientState != e.NewState)
				{
					if (e.NewState == ClientState.SignedIn)
					{
						m_LyncData.InitConversationData();
					}

					// Update state.
					m_LyncData.ClientState = e.NewState;
					CheckCurrentUser();
					// Recorded last, so the poll compares against a state this handler has already
					// fully handled.
					m_LastClientState = e.NewState;
				}
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on LyncClient_StateChanged, err={0}", ex.Message);
			}
			return;
		}

		/// <summary>
		/// Attaches change handlers to the conversation and its three sharing modalities, then
		/// seeds LyncData from their current values, because the change events only report later
		/// changes. Each property read is guarded on its own, but an exception while getting or
		/// subscribing a modality is logged and skips the rest of the method, leaving later
		/// modalities without handlers or initial values.
		/// </summary>
		private void LyncClient_ConversationAdded(object sender, ConversationManagerEventArgs e)
		{
			try
			{
				// add state change handler in case this conversation window was already up.
				Conversation conv = e.Conversation;
				conv.StateChanged += new EventHandler<ConversationStateChangedEventArgs>(Conversation_StateChanged);
				conv.PropertyChanged += new EventHandler<ConversationPropertyChangedEventArgs>(Conversation_PropertyChanged);
				conv.ParticipantAdded += new EventHandler<ParticipantCollectionChangedEventArgs>(Conversation_ParticipantsChanged);
				conv.ParticipantRemoved += new EventHandler<ParticipantCollectionChangedEventArgs>(Conversation_ParticipantsChanged);

				// update the conversation state on this first event
				m_LyncData.ConversationState = conv.State;

				// Update all the conversation properties
				GetConversationProperty(conv, ConversationProperty.Subject);
				GetConversationProperty(conv, ConversationProperty.Importance);
				GetConversationProperty(conv, ConversationProperty.Inviter);
				GetConversationProperty(conv, ConversationProperty.JoinDialogCompleted);
				// Participants is requested but GetConversationProperty does nothing for it; the
				// list is built only when a participant is added or removed.
				GetConversationProperty(conv, ConversationProperty.Participants);

				// Get Ref to AV Modality, add event handlers and init properties
				AVModality avMod = GetAVModality(conv) as AVModality;
				avMod.ModalityStateChanged += new EventHandler<ModalityStateChangedEventArgs>(AVModality_StateChanged);
				avMod.AVModalityPropertyChanged += new EventHandler<ModalityPropertyChangedEventArgs>(AVModality_PropertyChanged);

				VideoChannel vidChannel = avMod.VideoChannel;
				// A missing video channel leaves AVOutgoingVideoOn unchanged.
				if (null != vidChannel)
				{
					vidChannel.StateChanged += new EventHandler<ChannelStateChangedEventArgs>(VideoChannel_StateChanged);
					m_LyncData.AVOutgoingVideoOn = ((vidChannel.State == ChannelState.Send) || (vidChannel.State == ChannelState.SendReceive));
				}

				m_LyncData.AVModalityState = avMod.State;
				// Each read is skipped when the modality does not hold that property yet, and a
				// failed cast is logged without affecting the next read.
				GetAVModalityProperty(avMod, ModalityProperty.AVModalityAudioRenderVolume);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalityAudioRenderMute);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalityAudioCaptureVolume);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalitySelfMuted);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalityCanCallAComputer);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalityCanCallATelephone);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalityAudioDeviceURI);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalityIsAutoAcceptEnabled);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalitySelfNetworkQuality);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalitySelfBandwidthQuality);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalityAudioDeviceQuality);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalityVideoNetworkQuality);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalityVideoBandwidthQuality);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalityVideoDeviceQuality);
				GetAVModalityProperty(avMod, ModalityProperty.AVModalityIsEmergencyCall);

				// Get Ref to ApplicationSharing Modality, add event handlers and init properties
				ApplicationSharingModality appShareMod = GetAppShareModality(conv) as ApplicationSharingModality;
				appShareMod.ModalityStateChanged += new EventHandler<ModalityStateChangedEventArgs>(AppShareModality_StateChanged);
				appShareMod.ControllerChanged += new EventHandler<ControllerChangedEventArgs>(AppShareModality_ControllerChanged);
				appShareMod.LocalSharedResourcesChanged += new EventHandler<LocalSharedResourcesChangedEventArgs>(AppShareModality_LocalSharedResourcesChanged);
				appShareMod.SharerChanged += new EventHandler<SharerChangedEventArgs>(AppShareModality_SharerChanged);

				m_LyncData.AppShareModalityState = appShareMod.State;

				// Get Ref to ContentSharing Modality, add event handlers and init properties
				ContentSharingModality contentShareMod = GetContentShareModality(conv) as ContentSharingModality;
				contentShareMod.ModalityStateChanged += new EventHandler<ModalityStateChangedEventArgs>(ContentShareModality_StateChanged);
				contentShareMod.ActiveContentChanged += new EventHandler<ActiveContentChangedEventArgs>(ContentShareModality_ActiveContentChanged);
				contentShareMod.ActivePresenterChanged += new EventHandler<ActivePresenterChangedEventArgs>(ContentShareModality_ActivePresenterChanged);

				m_LyncData.ContentShareModalityState = contentShareMod.State;

			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on LyncClient_ConversationAdded, err={0}", ex.Message);
			}
			return;
		}

		/// <summary>
		/// Resets all conversation data on every removal, without checking whether other
		/// conversations remain.
		/// </summary>
		private void LyncClient_ConversationRemoved(object sender, ConversationManagerEventArgs e)
		{
			try
			{
				// Check that no more conversations are in progress
				m_LyncData.ResetConversationData();
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("LyncClient_ConversationRemoved, err={0}", ex.Message);
			}
			return;
		}

		/// <summary>
		/// Shared by the initial seeding and by Conversation_PropertyChanged. Each case casts the
		/// stored object to its expected type; a wrong type or missing key throws and is logged,
		/// leaving the earlier value in LyncData. Properties without a case are ignored.
		/// </summary>
		private void GetConversationProperty(Conversation conv, ConversationProperty prop)
		{
			try
			{
				switch (prop)
				{
					case Microsoft.Lync.Model.Conversation.ConversationProperty.Subject:
						// cast to a string
						m_LyncData.ConversationSubject = conv.Properties[Microsoft.Lync.Model.Conversation.ConversationProperty.Subject].ToString();
						break;
					case Microsoft.Lync.Model.Conversation.ConversationProperty.Importance:
						// cast to an int
						m_LyncData.ConversationImportance = (int)conv.Properties[Microsoft.Lync.Model.Conversation.ConversationProperty.Importance];
						break;
					case Microsoft.Lync.Model.Conversation.ConversationProperty.Inviter:
						// cast to a Microsoft.Lync.Model.Contact
						Contact contact = (Contact)conv.Properties[Microsoft.Lync.Model.Conversation.ConversationProperty.Inviter];
						// A null inviter leaves the previously published inviter name in place.
						if (contact != null)
						{
							m_LyncData.ConversationInviter = contact.GetContactInformation(ContactInformationType.DisplayName).ToString();
						}
						break;
					case Microsoft.Lync.Model.Conversation.ConversationProperty.JoinDialogCompleted:
						// cast to a bool
						m_LyncData.ConversationJoinDialogCompleted = (bool)conv.Properties[Microsoft.Lync.Model.Conversation.ConversationProperty.JoinDialogCompleted];
						break;

					case Microsoft.Lync.Model.Conversation.ConversationProperty.Participants:
						// dont need to do anything here ...
						break;
				}
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on GetConversationProperty, err={0}", ex.Message);
			}
			return;
		}

		/// <summary>
		/// Routes every property change through the same switch used for seeding.
		/// </summary>
		private void Conversation_PropertyChanged(object sender, ConversationPropertyChangedEventArgs e)
		{
			this.GetConversationProperty(sender as Conversation, e.Property);
		}

		private void Conversation_StateChanged(object sender, ConversationStateChangedEventArgs e)
		{
			m_LyncData.ConversationState = e.NewState;
		}

		/// <summary>
		/// Rebuilds the whole list from the conversation's current participants on both add and
		/// remove, so it reflects the present set. Participants without a contact are neither
		/// listed nor counted. Each listed participant becomes its display name, a bar, each
		/// endpoint URI followed by a bar, then a semicolon; two participants give A|u1|u2|;B|u3|;
		/// with a count of 2.
		/// </summary>
		private void Conversation_ParticipantsChanged(object sender, ParticipantCollectionChangedEventArgs e)
		{
			try
			{
				Conversation conv = sender as Conversation;
				string partList = "";
				int partCount = 0;
				List<object> endpoints;

				foreach (Participant p in conv.Participants)
				{
					if (p.Contact != null)
					{
						++partCount;
						partList += p.Contact.GetContactInformation(ContactInformationType.DisplayName);
						partList += "|";
						endpoints = (List<object>)p.Contact.GetContactInformation(ContactInformationType.AllEndpoints);
						foreach (object endpoint in endpoints)
						{
							ContactEndpoint cp = endpoint as ContactEndpoint;
							partList += cp.Uri.ToString();
							partList += "|";
						}

						partList += ";";
					}
				}

				m_LyncData.ParticipantList = partList;
				m_LyncData.ConversationNumParticipants = partCount;
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on Conversation_ParticipantsChanged, err={0}", ex.Message);
			}
			return;
		}

		private Modality GetAVModality(Conversation conv)
		{
			IDictionary<ModalityTypes, Modality> dictionary = conv.Modalities;
			return dictionary[ModalityTypes.AudioVideo];
		}

		private Modality GetAppShareModality(Conversation conv)
		{
			IDictionary<ModalityTypes, Modality> dictionary = conv.Modalities;
			return dictionary[ModalityTypes.ApplicationSharing];
		}

		private Modality GetContentShareModality(Conversation conv)
		{
			IDictionary<ModalityTypes, Modality> dictionary = conv.Modalities;
			return dictionary[ModalityTypes.ContentSharing];
		}

		private Modality GetIMModality(Conversation conv)
		{
			IDictionary<ModalityTypes, Modality> dictionary = conv.Modalities;
			return dictionary[ModalityTypes.InstantMessage];
		}

		/// <summary>
		/// Returns early when the modality does not yet hold the property, so absent values leave
		/// LyncData unchanged. Used both for seeding in LyncClient_ConversationAdded and for every
		/// AVModalityPropertyChanged event; properties without a case are ignored.
		/// </summary>
		private void GetAVModalityProperty(Modality mod, ModalityProperty prop)
		{
			try
			{
				if (!(mod.Properties).ContainsKey(prop)) return;

				switch (prop)
				{
					case ModalityProperty.AVModalityAudioRenderMute:
						m_LyncData.AVAudioRenderMute = (bool)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalityAudioRenderVolume:
						m_LyncData.AVAudioRenderVolume = (int)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalityAudioCaptureVolume:
						m_LyncData.AVAudioCaptureVolume = (int)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalitySelfMuted:
						m_LyncData.AVAudioCaptureMute = (bool)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalityAudioDeviceURI:
						m_LyncData.AVAudioDeviceURI = mod.Properties[prop].ToString();
						break;
					case ModalityProperty.AVModalityCanCallAComputer:
						m_LyncData.AVCanCallComputer = (bool)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalityCanCallATelephone:
						m_LyncData.AVCanCallTelephone = (bool)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalityIsEmergencyCall:
						m_LyncData.AVIsEmergencyCall = (bool)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalitySelfNetworkQuality:
						m_LyncData.AVAudioNetworkQuality = (int)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalitySelfBandwidthQuality:
						m_LyncData.AVAudioBandwidthQuality = (int)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalityAudioDeviceQuality:
						m_LyncData.AVAudioDeviceQuality = (int)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalityVideoNetworkQuality:
						m_LyncData.AVVideoNetworkQuality = (int)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalityVideoBandwidthQuality:
						m_LyncData.AVVideoBandwidthQuality = (int)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalityVideoDeviceQuality:
						m_LyncData.AVVideoDeviceQuality = (int)mod.Properties[prop];
						break;
					case ModalityProperty.AVModalityIsAutoAcceptEnabled:
						m_LyncData.AVIsAutoAccept = (bool)mod.Properties[prop];
						break;
				}
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on GetAVModalityProperty, err={0}", ex.Message);
			}
			return;
		}

		private void AVModality_StateChanged(object sender, ModalityStateChangedEventArgs e)
		{
			m_LyncData.AVModalityState = e.NewState;
		}

		private void AVModality_PropertyChanged(object sender, ModalityPropertyChangedEventArgs e)
		{
			this.GetAVModalityProperty(sender as Modality, e.Property);
		}

		/// <summary>
		/// Outgoing video is reported on for the Send and SendReceive states, the same test
		/// SetOutgoingVideo uses.
		/// </summary>
		private void VideoChannel_StateChanged(object sender, ChannelStateChangedEventArgs e)
		{
			try
			{
				m_LyncData.AVOutgoingVideoOn = ((e.NewState == ChannelState.Send) || (e.NewState == ChannelState.SendReceive));
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on VideoChannel_StateChanged, err={0}", ex.Message);
			}
			return;
		}

		private void AppShareModality_StateChanged(object sender, ModalityStateChangedEventArgs e)
		{
			try
			{
				m_LyncData.AppShareModalityState = e.NewState;
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on AppShareModality_StateChanged, err={0}", ex.Message);
			}
			return;
		}

		private void AppShareModality_ControllerChanged(object sender, ControllerChangedEventArgs e)
		{
			try
			{
				m_LyncData.AppShareController = e.ControllerName;
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on AppShareModality_ControllerChanged, err={0}", ex.Message);
			}
			return;
		}

		/// <summary>
		/// Replaces the published list with the names from the event, each followed by a semicolon:
		/// R1;R2; for two resources, an empty string for none.
		/// </summary>
		private void AppShareModality_LocalSharedResourcesChanged(object sender, LocalSharedResourcesChangedEventArgs e)
		{
			try
			{
				string resources = "";

				foreach (SharingResource res in e.ResourceList)
				{
					resources += res.Name;
					resources += ";";
				}

				m_LyncData.AppShareLocalSharedResources = resources;
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on AppShareModality_LocalSharedResourcesChanged, err={0}", ex.Message);
			}
			return;
		}

		private void AppShareModality_SharerChanged(object sender, SharerChangedEventArgs e)
		{
			m_LyncData.AppShareSharer = e.SharerName;
		}

		private void ContentShareModality_StateChanged(object sender, ModalityStateChangedEventArgs e)
		{
			m_LyncData.ContentShareModalityState = e.NewState;
		}

		private void ContentShareModality_ActiveContentChanged(object sender, ActiveContentChangedEventArgs e)
		{
			m_LyncData.ContentShareActiveContent = e.ActiveContent.Title;
		}

		/// <summary>
		/// Any failure reading the presenter's display name is logged and leaves the previously
		/// published name.
		/// </summary>
		private void ContentShareModality_ActivePresenterChanged(object sender, ActivePresenterChangedEventArgs e)
		{
			try
			{
				m_LyncData.ContentShareActivePresenter = e.ActivePresenter.Contact.GetContactInformation(ContactInformationType.DisplayName).ToString();
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on ContentShareModality_ActivePresenterChanged, err={0}", ex.Message);
			}
			return;
		}

		/// <summary>
		/// Publishes the signed-in user's display name and availability, or None for both when
		/// there is no client, the client is not signed in, or the self contact is null. m_Self is
		/// cleared only when a client exists but is not signed in.
		/// </summary>
		private void CheckCurrentUser()
		{
			try
			{
				string selfContactName = "None";
				string selfPresence = "None";

				if (null != m_LyncClient)
				{
					if (m_LyncClient.State == ClientState.SignedIn)
					{
						m_Self = m_LyncClient.Self;

						if (null != m_Self.Contact)
						{
							// After this, availability changes come through
							// Self_ContactInformationChanged instead of waiting for the next poll.
							// Each poll attaches it again, so it is detached first.
							m_Self.Contact.ContactInformationChanged -= new EventHandler<ContactInformationChangedEventArgs>(Self_ContactInformationChanged);
							m_Self.Contact.ContactInformationChanged += new EventHandler<ContactInformationChangedEventArgs>(Self_ContactInformationChanged);
							// The removal above finds the earlier delegate because delegates to
							// the same method and target compare equal, and removing one never
							// added does nothing, so at most one copy stays attached to this
							// contact.
							selfContactName = m_Self.Contact.GetContactInformation(ContactInformationType.DisplayName).ToString();
							selfPresence = m_Self.Contact.GetContactInformation(ContactInformationType.Availability).ToString();

							// events will update through the eventhandler above.
						}
					}
					else
					{
						m_Self = null;
					}
				}

				// update with the new value or with 'none'
				m_LyncData.UserName = selfContactName;
				m_LyncData.UserPresence = selfPresence;
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on CheckCurrentUser, err={0}", ex.Message);
			}
		}

		/// <summary>
		/// Only availability changes are forwarded; the user name is refreshed by the next
		/// CheckCurrentUser call. The sender is the contact whose information changed.
		/// </summary>
		private void Self_ContactInformationChanged(object sender, ContactInformationChangedEventArgs e)
		{
			try
			{
				if (e.ChangedContactInformation.Contains(ContactInformationType.Availability))
				{
					Contact cont = (Contact)sender;
					m_LyncData.UserPresence = cont.GetContactInformation(ContactInformationType.Availability).ToString();
				}
			}
			catch (Exception ex)
			{
				DbgTrace.TraceError("Exception on Self_ContactInformationChanged, err={0}", ex.Message);
			}
		}
	}
}
