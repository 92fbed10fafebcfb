// Stand-in for Unity's audio (AudioSource, AudioClip, AudioMixer and AudioMixerGroup): a source knows what it
// plays and for how long, by the clip's length and its pitch; a mixer keeps its exposed values. Sounds nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        // The unscaled time at which the clip, and the last one-shot, run out.
        private float clipEnds = float.NegativeInfinity, shotEnds = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;

        public bool isPlaying => isActiveAndEnabled && (Time.unscaledTime < clipEnds || Time.unscaledTime < shotEnds);

        private float Ends(AudioClip played) =>
            played == null ? float.NegativeInfinity : Time.unscaledTime + played.length / Mathf.Max(Mathf.Abs(pitch), 0.0001f);

        public void Play()
        {
            if (!isActiveAndEnabled) return;
            clipEnds = Ends(clip);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            shotEnds = Mathf.Max(shotEnds, Ends(clip));
        }

        public void Stop() => clipEnds = float.NegativeInfinity;

        private void OnEnable()
        {
            if (playOnAwake) Play();
        }

        private void OnDisable()
        {
            clipEnds = shotEnds = float.NegativeInfinity;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> exposed = new Dictionary<string, float>();

        // Stand-in only: a mixer with these exposed parameters, each at its value.
        public AudioMixer(params string[] exposedParameters)
        {
            foreach (var p in exposedParameters) exposed[p] = 0f;
        }

        public bool SetFloat(string name, float value)
        {
            if (!exposed.ContainsKey(name)) return false;
            exposed[name] = value;
            return true;
        }
    }
}
