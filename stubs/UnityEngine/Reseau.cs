// Stand-in des requêtes de Unity (UnityEngine.Networking) pour les sons : une requête « file:/// »
// lit le fichier et le décode pour de bon en AudioClip (Ogg Vorbis par NVorbis, MP3 par NLayer,
// WAV par NAudio), aux échantillons gardés en flottants et nommé d'après le fichier. Un fichier
// absent ou illisible donne une erreur au lieu de Success. Rien ne passe par le réseau.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private readonly string adresse;

        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url)
        {
            adresse = url;
        }

        // La lecture se fait d'un coup : l'opération rendue est déjà terminée, et la coroutine qui
        // l'attend reprend à l'image suivante.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string chemin = CheminLocal(adresse);
            if (chemin == null || !File.Exists(chemin))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else if (downloadHandler is DownloadHandlerAudioClip son)
            {
                try
                {
                    son.Decoder(chemin);
                    result = Result.Success;
                }
                catch (Exception e)
                {
                    result = Result.DataProcessingError;
                    error = "Failed to decode audio file " + Path.GetFileName(chemin) + ": " + e.Message;
                }
            }
            else result = Result.Success;
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
        }

        // « file:///C:/a/b.ogg » donne « C:/a/b.ogg » ; « file:///a/b.ogg » ou « file:////a/b.ogg »
        // donnent « /a/b.ogg ».
        private static string CheminLocal(string uri)
        {
            const string prefixe = "file://";
            if (!uri.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase)) return null;
            string reste = uri.Substring(prefixe.Length).TrimStart('/');
            return Path.IsPathRooted(reste) ? reste : "/" + reste;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler
    {
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType type;

        public bool compressed { get; set; }
        public AudioClip audioClip { get; private set; }

        public DownloadHandlerAudioClip(string uri, AudioType audioType)
        {
            type = audioType;
        }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;

        // Décode le fichier selon le type demandé ; lève une exception si le contenu n'est pas lisible.
        internal void Decoder(string chemin)
        {
            int canaux, frequence;
            float[] echantillons;
            switch (type)
            {
                case AudioType.OGGVORBIS:
                    using (var lecteur = new NVorbis.VorbisReader(chemin))
                    {
                        canaux = lecteur.Channels;
                        frequence = lecteur.SampleRate;
                        echantillons = ToutLire((t, d, n) => lecteur.ReadSamples(t, d, n), canaux);
                    }
                    break;
                case AudioType.MPEG:
                    using (var lecteur = new NLayer.MpegFile(chemin))
                    {
                        canaux = lecteur.Channels;
                        frequence = lecteur.SampleRate;
                        echantillons = ToutLire((t, d, n) => lecteur.ReadSamples(t, d, n), canaux);
                    }
                    break;
                case AudioType.WAV:
                    using (var lecteur = new NAudio.Wave.WaveFileReader(chemin))
                    {
                        NAudio.Wave.WaveFormat format = FormatSimple(lecteur.WaveFormat);
                        NAudio.Wave.ISampleProvider flottants = NAudio.Wave.WaveExtensionMethods.ToSampleProvider(
                            new NAudio.Wave.RawSourceWaveStream(lecteur, format));
                        canaux = format.Channels;
                        frequence = format.SampleRate;
                        echantillons = ToutLire(flottants.Read, canaux);
                    }
                    break;
                default:
                    throw new NotSupportedException("type audio " + type);
            }
            if (canaux <= 0 || frequence <= 0 || echantillons.Length < canaux)
                throw new InvalidDataException("aucun échantillon audio");
            int longueur = echantillons.Length / canaux;
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(chemin), longueur, canaux, frequence, false);
            clip.SetData(echantillons, 0);
            audioClip = clip;
        }

        // Un en-tête WAV étendu (WAVE_FORMAT_EXTENSIBLE) ramené au format simple qu'il décrit : les
        // deux premiers octets de son sous-format (octets 6 et 7 des données en plus) disent PCM (1)
        // ou flottants (3).
        private static NAudio.Wave.WaveFormat FormatSimple(NAudio.Wave.WaveFormat format)
        {
            if (format.Encoding != NAudio.Wave.WaveFormatEncoding.Extensible
                || !(format is NAudio.Wave.WaveFormatExtraData etendu) || etendu.ExtraData.Length < 8) return format;
            return BitConverter.ToUInt16(etendu.ExtraData, 6) == 3
                ? NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels)
                : new NAudio.Wave.WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels);
        }

        // Lit le flux décodé jusqu'au bout, par blocs.
        private static float[] ToutLire(Func<float[], int, int, int> lire, int canaux)
        {
            var tout = new List<float>();
            float[] bloc = new float[4096 * Math.Max(1, canaux)];
            int lus;
            while ((lus = lire(bloc, 0, bloc.Length)) > 0)
                for (int i = 0; i < lus; i++) tout.Add(bloc[i]);
            return tout.ToArray();
        }
    }
}
