// The host's part: creates the plugin on a GameObject as the BepInEx loader does and steps frames
// on the stand-in engine. With --russian-memes-smoke-test the plugin's smoke test ends the process;
// otherwise it spawns the pack's enemies and objects, plays their sounds as the game would and
// prints which clip the plugin plays in their place.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using RussianMemeMonsterSounds;
using UnityEngine;

namespace Example
{
    public static class Game
    {
        public const float Frame = 0.05f;

        /// <summary>
        /// Loads the plugin from location (by default its own DLL) and runs its first frame.
        /// </summary>
        public static Plugin StartPlugin(string location = null)
        {
            Plugin plugin = Chainloader.LoadPlugin<Plugin>(new GameObject("BepInEx_Manager"), location);
            Run(Frame);
            return plugin;
        }

        public static void Run(float seconds)
        {
            for (int frame = 0; frame < Math.Round(seconds / Frame); frame++) PlayerLoop.Step(Frame);
        }

        /// <summary>
        /// An enemy as the game lays it out: EnemyParent above the Enemy object, which holds the
        /// PhotonView, health, a center point and the monster's own component T. Its Start runs on
        /// the next frame.
        /// </summary>
        public static Enemy SpawnEnemy<T>(int viewId = 0) where T : MonoBehaviour
        {
            var parent = new GameObject("EnemyParent");
            parent.AddComponent<EnemyParent>();
            var body = new GameObject("Enemy");
            body.transform.SetParent(parent.transform, false);
            body.AddComponent<PhotonView>().ViewID = viewId;
            body.AddComponent<EnemyHealth>();
            var center = new GameObject("Center");
            center.transform.SetParent(body.transform, false);
            var monster = new GameObject(typeof(T).Name);
            monster.transform.SetParent(body.transform, false);
            monster.AddComponent<T>();
            Enemy enemy = body.AddComponent<Enemy>();
            enemy.CenterTransform = center.transform;
            return enemy;
        }

        /// <summary>
        /// A shop keeper or gun on an object with a PhotonView and a Head child.
        /// </summary>
        public static T SpawnObject<T>(int viewId = 0) where T : MonoBehaviour
        {
            var root = new GameObject(typeof(T).Name);
            root.AddComponent<PhotonView>().ViewID = viewId;
            var head = new GameObject("Head");
            head.transform.SetParent(root.transform, false);
            T item = root.AddComponent<T>();
            if (item is ShopKeeper keeper) keeper.headTransform = head.transform;
            return item;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            Plugin plugin = Game.StartPlugin();
            if (args.Contains("--russian-memes-smoke-test"))
            {
                Game.Run(5f);
                Console.WriteLine("The smoke test did not end the process.");
                return 2;
            }
            if (!plugin.Ready) return 1;
            Enemy hunter = Game.SpawnEnemy<EnemyHunter>(1), gnome = Game.SpawnEnemy<EnemyGnome>(2);
            ShopKeeper keeper = Game.SpawnObject<ShopKeeper>(3);
            ItemGun gun = Game.SpawnObject<ItemGun>(4);
            Game.Run(1f);
            EnemyHunter hunterSounds = hunter.GetComponentInChildren<EnemyHunter>();
            Play("hunter notice", hunterSounds.soundNotice);
            Play("hunter attack", hunterSounds.soundShoot);
            Play("hunter hurt", hunterSounds.soundHurt);
            Play("gnome attack", gnome.GetComponentInChildren<EnemyGnome>().soundAttack);
            Play("gnome hurt", gnome.GetComponentInChildren<EnemyGnome>().soundHurt);
            Play("shop keeper greeting", keeper.soundGreeting);
            Play("gun shot", gun.soundShoot);
            hunterSounds.soundHumLoop.PlayLoop(true, 1f, 1f);
            Console.WriteLine("hunter hum loop -> " + hunter.CenterTransform.GetComponentInChildren<AudioSource>().clip.name);
            Game.Run(2f);
            gnome.CurrentState = EnemyState.Chase;
            Game.Run(Game.Frame);
            AudioSource gnomeVoice = gnome.CenterTransform.GetComponentInChildren<AudioSource>();
            Console.WriteLine("gnome chase -> " + (gnomeVoice.isPlaying ? gnomeVoice.clip.name : "silence"));
            UnityEngine.Object.Destroy(plugin.gameObject);
            return 0;
        }

        private static void Play(string label, Sound sound)
        {
            AudioSource source = sound.Play();
            Console.WriteLine(label + " -> " + (source == sound.Source ? "game sound " : "") + source.clip.name);
            Game.Run(1f);
        }
    }
}
