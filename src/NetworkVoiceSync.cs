/*
 * Keeps voice lines identical across a Photon room. The authority (the host) picks the clips and
 * broadcasts commands that carry a start timestamp, and clients play them at the matching offset.
 * Tick drives a handshake: clients send Hello to the master, and the host answers with State,
 * holding its session, pack fingerprint, flags and enabled monster ids. Clients apply a command
 * only if VoiceProtocol.AuthorizedSender admits its sender against masterId, its session and
 * fingerprint match, and received.Accept admits its sequence. Commands whose view or actor is not
 * ready wait in pending. RefreshContext wipes all of this whenever the room or the master changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RussianMemeMonsterSounds
{
    internal sealed class NetworkVoiceSync : IOnEventCallback, IDisposable
    {
        private readonly Plugin plugin;
        /// <summary>
        /// Per-view sequence filter for incoming commands.
        /// </summary>
        private readonly VoiceSequenceTracker received = new VoiceSequenceTracker();
        /// <summary>
        /// Unapplied commands keyed by view id. A newer command for the same view replaces the
        /// older one.
        /// </summary>
        private readonly Dictionary<int, PendingVoice> pending = new Dictionary<int, PendingVoice>();
        /// <summary>
        /// The host's commands that are still playing, replayed to a late joiner on Hello and
        /// pruned in Tick.
        /// </summary>
        private readonly Dictionary<int, VoiceCommand> active = new Dictionary<int, VoiceCommand>();
        /// <summary>
        /// Up to 32 raw commands that arrived before State, replayed once State is accepted.
        /// </summary>
        private readonly List<object[]> beforeState = new List<object[]>();
        private readonly HashSet<string> enabledMonsters = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Compared by reference to detect a change of room.
        /// </summary>
        private object room;
        private int masterId;
        /// <summary>
        /// This side's random session id. remoteSession is the host's, and 0 until State arrives.
        /// </summary>
        private int session;
        private int remoteSession;
        private int sequence;
        /// <summary>
        /// Bit 1 means mod enabled, 2 means replace ambient and 4 means replace actions, as built
        /// by Flags.
        /// </summary>
        private int remoteFlags;
        private bool authorityKnown;
        private bool warnedMismatch;
        private bool warnedMissingHost;
        private float nextHandshake;
        private float joinedAt;
        private string lastSettings;
        /// <summary>
        /// The .ogg and .wav files under Pack/audio, set before any clip is loaded.
        /// </summary>
        internal string[] AudioFiles = new string[0];

        internal NetworkVoiceSync(Plugin owner)
        {
            plugin = owner;
            PhotonNetwork.AddCallbackTarget(this);
        }

        /// <summary>
        /// False in offline mode even though InRoom may be true there.
        /// </summary>
        internal bool Online { get { return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode; } }
        internal bool IsAuthority
        {
            get { return VoiceProtocol.IsAuthority(PhotonNetwork.InRoom, PhotonNetwork.OfflineMode, PhotonNetwork.IsMasterClient); }
        }
        /// <summary>
        /// Milliseconds: the server clock when online, otherwise local realtime. Start timestamps
        /// are compared on this one clock.
        /// </summary>
        internal int Timestamp { get { return Online ? PhotonNetwork.ServerTimestamp : (int)(Time.realtimeSinceStartupAsDouble * 1000d); } }

        /// <summary>
        /// A client needs a known host, the monster enabled at the host, and the host's flags. With
        /// remoteFlags 5, random gives 5 &amp; 2 = 0 and false; attack gives 5 &amp; 4 and true.
        /// </summary>
        internal bool CanReplace(MemeVoiceActor actor, string category)
        {
            if (Online && actor.ViewId <= 0) return false;
            if (IsAuthority) return category == "random" ? plugin.ReplaceAmbient.Value : plugin.ReplaceActions.Value;
            return authorityKnown && enabledMonsters.Contains(actor.Runtime.Definition.id) && (remoteFlags & 1) != 0
                && ((remoteFlags & (category == "random" ? 2 : 4)) != 0);
        }

        /// <summary>
        /// Call every frame. The host sends State every 3 s or whenever SettingsKey changes. A
        /// client sends Hello every 3 s until the host is known, then every 10 s, and warns once if
        /// no host appears after 10 s.
        /// </summary>
        internal void Tick()
        {
            RefreshContext();
            if (!plugin.Ready || !Online) return;
            if (IsAuthority)
            {
                foreach (KeyValuePair<int, VoiceCommand> item in active.ToArray())
                {
                    AudioClip clip;
                    // Entries whose clip is missing or whose length has elapsed are dropped.
                    if (!plugin.TryClip(item.Value.ClipKey, out clip) || VoiceProtocol.ElapsedSeconds(Timestamp, item.Value.StartTimestamp) >= clip.length)
                        active.Remove(item.Key);
                }
                string settings = SettingsKey();
                if (Time.realtimeSinceStartup >= nextHandshake || settings != lastSettings)
                {
                    SendState(null);
                    nextHandshake = Time.realtimeSinceStartup + 3f;
                    lastSettings = settings;
                }
            }
            else if (Time.realtimeSinceStartup >= nextHandshake)
            {
                SendHello();
                nextHandshake = Time.realtimeSinceStartup + (authorityKnown ? 10f : 3f);
                if (!authorityKnown && !warnedMissingHost && Time.realtimeSinceStartup - joinedAt > 10f)
                {
                    warnedMissingHost = true;
                    plugin.NetworkWarning("The lobby host must install the same sound mod version and pack. Using original sounds until the host is ready.");
                }
            }
            foreach (KeyValuePair<int, PendingVoice> item in pending.ToArray())
            {
                PendingVoice pendingVoice = item.Value;
                // Pending commands are retried each tick, and dropped once applied or after 5 s.
                if (Time.realtimeSinceStartup - pendingVoice.ReceivedAt > 5f || Apply(pendingVoice.Command)) pending.Remove(item.Key);
            }
        }

        /// <summary>
        /// Runs at the top of Tick, Publish and OnEvent, so no message is handled under a stale
        /// session. A change restarts the session, re-arms the warnings, makes the handshake due at
        /// once and stops network voices.
        /// </summary>
        private void RefreshContext()
        {
            object newRoom = Online ? PhotonNetwork.CurrentRoom : null;
            int newMaster = Online && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
            if (ReferenceEquals(newRoom, room) && newMaster == masterId) return;
            room = newRoom;
            masterId = newMaster;
            session = NewSession();
            sequence = 0;
            remoteSession = 0;
            remoteFlags = 0;
            authorityKnown = false;
            warnedMismatch = false;
            warnedMissingHost = false;
            lastSettings = null;
            nextHandshake = 0f;
            joinedAt = Time.realtimeSinceStartup;
            ResetRemoteState();
            plugin.ResetNetworkVoices();
            if (Online) plugin.NetworkInfo(IsAuthority ? "Host selects and synchronizes all monster lines." : "Waiting for the host's synchronized sound pack.");
        }

        private static int NewSession()
        {
            // Masking clears the sign bit and | 1 makes the value odd, so it is never 0, unlike
            // Hello's session field or an unset remoteSession.
            return (Guid.NewGuid().GetHashCode() & int.MaxValue) | 1;
        }

        private int Flags
        {
            get { return (plugin.ModEnabled.Value ? 1 : 0) | (plugin.ReplaceAmbient.Value ? 2 : 0) | (plugin.ReplaceActions.Value ? 4 : 0); }
        }

        private string[] EnabledIds()
        {
            // Ordinal sorting keeps the key stable. Flags 7 with ids b and a gives "7:a,b".
            return plugin.EnabledMonsterIds().OrderBy(id => id, StringComparer.Ordinal).ToArray();
        }

        private string SettingsKey() { return Flags + ":" + string.Join(",", EnabledIds()); }

        private void SendHello()
        {
            if (!Online || IsAuthority || !plugin.Ready) return;
            // Goes only to the master and carries a session of 0; the host reads just the
            // fingerprint.
            object[] data = { VoiceProtocol.Marker, VoiceProtocol.ProtocolVersion, VoiceProtocol.Hello, 0, plugin.PackFingerprint };
            Send(data, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
        }

        private void SendState(int[] targets)
        {
            object[] data = { VoiceProtocol.Marker, VoiceProtocol.ProtocolVersion, VoiceProtocol.State, session, plugin.PackFingerprint, Flags, EnabledIds() };
            // null targets every other player; otherwise only the listed actors.
            RaiseEventOptions options = targets == null ? new RaiseEventOptions { Receivers = ReceiverGroup.Others } : new RaiseEventOptions { TargetActors = targets };
            Send(data, options);
        }

        private bool Send(object[] data, RaiseEventOptions options)
        {
            return PhotonNetwork.RaiseEvent(VoiceProtocol.EventCode, data, options, SendOptions.SendReliable);
        }

        /// <summary>
        /// Offline, the line plays immediately. Online, the host sends the command first and then
        /// plays locally from the same delayed start, for example with NetworkDelay 0.25 the start
        /// is now + 250 ms. A failed send plays nothing.
        /// </summary>
        internal bool Publish(MemeVoiceActor actor, AudioClip clip, string category)
        {
            RefreshContext();
            if (!IsAuthority) return false;
            if (!Online)
            {
                actor.PlaySelected(clip, category, Timestamp);
                return true;
            }
            if (actor.ViewId <= 0) return false;
            VoiceCommand command = new VoiceCommand
            {
                ViewId = actor.ViewId, MonsterId = actor.Runtime.Definition.id, ClipKey = clip.name, Category = category,
                Sequence = ++sequence, StartTimestamp = Timestamp + (int)(plugin.NetworkDelay.Value * 1000f)
            };
            if (!Send(VoiceProtocol.Encode(command, session, plugin.PackFingerprint), new RaiseEventOptions { Receivers = ReceiverGroup.Others }))
            {
                plugin.NetworkWarning("Could not send synchronized voice event; keeping the original game sound.");
                return false;
            }
            // Recorded so a later Hello can bring a late joiner in mid-line.
            active[command.ViewId] = command;
            actor.PlaySelected(clip, category, command.StartTimestamp);
            return true;
        }

        internal void Stop(MemeVoiceActor actor)
        {
            // A stop goes out only if an active entry was removed, so each started line is stopped
            // at most once.
            if (!Online || !IsAuthority || actor.ViewId <= 0 || !active.Remove(actor.ViewId)) return;
            VoiceCommand command = new VoiceCommand
            {
                ViewId = actor.ViewId, MonsterId = actor.Runtime.Definition.id, ClipKey = "", Category = "", Stop = true,
                Sequence = ++sequence, StartTimestamp = Timestamp
            };
            Send(VoiceProtocol.Encode(command, session, plugin.PackFingerprint), new RaiseEventOptions { Receivers = ReceiverGroup.Others });
        }

        /// <summary>
        /// Also drops any command still waiting for this view.
        /// </summary>
        internal void Forget(MemeVoiceActor actor)
        {
            Stop(actor);
            if (actor.ViewId > 0) pending.Remove(actor.ViewId);
        }

        /// <summary>
        /// Hello is handled before the sender check because clients send it. The host replies with
        /// State and, if the fingerprints match, resends the active commands.
        /// </summary>
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != VoiceProtocol.EventCode || !Online || !plugin.Ready) return;
            RefreshContext();
            object[] data;
            byte kind;
            int incomingSession;
            string fingerprint;
            if (!VoiceProtocol.TryHeader(photonEvent.CustomData, out data, out kind, out incomingSession, out fingerprint)) return;
            if (kind == VoiceProtocol.Hello)
            {
                if (!IsAuthority || photonEvent.Sender <= 0) return;
                int[] target = { photonEvent.Sender };
                SendState(target);
                if (fingerprint == plugin.PackFingerprint)
                    foreach (VoiceCommand command in active.Values.ToArray())
                        Send(VoiceProtocol.Encode(command, session, plugin.PackFingerprint), new RaiseEventOptions { TargetActors = target });
                return;
            }
            if (!VoiceProtocol.AuthorizedSender(photonEvent.Sender, masterId, IsAuthority)) return;
            // A different pack drops the host as known and stops network voices until a matching
            // State arrives.
            if (fingerprint != plugin.PackFingerprint)
            {
                if (!warnedMismatch) plugin.NetworkWarning("Sound pack differs from the lobby host. Install the same mod version and audio files on every computer.");
                warnedMismatch = true;
                authorityKnown = false;
                ResetRemoteState();
                plugin.ResetNetworkVoices();
                return;
            }
            if (kind == VoiceProtocol.State)
            {
                // Expects 7 items, int flags, and an id list that is enumerable but not a string,
                // since a string enumerates chars. A non-string item, or any item once 128
                // distinct ids are held, rejects the whole State.
                if (data.Length != 7 || !(data[5] is int) || !(data[6] is System.Collections.IEnumerable) || data[6] is string) return;
                HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (object value in (System.Collections.IEnumerable)data[6])
                {
                    if (!(value is string) || ids.Count >= 128) return;
                    ids.Add((string)value);
                }
                // A new host session makes old sequence numbers and pending commands meaningless.
                if (remoteSession != incomingSession) { received.Clear(); pending.Clear(); plugin.ResetNetworkVoices(); remoteSession = incomingSession; }
                remoteFlags = (int)data[5];
                enabledMonsters.Clear();
                enabledMonsters.UnionWith(ids);
                if (!authorityKnown) plugin.NetworkInfo("Synchronized with host " + masterId + "; matching sound pack " + fingerprint.Substring(0, 12) + ".");
                authorityKnown = true;
                // The host has the mod disabled, so any playing network lines stop.
                if ((remoteFlags & 1) == 0) plugin.ResetNetworkVoices();
                // Copied and cleared before replay.
                object[][] delayed = beforeState.ToArray();
                beforeState.Clear();
                foreach (object[] old in delayed) ReceiveCommand(old);
                return;
            }
            // A command that comes before State, or under another session, is buffered while there
            // is room and triggers a Hello to prompt State.
            if (!authorityKnown || remoteSession != incomingSession) { if (beforeState.Count < 32) beforeState.Add(data); SendHello(); return; }
            ReceiveCommand(data);
        }

        /// <summary>
        /// Once filtered, a command that cannot be applied yet waits in pending. Only views already
        /// queued are admitted once 128 are pending.
        /// </summary>
        private void ReceiveCommand(object[] data)
        {
            VoiceCommand command; int incomingSession; string fingerprint;
            if (!VoiceProtocol.TryCommand(data, out command, out incomingSession, out fingerprint)) return;
            if (incomingSession != remoteSession || fingerprint != plugin.PackFingerprint || !received.Accept(command.ViewId, command.Sequence)) return;
            if (!Apply(command))
            {
                if (pending.Count < 128 || pending.ContainsKey(command.ViewId))
                    pending[command.ViewId] = new PendingVoice { Command = command, ReceivedAt = Time.realtimeSinceStartup };
            }
            else pending.Remove(command.ViewId);
        }

        /// <summary>
        /// Returns false only when the command should be retried: the view is not found, the actor
        /// is not resolved, or the actor is not present. Stop applies even while the host has
        /// replacement disabled; other commands that are ignored still count as settled.
        /// </summary>
        private bool Apply(VoiceCommand command)
        {
            PhotonView view = PhotonView.Find(command.ViewId);
            if (view == null) return false;
            MemeVoiceActor actor = plugin.ResolveNetworkActor(view, command.MonsterId);
            if (actor == null) return false;
            if (command.Stop) { actor.StopNetworkVoice(); return true; }
            if (!authorityKnown || (remoteFlags & 1) == 0 || !enabledMonsters.Contains(command.MonsterId)) return true;
            if (!plugin.ModEnabled.Value || !actor.Runtime.Enabled.Value) return true;
            if (!actor.Present) return false;
            AudioClip clip;
            if (!plugin.TryClip(command.ClipKey, out clip)) return true;
            actor.PlaySelected(clip, command.Category, command.StartTimestamp);
            return true;
        }

        private void ResetRemoteState()
        {
            received.Clear();
            pending.Clear();
            active.Clear();
            beforeState.Clear();
            enabledMonsters.Clear();
        }

        /// <summary>
        /// Warns about each audio file that the manifest doesn't name: it never plays and isn't
        /// covered by the pack fingerprint.
        /// </summary>
        internal void VerifyLocalClips(Plugin owner)
        {
            AudioClip clip;
            foreach (string file in AudioFiles)
                if (!owner.TryClip(AudioClipPool.Key(file), out clip)) owner.NetworkWarning("Audio file not named in manifest.json: " + file);
        }

        public void Dispose()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            ResetRemoteState();
        }

        private sealed class PendingVoice
        {
            internal VoiceCommand Command;
            internal float ReceivedAt;
        }
    }
}
