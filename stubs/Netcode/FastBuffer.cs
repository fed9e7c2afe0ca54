// Stand-in de Unity.Netcode (Netcode for GameObjects) : FastBufferWriter et FastBufferReader, les
// tampons d'octets des messages.
// Les deux sont des structures copiées par valeur : leurs octets et leur position vivent dans un
// objet partagé par toutes les copies, comme la mémoire native des vrais tampons.
using System;
using Unity.Collections;

namespace Unity.Netcode
{
    // Octets, position courante et bornes, partagés par les copies d'un même tampon.
    internal sealed class TamponPartage
    {
        internal byte[] octets;
        internal int position;
        internal int longueur;
        internal int capaciteMax;
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly TamponPartage tampon;

        // size : capacité de départ ; maxSize : capacité jusqu'où le tampon peut grandir
        // (-1 ou moins que size : pas au-delà de size).
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            tampon = new TamponPartage
            {
                octets = new byte[size],
                capaciteMax = maxSize < size ? size : maxSize
            };
        }

        // Nombre d'octets écrits.
        public int Length
        {
            get { return tampon.longueur; }
        }

        // Écrit la longueur (4 octets) puis les caractères : 1 octet chacun avec oneByteChars,
        // sinon 2. Lève OverflowException si la capacité ne suffit pas.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            int parCaractere = oneByteChars ? 1 : 2;
            Reserver(4 + s.Length * parCaractere);
            EcrireOctet((byte)s.Length);
            EcrireOctet((byte)(s.Length >> 8));
            EcrireOctet((byte)(s.Length >> 16));
            EcrireOctet((byte)(s.Length >> 24));
            foreach (char c in s)
            {
                EcrireOctet((byte)c);
                if (!oneByteChars)
                {
                    EcrireOctet((byte)(c >> 8));
                }
            }
        }

        public byte[] ToArray()
        {
            byte[] copie = new byte[tampon.longueur];
            Array.Copy(tampon.octets, copie, tampon.longueur);
            return copie;
        }

        public void Dispose()
        {
            tampon.octets = null;
            tampon.position = 0;
            tampon.longueur = 0;
            tampon.capaciteMax = 0;
        }

        // Vérifie qu'il reste la place pour n octets, en agrandissant le tampon jusqu'à sa capacité maximale.
        private void Reserver(int n)
        {
            int besoin = tampon.position + n;
            if (besoin > tampon.capaciteMax)
            {
                throw new OverflowException("Écriture au-delà de la fin du tampon (" + besoin + " octets pour " + tampon.capaciteMax + ").");
            }
            if (besoin > tampon.octets.Length)
            {
                Array.Resize(ref tampon.octets, Math.Min(tampon.capaciteMax, Math.Max(besoin, tampon.octets.Length * 2)));
            }
        }

        private void EcrireOctet(byte b)
        {
            tampon.octets[tampon.position] = b;
            tampon.position++;
            if (tampon.position > tampon.longueur)
            {
                tampon.longueur = tampon.position;
            }
        }
    }

    public struct FastBufferReader
    {
        private readonly TamponPartage tampon;

        // Copie les octets reçus ; la lecture part du début.
        public FastBufferReader(byte[] buffer, Allocator copyAllocator)
        {
            tampon = new TamponPartage
            {
                octets = (byte[])buffer.Clone(),
                longueur = buffer.Length,
                capaciteMax = buffer.Length
            };
        }

        // Relit ce que FastBufferWriter.WriteValueSafe(string, oneByteChars) a écrit, avec le
        // même oneByteChars. Lève OverflowException s'il manque des octets.
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            Verifier(4);
            int longueur = LireOctet() | (LireOctet() << 8) | (LireOctet() << 16) | (LireOctet() << 24);
            int parCaractere = oneByteChars ? 1 : 2;
            Verifier(longueur * parCaractere);
            char[] caracteres = new char[longueur];
            for (int i = 0; i < longueur; i++)
            {
                int code = LireOctet();
                if (!oneByteChars)
                {
                    code |= LireOctet() << 8;
                }
                caracteres[i] = (char)code;
            }
            s = new string(caracteres);
        }

        private void Verifier(int n)
        {
            if (n < 0 || tampon.position + n > tampon.longueur)
            {
                throw new OverflowException("Lecture au-delà de la fin du tampon.");
            }
        }

        private int LireOctet()
        {
            return tampon.octets[tampon.position++];
        }
    }
}
