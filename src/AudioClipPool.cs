using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace RussianMemeMonsterSounds
{
    /// <summary>
    /// Loads pack clips once each, by key, into the monsters' pools.
    /// </summary>
    internal static class AudioClipPool
    {
        /// <summary>
        /// RussianMemes/&lt;folder&gt;/&lt;file name&gt;, where the folder under Pack/audio is the
        /// monster's id; network commands name clips by this key.
        /// </summary>
        internal static string Key(string file)
        {
            return "RussianMemes/" + Path.GetFileName(Path.GetDirectoryName(file)) + "/" + Path.GetFileName(file);
        }

        /// <summary>
        /// Adds the clip at packPath/clip to pool, loading it only when its key is new. Returns
        /// false when the file can't be loaded.
        /// </summary>
        internal static bool Add(List<AudioClip> pool, Dictionary<string, AudioClip> clipsByKey, List<AudioClip> loadedClips, string packPath, string clip)
        {
            string file = Path.GetFullPath(Path.Combine(packPath, clip));
            string key = Key(file);
            AudioClip loaded;
            if (!clipsByKey.TryGetValue(key, out loaded))
            {
                AudioType type = file.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ? AudioType.OGGVORBIS : file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? AudioType.WAV : AudioType.UNKNOWN;
                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
                {
                    request.SendWebRequest();
                    while (!request.isDone) System.Threading.Thread.Sleep(1);
                    if (request.result != UnityWebRequest.Result.Success) return false;
                    loaded = DownloadHandlerAudioClip.GetContent(request);
                }
                if (loaded == null) return false;
                loaded.name = key;
                clipsByKey[key] = loaded;
                loadedClips.Add(loaded);
            }
            pool.Add(loaded);
            return true;
        }
    }
}
