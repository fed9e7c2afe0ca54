// Stand-in de l'audio de Unity (UnityEngine, UnityEngine.Audio) : clips aux vrais échantillons,
// sources qui jouent (état, position de lecture avancée à chaque image, boucle), filtres et
// groupes de mixage. Aucun son n'est émis : les réglages gardent leurs valeurs.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear
    }

    public enum AudioReverbPreset
    {
        Livingroom,
        User
    }

    public enum AudioType
    {
        UNKNOWN,
        MPEG,
        OGGVORBIS,
        WAV
    }

    public class AudioClip : Object
    {
        // Échantillons entrelacés, canal par canal.
        private float[] donnees;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        private AudioClip()
        {
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                donnees = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int debut = offsetSamples * channels;
            Array.Copy(data, 0, donnees, debut, Math.Min(data.Length, donnees.Length - debut));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int debut = offsetSamples * channels;
            Array.Copy(donnees, debut, data, 0, Math.Min(data.Length, donnees.Length - debut));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool enLecture;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public float time { get; set; }
        public bool isPlaying => enLecture;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool playOnAwake { get; set; } = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Le dernier clip joué par PlayOneShot et le nombre de ces appels, pour les vérifications.
        public AudioClip dernierClipPonctuel { get; private set; }
        public int nombrePonctuels { get; private set; }

        // Sans clip, rien ne joue (Unity se contente d'un avertissement).
        public void Play()
        {
            enLecture = clip != null;
        }

        public void Stop()
        {
            enLecture = false;
            time = 0f;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            dernierClipPonctuel = clip;
            nombrePonctuels++;
        }

        // Appelé par le moteur à chaque image : la lecture avance au rythme du pitch, reprend au
        // début en boucle, s'arrête au bout sinon.
        private void Update()
        {
            if (!enLecture) return;
            time += Time.deltaTime * pitch;
            if (time < clip.length) return;
            if (loop) time = Mathf.Repeat(time, clip.length);
            else Stop();
        }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; }
        public float dryLevel { get; set; }
        public float room { get; set; }
        public float roomHF { get; set; }
        public float decayTime { get; set; }
        public float decayHFRatio { get; set; }
        public float reflectionsLevel { get; set; }
        public float reflectionsDelay { get; set; }
        public float reverbLevel { get; set; }
        public float reverbDelay { get; set; }
        public float diffusion { get; set; }
        public float density { get; set; }
    }

    public class AudioEchoFilter : Behaviour
    {
        public float delay { get; set; }
        public float decayRatio { get; set; }
        public float wetMix { get; set; }
        public float dryMix { get; set; }
    }
}
