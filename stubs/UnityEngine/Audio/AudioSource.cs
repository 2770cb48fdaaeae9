// Stand-in for Unity's AudioSource, AudioListener and AudioSettings: settings kept and a play state; nothing is heard.
namespace UnityEngine
{
    /// <summary>
    /// isPlaying is true from Play / PlayScheduled / UnPause until Stop or Pause, and only while a
    /// clip is set. Clips don't end by themselves here.
    /// </summary>
    public class AudioSource : Behaviour
    {
        private bool _playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        public bool isPlaying => _playing && clip != null;

        public void Play()
        {
            _playing = true;
        }

        public void PlayScheduled(double time)
        {
            _playing = true;
        }

        public void Stop()
        {
            _playing = false;
        }

        public void Pause()
        {
            _playing = false;
        }

        public void UnPause()
        {
            _playing = true;
        }
    }

    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        /// <summary>The audio clock: the virtual time since start, so runs repeat.</summary>
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }
}
