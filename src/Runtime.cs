/*
 * Holds per-monster runtime state: its config entries in a section of its own and four clip pools
 * that Start fills. SoundBinding ties a bound Sound to its actor and category, plus a flag for
 * loop edges. VoiceCommand carries the fields of one networked voice play or stop.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RussianMemeMonsterSounds
{
    internal sealed class MonsterRuntime
    {
        internal readonly MonsterDefinition Definition;
        internal readonly ConfigEntry<bool> Enabled, RandomEnabled;
        internal readonly ConfigEntry<float> Volume;
        /// <summary>
        /// The four fixed category keys, which match the categories ValidateDefinition accepts.
        /// </summary>
        internal readonly Dictionary<string, List<AudioClip>> Pools = new Dictionary<string, List<AudioClip>>
        {
            { "random", new List<AudioClip>() },
            { "notice", new List<AudioClip>() },
            { "attack", new List<AudioClip>() },
            { "hurt", new List<AudioClip>() }
        };

        internal MonsterRuntime(MonsterDefinition definition, ConfigFile config)
        {
            string section = "Monster." + definition.id;
            Definition = definition;
            // The entry's description is the monster's display names.
            Enabled = config.Bind(section, "Enabled", true, definition.name_ru + " / " + definition.game_name);
            RandomEnabled = config.Bind(section, "RandomLines", true, "Enable timed random lines for this monster.");
            Volume = config.Bind(section, "Volume", 1f, new ConfigDescription("Volume multiplier for this monster.", new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Only notice and attack fall back; if notice is empty and random holds three clips, those
        /// three are used. Empty hurt or random pools are returned as they are.
        /// </summary>
        internal List<AudioClip> GetPool(string category)
        {
            List<AudioClip> pool = Pools[category];
            return pool.Count == 0 && (category == "notice" || category == "attack") ? Pools["random"] : pool;
        }
    }

    internal sealed class SoundBinding
    {
        internal readonly MemeVoiceActor Actor;
        internal readonly string Category;
        /// <summary>
        /// Mirrors the last playing value HandleLoop saw, so that only the start of a loop triggers
        /// a line.
        /// </summary>
        internal bool LoopRequested;
        internal SoundBinding(MemeVoiceActor actor, string category, Sound sound) { Actor = actor; Category = category; }
    }

    internal sealed class VoiceCommand
    {
        internal int ViewId, Sequence, StartTimestamp;
        internal string MonsterId, Category, ClipKey;
        internal bool Stop;
    }
}
