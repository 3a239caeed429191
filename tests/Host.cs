/*
 * Sets up and tears down one plugin run per test on top of the engine, Photon and BepInEx classes.
 * The constructor resets the static Photon and audio-listener state and deletes the plugin's
 * config file, optionally writing given settings in its place. It copies the test output's Pack
 * folder into a fresh temp folder and lets the caller edit manifest.json and the pack. Only then
 * does it capture console output and start the plugin through Game.StartPlugin. Enemy and Object
 * spawn through Game, record what to destroy and run one Game.Frame; Dispose destroys the plugin
 * and those objects, restores the console and deletes the temp folder. Tests run one at a time
 * because all of this state is static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using RussianMemeMonsterSounds;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the plugin as example/ does, on a copy of the shipped pack, and tears it down again.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Settings with no timed random lines, for tests that watch one line at a time.
        /// </summary>
        public const string Quiet = "[Random]\nEnabled = false\n";
        /// <summary>
        /// This path is static and the same for every host, which is why the constructor deletes
        /// the file before each run.
        /// </summary>
        public static readonly string ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        public readonly string Pack = Path.Combine(Path.GetTempPath(), "memes-" + Guid.NewGuid().ToString("N"), "Pack");
        public readonly Plugin Plugin;
        private readonly List<GameObject> spawned = new List<GameObject>();
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;

        public Host(Action<JObject> manifest = null, string config = null, Action<string> pack = null)
        {
            // These values are static, so anything an earlier test left behind would leak into
            // this one without this reset.
            PhotonNetwork.InRoom = PhotonNetwork.OfflineMode = PhotonNetwork.IsMasterClient = AudioListener.pause = false;
            PhotonNetwork.MasterClient = null;
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.SentEvents.Clear();
            Directory.CreateDirectory(Paths.ConfigPath);
            File.Delete(ConfigFile);
            if (config != null) File.WriteAllText(ConfigFile, config);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Pack"), "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Pack, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "Pack"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            if (manifest != null)
            {
                JObject json = JObject.Parse(File.ReadAllText(ManifestFile));
                manifest(json);
                File.WriteAllText(ManifestFile, json.ToString());
            }
            if (pack != null) pack(Pack);
            Console.SetOut(log);
            Plugin = Game.StartPlugin(Path.Combine(Path.GetDirectoryName(Pack), "RussianMemeMonsterSounds.dll"));
        }

        public string ManifestFile { get { return Path.Combine(Pack, "manifest.json"); } }
        public string Log { get { return log.ToString(); } }

        /// <summary>
        /// The enemy's parent object is recorded so that Dispose removes the whole spawned tree.
        /// setup runs before the frame, so its changes are already in place when that frame runs.
        /// </summary>
        public Enemy Enemy<T>(int viewId = 0, Action<Enemy> setup = null) where T : MonoBehaviour
        {
            Enemy enemy = Game.SpawnEnemy<T>(viewId);
            spawned.Add(enemy.transform.parent.gameObject);
            if (setup != null) setup(enemy);
            Game.Run(Game.Frame);
            return enemy;
        }

        public T Object<T>(int viewId = 0) where T : MonoBehaviour
        {
            T item = Game.SpawnObject<T>(viewId);
            spawned.Add(item.gameObject);
            Game.Run(Game.Frame);
            return item;
        }

        public static EnemyHunter Hunter(Enemy enemy) { return enemy.GetComponentInChildren<EnemyHunter>(); }

        /// <summary>
        /// The voice the plugin gave to the object under root.
        /// </summary>
        public static AudioSource Voice(Component root)
        {
            // SingleOrDefault throws if more than one such source sits under root and gives null
            // if there is none; inactive objects are searched too.
            return root.GetComponentsInChildren<AudioSource>(true).SingleOrDefault(source => source.gameObject.name == "RussianMemesVoice");
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Plugin.gameObject);
            foreach (GameObject item in spawned) UnityEngine.Object.Destroy(item);
            Console.SetOut(console);
            Directory.Delete(Path.GetDirectoryName(Pack), true);
        }
    }
}
