/*
 * Runs the weather warning on the local client. Refresh asks WeatherAlertRules for an alert,
 * claims it in the player's custom data for the current world, shows it as a centre-screen
 * message, and plays a short thunder cue for severe weather. Init registers the message tokens
 * with the game's localization now and again on every language change. The thunder clip is looked
 * up through environments and prefabs and cached in _thunder. Each playback creates a temporary
 * object whose WeatherAlertSound component fades the sound and then destroys the object.
 */
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.Audio;

namespace CyriBex.World
{
    internal static class WeatherAlerts
    {
        internal const string SoundPrefab = "sfx_prespawn";
        static AudioClip _thunder;
        internal static void Init()
        {
            Localization.OnLanguageChange += RegisterWords;
            // The matching unsubscribe action is handed to LedgerTrack under a descriptive name.
            LedgerTrack.Subscription("world weather alert words", () => Localization.OnLanguageChange -= RegisterWords);
            RegisterWords();
        }
        static void RegisterWords()
        {
            Localization localization = Localization.m_instance;
            if (localization is null) return;
            bool added = false;
            foreach (KeyValuePair<string, string> word in WeatherAlertRules.Words)
            {
                // Existing translations win and only missing tokens are added. The cache is
                // evicted only when something was added, so lookups do not return stale text.
                if (localization.m_translations.ContainsKey(word.Key)) continue;
                localization.AddWord(word.Key, WorldHudText.Text(word.Key, word.Value));
                added = true;
            }
            if (added) localization.m_cache.EvictAll();
        }
        internal static void Refresh()
        {
            Player player = Player.m_localPlayer;
            // Skips batch-mode runs and any moment before the player, network and HUD exist.
            if (Application.isBatchMode || player == null || ZNet.instance == null || MessageHud.instance == null) return;
            double now = Weather.Now();
            WeatherAlertRules.Alert alert = WeatherAlertRules.Select(Weather.State, (int)player.GetCurrentBiome(), now, Weather.Enabled, Weather.LocalCoast);
            // TryTake runs only for a real alert. Its write into m_customData is what keeps the
            // warning from repeating for this character in this world.
            if (alert.Kind == WeatherAlertKind.None ||
                !WeatherAlertRules.TryTake(player.m_customData, ZNet.instance.GetWorldUID(), alert, now)) return;
            WeatherDef def = WeatherCatalog.Find(alert.Id).Value;
            string name = WorldHudText.Text("mw_weather_" + def.Id.ToLowerInvariant(), def.Name);
            KeyValuePair<string, string> word = WeatherAlertRules.Message(alert);
            string text;
            // A localized string with a bad placeholder makes string.Format throw, and the English
            // text from Words is used instead.
            try { text = string.Format(WorldHudText.Text(word.Key, word.Value), name); }
            catch (System.FormatException) { text = string.Format(word.Value, name); }
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            // Non-severe alerts, which Select admits only for W41, show text without sound.
            if (def.IsSevere) PlaySound();
        }
        static AudioClip FindThunder(IEnumerable<ZSFX> effects)
        {
            foreach (ZSFX audio in effects)
            {
                AudioClip[] clips = audio.m_audioClips;
                // Clip names are passed to WeatherSoundRules.ClipIndex, and a negative index means
                // no match. A null clip array passes null, because the ?. short-circuits the whole
                // chain.
                int index = WeatherSoundRules.ClipIndex(clips?.Select(clip => clip == null ? null : clip.name).ToArray());
                if (index >= 0) return clips[index];
            }
            return null;
        }
        static AudioClip FindThunder(GameObject root)
        {
            if (root == null) return null;
            AudioClip clip = FindThunder(root.GetComponentsInChildren<ZSFX>(true));
            if (clip != null) return clip;
            // When root carries no matching ZSFX, the prefabs spawned by its Thunder effects are
            // searched instead.
            foreach (Thunder thunder in root.GetComponentsInChildren<Thunder>(true))
                foreach (EffectList.EffectData effect in thunder.m_thunderEffect.m_effectPrefabs.Where(effect => effect.m_prefab != null))
                {
                    clip = FindThunder(effect.m_prefab.GetComponentsInChildren<ZSFX>(true));
                    if (clip != null) return clip;
                }
            return null;
        }
        /// <summary>
        /// Returns the cached clip once one has been found. Otherwise it tries each environment
        /// object, then that environment's particle systems, then the sfx_thunder prefab. A failed
        /// search leaves _thunder null, so the next call searches again.
        /// </summary>
        internal static AudioClip EnvironmentThunder()
        {
            if (_thunder != null) return _thunder;
            if (EnvMan.instance != null)
                foreach (EnvSetup environment in EnvMan.instance.m_environments)
                {
                    _thunder = FindThunder(environment.m_envObject);
                    if (_thunder != null) return _thunder;
                    if (environment.m_psystems is null) continue;
                    foreach (GameObject effect in environment.m_psystems)
                    {
                        _thunder = FindThunder(effect);
                        if (_thunder != null) return _thunder;
                    }
                }
            _thunder = FindThunder(ZNetScene.instance?.GetPrefab("sfx_thunder"));
            return _thunder;
        }
        /// <summary>
        /// Widens the search when the environment route finds nothing. It tries every scene prefab,
        /// then all loaded ZSFX components, then a loaded clip named "Thunder10". Any hit is cached
        /// in _thunder.
        /// </summary>
        static AudioClip ResolveThunder()
        {
            AudioClip environmentThunder = EnvironmentThunder();
            if (environmentThunder != null) return environmentThunder;
            ZNetScene scene = ZNetScene.instance;
            if (scene != null) _thunder = FindThunder(scene.m_prefabs.Concat(scene.m_nonNetViewPrefabs)
                .Where(prefab => prefab != null).SelectMany(prefab => prefab.GetComponentsInChildren<ZSFX>(true)));
            if (_thunder == null) _thunder = FindThunder(Resources.FindObjectsOfTypeAll<ZSFX>());
            if (_thunder == null) _thunder = Resources.FindObjectsOfTypeAll<AudioClip>()
                .FirstOrDefault(clip => clip != null && clip.name == WeatherSoundRules.ClipName);
            return _thunder;
        }
        internal static AudioMixerGroup ResolveMixer()
        {
            AudioMixer mixer = AudioMan.instance == null ? null : AudioMan.instance.m_masterMixer;
            // Returns the first mixer group that matches "SFX", or null when the audio manager or
            // its mixer is missing.
            return mixer == null ? null : mixer.FindMatchingGroups("SFX").FirstOrDefault();
        }
        /// <summary>
        /// Each playback path name is logged only the first time it is used.
        /// </summary>
        static readonly HashSet<string> PlayedPaths = new HashSet<string>();
        static void LogPath(string path) { if (PlayedPaths.Add(path)) MwLog.Info("world: weather alert sound: " + path); }
        static void PlaySound()
        {
            AudioClip thunder = ResolveThunder(); AudioMixerGroup mixer = ResolveMixer();
            // WeatherSoundRules.UseThunder decides from whether a clip and a mixer exist. Failing
            // that, a clip from the sfx_prespawn prefab is tried. If both fail, the warning is
            // logged once.
            if (WeatherSoundRules.UseThunder(thunder != null, mixer != null)) { PlayClip(thunder, mixer, 1f, 1f); LogPath("thunder"); return; }
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(SoundPrefab);
            if (prefab != null && PlayFallback(prefab, mixer)) { LogPath("fallback"); return; }
            MwLog.WarnOnce("world weather alert sound", "world: native weather alert sound unavailable");
        }
        static bool PlayFallback(GameObject prefab, AudioMixerGroup mixer)
        {
            foreach (ZSFX effect in prefab.GetComponentsInChildren<ZSFX>(true))
            {
                AudioSource source = effect.GetComponent<AudioSource>();
                AudioClip[] clips = effect.m_audioClips.Where(clip => clip != null).ToArray();
                if (source == null || clips.Length == 0) continue;
                // Follows the ZSFX ranges: a random non-null clip, a volume between min and max
                // scaled by the modifier, and a pitch within its range. The source's own mixer
                // group is used when no SFX group was found.
                AudioClip clip = clips[Random.Range(0, clips.Length)];
                float volume = Random.Range(effect.m_minVol, effect.m_maxVol) * effect.GetVolumeModifier();
                float pitch = Random.Range(effect.m_minPitch, effect.m_maxPitch);
                PlayClip(clip, mixer ?? source.outputAudioMixerGroup, volume, pitch);
                return true;
            }
            return false;
        }
        static void PlayClip(AudioClip clip, AudioMixerGroup mixer, float volume, float pitch)
        {
            GameObject host = new GameObject("Weather warning");
            AudioSource source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = clip;
            source.outputAudioMixerGroup = mixer;
            // A spatial blend of 0 makes this a 2D sound, so it plays the same wherever the host
            // object sits.
            source.spatialBlend = 0f;
            source.pitch = pitch;
            // Starts at 40% of the base volume. From the next frame on, WeatherAlertSound sets the
            // volume.
            source.volume = volume * WeatherSoundRules.Volume;
            WeatherAlertSound fade = host.AddComponent<WeatherAlertSound>();
            fade.Source = source;
            fade.BaseVolume = volume;
            source.Play();
        }
    }

    /// <summary>
    /// Each frame, sets the volume to BaseVolume times WeatherSoundRules.VolumeAt of the unscaled
    /// time elapsed since Awake. At two seconds it stops the sound and destroys the host object.
    /// Unscaled time keeps the fade going while the game's time scale is zero. Source must be set
    /// before the first Update, which PlayClip does right after adding the component.
    /// </summary>
    internal sealed class WeatherAlertSound : MonoBehaviour
    {
        internal AudioSource Source;
        internal float BaseVolume;
        float _started;
        void Awake() { _started = Time.unscaledTime; }
        void Update()
        {
            float age = Time.unscaledTime - _started;
            Source.volume = BaseVolume * WeatherSoundRules.VolumeAt(age);
            if (age >= 2f) { Source.Stop(); Object.Destroy(gameObject); }
        }
    }
}
