/*
 * Exercises the plugin's voice sharing through the Photon classes. It covers a master client
 * broadcasting Play, State and Stop events, a client that follows only the master's commands, a
 * client repeating Hello until state arrives, and the VoiceProtocol and VoiceSequenceTracker
 * checks on their own. The helpers fake joining a room with actor 1 as master, pick out raised
 * events by the kind byte at index 2 of the content array, and push events into the plugin as if
 * received from the room. Timing is checked by running frames with Game.Run and reading
 * ServerTimestamp.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Example;
using Photon.Pun;
using Photon.Realtime;
using RussianMemeMonsterSounds;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// A 64-character fingerprint, used for messages that claim a different pack from the
        /// host's.
        /// </summary>
        private static readonly string OtherPack = new string('0', 64);

        /// <summary>
        /// Actor 1 is the master in both roles, so events sent from actor 1 count as the master's.
        /// </summary>
        private static void JoinRoom(bool master)
        {
            PhotonNetwork.InRoom = true;
            PhotonNetwork.IsMasterClient = master;
            PhotonNetwork.MasterClient = new Player(1);
            PhotonNetwork.CurrentRoom = new Room("room");
        }

        /// <summary>
        /// The kind byte sits at index 2 of the content array, after marker and version, as the
        /// Hello and State helpers lay it out.
        /// </summary>
        private static SentEvent[] Sent(byte kind)
        {
            return PhotonNetwork.SentEvents.Where(sent => sent.Code == VoiceProtocol.EventCode && (byte)((object[])sent.Content)[2] == kind).ToArray();
        }

        private static void Receive(int sender, params object[] data)
        {
            PhotonNetwork.Receive(new EventData { Code = VoiceProtocol.EventCode, Sender = sender, CustomData = data });
        }

        /// <summary>
        /// A Hello carries session 0 and the sender's pack. State always comes from actor 1 and
        /// adds the flags and the monster ids.
        /// </summary>
        private static void Hello(int sender, string pack) { Receive(sender, VoiceProtocol.Marker, VoiceProtocol.ProtocolVersion, VoiceProtocol.Hello, 0, pack); }
        private static void State(int session, string pack, int flags) { Receive(1, VoiceProtocol.Marker, VoiceProtocol.ProtocolVersion, VoiceProtocol.State, session, pack, flags, new[] { "hunter", "gnome" }); }

        private static void Command(int sender, int session, string pack, int view, string id, string clip, int sequence, bool stop = false)
        {
            // Every command starts 350 ms after the current server time, the same lead that the
            // host's Play events carry.
            var command = new VoiceCommand { ViewId = view, MonsterId = id, Category = "attack", ClipKey = clip, Sequence = sequence, StartTimestamp = PhotonNetwork.ServerTimestamp + 350, Stop = stop };
            Receive(sender, VoiceProtocol.Encode(command, session, pack));
        }

        [Fact]
        public void HostSharesEachLine()
        {
            using (var host = new Host(config: Host.Quiet))
            {
                JoinRoom(true);
                Enemy hunter = host.Enemy<EnemyHunter>(7);
                // Spawned with no view id, this gnome is left to the game, as checked below where
                // its Play returns its own source.
                EnemyGnome unviewed = host.Enemy<EnemyGnome>().GetComponentInChildren<EnemyGnome>();
                Assert.Single(Sent(VoiceProtocol.State));
                int now = PhotonNetwork.ServerTimestamp;
                AudioSource voice = Host.Hunter(hunter).soundNotice.Play();
                SentEvent play = Sent(VoiceProtocol.Play).Single();
                Assert.True(VoiceProtocol.TryCommand(play.Content, out VoiceCommand command, out int session, out string pack));
                // The first line on view 7 gets sequence 1 and a start 350 ms after the moment of
                // Play.
                Assert.Equal((7, "hunter", "notice", "RussianMemes/hunter/notice1.wav", 1, now + 350), (command.ViewId, command.MonsterId, command.Category, command.ClipKey, command.Sequence, command.StartTimestamp));
                Assert.Equal((object)session, ((object[])Sent(VoiceProtocol.State)[0].Content)[3]);
                Assert.Equal(host.Plugin.PackFingerprint, pack);
                // Play goes to the other players only, while the host plays the line on its own
                // voice source.
                Assert.Equal(ReceiverGroup.Others, play.Options.Receivers);
                Assert.Equal(command.ClipKey, voice.clip.name);
                // At 0.3 s the 350 ms start has not come yet, so the position is still 0; at 0.4 s
                // about 50 ms have played.
                Game.Run(0.3f);
                Assert.Equal(0, voice.timeSamples);
                // Busy until the scheduled line has played, though it hasn't started yet.
                Assert.Same(voice, Host.Hunter(hunter).soundNotice.Play());
                Assert.Single(Sent(VoiceProtocol.Play));
                Game.Run(0.1f);
                Assert.InRange(voice.timeSamples, 1, 8000);
                Assert.True(voice.isPlaying);
                AudioSource own = unviewed.soundAttack.Play();
                Assert.Same(unviewed.soundAttack.Source, own);
                // State every 3 s, and at once on a change.
                PhotonNetwork.SentEvents.Clear();
                Game.Run(3f);
                Assert.Single(Sent(VoiceProtocol.State));
                host.Plugin.ReplaceAmbient.Value = false;
                Game.Run(Game.Frame);
                // Turning ReplaceAmbient off sends a new State within one frame, with 5 as the
                // flags at index 5.
                Assert.Equal(5, ((object[])Sent(VoiceProtocol.State)[1].Content)[5]);
                // A Hello gets state, and the live line only when the packs match; a finished line is dropped.
                Host.Hunter(hunter).soundHurt.Play();
                PhotonNetwork.SentEvents.Clear();
                Hello(2, OtherPack);
                Hello(2, host.Plugin.PackFingerprint);
                Assert.Equal(new[] { VoiceProtocol.State, VoiceProtocol.State, VoiceProtocol.Play }, PhotonNetwork.SentEvents.Select(sent => (byte)((object[])sent.Content)[2]));
                // Every reply goes to the Hello's sender alone, actor 2.
                Assert.All(PhotonNetwork.SentEvents, sent => Assert.Equal(new[] { 2 }, sent.Options.TargetActors));
                Game.Run(1f);
                PhotonNetwork.SentEvents.Clear();
                Hello(2, host.Plugin.PackFingerprint);
                Assert.Empty(Sent(VoiceProtocol.Play));
                // A voiced enemy that despawns sends one Stop.
                Host.Hunter(hunter).soundShoot.Play();
                // The shoot line took sequence 3, so the Stop for the despawned enemy takes 4; the
                // second notice Play above used no number.
                hunter.GetComponentInParent<EnemyParent>().Spawned = false;
                Game.Run(0.2f);
                Assert.True(VoiceProtocol.TryCommand(Sent(VoiceProtocol.Stop).Single().Content, out command, out session, out pack));
                Assert.Equal((7, 4), (command.ViewId, command.Sequence));
            }
        }

        [Fact]
        public void ClientPlaysTheHostsLines()
        {
            using (var host = new Host(config: Host.Quiet))
            {
                string pack = host.Plugin.PackFingerprint;
                JoinRoom(false);
                Enemy hunter = host.Enemy<EnemyHunter>(7);
                EnemyHunter sounds = Host.Hunter(hunter);
                AudioSource voice = Host.Voice(hunter), own = sounds.soundShoot.Play();
                Assert.Same(sounds.soundShoot.Source, own);
                // By the time the enemy has spawned, the client has sent one Hello, addressed to
                // the master client.
                Assert.Equal(ReceiverGroup.MasterClient, Sent(VoiceProtocol.Hello).Single().Options.Receivers);
                // A command before state waits for it, then plays at the host's start.
                Command(1, 41, pack, 7, "hunter", "RussianMemes/hunter/attack1.wav", 1);
                Assert.False(voice.isPlaying);
                // State for session 41 with flags 7 releases the waiting command. Its clip is set
                // at once, though its start is still 350 ms away.
                State(41, pack, 7);
                Assert.Equal("RussianMemes/hunter/attack1.wav", voice.clip.name);
                Game.Run(0.3f);
                Assert.Equal(0, voice.timeSamples);
                Game.Run(0.1f);
                Assert.True(voice.isPlaying);
                // Not from the master, another session, an old sequence: ignored.
                Command(2, 41, pack, 7, "hunter", "RussianMemes/hunter/hurt1.wav", 5);
                Command(1, 43, pack, 7, "hunter", "RussianMemes/hunter/hurt1.wav", 6);
                Command(1, 41, pack, 7, "hunter", "RussianMemes/hunter/hurt1.wav", 1);
                Assert.Equal("RussianMemes/hunter/attack1.wav", voice.clip.name);
                // A Stop with the next sequence silences the voice even though its clip key is
                // empty.
                Command(1, 41, pack, 7, "hunter", "", 2, stop: true);
                Assert.False(voice.isPlaying);
                // The client's own sounds are replaced by silence, not by a line of its own choosing.
                Assert.Same(voice, sounds.soundHurt.Play());
                Assert.False(voice.isPlaying);
                // A view that appears within 5 s still gets its line.
                Command(1, 41, pack, 8, "gnome", "RussianMemes/gnome/random1.wav", 1);
                Game.Run(1f);
                AudioSource late = Host.Voice(host.Enemy<EnemyGnome>(8));
                Assert.True(late.isPlaying);
                Assert.Equal("RussianMemes/gnome/random1.wav", late.clip.name);
                // Only what the host's flags allow: no action sounds.
                State(41, pack, 3);
                own = sounds.soundHurt.Play();
                Assert.Same(sounds.soundHurt.Source, own);
                // Another pack: one warning, and the game's sounds.
                Command(1, 41, OtherPack, 7, "hunter", "RussianMemes/hunter/hurt1.wav", 9);
                State(41, OtherPack, 7);
                Assert.Single(host.Log.Split('\n'), line => line.Contains("Sound pack differs from the lobby host"));
                own = sounds.soundNotice.Play();
                Assert.Same(sounds.soundNotice.Source, own);
            }
        }

        [Fact]
        public void ClientWaitsForTheHost()
        {
            using (var host = new Host(config: Host.Quiet))
            {
                JoinRoom(false);
                // Without state, the client sends five Hellos in 12.5 s, and after 22.5 s in all
                // it has logged the install warning once.
                Game.Run(12.5f);
                Assert.Equal(5, Sent(VoiceProtocol.Hello).Length);
                Game.Run(10f);
                Assert.Single(host.Log.Split('\n'), line => line.Contains("The lobby host must install"));
                State(41, host.Plugin.PackFingerprint, 7);
                // Once state has arrived, ten more seconds bring only one Hello.
                Game.Run(3f);
                PhotonNetwork.SentEvents.Clear();
                Game.Run(10f);
                Assert.Single(Sent(VoiceProtocol.Hello));
            }
        }

        [Fact]
        public void Protocol_ChecksHeadersAndCommands()
        {
            string pack = new string('a', 64);
            VoiceCommand back;
            int session;
            string fingerprint;
            var play = new VoiceCommand { ViewId = 7, MonsterId = "hunter", Category = "hurt", ClipKey = "RussianMemes/hunter/a.wav", Sequence = 2, StartTimestamp = 5 };
            // A Play command round-trips with session 3 and the 64-character fingerprint.
            Assert.True(VoiceProtocol.TryCommand(VoiceProtocol.Encode(play, 3, pack), out back, out session, out fingerprint));
            Assert.Equal((7, "hunter", "hurt", play.ClipKey, 2, 5, false, 3, pack), (back.ViewId, back.MonsterId, back.Category, back.ClipKey, back.Sequence, back.StartTimestamp, back.Stop, session, fingerprint));
            // A Stop is valid with an empty category and an empty clip key.
            Assert.True(VoiceProtocol.TryCommand(VoiceProtocol.Encode(new VoiceCommand { ViewId = 7, MonsterId = "hunter", Category = "", ClipKey = "", Sequence = 3, Stop = true }, 3, pack), out back, out session, out fingerprint));
            Assert.True(back.Stop);
            // Session 0, which Hello uses, is refused for a command, and so is a short
            // fingerprint.
            Assert.False(VoiceProtocol.TryCommand(VoiceProtocol.Encode(play, 0, pack), out back, out session, out fingerprint));
            Assert.False(VoiceProtocol.TryCommand(VoiceProtocol.Encode(play, 3, "short"), out back, out session, out fingerprint));
            // Each change spoils an otherwise valid command: a clip under another monster's
            // folder, the category "scream", view 0, sequence 0, or an empty monster id.
            foreach (Action<VoiceCommand> spoil in new Action<VoiceCommand>[] { c => c.ClipKey = "RussianMemes/gnome/a.wav", c => c.Category = "scream", c => c.ViewId = 0, c => c.Sequence = 0, c => c.MonsterId = "" })
            {
                var command = new VoiceCommand { ViewId = 7, MonsterId = "hunter", Category = "hurt", ClipKey = play.ClipKey, Sequence = 2 };
                spoil(command);
                Assert.False(VoiceProtocol.TryCommand(VoiceProtocol.Encode(command, 3, pack), out back, out session, out fingerprint));
            }
            Assert.True(VoiceProtocol.TryHeader(new object[] { VoiceProtocol.Marker, VoiceProtocol.ProtocolVersion, VoiceProtocol.Hello, 0, pack }, out object[] data, out byte kind, out session, out fingerprint));
            // A different version number, kind byte 4 and a foreign marker each make the header
            // invalid.
            Assert.False(VoiceProtocol.TryHeader(new object[] { VoiceProtocol.Marker, 2, VoiceProtocol.Hello, 0, pack }, out data, out kind, out session, out fingerprint));
            Assert.False(VoiceProtocol.TryHeader(new object[] { VoiceProtocol.Marker, 1, (byte)4, 3, pack }, out data, out kind, out session, out fingerprint));
            Assert.False(VoiceProtocol.TryHeader(new object[] { "other", 1, VoiceProtocol.Hello, 0, pack }, out data, out kind, out session, out fingerprint));
        }

        [Fact]
        public void Protocol_SequencesSendersAndOffsets()
        {
            var tracker = new VoiceSequenceTracker();
            // Per view, only a rising sequence is accepted: 2 passes, then 2 and 1 are refused.
            // View 8 counts on its own, 3 passes, and view 0 is refused.
            Assert.Equal(new[] { true, false, false, true, true, false }, new[] { tracker.Accept(7, 2), tracker.Accept(7, 2), tracker.Accept(7, 1), tracker.Accept(8, 1), tracker.Accept(7, 3), tracker.Accept(0, 1) });
            // Clear forgets every view, so sequence 1 is accepted again.
            tracker.Clear();
            Assert.True(tracker.Accept(7, 1));
            // Of these four argument sets, only (true, false, false) is not an authority.
            Assert.Equal(new[] { true, true, true, false }, new[] { VoiceProtocol.IsAuthority(false, false, false), VoiceProtocol.IsAuthority(true, true, false), VoiceProtocol.IsAuthority(true, false, true), VoiceProtocol.IsAuthority(true, false, false) });
            // Of these, only a nonzero sender equal to the master, with the third argument false,
            // is accepted.
            Assert.Equal(new[] { true, false, false, false }, new[] { VoiceProtocol.AuthorizedSender(1, 1, false), VoiceProtocol.AuthorizedSender(2, 1, false), VoiceProtocol.AuthorizedSender(1, 1, true), VoiceProtocol.AuthorizedSender(0, 0, false) });
            // From 250 ms to 1500 ms is 1.25 s, which is 55125 samples at 44100 Hz. A start still
            // ahead gives 0, and the result is capped at the 1000 samples given last.
            Assert.Equal(new[] { 55125, 0, 1000 }, new[] { VoiceProtocol.SampleOffset(1500, 250, 44100, 100000), VoiceProtocol.SampleOffset(250, 1500, 44100, 100000), VoiceProtocol.SampleOffset(1500, 250, 44100, 1000) });
        }
    }
}
