using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Plays music and sound effects by clip name. Kept across scenes; sound effects play on pooled
/// child AudioSources created on demand. Music is on only while LocalData.MusicVolume is on.
/// </summary>
public class SoundManager : GenericMonoSingleton<SoundManager>
{
    public AudioSource musicSource;
    public AudioClip[] musicClips;
    public AudioClip[] soundClips;

    private readonly List<AudioSource> sfxSources = new List<AudioSource>();
    // Sources handed out by GetPooledSFXAudioSource; they are not reused until released.
    private readonly HashSet<AudioSource> reservedSources = new HashSet<AudioSource>();

    protected override bool IsDontDestroyOnLoad()
    {
        return true;
    }

    protected override void AfterAwake()
    {
        DataManager.Instance.LocalData.OnUpdate += ApplyMusicVolume;
    }

    public void PlayMusic(string name, bool loop)
    {
        musicSource.clip = FindClip(musicClips, name);
        musicSource.loop = loop;
        if (DataManager.Instance.LocalData.MusicVolume)
        {
            musicSource.Play();
        }
        else
        {
            musicSource.Stop();
        }
    }

    public UniTask PlaySound(SoundEnumName name)
    {
        return PlaySound(name.ToString());
    }

    public UniTask PlaySound(string name)
    {
        return PlaySound(name, false, 1f);
    }

    /// <summary>
    /// With waitUntilFinished the task completes when the clip has ended; otherwise at once.
    /// </summary>
    public async UniTask PlaySound(string name, bool waitUntilFinished, float volume)
    {
        var clip = FindClip(soundClips, name);
        if (clip == null)
        {
            return;
        }

        var source = GetFreeSFXSource();
        source.clip = clip;
        source.loop = false;
        source.volume = volume;
        source.Play();

        if (waitUntilFinished)
        {
            await UniTask.WaitUntil(() => !source.isPlaying);
        }
    }

    /// <summary>
    /// Reserves a looping source with the named clip; the caller plays it and hands it back with
    /// ReleasePooledSFXAudioSource.
    /// </summary>
    public bool GetPooledSFXAudioSource(string name, out AudioSource source)
    {
        var clip = FindClip(soundClips, name);
        if (clip == null)
        {
            source = null;
            return false;
        }

        source = GetFreeSFXSource();
        reservedSources.Add(source);
        source.clip = clip;
        source.loop = true;
        source.volume = 1f;
        return true;
    }

    public void ReleasePooledSFXAudioSource(AudioSource source)
    {
        source.Stop();
        source.loop = false;
        reservedSources.Remove(source);
    }

    private AudioSource GetFreeSFXSource()
    {
        foreach (var source in sfxSources)
        {
            if (!source.isPlaying && !reservedSources.Contains(source))
            {
                return source;
            }
        }

        var child = new GameObject("SFX " + sfxSources.Count);
        child.transform.SetParent(transform, false);
        var created = child.AddComponent<AudioSource>();
        sfxSources.Add(created);
        return created;
    }

    /// <summary>
    /// Stops the music when the setting is off and resumes the current looping track when it is on.
    /// </summary>
    private void ApplyMusicVolume()
    {
        if (!DataManager.Instance.LocalData.MusicVolume)
        {
            musicSource.Stop();
        }
        else if (musicSource.clip != null && musicSource.loop && !musicSource.isPlaying)
        {
            musicSource.Play();
        }
    }

    private static AudioClip FindClip(AudioClip[] clips, string name)
    {
        foreach (var clip in clips)
        {
            if (clip != null && clip.name == name)
            {
                return clip;
            }
        }

        Debug.LogWarning($"[SoundManager] 找不到音檔：{name}");
        return null;
    }
}
