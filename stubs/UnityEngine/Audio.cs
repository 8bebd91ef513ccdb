// Stand-in for UnityEngine's audio: clips keep their samples, sources play for the clip's length of game time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null) return false;
            for (int i = 0; i < data.Length && offsetSamples * channels + i < _data.Length; i++) _data[offsetSamples * channels + i] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        // Host: told of every clip a source starts (Play or PlayOneShot).
        public static event Action<AudioSource, AudioClip> OnPlay;

        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool mute;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        private float _mainStart = float.NaN;
        private readonly List<float> _oneShotEnds = new List<float>();

        private float Duration(AudioClip c) => c == null ? 0f : c.length / Mathf.Max(Mathf.Abs(pitch), 0.0001f);

        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                if (!float.IsNaN(_mainStart) && clip != null && (loop || Time.time < _mainStart + Duration(clip))) return true;
                _oneShotEnds.RemoveAll(e => Time.time >= e);
                return _oneShotEnds.Count > 0;
            }
        }

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            _mainStart = Time.time;
            OnPlay?.Invoke(this, clip);
        }
        /// <summary>
        /// volumeScale is ignored in this stub, whereas in Unity it scales the volume of this
        /// one-shot.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (c == null || !isActiveAndEnabled) return;
            _oneShotEnds.Add(Time.time + Duration(c));
            OnPlay?.Invoke(this, c);
        }
        public void Stop() { _mainStart = float.NaN; _oneShotEnds.Clear(); }
    }
}
