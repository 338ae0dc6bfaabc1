// Stand-in for the Unity engine's audio: clips keep their samples, sources keep their settings and
// know, from the engine's clock, when they play; nothing is heard.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return (float)samples / frequency; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && offsetSamples * channels + i < _data.Length; i++) _data[offsetSamples * channels + i] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float _start = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        public void Play() { PlayDelayed(0f); }
        public void PlayDelayed(float delay) { _start = Time.time + delay; }

        public bool isPlaying
        {
            get
            {
                // Neither enabled nor the GameObject's active state is checked here, while Unity
                // stops a source that is disabled or deactivated.
                if (_start < 0f || clip == null || Time.time < _start) return false;
                return loop || Time.time < _start + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
            }
        }
    }
}
