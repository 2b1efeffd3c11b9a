// Stand-in for UnityEngine AudioClip and AudioSource (UnityEngine.AudioModule).
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed partial class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[Math.Max(0, lengthSamples * channels)] };
        public bool SetData(float[] d, int offsetSamples)
        {
            int o = offsetSamples * channels;
            Array.Copy(d, 0, data, o, Math.Max(0, Math.Min(d.Length, data.Length - o)));
            return true;
        }
        public bool GetData(float[] d, int offsetSamples)
        {
            int o = offsetSamples * channels;
            Array.Copy(data, o, d, 0, Math.Max(0, Math.Min(d.Length, data.Length - o)));
            return true;
        }
    }

    public sealed partial class AudioSource : Behaviour
    {
        bool playing, paused;
        float startedAt;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool bypassEffects { get; set; }
        public bool ignoreListenerPause { get; set; }
        public float time { get => playing ? Time.time - startedAt : 0f; set => startedAt = Time.time - value; }
        public bool isPlaying
        {
            get
            {
                if (!playing || paused || !isActiveAndEnabled) return false;
                if (!loop && clip != null && Time.time - startedAt >= clip.length) playing = false;
                return playing;
            }
        }
        public void Play() { playing = true; paused = false; startedAt = Time.time; }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void Stop() { playing = false; paused = false; }
        public void Pause() { if (playing) paused = true; }
        public void UnPause() { paused = false; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public System.Collections.Generic.Dictionary<string, int> oneShotCounts { get; } = new System.Collections.Generic.Dictionary<string, int>();
        public void PlayOneShot(AudioClip clip, float volumeScale) { string key = clip != null ? clip.name : ""; oneShotCounts[key] = (oneShotCounts.TryGetValue(key, out int n) ? n : 0) + 1; }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var g = new GameObject("One shot audio");
            g.transform.position = position;
            var s = g.AddComponent<AudioSource>();
            s.clip = clip; s.volume = volume; s.Play();
            Destroy(g, clip != null ? clip.length : 0f);
        }
    }

    public sealed partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
