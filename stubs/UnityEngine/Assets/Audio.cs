// Stands in for Unity's AudioClip, AudioSource, AudioListener, AudioSettings, Microphone and AudioType: state kept; nothing is heard or recorded.
namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        AIFF = 2,
        IT = 10,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20,
    }

    /// <summary>
    /// Keeps the bytes it was loaded from; nothing is decoded.
    /// </summary>
    public sealed class AudioClip : Object
    {
        private readonly byte[] m_Data;

        private AudioClip(string name, byte[] data)
        {
            this.name = name;
            m_Data = data;
        }

        internal static AudioClip FromData(string name, byte[] data)
        {
            return new AudioClip(name, data);
        }

        /// <summary>
        /// Nothing is decoded, so the samples read are silence.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null)
            {
                throw new System.ArgumentNullException(nameof(data));
            }
            System.Array.Clear(data, 0, data.Length);
            return true;
        }
    }

    public static class AudioSettings
    {
        public static int outputSampleRate
        {
            get { return 48000; }
        }
    }

    /// <summary>
    /// There is no microphone here: no devices, and nothing records.
    /// </summary>
    public static class Microphone
    {
        public static string[] devices
        {
            get { return new string[0]; }
        }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            Debug.LogError("Starting microphone failed: no recording device \"" + deviceName + "\"");
            return null;
        }

        public static void End(string deviceName)
        {
        }

        public static int GetPosition(string deviceName)
        {
            return 0;
        }
    }

    /// <summary>
    /// Play and Pause keep the playing state; nothing is heard.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private bool m_Mute;
        [SerializeField] private bool m_PlayOnAwake = true;
        private bool m_Playing;

        public AudioClip clip
        {
            get { return m_Clip; }
            set { m_Clip = value; }
        }

        /// <summary>
        /// 0..1.
        /// </summary>
        public float volume
        {
            get { return m_Volume; }
            set { m_Volume = Mathf.Clamp01(value); }
        }

        public float pitch
        {
            get { return m_Pitch; }
            set { m_Pitch = value; }
        }

        public bool mute
        {
            get { return m_Mute; }
            set { m_Mute = value; }
        }

        public bool playOnAwake
        {
            get { return m_PlayOnAwake; }
            set { m_PlayOnAwake = value; }
        }

        public bool isPlaying
        {
            get { return m_Playing; }
        }

        public void Play()
        {
            m_Playing = m_Clip != null;
        }

        public void Pause()
        {
            m_Playing = false;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        private static float s_Volume = 1f;

        /// <summary>
        /// The master volume, 0..1.
        /// </summary>
        public static float volume
        {
            get { return s_Volume; }
            set { s_Volume = Mathf.Clamp01(value); }
        }
    }
}
