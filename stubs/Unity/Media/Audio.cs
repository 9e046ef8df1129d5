// Stand-in for UnityEngine's audio: blank clips with a name and a length, and a source that tracks play time. Nothing is heard.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }

        // Play state; not copied by Instantiate.
        [NonSerialized] bool playing;
        [NonSerialized] float position;

        public AudioSource() => Engine.Advance += Tick;

        // A non-looping clip stops once its length has passed.
        public bool isPlaying => playing && clip != null && (loop || position < clip.length);

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            position = 0f;
        }

        public void Stop()
        {
            playing = false;
            position = 0f;
        }

        void Tick(float deltaTime)
        {
            if (destroyed)
            {
                Engine.Advance -= Tick;
                return;
            }
            if (!playing) return;
            position += deltaTime;
            if (!isPlaying) playing = false;
        }
    }
}
