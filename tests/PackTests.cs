/*
 * Checks how the plugin reads a sound pack: a manifest names clips per monster and category. Each
 * test builds a Host, optionally editing the manifest JSON or the pack folder first, then inspects
 * the plugin's state and the captured log before the Host is disposed. A valid pack makes the
 * plugin Ready, logs clip counts per monster and shares each clip by key. A bad pack leaves it not
 * Ready with an error, and the game's own sounds still play. One test runs the example as a
 * separate dotnet process to check its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Example;
using Newtonsoft.Json.Linq;
using RussianMemeMonsterSounds;
using Xunit;

namespace Tests
{
    public class PackTests
    {
        /// <summary>
        /// The edit adds an existing random clip to hunter's notice list, so the count of 3 notice
        /// clips includes it and the same AudioClip must sit in both pools.
        /// </summary>
        [Fact]
        public void LoadsTheShippedPack()
        {
            // hunter's notice also names a random clip: it is loaded once and shared by key.
            using (var host = new Host(json => ((JArray)json["monsters"][0]["clips"]["notice"]).Add("audio/hunter/random1.wav")))
            {
                Assert.True(host.Plugin.Ready);
                string manifest = File.ReadAllText(host.ManifestFile);
                // The fingerprint is the lowercase hex SHA-256 of the manifest text as UTF-8, so
                // any byte change to the manifest changes it.
                Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(manifest))).ToLowerInvariant(), host.Plugin.PackFingerprint);
                Assert.Contains("Охотник / Hunter: random=3, notice=3, attack=3, hurt=3", host.Log);
                Assert.Contains("Гном / Gnome: random=2, notice=0, attack=0, hurt=0", host.Log);
                MonsterRuntime runtime = host.Enemy<EnemyHunter>().GetComponent<MemeVoiceActor>().Runtime;
                UnityEngine.AudioClip shared;
                // Clips are keyed as "RussianMemes/" plus the path written in the manifest, not by
                // their location on disk.
                Assert.True(host.Plugin.TryClip("RussianMemes/hunter/random1.wav", out shared));
                Assert.Contains(shared, runtime.Pools["notice"]);
                Assert.Contains(shared, runtime.Pools["random"]);
                // Both the WAV clip and an OGG clip in the random pool are checked, so both
                // decoders must yield 8000 Hz audio.
                Assert.Equal(8000, shared.frequency);
                Assert.Equal(8000, runtime.Pools["random"].First(clip => clip.name.EndsWith(".ogg")).samples);
            }
        }

        [Theory]
        [InlineData("missing manifest", "Missing sound pack")]
        [InlineData("{ not json", "Invalid manifest.json")]
        [InlineData("schema_version=2", "Invalid manifest.json")]
        [InlineData("id=gnome", "Invalid manifest.json")]
        [InlineData("id=hun.ter", "Invalid manifest.json")]
        [InlineData("enemy_components=", "Invalid manifest.json")]
        [InlineData("category=scream", "Invalid manifest.json")]
        [InlineData("broken clip", "Could not load clip: audio/hunter/hurt1.wav")]
        public void RefusesABadPack(string fault, string error)
        {
            // Runs on the copied pack folder before the Host loads it, and the fault string picks
            // the edit: "id=hun.ter" splits into "id" and "hun.ter" and falls through to the last
            // branch, which renames hunter.
            Action<string> pack = dir =>
            {
                string manifest = Path.Combine(dir, "manifest.json");
                JObject json = JObject.Parse(File.ReadAllText(manifest));
                JToken hunter = json["monsters"][0];
                // The manifest is parsed before any branch, so the original JSON is still readable
                // even when the file is then deleted or overwritten.
                if (fault == "missing manifest") File.Delete(manifest);
                else if (fault.StartsWith("{")) File.WriteAllText(manifest, fault);
                else if (fault == "broken clip") File.WriteAllText(Path.Combine(dir, "audio", "hunter", "hurt1.wav"), "not audio");
                else
                {
                    // "enemy_components=" splits into "enemy_components" and an empty string, and
                    // its branch stores null rather than that empty value.
                    string[] edit = fault.Split('=');
                    if (edit[0] == "schema_version") json["schema_version"] = 2;
                    else if (edit[0] == "category") hunter["rules"][0]["category"] = edit[1];
                    else if (edit[0] == "enemy_components") hunter["enemy_components"] = null;
                    else hunter["id"] = edit[1];
                    File.WriteAllText(manifest, json.ToString());
                }
            };
            using (var host = new Host(pack: pack))
            {
                Assert.False(host.Plugin.Ready);
                Assert.Contains("[Error  :", host.Log);
                Assert.Contains(error, host.Log);
                // Even with the pack refused, the hunter's shoot sound must play through its own
                // AudioSource, so a failed load never silences the game.
                Sound sound = Host.Hunter(host.Enemy<EnemyHunter>()).soundShoot;
                UnityEngine.AudioSource played = sound.Play();
                Assert.Same(sound.Source, played);
                Assert.True(sound.Source.isPlaying);
            }
        }

        /// <summary>
        /// Without a pack, only the .dll and .json files are copied to a fresh temp folder, so the
        /// audio folder is absent and the process must print FAIL and exit with 1.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SmokeTestEndsTheProcess(bool withPack)
        {
            // Without a pack: the example's files alone, in a folder of their own.
            string folder = AppContext.BaseDirectory;
            if (!withPack)
            {
                folder = Directory.CreateTempSubdirectory().FullName;
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.*").Where(file => file.EndsWith(".dll") || file.EndsWith(".json")))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(folder, "Example.dll") + "\" --russian-memes-smoke-test") { RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before waiting for exit, so a full pipe
                // buffer cannot block the child while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Contains("RUSSIAN_MEMES_SMOKE_TEST " + (withPack ? "PASS" : "FAIL"), output);
                Assert.Equal(withPack ? 0 : 1, process.ExitCode);
            }
            // The temp folder is removed only after every assertion has passed.
            if (!withPack) Directory.Delete(folder, true);
        }

        [Fact]
        public void ReportsAnAudioFileTheManifestDoesNotName()
        {
            // A copy of a listed file under a new name makes the plugin warn but stay Ready; the
            // listed hurt1.wav must never show up in the log.
            using (var host = new Host(pack: dir => File.Copy(Path.Combine(dir, "audio", "hunter", "hurt1.wav"), Path.Combine(dir, "audio", "hunter", "extra.wav"))))
            {
                Assert.True(host.Plugin.Ready);
                Assert.Contains("[Warning:", host.Log);
                Assert.Contains("Network: Audio file not named in manifest.json: " + Path.Combine(host.Pack, "audio", "hunter", "extra.wav"), host.Log);
                Assert.DoesNotContain("hurt1.wav", host.Log);
            }
        }
    }
}
