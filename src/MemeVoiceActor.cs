/*
 * Gives a monster or registered object its own 3D audio source and plays replacement voice lines
 * from four categories: random, notice, attack and hurt. Initialize or InitializeObject must run
 * first, to wire the owning Plugin and the MonsterRuntime and to place the voice under an anchor
 * transform. Update then tracks presence, chase state and idle timers, and calls Trigger. Trigger
 * picks a clip and passes it to plugin.Network.Publish, which leads back into PlaySelected with a
 * shared start timestamp. PlaySelected derives the playback offset, the priority and busyUntil
 * from that timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RussianMemeMonsterSounds
{
    public sealed class MemeVoiceActor : MonoBehaviour
    {
        internal MonsterRuntime Runtime;
        internal readonly List<Sound> Bindings = new List<Sound>();
        /// <summary>
        /// These lookups run once per type. If either returns null, Present skips the spawned or
        /// dead check.
        /// </summary>
        private static readonly FieldInfo SpawnedField = AccessTools.Field(typeof(EnemyParent), "Spawned");
        private static readonly FieldInfo DeadField = AccessTools.Field(typeof(EnemyHealth), "dead");
        private Plugin plugin;
        private Enemy enemy;
        private EnemyParent enemyParent;
        private EnemyHealth health;
        private PhotonView networkView;
        private AudioSource voice;
        private GameObject voiceObject;
        /// <summary>
        /// Seeded per actor from a new Guid hash, so separate actors draw separate sequences.
        /// </summary>
        private System.Random random;
        /// <summary>
        /// Time.time at which the next idle "random" line may start.
        /// </summary>
        private float nextRandom;
        /// <summary>
        /// Time.time until which the current line counts as playing, including any scheduled
        /// lead-in before it starts.
        /// </summary>
        private float busyUntil;
        /// <summary>
        /// Earliest Time.time at which a priority-0 line may start after the previous line ended.
        /// </summary>
        private float ambientAllowedAt;
        private bool wasPresent;
        private bool wasAggro;
        private bool wasPlaying;
        /// <summary>
        /// Set while AudioListener.pause is on. On resume, the current clip is re-seeked from its
        /// original start timestamp.
        /// </summary>
        private bool listenerPaused;
        private AudioClip currentClip;
        private string currentCategory;
        private int currentStart;
        /// <summary>
        /// -1 means idle. Otherwise hurt is 3, attack 2, notice 1 and any other category 0.
        /// </summary>
        private int priority = -1;
        /// <summary>
        /// Keeps restart_on_attack from restarting an attack line twice in the same frame.
        /// </summary>
        private int lastTriggerFrame = -1;
        /// <summary>
        /// Last index picked in each category, so the next pick in that category can avoid
        /// repeating it.
        /// </summary>
        private readonly Dictionary<string, int> previousPicks = new Dictionary<string, int>();

        /// <summary>
        /// Enemy path. The voice sits at CenterTransform when one is set, otherwise at the enemy
        /// root. If no parent or health component is found, Present skips those checks.
        /// </summary>
        internal void Initialize(Plugin owner, Enemy target, MonsterRuntime runtime)
        {
            plugin = owner;
            enemy = target;
            networkView = enemy.GetComponent<PhotonView>();
            Runtime = runtime;
            random = new System.Random(Guid.NewGuid().GetHashCode());
            enemyParent = enemy.GetComponentInParent<EnemyParent>();
            health = enemy.GetComponentInChildren<EnemyHealth>(true);
            CreateVoice(enemy.CenterTransform != null ? enemy.CenterTransform : enemy.transform);
        }

        /// <summary>
        /// Object path, where enemy stays null. For these actors Present ignores enemy state, aggro
        /// is never true, and Update never fires random lines, because its random branch requires
        /// an enemy. They speak only through Trigger.
        /// </summary>
        internal void InitializeObject(Plugin owner, MonsterRuntime runtime, MonoBehaviour[] components)
        {
            plugin = owner;
            Runtime = runtime;
            random = new System.Random(Guid.NewGuid().GetHashCode());
            networkView = GetComponent<PhotonView>();
            Transform anchor = transform;
            // voice_anchor names a field. The first component whose field holds a non-null
            // Transform supplies the anchor; otherwise the object's own transform is used.
            if (!string.IsNullOrEmpty(runtime.Definition.voice_anchor))
            {
                foreach (MonoBehaviour component in components)
                {
                    if (component == null) continue;
                    FieldInfo field = AccessTools.Field(component.GetType(), runtime.Definition.voice_anchor);
                    Transform candidate = field == null ? null : field.GetValue(component) as Transform;
                    if (candidate != null) { anchor = candidate; break; }
                }
            }
            CreateVoice(anchor);
        }

        /// <summary>
        /// The child GameObject follows the anchor. spatialBlend 1 makes the sound fully 3D,
        /// Doppler is off, and Unity's priority 160 ranks it below the default of 128.
        /// </summary>
        private void CreateVoice(Transform anchor)
        {
            voiceObject = new GameObject("RussianMemesVoice");
            voiceObject.transform.SetParent(anchor, false);
            voice = voiceObject.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.loop = false;
            voice.spatialBlend = 1f;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.dopplerLevel = 0f;
            voice.priority = 160;
            // Delays the first idle line by a random interval instead of playing it at once.
            ScheduleRandom();
        }

        internal bool Available
        {
            get { return Runtime != null && Runtime.Enabled.Value && voice != null && isActiveAndEnabled && gameObject.activeInHierarchy; }
        }

        internal int ViewId { get { return networkView == null ? 0 : networkView.ViewID; } }

        /// <summary>
        /// Needs Available, a spawned parent and a living enemy, and an enemy that is not in
        /// Despawn. An actor with no enemy passes the last check.
        /// </summary>
        internal bool Present
        {
            get
            {
                if (!Available) return false;
                if (enemyParent != null && SpawnedField != null && !(bool)SpawnedField.GetValue(enemyParent)) return false;
                if (health != null && DeadField != null && (bool)DeadField.GetValue(health)) return false;
                return enemy == null || enemy.CurrentState != EnemyState.Despawn;
            }
        }

        private void Update()
        {
            if (plugin == null || Runtime == null) return;
            if (!plugin.Ready || !plugin.ModEnabled.Value || !Present)
            {
                // The network stop and the loop reset fire only on the frame presence is lost, not
                // on every absent frame.
                if (wasPresent) plugin.Network.Stop(this);
                StopVoice();
                if (wasPresent) plugin.ResetLoops(this);
                wasPresent = false;
                wasAggro = false;
                return;
            }
            // Reapplied every frame so that changes to the volume and distance settings take
            // effect live.
            ConfigureAudio(null);
            if (AudioListener.pause)
            {
                listenerPaused = true;
                // Returns with wasPlaying unchanged, so the end-of-clip handling waits until the
                // pause ends.
                return;
            }
            if (listenerPaused)
            {
                listenerPaused = false;
                // PlaySelected recomputes the offset from the elapsed time. If the clip already
                // ran past its end, the voice stays stopped and currentClip is cleared.
                if (currentClip != null) PlaySelected(currentClip, currentCategory, currentStart);
            }
            // Detects that a line has finished: priority is released, the ambient gap starts, and
            // a new idle delay is drawn.
            if (wasPlaying && !voice.isPlaying && Time.time >= busyUntil)
            {
                wasPlaying = false;
                priority = -1;
                ambientAllowedAt = Time.time + plugin.AmbientGap.Value;
                ScheduleRandom();
            }
            if (!wasPresent)
            {
                wasPresent = true;
                ScheduleRandom();
            }
            bool aggro = enemy != null && (enemy.CurrentState == EnemyState.ChaseBegin || enemy.CurrentState == EnemyState.Chase || enemy.CurrentState == EnemyState.ChaseSlow);
            if (plugin.Network.IsAuthority)
            {
                // Only the authority plays notice, and only on the frame the enemy enters a chase
                // state.
                if (aggro && !wasAggro && plugin.ReplaceActions.Value && Runtime.GetPool("notice").Count > 0) Trigger("notice", null, false);
            }
            wasAggro = aggro;
            // When online, a view id is required, because Publish refuses actors without one.
            if (plugin.Network.IsAuthority && (!plugin.Network.Online || ViewId > 0) && plugin.RandomEnabled.Value && Runtime.RandomEnabled.Value && Runtime.Pools["random"].Count > 0
                && enemy != null && enemy.CurrentState != EnemyState.Spawn && enemy.CurrentState != EnemyState.LookUnder && !voice.isPlaying && Time.time >= busyUntil && Time.time >= nextRandom)
            {
                Trigger("random", null, true);
            }
        }

        /// <summary>
        /// Returns the source when the request is absorbed: on a non-authority client, while busy,
        /// or during the ambient gap. Returns null when nothing can play or publishing fails. For
        /// example, attack (2) during hurt (3) is busy with 2 &lt;= 3, so it is ignored; hurt
        /// during attack interrupts.
        /// </summary>
        internal AudioSource Trigger(string category, Sound original, bool timedRandom)
        {
            if (!Available || !Present) return null;
            if (!plugin.Network.IsAuthority) return voice;
            List<AudioClip> clips = Runtime.GetPool(category);
            if (clips.Count == 0) return null;
            int incomingPriority = category == "hurt" ? 3 : category == "attack" ? 2 : category == "notice" ? 1 : 0;
            bool busy = voice.isPlaying || Time.time < busyUntil;
            // With restart_on_attack set, a new attack line may cut off a playing attack line, at
            // most once per frame.
            bool restartAttack = Runtime.Definition.restart_on_attack && category == "attack" && incomingPriority == priority && lastTriggerFrame != Time.frameCount;
            if (busy && incomingPriority <= priority && !restartAttack) return voice;
            if (!busy && incomingPriority == 0 && Time.time < ambientAllowedAt) return voice;
            int previous;
            int index;
            // Avoids repeating the previous pick. With 4 clips and previous 2, Next(0, 3) yields 0
            // to 2, and 2 is bumped to 3, so the result is 0, 1 or 3.
            if (clips.Count > 1 && previousPicks.TryGetValue(category, out previous))
            {
                index = random.Next(0, clips.Count - 1);
                if (index >= previous) index++;
            }
            else
            {
                index = random.Next(0, clips.Count);
            }
            previousPicks[category] = index;
            AudioClip clip = clips[index];
            // Lets the replaced game sound's AudioSource supply the mixer group.
            ConfigureAudio(original);
            if (!plugin.Network.Publish(this, clip, category)) return null;
            lastTriggerFrame = Time.frameCount;
            return voice;
        }

        /// <summary>
        /// startTimestamp is in milliseconds on plugin.Network.Timestamp's clock. A negative
        /// elapsed means the start lies in the future, for example when the host adds network
        /// delay.
        /// </summary>
        internal void PlaySelected(AudioClip clip, string category, int startTimestamp)
        {
            StopVoice();
            int currentTimestamp = plugin.Network.Timestamp;
            int offset = VoiceProtocol.SampleOffset(currentTimestamp, startTimestamp, clip.frequency, clip.samples);
            if (offset >= clip.samples) return;
            double elapsed = VoiceProtocol.ElapsedSeconds(currentTimestamp, startTimestamp);

            voice.Stop();
            ConfigureAudio(null);
            voice.clip = clip;
            currentClip = clip;
            currentCategory = category;
            currentStart = startTimestamp;
            voice.pitch = 1f;
            voice.loop = false;
            voice.timeSamples = offset;
            // With elapsed at -0.15, playback is scheduled 0.15 s ahead on the DSP clock.
            if (elapsed < 0d) voice.PlayScheduled(AudioSettings.dspTime - elapsed);
            else voice.Play();
            priority = category == "hurt" ? 3 : category == "attack" ? 2 : category == "notice" ? 1 : 0;
            // Lead-in plus remaining length. For example, 88200 samples at 44100 Hz, offset 22050
            // and elapsed -0.1 give 0.1 + 66150/44100 = 1.6 s.
            busyUntil = Time.time + Mathf.Max(0f, (float)(-elapsed)) + (float)(clip.samples - offset) / clip.frequency;
            ambientAllowedAt = busyUntil + plugin.AmbientGap.Value;
            wasPlaying = true;
            nextRandom = busyUntil + RandomDelay();
            plugin.LogPick(Runtime.Definition.id, category + " @ " + startTimestamp, clip);
        }

        private void ConfigureAudio(Sound original)
        {
            // For example, 0.8 × 1.5 = 1.2 is clamped to 1.
            voice.volume = Mathf.Clamp(plugin.Volume.Value * Runtime.Volume.Value, 0f, 1f);
            voice.minDistance = plugin.MinDistance.Value;
            // Keeps maxDistance at least 0.1 above minDistance.
            voice.maxDistance = Mathf.Max(voice.minDistance + 0.1f, plugin.MaxDistance.Value);
            AudioSource source = original == null ? null : original.Source;
            // Mixer group fallback order: the original sound's source, then AudioDefault's source,
            // then SoundMasterGroup.
            if (source == null && AudioManager.instance != null && AudioManager.instance.AudioDefault != null) source = AudioManager.instance.AudioDefault.GetComponent<AudioSource>();
            if (source != null && source.outputAudioMixerGroup != null) voice.outputAudioMixerGroup = source.outputAudioMixerGroup;
            else if (AudioManager.instance != null) voice.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }

        /// <summary>
        /// The bounds work in either order and are floored at 1 s. Min 30 and max 10 give a uniform
        /// 10–30 s; both at 0 give exactly 1 s.
        /// </summary>
        private float RandomDelay()
        {
            float a = Mathf.Min(plugin.RandomMin.Value, plugin.RandomMax.Value);
            float b = Mathf.Max(plugin.RandomMin.Value, plugin.RandomMax.Value);
            a = Mathf.Max(1f, a);
            b = Mathf.Max(1f, b);
            return a + (b - a) * (float)random.NextDouble();
        }

        private void ScheduleRandom()
        {
            nextRandom = Time.time + RandomDelay();
        }

        /// <summary>
        /// Local only. Clearing busyUntil and priority means the next Trigger is not blocked.
        /// </summary>
        private void StopVoice()
        {
            if (voice != null) voice.Stop();
            busyUntil = 0f;
            priority = -1;
            wasPlaying = false;
            currentClip = null;
        }

        /// <summary>
        /// Also clears wasPresent, so the next Update sets it again and reschedules the idle timer.
        /// </summary>
        internal void StopNetworkVoice()
        {
            StopVoice();
            if (plugin != null) plugin.ResetLoops(this);
            wasPresent = false;
            wasAggro = false;
            ScheduleRandom();
        }

        private void OnDisable()
        {
            if (plugin != null && plugin.Network != null) plugin.Network.Stop(this);
            StopVoice();
            if (plugin != null) plugin.ResetLoops(this);
            wasPresent = false;
            wasAggro = false;
        }

        /// <summary>
        /// The voice object is parented to the anchor rather than to this component, so it is
        /// destroyed explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            if (plugin != null) plugin.Unregister(this);
            if (voiceObject != null) Destroy(voiceObject);
        }
    }
}
