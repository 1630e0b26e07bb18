// Stand-in for Unity: AudioClip and AudioSource. Nothing is heard; a source keeps its state, and its playback time runs
// with the clock so that a non-looping clip stops playing once its length has elapsed.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        // Length in seconds.
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        private AudioClip() { }

        /// <summary>
        /// The channel count and the stream flag are dropped in this stub, unlike Unity's clip,
        /// which reports its channels.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private bool m_Loop;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private float m_SpatialBlend;
        [SerializeField] private float m_MinDistance = 1f;
        [SerializeField] private float m_MaxDistance = 500f;
        private bool playing;
        private float startedAt;   // Time.unscaledTime at which playback time 0 was (or would have been) played
        private float stoppedTime; // playback time while not playing

        public AudioClip clip { get => m_Clip; set { if (m_Clip != value) { Stop(); m_Clip = value; } } }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set { float t = time; m_Pitch = value; time = t; } }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public float minDistance { get => m_MinDistance; set => m_MinDistance = value; }
        public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = value; }

        private float Elapsed => (Time.unscaledTime - startedAt) * m_Pitch;
        private float ClipLength => m_Clip != null ? m_Clip.length : 0f;

        public bool isPlaying
        {
            get
            {
                if (playing && !m_Loop && Elapsed >= ClipLength) { playing = false; stoppedTime = 0f; }
                return playing;
            }
        }

        // Playback position in seconds.
        public float time
        {
            get
            {
                if (!isPlaying) return stoppedTime;
                float length = ClipLength;
                return m_Loop && length > 0f ? Elapsed % length : Elapsed;
            }
            set
            {
                if (playing) startedAt = Time.unscaledTime - (m_Pitch != 0f ? value / m_Pitch : 0f);
                else stoppedTime = value;
            }
        }

        public void Play()
        {
            if (m_Clip == null) return;
            playing = true;
            startedAt = Time.unscaledTime;
            stoppedTime = 0f;
        }

        public void Stop() { playing = false; stoppedTime = 0f; }

        private void OnEnable() { if (m_PlayOnAwake) Play(); }
        private void OnDisable() => Stop();
    }
}
