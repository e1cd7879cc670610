// Stand-in for UnityEngine audio: clips with real sample storage, sources whose play state follows the clock; nothing sounds.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public bool stream { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("AudioClip.Create: length must be greater than zero.");
            if (channels <= 0) throw new ArgumentException("AudioClip.Create: channels must be greater than zero.");
            if (frequency <= 0) throw new ArgumentException("AudioClip.Create: frequency must be greater than zero.");
            return new AudioClip { name = name ?? "", samples = lengthSamples, channels = channels, frequency = frequency, stream = stream, _data = new float[lengthSamples * channels] };
        }

        // Interleaved samples; offsetSamples counts sample frames. Data running past the end wraps round, as the engine does.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioSource : AudioBehaviour
    {
        private bool _playing;
        private float _playStart, _oneShotsUntil = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public bool bypassReverbZones { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Stand-in only: what was played, for tests.
        public int playCount { get; private set; }
        public AudioClip lastOneShotClip { get; private set; }
        public float lastOneShotVolumeScale { get; private set; }
        public int oneShotCount { get; private set; }

        // A clip that does not loop stops once its length (scaled by pitch) has passed on the engine clock; one-shots count too.
        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                if (_playing && !loop && clip != null && Time.time - _playStart >= Duration(clip)) _playing = false;
                return _playing || Time.time < _oneShotsUntil;
            }
        }

        private float Duration(AudioClip c) => Math.Abs(pitch) < 1e-6f ? float.PositiveInfinity : c.length / Math.Abs(pitch);

        private void OnEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        private void OnDisable() => Stop();

        public void Play()
        {
            // A missing clip or an inactive source makes Play return without a word, whereas Unity
            // logs a warning when a disabled AudioSource is played.
            if (clip == null || !isActiveAndEnabled) return;
            _playing = true;
            _playStart = Time.time;
            playCount++;
        }

        public void Stop() { _playing = false; _oneShotsUntil = float.NegativeInfinity; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Console.Error.WriteLine("PlayOneShot was called with a null AudioClip."); return; }
            if (!isActiveAndEnabled) return;
            lastOneShotClip = clip;
            lastOneShotVolumeScale = volumeScale;
            oneShotCount++;
            _oneShotsUntil = Math.Max(_oneShotsUntil, Time.time + Duration(clip));
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }

    public class AudioMixer : Object
    {
    }
}
