/*
 * Harmony prefixes on Sound route playback through the plugin. Every public instance Play overload
 * that returns an AudioSource is intercepted: when the plugin handles it, the original is skipped
 * and the plugin's source is returned. PlayLoop is never skipped; a handled loop is only muted.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RussianMemeMonsterSounds
{
    [HarmonyPatch]
    internal static class SoundPlayPatch
    {
        /// <summary>
        /// Matching by name and return type catches all such Play overloads without listing their
        /// parameters.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in typeof(Sound).GetMethods(BindingFlags.Instance | BindingFlags.Public))
                if (method.Name == "Play" && method.ReturnType == typeof(AudioSource))
                    yield return method;
        }

        static bool Prefix(Sound __instance, ref AudioSource __result)
        {
            if (Plugin.Instance != null && Plugin.Instance.HandleOneShot(__instance, out AudioSource source))
            {
                __result = source;
                // Returning false skips the original Play, so the game's sound does not play as
                // well.
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Sound), "PlayLoop")]
    internal static class SoundLoopPatch
    {
        static void Prefix(Sound __instance, bool playing, ref float volumeMultiplier)
        {
            if (Plugin.Instance != null && Plugin.Instance.HandleLoop(__instance, playing))
                volumeMultiplier = 0f;
        }
    }
}
