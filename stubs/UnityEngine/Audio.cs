// Stand-in for the Unity engine (UnityEngine.dll): audio clips and sources; plain, stores samples and play state, plays nothing.
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] m_Data;
        int m_Samples, m_Channels, m_Frequency;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("AudioClip.Create: number of channels must be greater than zero.");
            if (frequency <= 0) throw new ArgumentException("AudioClip.Create: frequency must be greater than zero.");
            if (lengthSamples <= 0) throw new ArgumentException("AudioClip.Create: length must be greater than zero.");
            return new AudioClip
            {
                name = name,
                m_Samples = lengthSamples,
                m_Channels = channels,
                m_Frequency = frequency,
                m_Data = new float[lengthSamples * channels],
            };
        }

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Samples / (float)m_Frequency;

        // Interleaved samples written from sample frame offsetSamples on; what does not fit is dropped.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= m_Samples) return false;
            int start = offsetSamples * m_Channels;
            Array.Copy(data, 0, m_Data, start, Math.Min(data.Length, m_Data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        AudioClip m_Clip;
        bool m_Playing;
        float m_Start;        // Time.time at which clip time 0 would have been
        float m_PausedTime;   // clip time kept while not playing
        float m_OneShotEnd = float.NegativeInfinity;
        float m_Pitch = 1f, m_Volume = 1f;

        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }

        public AudioClip clip
        {
            get => m_Clip;
            set { if (!ReferenceEquals(m_Clip, value)) { m_Clip = value; m_Playing = false; m_PausedTime = 0f; } }
        }

        public float pitch
        {
            get => m_Pitch;
            set
            {
                float t = time;
                m_Pitch = value;
                if (m_Playing) m_Start = Time.time - (m_Pitch != 0f ? t / Math.Abs(m_Pitch) : 0f);
            }
        }

        float Rate => Math.Abs(m_Pitch);

        // Playback position in the clip, in seconds.
        public float time
        {
            get
            {
                if (!m_Playing || m_Clip == null) return m_PausedTime;
                // Clip position is measured against scaled Time.time, so playback freezes at
                // Time.timeScale 0 and speeds up above 1, and isPlaying ends early or late to
                // match. Unity's audio plays on its own clock and is not affected by timeScale.
                float t = (Time.time - m_Start) * Rate;
                float len = m_Clip.length;
                if (loop) return len > 0f ? t % len : 0f;
                return Math.Min(t, len);
            }
            set
            {
                float len = m_Clip != null ? m_Clip.length : 0f;
                value = Mathf.Clamp(value, 0f, len);
                if (m_Playing) m_Start = Time.time - (Rate > 0f ? value / Rate : 0f);
                else m_PausedTime = value;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (Time.time < m_OneShotEnd) return true;
                if (!m_Playing || m_Clip == null) return false;
                if (loop || Rate == 0f) return true;
                if ((Time.time - m_Start) * Rate < m_Clip.length) return true;
                m_Playing = false;
                m_PausedTime = 0f;
                return false;
            }
        }

        public void Play()
        {
            if (m_Clip == null) return;
            float from = m_Playing ? 0f : m_PausedTime;
            m_Start = Time.time - (Rate > 0f ? from / Rate : 0f);
            m_PausedTime = 0f;
            m_Playing = true;
        }

        public void Stop()
        {
            m_Playing = false;
            m_PausedTime = 0f;
            m_OneShotEnd = float.NegativeInfinity;
        }

        public void Pause()
        {
            if (!m_Playing) return;
            float t = time;
            m_Playing = false;
            m_PausedTime = t;
        }

        /// <summary>
        /// volumeScale is ignored, while Unity scales the loudness of the one-shot by it.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
            float end = Time.time + (Rate > 0f ? clip.length / Rate : clip.length);
            if (end > m_OneShotEnd) m_OneShotEnd = end;
        }
    }
}
