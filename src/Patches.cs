/*
 * Defines the manifest data types, PackDefinition holding MonsterDefinitions that hold SoundRules,
 * plus Harmony postfixes that pass newly started enemies and objects to Plugin. The postfixes run
 * after Enemy.Start, ShopKeeper.Start and ItemGun.Start, and do nothing while Plugin.Instance is
 * null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RussianMemeMonsterSounds
{
    [Serializable]
    public sealed class PackDefinition
    {
        public int schema_version;
        public MonsterDefinition[] monsters;
    }

    [Serializable]
    public sealed class MonsterDefinition
    {
        public string id;
        public string name_ru;
        public string game_name;
        public string[] enemy_components;
        public string[] object_components;
        /// <summary>
        /// Name of a Transform field that InitializeObject looks up on the object's components.
        /// </summary>
        public string voice_anchor;
        /// <summary>
        /// When true, a new attack line may cut off one that is already playing.
        /// </summary>
        public bool restart_on_attack;
        /// <summary>
        /// Clip paths relative to Pack/ for each category: random, notice, attack and hurt.
        /// </summary>
        public Dictionary<string, string[]> clips;
        /// <summary>
        /// Non-empty pools are padded with repeats up to this count.
        /// </summary>
        public int minimum_per_category;
        public SoundRule[] rules;
    }

    [Serializable]
    public sealed class SoundRule
    {
        public string component;
        public string category;
        public string[] fields;
    }

    [HarmonyPatch(typeof(Enemy), "Start")]
    internal static class EnemyStartPatch
    {
        /// <summary>
        /// Runs after Enemy.Start completes.
        /// </summary>
        private static void Postfix(Enemy __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.Register(__instance);
        }
    }

    [HarmonyPatch]
    internal static class ObjectStartPatch
    {
        /// <summary>
        /// One postfix is patched onto both methods. Its MonoBehaviour parameter fits either
        /// instance type.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ShopKeeper), "Start");
            yield return AccessTools.Method(typeof(ItemGun), "Start");
        }

        private static void Postfix(MonoBehaviour __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.RegisterObject(__instance);
        }
    }
}
