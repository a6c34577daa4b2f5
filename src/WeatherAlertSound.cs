using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.Audio;

namespace CyriBex.World
{
internal static class WeatherAlerts
{
    static readonly HashSet<string> PlayedPaths = new HashSet<string>();
    internal const string SoundPrefab = "sfx_prespawn";
    static AudioClip _thunder;

    internal static void Init()
    {
        // The words are re-added after every language change, since a switch can replace the
        // translation table.
        Localization.OnLanguageChange += RegisterWords;
        LedgerTrack.Subscription("world weather alert words",
            delegate { Localization.OnLanguageChange -= RegisterWords; });
        // Registers at once for the language that is already loaded.
        RegisterWords();
    }

    static void RegisterWords()
    {
        var localization = Localization.m_instance;
        // With no localization instance yet, nothing is added; the next language change retries.
        if (localization == null) return;
        var added = false;
        foreach (var word in WeatherAlertRules.Words)
        {
            // Existing keys are kept, so a real translation is not overwritten by the English
            // fallback.
            if (localization.m_translations.ContainsKey(word.Key)) continue;
            localization.AddWord(word.Key, word.Value);
            added = true;
        }
        // The cache is cleared only when words were added, so earlier lookups of these keys do not
        // keep returning stale results.
        if (added) localization.m_cache.EvictAll();
    }

    static AudioClip FindThunder(IEnumerable<ZSFX> effects)
    {
        foreach (var effect in effects)
        {
            var clips = effect.m_audioClips;
            // Null clips are passed as null names so the index still lines up with clips.
            var index = WeatherSoundRules.ClipIndex(clips == null
                ? null : clips.Select(clip => clip == null ? null : clip.name).ToArray());
            if (index >= 0) return clips[index];
        }
        return null;
    }

    static AudioClip FindThunder(GameObject root)
    {
        if (root == null) return null;
        var found = FindThunder(root.GetComponentsInChildren<ZSFX>(true));
        if (found != null) return found;
        // If the object has no thunder sound effect of its own, the effect prefabs of its Thunder
        // components are searched.
        foreach (var thunder in root.GetComponentsInChildren<Thunder>(true))
            foreach (var effect in thunder.m_thunderEffect.m_effectPrefabs)
                if (effect.m_prefab != null)
                {
                    found = FindThunder(effect.m_prefab.GetComponentsInChildren<ZSFX>(true));
                    if (found != null) return found;
                }
        return null;
    }

    /// <summary>
    /// A found clip is cached for later calls. A failed search is not cached and runs again on
    /// every call.
    /// </summary>
    static AudioClip ResolveThunder()
    {
        if (_thunder != null) return _thunder;
        if (EnvMan.instance != null)
            foreach (var environment in EnvMan.instance.m_environments)
            {
                _thunder = FindThunder(environment.m_envObject);
                if (_thunder != null) return _thunder;
                if (environment.m_psystems != null)
                    foreach (var system in environment.m_psystems)
                    {
                        _thunder = FindThunder(system);
                        if (_thunder != null) return _thunder;
                    }
            }
        var scene = ZNetScene.instance;
        if (scene != null)
            _thunder = FindThunder(scene.m_prefabs.Concat(scene.m_nonNetViewPrefabs)
                .Where(prefab => prefab != null).SelectMany(prefab => prefab.GetComponentsInChildren<ZSFX>(true)));
        // The wider searches come last: every loaded sound effect, then any loaded clip named
        // Thunder10.
        if (_thunder == null) _thunder = FindThunder(Resources.FindObjectsOfTypeAll<ZSFX>());
        if (_thunder == null)
            _thunder = Resources.FindObjectsOfTypeAll<AudioClip>()
                .FirstOrDefault(clip => clip != null && clip.name == "Thunder10");
        return _thunder;
    }

    static AudioMixerGroup ResolveMixer()
    {
        var mixer = AudioMan.instance == null ? null : AudioMan.instance.m_masterMixer;
        return mixer == null ? null : mixer.FindMatchingGroups("SFX").FirstOrDefault();
    }

    static void LogPath(string path)
    {
        // Each sound path is logged only the first time it is used.
        if (PlayedPaths.Add(path)) CyriBex.Core.MwLog.Info("world: weather alert sound: " + path);
    }

    static void PlaySound()
    {
        var clip = ResolveThunder();
        var mixer = ResolveMixer();
        if (WeatherSoundRules.UseThunder(clip != null, mixer != null))
        {
            PlayClip(clip, mixer, 1f, 1f);
            LogPath("thunder");
            return;
        }
        var prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(SoundPrefab);
        if (prefab != null && PlayFallback(prefab, mixer))
        {
            LogPath("fallback");
            return;
        }
        CyriBex.Core.MwLog.WarnOnce("world weather alert sound", "world: native weather alert sound unavailable");
    }

    /// <summary>
    /// Uses the first sound effect that has both an AudioSource and at least one non-null clip.
    /// </summary>
    static bool PlayFallback(GameObject prefab, AudioMixerGroup mixer)
    {
        foreach (var effect in prefab.GetComponentsInChildren<ZSFX>(true))
        {
            var source = effect.GetComponent<AudioSource>();
            var clips = effect.m_audioClips.Where(clip => clip != null).ToArray();
            if (source == null || clips.Length == 0) continue;
            // The int overload of Random.Range excludes its upper bound, so the index is always
            // valid.
            var clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            var volume = UnityEngine.Random.Range(effect.m_minVol, effect.m_maxVol) * effect.GetVolumeModifier();
            var pitch = UnityEngine.Random.Range(effect.m_minPitch, effect.m_maxPitch);
            // If no SFX group was found, the prefab source's own mixer group is used.
            PlayClip(clip, mixer ?? source.outputAudioMixerGroup, volume, pitch);
            return true;
        }
        return false;
    }

    static void PlayClip(AudioClip clip, AudioMixerGroup mixer, float volume, float pitch)
    {
        // Each alert gets its own temporary object, which WeatherAlertSound destroys after two
        // seconds.
        var host = new GameObject("Weather warning");
        var source = host.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.clip = clip;
        source.outputAudioMixerGroup = mixer;
        // A spatialBlend of 0 plays the sound as 2D, at the same volume wherever the player
        // stands.
        source.spatialBlend = 0f;
        source.pitch = pitch;
        // Starting volume only. WeatherAlertSound sets the volume from VolumeAt on every frame
        // after this.
        source.volume = volume * 0.4f;
        var fade = host.AddComponent<WeatherAlertSound>();
        fade.Source = source;
        fade.BaseVolume = volume;
        source.Play();
    }
}

internal sealed class WeatherAlertSound : MonoBehaviour
{
    internal AudioSource Source;
    internal float BaseVolume;
    private float _started;

    /// <summary>
    /// AddComponent on an active object runs Awake immediately, so timing starts when the sound is
    /// created.
    /// </summary>
    private void Awake() { _started = Time.unscaledTime; }

    private void Update()
    {
        // Unscaled time keeps the fade and cleanup running while the game is paused or the time
        // scale changes.
        var age = Time.unscaledTime - _started;
        Source.volume = BaseVolume * WeatherSoundRules.VolumeAt(age);
        // The sound is always cut at two seconds, however long the clip is.
        if (age < 2f) return;
        Source.Stop();
        UnityEngine.Object.Destroy(gameObject);
    }
}
}
