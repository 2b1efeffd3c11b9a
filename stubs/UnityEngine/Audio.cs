// Stand-in for UnityEngine AudioClip and AudioSource (UnityEngine.AudioModule).

namespace UnityEngine
{
    /// <summary>
    /// Nothing is ever heard: clips carry only length data, and AudioSource tracks its play state
    /// against Time.time.
    /// </summary>
    public enum AudioRolloffMode { Linear }

    public sealed partial class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        public bool SetData(float[] d, int offsetSamples) => true;
    }

    public sealed partial class AudioSource : Behaviour
    {
        bool playing, paused;
        float startedAt;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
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
        public void Stop() { playing = false; paused = false; }
        public void Pause() { if (playing) paused = true; }
        public void UnPause() { paused = false; }
        public System.Collections.Generic.Dictionary<string, int> oneShotCounts { get; } = new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// This only counts calls per clip name, using an empty key for a null clip, where Unity
        /// would play the clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { string key = clip != null ? clip.name : ""; oneShotCounts[key] = (oneShotCounts.TryGetValue(key, out int n) ? n : 0) + 1; }
    }
}
