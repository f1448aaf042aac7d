// Stand-in for Unity: audio with no output. AudioClip keeps its PCM samples (Create/SetData/GetData, a reader callback
// filling them); AudioSource keeps its settings and play state, advancing its play time with the game's clock.
using System;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        int sampleCount, channelCount = 1, rate = 44100;
        public delegate void PCMReaderCallback(float[] data);

        public float length => rate > 0 ? (float)sampleCount / rate : 0f;
        public int samples => sampleCount;
        public int channels => channelCount;
        public int frequency => rate;
        /// <summary>
        /// Always Loaded; Unity can report Unloaded, Loading or Failed.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;
        internal override void OnCloned() => data = (float[])data.Clone();

        public static AudioClip Create(string n, int l, int c, int f, bool s) => Create(n, l, c, f, s, null);
        public static AudioClip Create(string n, int l, int c, int f, bool s, PCMReaderCallback cb)
        {
            var clip = new AudioClip { name = n, sampleCount = Math.Max(0, l), channelCount = Math.Max(1, c), rate = Math.Max(1, f) };
            clip.data = new float[clip.sampleCount * clip.channelCount];
            if (cb != null) cb(clip.data);
            return clip;
        }
        /// <summary>Writes samples (interleaved channels) from the sample frame at o.</summary>
        public bool SetData(float[] d, int o)
        {
            if (d == null || o < 0) return false;
            int start = o * channelCount;
            // Samples past the clip's end are dropped; Unity wraps the write around to the clip's
            // start.
            for (int i = 0; i < d.Length && start + i < data.Length; i++) data[start + i] = d[i];
            return true;
        }
        public bool GetData(float[] d, int o)
        {
            if (d == null || o < 0 || data.Length == 0) return false;
            int start = o * channelCount;
            for (int i = 0; i < d.Length; i++) d[i] = data[(start + i) % data.Length];
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        bool playing, paused;
        double startedAt, pausedAt;

        public AudioClip clip { get; set; }
        public UnityEngine.Audio.AudioResource resource { get; set; }
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public bool mute { get; set; }
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool isVirtual => false;
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }

        double Now => Time.unscaledTimeAsDouble;
        float Elapsed => (float)(((paused ? pausedAt : Now) - startedAt) * Mathf.Abs(pitch));

        /// <summary>Playing from Play until the clip's end (for ever when looping), on the game's clock.</summary>
        public bool isPlaying
        {
            get
            {
                if (!playing || paused) return false;
                if (loop || clip == null) return clip != null || resource != null;
                if (Elapsed >= clip.length) playing = false;
                return playing;
            }
        }
        public float time
        {
            get { if (!playing || clip == null || clip.length <= 0) return 0f; float t = Elapsed; return loop ? t % clip.length : Mathf.Min(t, clip.length); }
            set => startedAt = (paused ? pausedAt : Now) - value / Mathf.Max(1e-4f, Mathf.Abs(pitch));
        }
        public int timeSamples { get => clip == null ? 0 : (int)(time * clip.frequency); set => time = clip == null ? 0f : (float)value / clip.frequency; }

        public void Play() { playing = true; paused = false; startedAt = Now; }
        /// <summary>
        /// The delay is ignored and play starts at once; Unity waits that many samples first.
        /// </summary>
        public void Play(ulong d) => Play();
        public void PlayDelayed(float d) { Play(); startedAt += d; }
        /// <summary>
        /// The scheduled time is ignored and play starts at once; Unity starts at that dspTime.
        /// </summary>
        public void PlayScheduled(double t) => Play();
        public void SetScheduledEndTime(double t) { }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { if (playing && !paused) { paused = true; pausedAt = Now; } }
        public void UnPause() { if (paused) { startedAt += Now - pausedAt; paused = false; } }
        /// <summary>
        /// Does nothing and leaves isPlaying unchanged; Unity plays the clip alongside the source's
        /// current sound.
        /// </summary>
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float v) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 p) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 p, float v) { }
        /// <summary>No sound is mixed, so the output and spectrum are silence.</summary>
        public void GetSpectrumData(float[] s, int c, FFTWindow w) => Array.Clear(s);
        public void GetOutputData(float[] s, int c) => Array.Clear(s);
        public void SetCustomCurve(AudioSourceCurveType t, AnimationCurve c) { }
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public static partial class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        static AudioConfiguration config = new() { speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512 };
        public static AudioConfiguration GetConfiguration() => config;
        public static bool Reset(AudioConfiguration c) { config = c; OnAudioConfigurationChanged?.Invoke(false); return true; }
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
        public static AudioSpeakerMode speakerMode { get => config.speakerMode; set => config.speakerMode = value; }
        public static void GetDSPBufferSize(out int l, out int n) { l = config.dspBufferSize; n = 4; }
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
        public static int outputSampleRate => config.sampleRate;
        /// <summary>
        /// Follows the game's unscaled clock; Unity counts the samples the audio system has
        /// processed.
        /// </summary>
        public static double dspTime => Time.unscaledTimeAsDouble;
    }
}
