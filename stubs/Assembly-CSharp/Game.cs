// Stand-in for the game's own code (not rebuilt): the enemy, shop keeper, gun, sound and audio
// manager types that the plugin patches and reads, and the enemy components the shipped pack names.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public enum EnemyState { Idle, Spawn, Despawn, ChaseBegin, Chase, ChaseSlow, LookUnder }

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public EnemyState CurrentState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class EnemyParent : MonoBehaviour
{
    public bool Spawned = true;
}

public class EnemyHealth : MonoBehaviour
{
    public bool dead;
}

public class EnemyHunter : MonoBehaviour
{
    public Sound soundNotice = new Sound(), soundShoot = new Sound(), soundHurt = new Sound(), soundHumLoop = new Sound();
}

public class EnemyGnome : MonoBehaviour
{
    public Sound soundNotice = new Sound(), soundAttack = new Sound(), soundHurt = new Sound();
}

public class ShopKeeper : MonoBehaviour
{
    public Transform headTransform;
    public Sound soundGreeting = new Sound();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class ItemGun : MonoBehaviour
{
    public Sound soundShoot = new Sound();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public GameObject AudioDefault;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake() { instance = this; }
}

/// <summary>
/// One game sound: plays one of its clips on its own AudioSource.
/// </summary>
[Serializable]
public class Sound
{
    public AudioClip[] Sounds = { AudioClip.Create("GameSound", 44100, 1, 44100, false) };
    public AudioSource Source;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(float volumeMultiplier = 1f)
    {
        PrepareSource(volumeMultiplier).loop = false;
        Source.clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        Source.Play();
        return Source;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float volumeMultiplier = 1f)
    {
        PrepareSource(volumeMultiplier);
        if (!playing) Source.Stop();
        else if (!Source.isPlaying)
        {
            Source.clip = Sounds[0];
            Source.loop = true;
            Source.Play();
        }
    }

    private AudioSource PrepareSource(float volumeMultiplier)
    {
        if (Source == null) Source = new GameObject("Sound").AddComponent<AudioSource>();
        Source.volume = volumeMultiplier;
        return Source;
    }
}
