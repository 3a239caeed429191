/*
 * Checks how the plugin gives game objects a voice: a MemeVoiceActor plus one child AudioSource,
 * placed under a chosen transform. It also checks how the game's Sound.Play and PlayLoop calls are
 * sent to pack clips on that voice. Game.Run advances simulated time in frames, so timing rules
 * can be traced. Those rules cover priority between categories, no back-to-back repeats, notice
 * lines on aggro, random lines at intervals with a gap, silencing and resuming, and settings
 * clamped and applied live. Destroying the plugin's object must undo every change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using RussianMemeMonsterSounds;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace Tests
{
    public class VoiceTests
    {

        [Fact]
        public void GivesAnEnemyOneVoice()
        {
            // Adding a field name that EnemyHunter lacks makes the rule name a missing sound,
            // which must be logged as unbound while the other four fields still bind in rule
            // order.
            using (var host = new Host(json => ((JArray)json["monsters"][0]["rules"][0]["fields"]).Add("soundMissing")))
            {
                Enemy hunter = host.Enemy<EnemyHunter>(), stranger = host.Enemy<EnemyHealth>();
                // The setup runs before the voice is attached, so this second hunter binds the
                // very Sound object the first hunter already owns.
                Enemy copy = host.Enemy<EnemyHunter>(setup: enemy => Host.Hunter(enemy).soundHurt = Host.Hunter(hunter).soundHurt);
                Assert.Same(hunter.CenterTransform, Host.Voice(hunter).transform.parent);
                Assert.Equal(new[] { "soundNotice", "soundShoot", "soundHurt", "soundHumLoop" }.Select(field => (Sound)typeof(EnemyHunter).GetField(field).GetValue(Host.Hunter(hunter))), hunter.GetComponent<MemeVoiceActor>().Bindings);
                // Calling the private Start again must not add a second actor or AudioSource, so
                // attaching is idempotent per enemy.
                typeof(Enemy).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(hunter, null);
                Assert.Single(hunter.GetComponentsInChildren<MemeVoiceActor>(true));
                Assert.Single(hunter.GetComponentsInChildren<AudioSource>(true));
                Assert.Null(stranger.GetComponent<MemeVoiceActor>());
                Assert.Contains("Unbound sound: EnemyHunter.soundMissing", host.Log);
                Assert.Contains("Shared Sound instance between enemies: EnemyHunter.soundHurt", host.Log);
                // A Sound instance shared between enemies is logged and left unbound on the copy,
                // so one enemy's line never plays through another enemy's voice.
                Assert.DoesNotContain(Host.Hunter(hunter).soundHurt, copy.GetComponent<MemeVoiceActor>().Bindings);
            }
        }

        [Fact]
        public void GivesShopKeepersAndGunsAVoice()
        {
            using (var host = new Host())
            {
                ShopKeeper keeper = host.Object<ShopKeeper>();
                ItemGun gun = host.Object<ItemGun>();
                // Shop keepers hang their voice under headTransform, while guns use their own
                // transform.
                Assert.Same(keeper.headTransform, Host.Voice(keeper).transform.parent);
                Assert.Same(gun.transform, Host.Voice(gun).transform.parent);
                Assert.Equal("RussianMemes/shopkeeper/hello.wav", keeper.soundGreeting.Play().clip.name);
            }
        }

        [Fact]
        public void ReplacesOneShotSounds()
        {
            using (var host = new Host(config: Host.Quiet))
            {
                Enemy hunter = host.Enemy<EnemyHunter>();
                EnemyGnome gnome = host.Enemy<EnemyGnome>().GetComponentInChildren<EnemyGnome>();
                // A replaced one-shot returns the voice AudioSource, and the game's own Source
                // stays null, so the original sound is never created.
                AudioSource voice = Host.Hunter(hunter).soundShoot.Play();
                Assert.Same(Host.Voice(hunter), voice);
                Assert.StartsWith("RussianMemes/hunter/attack", voice.clip.name);
                Assert.True(voice.isPlaying);
                Assert.Null(Host.Hunter(hunter).soundShoot.Source);
                // No notice or attack clips: random ones stand in. No hurt clips: the game's sound.
                Assert.StartsWith("RussianMemes/gnome/random", gnome.soundAttack.Play().clip.name);
                AudioSource own = gnome.soundHurt.Play();
                Assert.Same(gnome.soundHurt.Source, own);
                Game.Run(1.5f);
                // Each switch in turn (mod enabled, this monster's runtime, replace actions) is
                // turned off, and Play must then fall back to the game's own source, then be
                // restored before the next.
                foreach (Action<bool> on in new Action<bool>[] { value => host.Plugin.ModEnabled.Value = value, value => hunter.GetComponent<MemeVoiceActor>().Runtime.Enabled.Value = value, value => host.Plugin.ReplaceActions.Value = value })
                {
                    on(false);
                    own = Host.Hunter(hunter).soundHurt.Play();
                    Assert.Same(Host.Hunter(hunter).soundHurt.Source, own);
                    on(true);
                }
            }
        }

        [Fact]
        public void Trigger_KeepsPriorityAndAvoidsRepeats()
        {
            using (var host = new Host(config: Host.Quiet))
            {
                EnemyHunter hunter = Host.Hunter(host.Enemy<EnemyHunter>());
                AudioSource voice = hunter.soundShoot.Play();
                string attack = voice.clip.name;
                Game.Run(Game.Frame * 2);
                // A notice during an attack line returns the same voice but keeps the attack clip
                // playing at its advanced position, so a lower category cannot cut in.
                Assert.Same(voice, hunter.soundNotice.Play());
                Assert.Equal(attack, voice.clip.name);
                Assert.Equal(800, voice.timeSamples);
                // restart_on_attack: a new attack line starts over.
                hunter.soundShoot.Play();
                Assert.Equal(0, voice.timeSamples);
                // A hurt line replaces the attack, and a later attack cannot replace the hurt
                // line.
                hunter.soundHurt.Play();
                Assert.Equal("RussianMemes/hunter/hurt1.wav", voice.clip.name);
                hunter.soundShoot.Play();
                Assert.Equal("RussianMemes/hunter/hurt1.wav", voice.clip.name);
                ItemGun gun = host.Object<ItemGun>();
                string last = null;
                // Six gun shots 0.6 s apart must never pick the same clip twice in a row.
                for (int shot = 0; shot < 6; shot++)
                {
                    string clip = gun.soundShoot.Play().clip.name;
                    Assert.NotEqual(last, clip);
                    last = clip;
                    Game.Run(0.6f);
                }
            }
        }

        [Fact]
        public void ReplacesLoopSounds()
        {
            // AmbientGapSeconds = 0 removes the pause between loop lines, so only whether a line
            // is still playing decides when the next starts.
            using (var host = new Host(config: Host.Quiet + "[Timing]\nAmbientGapSeconds = 0\n"))
            {
                Enemy hunter = host.Enemy<EnemyHunter>();
                Sound loop = Host.Hunter(hunter).soundHumLoop;
                AudioSource voice = Host.Voice(hunter);
                // The game's loop keeps running at volume 0 while the voice speaks a random line,
                // so the game's loop state stays intact.
                loop.PlayLoop(true, 1f, 1f);
                Assert.True(loop.Source.isPlaying);
                Assert.Equal(0f, loop.Source.volume);
                Assert.StartsWith("RussianMemes/hunter/random", voice.clip.name);
                Assert.True(voice.isPlaying);
                Game.Run(1.5f);
                // Another PlayLoop(true) on a loop already running must not start a new line;
                // turning the loop off and on again must.
                loop.PlayLoop(true, 1f, 1f);
                Assert.False(voice.isPlaying);
                loop.PlayLoop(false, 1f, 1f);
                loop.PlayLoop(true, 1f, 1f);
                Assert.True(voice.isPlaying);
            }
        }

        [Fact]
        public void SaysANoticeLineOnAggro()
        {
            using (var host = new Host(config: Host.Quiet))
            {
                Enemy hunter = host.Enemy<EnemyHunter>();
                AudioSource voice = Host.Voice(hunter);
                Game.Run(0.5f);
                Assert.False(voice.isPlaying);
                // Switching to Chase must start a notice line within one frame, where half a
                // second of idling said nothing.
                hunter.CurrentState = EnemyState.Chase;
                Game.Run(Game.Frame);
                Assert.True(voice.isPlaying);
                Assert.Equal("RussianMemes/hunter/notice1.wav", voice.clip.name);
                Game.Run(1.5f);
                Assert.False(voice.isPlaying);
            }
        }

        [Fact]
        public void SaysRandomLinesOnTime()
        {
            // The bounds may come in either order.
            using (var host = new Host(config: "[Random]\nMinIntervalSeconds = 2\nMaxIntervalSeconds = 1\n[Timing]\nAmbientGapSeconds = 3\n"))
            {
                float spawned = Time.time;
                AudioSource talker = Host.Voice(host.Enemy<EnemyHunter>());
                // Enemies in the Spawn or LookUnder state must stay silent for all 200 frames.
                AudioSource spawning = Host.Voice(host.Enemy<EnemyHunter>(setup: enemy => enemy.CurrentState = EnemyState.Spawn));
                AudioSource looking = Host.Voice(host.Enemy<EnemyHunter>(setup: enemy => enemy.CurrentState = EnemyState.LookUnder));
                var starts = new List<float>();
                var ends = new List<float>();
                for (int frame = 0; frame < 200; frame++)
                {
                    Game.Run(Game.Frame);
                    // A time is recorded only when isPlaying changes: a start when the voice
                    // begins with no open line, an end when it stops with one open.
                    if (talker.isPlaying != starts.Count > ends.Count) (talker.isPlaying ? starts : ends).Add(Time.time);
                    Assert.False(spawning.isPlaying || looking.isPlaying);
                }
                // The first random line starts between 1 and 2 s after spawn, checked with a
                // little slack on each side of that range.
                Assert.InRange(starts[0] - spawned, 1.1f, 2.2f);
                Assert.True(starts[1] - ends[0] >= 3f);
            }
        }

        [Theory]
        [InlineData("[Random]\nEnabled = false\n")]
        [InlineData("[Monster.hunter]\nRandomLines = false\n")]
        public void RandomLinesSwitchOff(string config)
        {
            // An interval of 1 s would start a line within the 60 frames unless the global or
            // per-monster switch stops random lines.
            using (var host = new Host(config: "[Random]\nMinIntervalSeconds = 1\nMaxIntervalSeconds = 1\n" + config))
            {
                AudioSource voice = Host.Voice(host.Enemy<EnemyHunter>());
                for (int frame = 0; frame < 60; frame++)
                {
                    Game.Run(Game.Frame);
                    Assert.False(voice.isPlaying);
                }
            }
        }

        [Fact]
        public void FallsSilentAndResumes()
        {
            using (var host = new Host(config: Host.Quiet))
            {
                Enemy hunter = host.Enemy<EnemyHunter>();
                MemeVoiceActor actor = hunter.GetComponent<MemeVoiceActor>();
                Sound notice = Host.Hunter(hunter).soundNotice;
                AudioSource voice = Host.Voice(hunter);
                // Each of four conditions must stop the voice within one frame: the parent not
                // spawned, the enemy dead, the actor disabled, or the runtime disabled. Each is
                // then undone before the next is tried.
                foreach (Action<bool> off in new Action<bool>[] { value => hunter.GetComponentInParent<EnemyParent>().Spawned = !value, value => hunter.GetComponent<EnemyHealth>().dead = value, value => actor.enabled = !value, value => actor.Runtime.Enabled.Value = !value })
                {
                    Assert.Same(voice, notice.Play());
                    Assert.True(voice.isPlaying);
                    off(true);
                    Game.Run(Game.Frame);
                    Assert.False(voice.isPlaying);
                    off(false);
                    Game.Run(Game.Frame);
                }
                notice.Play();
                Game.Run(0.1f);
                // While AudioListener.pause is set, the voice must hold its position and resume
                // from there rather than restart, which the narrow sample range checks.
                AudioListener.pause = true;
                Game.Run(0.3f);
                AudioListener.pause = false;
                Game.Run(Game.Frame);
                Assert.True(voice.isPlaying);
                Assert.InRange(voice.timeSamples, 3590, 3610);
            }
        }

        [Fact]
        public void SettingsReachTheVoice()
        {
            using (var host = new Host(config: Host.Quiet + "[Audio]\nVolume = 5\nMinDistance = 3\nMaxDistance = 0.5\n[Debug]\nVerboseLogging = true\n[Monster.hunter]\nVolume = 0.5\n"))
            {
                // A global Volume of 5 is clamped to 1, and a MaxDistance of 0.5 is raised to 1.
                Assert.Equal(1f, host.Plugin.Volume.Value);
                Assert.Equal(1f, host.Plugin.MaxDistance.Value);
                var group = new AudioMixerGroup();
                AudioManager manager = new GameObject("AudioManager").AddComponent<AudioManager>();
                manager.SoundMasterGroup = group;
                AudioSource voice = Host.Hunter(host.Enemy<EnemyHunter>()).soundNotice.Play();
                // The voice volume is the global volume times the monster volume: 1 × 0.5 = 0.5,
                // and after the change 0.5 × 0.5 = 0.25.
                Assert.Equal(0.5f, voice.volume);
                Assert.Equal(3f, voice.minDistance);
                // With MinDistance 3 above the clamped MaxDistance, the voice's maxDistance is
                // placed at 3.1, just above the minimum.
                Assert.Equal(3.1f, voice.maxDistance, 3);
                // The voice routes through the AudioManager's SoundMasterGroup once that manager
                // exists.
                Assert.Same(group, voice.outputAudioMixerGroup);
                host.Plugin.Volume.Value = 0.5f;
                host.Plugin.MaxDistance.Value = 40f;
                Game.Run(Game.Frame);
                Assert.Equal(0.25f, voice.volume);
                Assert.Equal(40f, voice.maxDistance);
                Assert.Contains("hunter / notice @ ", host.Log);
                Assert.Contains(" -> RussianMemes/hunter/notice1.wav", host.Log);
                // A setting changed at run time is saved back to the config file.
                Assert.Contains("MaxDistance = 40", File.ReadAllText(Host.ConfigFile));
                // The AudioManager is destroyed so its mixer group cannot reach other tests.
                UnityEngine.Object.Destroy(manager.gameObject);
            }
        }

        [Fact]
        public void UnloadsEverything()
        {
            using (var host = new Host())
            {
                Enemy hunter = host.Enemy<EnemyHunter>();
                Sound shoot = Host.Hunter(hunter).soundShoot;
                AudioClip clip = shoot.Play().clip;
                // Destroying the plugin's object must remove every actor and voice source and all
                // Harmony patches, and unload the clips.
                UnityEngine.Object.Destroy(host.Plugin.gameObject);
                Assert.Null(hunter.GetComponent<MemeVoiceActor>());
                Assert.Null(Host.Voice(hunter));
                Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
                // Unity's overloaded == reports a destroyed clip as null, which Assert.Null would
                // not see.
                Assert.True(clip == null);
                AudioSource own = shoot.Play();
                Assert.Same(shoot.Source, own);
            }
        }
    }
}
