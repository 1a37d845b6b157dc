// Stand-in for UnityEngine's audio (AudioClip, AudioSource, AudioListener): plays no sound; keeps
// the values set and tracks whether a source is playing from its clip's length, pitch and game time.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        /// <summary>Length in seconds.</summary>
        public float length { get; internal set; }

        internal AudioClip() { }

        internal AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float minDistance = 1f;
        public float maxDistance = 500f;

        // Run state: a copy made by Instantiate starts afresh (OnEngineAdded), as in Unity.
        [NonSerialized] bool m_Playing;
        [NonSerialized] bool m_Paused;
        [NonSerialized] float m_Start;
        [NonSerialized] float m_PausedAt;

        /// <summary>True after Play until the clip has run out at this pitch (never for a loop), and not while paused.</summary>
        public bool isPlaying => m_Playing && !m_Paused && clip != null
            && (loop || (Time.unscaledTime - m_Start) * Mathf.Abs(pitch) < clip.length);

        internal override void OnEngineAdded()
        {
            base.OnEngineAdded();
            m_Playing = m_Paused = false;
            // Play on awake when added or copied (there is no activation hook for plain components).
            if (playOnAwake && clip != null && enabled) Play();
        }

        public void Play()
        {
            m_Playing = true;
            m_Paused = false;
            m_Start = Time.unscaledTime;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
        }

        public void Pause()
        {
            if (!m_Playing || m_Paused) return;
            m_Paused = true;
            m_PausedAt = Time.unscaledTime;
        }

        public void UnPause()
        {
            if (!m_Paused) return;
            m_Paused = false;
            m_Start += Time.unscaledTime - m_PausedAt;
        }

        /// <summary>Fire-and-forget: does not change clip or isPlaying.</summary>
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        /// <summary>Plays a clip from a temporary "One shot audio" object that is destroyed when it ends.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length);
        }
    }
}
