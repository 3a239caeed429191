/*
 * Loads a sound pack from a "Pack" folder beside the plugin and swaps monster voice sounds for it.
 * Awake binds the config and applies the Harmony patches. Start then reads and checks
 * manifest.json, loads each monster's clips into per-category pools and sets Ready. Enemies and
 * networked objects are matched to a monster by the type names of their components. Their Sound
 * fields are found by reflection and recorded in a shared Sound-to-binding map. The patched Play
 * and PlayLoop calls go through HandleOneShot and HandleLoop, and these use that map to decide
 * whether the replacement voice plays instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Networking;

namespace RussianMemeMonsterSounds
{
    [BepInPlugin(Guid, "Русские мемы | Звуки мобов", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "dorlaza.russianmememonstersounds";
        public const string Version = "1.4.0";
        /// <summary>
        /// Static handle that the Harmony prefixes use to reach the plugin; OnDestroy clears it
        /// only while it still points at this instance.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Stays false until Start has loaded at least one monster with no clip failures; Register,
        /// RegisterObject and CanHandle do nothing while it is false.
        /// </summary>
        internal bool Ready;
        /// <summary>
        /// Lowercase hex SHA-256 of the manifest text, set in Start; it is empty before that.
        /// </summary>
        internal string PackFingerprint = "";
        private readonly List<MonsterRuntime> monsters = new List<MonsterRuntime>();
        /// <summary>
        /// Keyed by the Sound instance itself, so one Sound can belong to at most one actor at a
        /// time.
        /// </summary>
        private readonly Dictionary<Sound, SoundBinding> bindings = new Dictionary<Sound, SoundBinding>();
        private readonly HashSet<MemeVoiceActor> actors = new HashSet<MemeVoiceActor>();
        private readonly List<AudioClip> loadedClips = new List<AudioClip>();
        /// <summary>
        /// Ordinal string keys filled by AudioClipPool.Add; TryClip looks clips up here by key.
        /// </summary>
        private readonly Dictionary<string, AudioClip> clipsByKey = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
        internal NetworkVoiceSync Network;
        internal ConfigEntry<bool> ModEnabled, ReplaceActions, ReplaceAmbient, RandomEnabled, Verbose;
        internal ConfigEntry<float> Volume, MinDistance, MaxDistance, RandomMin, RandomMax, AmbientGap, NetworkDelay;
        private Harmony harmony;
        /// <summary>
        /// Any nonzero count keeps Ready false for the whole session.
        /// </summary>
        private int loadFailures;

        /// <summary>
        /// The patches may fire before Start has loaded the pack, which is why every handler checks
        /// Ready first.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            ModEnabled = Config.Bind("General", "Enabled", true, "Enable the sound mod.");
            ReplaceActions = Config.Bind("General", "ReplaceActionSounds", true, "Replace mapped notice, attack, transformation and hurt sounds.");
            ReplaceAmbient = Config.Bind("General", "ReplaceAmbientSounds", true, "Replace mapped ambient monster vocals.");
            RandomEnabled = Config.Bind("Random", "Enabled", true, "Play additional random lines from living monsters.");
            RandomMin = Config.Bind("Random", "MinIntervalSeconds", 15f, new ConfigDescription("Minimum silence between random lines.", new AcceptableValueRange<float>(1f, 600f)));
            RandomMax = Config.Bind("Random", "MaxIntervalSeconds", 45f, new ConfigDescription("Maximum silence between random lines.", new AcceptableValueRange<float>(1f, 600f)));
            Volume = Config.Bind("Audio", "Volume", 1f, new ConfigDescription("Global voice volume. Also respects the game's sound volume.", new AcceptableValueRange<float>(0f, 1f)));
            MinDistance = Config.Bind("Audio", "MinDistance", 2f, new ConfigDescription("Full-volume distance in metres.", new AcceptableValueRange<float>(0.1f, 50f)));
            MaxDistance = Config.Bind("Audio", "MaxDistance", 25f, new ConfigDescription("Audible distance in metres.", new AcceptableValueRange<float>(1f, 150f)));
            AmbientGap = Config.Bind("Timing", "AmbientGapSeconds", 2f, new ConfigDescription("Minimum silence after a voice finishes before another ambient line.", new AcceptableValueRange<float>(0f, 60f)));
            Verbose = Config.Bind("Debug", "VerboseLogging", false, "Log sound bindings and every chosen clip.");
            NetworkDelay = Config.Bind("Network", "StartDelaySeconds", 0.35f, new ConfigDescription("Host only: schedule shared voices this far ahead to absorb network latency.", new AcceptableValueRange<float>(0.1f, 2f)));
            Network = new NetworkVoiceSync(this);
            harmony = new Harmony(Guid);
            // Applies every HarmonyPatch class in this assembly, including SoundPlayPatch and
            // SoundLoopPatch.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Русские мемы | Звуки мобов 1.4.0: loading sound pack.");
        }

        private static string HashFile(string file)
        {
            // Produces lowercase hex with the dashes stripped, for example "AB-0F" becomes "ab0f".
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private void Update()
        {
            if (Network != null) Network.Tick();
        }

        /// <summary>
        /// Unity runs this after Awake; each early exit leaves Ready false and, in smoke-test mode,
        /// quits with a failure code.
        /// </summary>
        private IEnumerator Start()
        {
            string root = Path.GetDirectoryName(Info.Location);
            string packPath = Path.Combine(root, "Pack");
            string manifestPath = Path.Combine(packPath, "manifest.json");
            if (!File.Exists(manifestPath))
            {
                Logger.LogError("Missing sound pack: " + manifestPath);
                FinishSmokeTest(false);
                yield break;
            }
            List<string> audioFiles;
            PackDefinition definition;
            MonsterRuntime runtime;
            string manifest = File.ReadAllText(manifestPath);
            // Hashes the raw UTF-8 text before parsing, so any textual change, whitespace
            // included, gives a different fingerprint.
            using (SHA256 sha = SHA256.Create()) PackFingerprint = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(manifest))).Replace("-", "").ToLowerInvariant();
            // Parse errors and validation errors end loading in the same way.
            try { definition = Newtonsoft.Json.JsonConvert.DeserializeObject<PackDefinition>(manifest); ValidateDefinition(definition); }
            catch (Exception exception) { Logger.LogError("Invalid manifest.json: " + exception.Message); FinishSmokeTest(false); yield break; }
            audioFiles = new List<string>();
            string audioRoot = Path.Combine(packPath, "audio");
            // A missing audio folder just leaves the list empty; .ogg and .wav files are searched
            // in all subfolders.
            if (Directory.Exists(audioRoot))
                foreach (string extension in new[] { "*.ogg", "*.wav" })
                    audioFiles.AddRange(Directory.GetFiles(audioRoot, extension, SearchOption.AllDirectories));
            if (Network != null) Network.AudioFiles = audioFiles.ToArray();

            foreach (MonsterDefinition monster in definition.monsters)
            {
                runtime = new MonsterRuntime(monster, Config);
                foreach (string category in new[] { "random", "notice", "attack", "hurt" })
                    foreach (string clip in monster.clips[category])
                    {
                        // A clip that fails is counted and logged, but loading goes on so every
                        // bad clip appears in the log.
                        if (!AudioClipPool.Add(runtime.Pools[category], clipsByKey, loadedClips, packPath, clip)) { loadFailures++; Logger.LogError("Could not load clip: " + clip); }
                    }
                foreach (KeyValuePair<string, List<AudioClip>> pool in runtime.Pools)
                    while (pool.Value.Count > 0 && pool.Value.Count < monster.minimum_per_category) pool.Value.Add(pool.Value[UnityEngine.Random.Range(0, pool.Value.Count)]);
                monsters.Add(runtime);
                Logger.LogInfo(monster.name_ru + " / " + monster.game_name + ": random=" + runtime.Pools["random"].Count + ", notice=" + runtime.Pools["notice"].Count + ", attack=" + runtime.Pools["attack"].Count + ", hurt=" + runtime.Pools["hurt"].Count);
            }
            if (monsters.Count == 0) Logger.LogError("No valid clips were loaded.");
            // A single failed clip disables replacement, even though the pool sizes above were
            // still logged.
            Ready = monsters.Count > 0 && loadFailures == 0;
            if (Network != null) Network.VerifyLocalClips(this);
            FinishSmokeTest(Ready);
        }

        /// <summary>
        /// Yields the ids of monsters whose Enabled setting is on, in manifest order.
        /// </summary>
        internal IEnumerable<string> EnabledMonsterIds() { return monsters.Where(monster => monster.Enabled.Value).Select(monster => monster.Definition.id); }
        internal bool TryClip(string key, out AudioClip clip) { return clipsByKey.TryGetValue(key, out clip); }
        internal void NetworkWarning(string message) { Logger.LogWarning("Network: " + message); }
        internal void NetworkInfo(string message) { Logger.LogInfo("Network: " + message); }
        internal void ResetNetworkVoices()
        {
            // Iterates over a snapshot so the set can change during the loop; the null check skips
            // destroyed Unity objects.
            foreach (MemeVoiceActor actor in actors.ToArray()) if (actor != null) actor.StopNetworkVoice();
        }

        /// <summary>
        /// Checks structure only; whether the clip files exist is handled later by
        /// AudioClipPool.Add.
        /// </summary>
        private static void ValidateDefinition(PackDefinition definition)
        {
            if (definition == null || definition.schema_version != 1 || definition.monsters == null) throw new InvalidDataException("Unsupported or missing sound pack schema.");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (MonsterDefinition monster in definition.monsters)
            {
                // An id must be non-empty, unique under ordinal comparison, and free of '/', '\'
                // and '.'; it also forms the config section "Monster.<id>".
                if (monster == null || string.IsNullOrEmpty(monster.id) || !ids.Add(monster.id) || monster.id.IndexOfAny(new[] { '/', '\\', '.' }) >= 0 || monster.enemy_components == null || monster.rules == null)
                    throw new InvalidDataException("Invalid or duplicate monster entry.");
                foreach (SoundRule rule in monster.rules)
                    if (rule == null || rule.fields == null || string.IsNullOrEmpty(rule.component) || (rule.category != "random" && rule.category != "notice" && rule.category != "attack" && rule.category != "hurt"))
                        throw new InvalidDataException("Invalid sound rule for " + monster.id);
            }
        }

        /// <summary>
        /// Does nothing if an actor is already attached, so repeated calls for one enemy are
        /// harmless.
        /// </summary>
        internal void Register(Enemy enemy)
        {
            MonsterRuntime runtime;
            MemeVoiceActor actor;
            if (!Ready || enemy == null || enemy.GetComponent<MemeVoiceActor>() != null) return;
            // Includes inactive children, so components on disabled child objects still count
            // toward the match.
            MonoBehaviour[] components = enemy.GetComponentsInChildren<MonoBehaviour>(true);
            var names = new HashSet<string>(components.Where(c => c != null).Select(c => c.GetType().Name));
            // The first monster in manifest order whose enemy_components name any present type
            // wins when several could match.
            runtime = monsters.FirstOrDefault(m => m.Definition.enemy_components.Any(names.Contains));
            if (runtime == null) return;
            actor = enemy.gameObject.AddComponent<MemeVoiceActor>();
            actor.Initialize(this, enemy, runtime);
            actors.Add(actor);
            BindSounds(actor, runtime, components);
        }

        /// <summary>
        /// Covers sources that are not Enemy; the actor goes on the PhotonView object when one
        /// exists above the source, so network lookups by view find it.
        /// </summary>
        internal void RegisterObject(MonoBehaviour source)
        {
            if (!Ready || source == null) return;
            PhotonView view = source.GetComponentInParent<PhotonView>();
            GameObject host = view != null ? view.gameObject : source.gameObject;
            if (host.GetComponent<MemeVoiceActor>() != null) return;
            MonoBehaviour[] components = host.GetComponentsInChildren<MonoBehaviour>(true);
            var names = new HashSet<string>(components.Where(c => c != null).Select(c => c.GetType().Name));
            // Only monsters that declare object_components can match here.
            MonsterRuntime runtime = monsters.FirstOrDefault(m => m.Definition.object_components != null && m.Definition.object_components.Any(names.Contains));
            if (runtime == null) return;
            MemeVoiceActor actor = host.AddComponent<MemeVoiceActor>();
            actor.InitializeObject(this, runtime, components);
            actors.Add(actor);
            BindSounds(actor, runtime, components);
        }

        /// <summary>
        /// Attaches an actor on demand when a network command names a view that has none yet, and
        /// returns null when the actor's monster id differs from the one given.
        /// </summary>
        internal MemeVoiceActor ResolveNetworkActor(PhotonView view, string id)
        {
            MemeVoiceActor actor = view.GetComponent<MemeVoiceActor>();
            if (actor == null)
            {
                Enemy enemy = view.GetComponent<Enemy>();
                if (enemy != null) Register(enemy);
                else foreach (MonoBehaviour source in view.GetComponentsInChildren<MonoBehaviour>(true)) RegisterObject(source);
                actor = view.GetComponent<MemeVoiceActor>();
            }
            return actor != null && actor.Runtime.Definition.id == id ? actor : null;
        }

        /// <summary>
        /// Applies each rule to every component whose type name equals rule.component, so several
        /// matching components are all bound.
        /// </summary>
        private void BindSounds(MemeVoiceActor actor, MonsterRuntime runtime, MonoBehaviour[] components)
        {
            foreach (SoundRule rule in runtime.Definition.rules)
                foreach (MonoBehaviour source in components)
                {
                    if (source == null || source.GetType().Name != rule.component) continue;
                    foreach (string fieldName in rule.fields)
                    {
                        // AccessTools.Field also finds non-public fields, which lets rules name
                        // private Sound fields.
                        FieldInfo field = HarmonyLib.AccessTools.Field(source.GetType(), fieldName);
                        Sound sound = field == null ? null : field.GetValue(source) as Sound;
                        // A missing field, or one that does not hold a Sound, is logged and
                        // skipped.
                        if (sound == null) { Logger.LogWarning("Unbound sound: " + rule.component + "." + fieldName); continue; }
                        SoundBinding owner;
                        // A Sound already owned by a different actor stays with its first owner;
                        // binding it again for the same actor replaces the binding and resets
                        // LoopRequested.
                        if (bindings.TryGetValue(sound, out owner) && owner.Actor != actor) { Logger.LogWarning("Shared Sound instance between enemies: " + rule.component + "." + fieldName); continue; }
                        var binding = new SoundBinding(actor, rule.category, sound);
                        bindings[sound] = binding;
                        actor.Bindings.Add(sound);
                        if (Verbose.Value) Logger.LogInfo("Bound " + runtime.Definition.id + " " + rule.component + "." + fieldName + " -> " + rule.category);
                    }
                }
            Logger.LogInfo("Registered " + runtime.Definition.game_name + " (" + runtime.Definition.id + "), " + actor.Bindings.Count + " sound fields.");
        }

        /// <summary>
        /// A true result means the original Play is skipped and the returned source is used
        /// instead.
        /// </summary>
        internal bool HandleOneShot(Sound sound, out AudioSource source)
        {
            source = null;
            SoundBinding binding;
            if (!CanHandle(sound, out binding)) return false;
            source = binding.Actor.Trigger(binding.Category, sound, false);
            return source != null;
        }

        internal bool HandleLoop(Sound sound, bool playing)
        {
            SoundBinding binding;
            // Clearing LoopRequested when the loop can't be handled makes the next playing=true
            // call count as a fresh start once replacement is possible again.
            if (!CanHandle(sound, out binding)) { if (bindings.TryGetValue(sound, out binding)) binding.LoopRequested = false; return false; }
            // Only the false-to-true edge triggers a line; for the calls true, true, false, true,
            // lines play on the first and fourth calls only.
            if (playing && !binding.LoopRequested) binding.Actor.Trigger(binding.Category, sound, false);
            binding.LoopRequested = playing;
            return true;
        }

        private bool CanHandle(Sound sound, out SoundBinding binding)
        {
            binding = null;
            if (!Ready || !ModEnabled.Value || !bindings.TryGetValue(sound, out binding) || binding.Actor == null || !binding.Actor.Available) return false;
            // GetPool is used so that notice and attack sounds with empty pools still pass when
            // the random pool has clips.
            return Network.CanReplace(binding.Actor, binding.Category) && binding.Actor.Runtime.GetPool(binding.Category).Count > 0;
        }

        /// <summary>
        /// Removes only the bindings this actor still owns, leaving Sounds owned by other actors
        /// untouched.
        /// </summary>
        internal void Unregister(MemeVoiceActor actor)
        {
            if (Network != null) Network.Forget(actor);
            foreach (Sound sound in actor.Bindings)
            {
                SoundBinding binding;
                if (bindings.TryGetValue(sound, out binding) && binding.Actor == actor) bindings.Remove(sound);
            }
            actors.Remove(actor);
        }

        /// <summary>
        /// Clears the loop flags so the next PlayLoop(true) on this actor's sounds triggers a new
        /// line.
        /// </summary>
        internal void ResetLoops(MemeVoiceActor actor)
        {
            foreach (Sound sound in actor.Bindings)
            {
                SoundBinding binding;
                if (bindings.TryGetValue(sound, out binding) && binding.Actor == actor) binding.LoopRequested = false;
            }
        }

        internal void LogPick(string monster, string category, AudioClip clip)
        {
            if (Verbose.Value) Logger.LogInfo(monster + " / " + category + " -> " + clip.name);
        }

        /// <summary>
        /// Acts only when the command line has the smoke-test flag; it logs PASS or FAIL and quits
        /// with exit code 0 or 1.
        /// </summary>
        private bool FinishSmokeTest(bool success)
        {
            if (!Environment.GetCommandLineArgs().Contains("--russian-memes-smoke-test")) return false;
            Logger.LogInfo("RUSSIAN_MEMES_SMOKE_TEST " + (success ? "PASS" : "FAIL"));
            Application.Quit(success ? 0 : 1);
            return true;
        }

        private void OnDestroy()
        {
            // Set first so any patched call made during teardown falls back to the game's own
            // sound.
            Ready = false;
            if (Network != null) Network.Dispose();
            foreach (MemeVoiceActor actor in actors.ToArray()) if (actor != null) Destroy(actor);
            if (harmony != null) harmony.UnpatchAll(Guid);
            foreach (AudioClip clip in loadedClips) if (clip != null) Destroy(clip);
            clipsByKey.Clear();
            if (Instance == this) Instance = null;
        }
    }
}
