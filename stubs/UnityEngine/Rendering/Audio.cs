// Stand-in for the game engine: audio sources, clips and the listener; they keep what is set on them, nothing is heard.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public sealed class AudioClip : Object
    {
        AudioClip() { }

        int samples, frequency;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        // A silent clip of one second that stands for an audio file of the resources.
        internal static AudioClip Placeholder(string name) => new AudioClip { name = name, samples = 44100, frequency = 44100 };

        // A silent clip made in code (the school stand-in's scenes give their characters' sources one).
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    // Plays from Play until Stop (or Pause); a clip does not run out.
    public sealed class AudioSource : Behaviour
    {
        bool playing, paused;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public float time { get; set; }

        public bool isPlaying => playing;

        public void Play()
        {
            if (clip == null) return;
            time = 0f;
            playing = true;
            paused = false;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
        public void Stop() { playing = paused = false; time = 0f; }
        public void Pause() { if (playing) { playing = false; paused = true; } }
        public void UnPause() { if (paused) { playing = true; paused = false; } }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
