// Stand-in de UnityEngine.Transform : hiérarchie parent / enfants et repères local et monde
// (position, rotation, échelle), calculés par composition des matrices des parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stores local position, rotation and scale with links to the parent and its children; world
    /// values are recomputed on every read by chaining parent matrices up to the root, and world
    /// setters convert back through the parent's inverse. SetParent keeps the world pose by default
    /// and wakes the object if it was not active in a valid scene before, while Rattacher only
    /// relinks the parent and children.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        private Vector3 posLocale;
        private Quaternion rotLocale = Quaternion.identity;
        private Vector3 echelleLocale = Vector3.one;
        private Transform parentT;
        internal readonly List<Transform> enfants = new List<Transform>();

        internal Transform() { }

        // Repère local vers monde.
        internal Matrix4x4 VersMonde()
        {
            Matrix4x4 m = Matrix4x4.TRS(posLocale, Quaternion.Normaliser(rotLocale), echelleLocale);
            return parentT != null ? parentT.VersMonde() * m : m;
        }

        public Vector3 localPosition { get => posLocale; set => posLocale = value; }
        public Quaternion localRotation { get => rotLocale; set => rotLocale = Quaternion.Normaliser(value); }
        public Vector3 localScale { get => echelleLocale; set => echelleLocale = value; }

        public Vector3 position
        {
            get => parentT != null ? parentT.VersMonde().MultiplyPoint3x4(posLocale) : posLocale;
            set => posLocale = parentT != null ? parentT.VersMonde().inverse.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => parentT != null ? Quaternion.Normaliser(parentT.rotation * rotLocale) : rotLocale;
            set => rotLocale = Quaternion.Normaliser(parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value);
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        // Échelle approchée comme celle de Unity : produit des échelles de la chaîne.
        public Vector3 lossyScale => parentT != null ? Vector3.Scale(parentT.lossyScale, echelleLocale) : echelleLocale;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p) => VersMonde().MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => VersMonde().inverse.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Transform parent { get => parentT; set => SetParent(value, true); }

        public Transform root
        {
            get
            {
                Transform r = this;
                while (r.parentT != null) r = r.parentT;
                return r;
            }
        }

        public int childCount => enfants.Count;
        public Transform GetChild(int index) => enfants[index];

        public void SetParent(Transform nouveau) => SetParent(nouveau, true);

        public void SetParent(Transform nouveau, bool worldPositionStays)
        {
            if (nouveau == parentT) return;
            Vector3 p = position;
            Quaternion r = rotation;
            Vector3 e = lossyScale;
            bool avant = gameObject.activeInHierarchy && Moteur.SceneDe(gameObject).IsValid();
            parentT?.enfants.Remove(this);
            parentT = nouveau;
            nouveau?.enfants.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                Vector3 pe = parentT != null ? parentT.lossyScale : Vector3.one;
                echelleLocale = new Vector3(Diviser(e.x, pe.x), Diviser(e.y, pe.y), Diviser(e.z, pe.z));
            }
            // Un objet qui entre dans une scène active s'éveille.
            if (!avant) Moteur.Eveiller(gameObject);
        }

        // Rattachement sans réveil ni conservation du repère monde (copie d'une hiérarchie).
        internal void Rattacher(Transform p)
        {
            parentT?.enfants.Remove(this);
            parentT = p;
            p?.enfants.Add(this);
        }

        private static float Diviser(float a, float b) => b == 0f ? a : a / b;

        // Chemin « a/b/c » à partir des enfants directs.
        public Transform Find(string chemin)
        {
            Transform courant = this;
            foreach (string morceau in chemin.Split('/'))
            {
                Transform trouve = null;
                foreach (Transform enfant in courant.enfants)
                    if (enfant.name == morceau) { trouve = enfant; break; }
                if (trouve == null) return null;
                courant = trouve;
            }
            return courant;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentT)
                if (t == p) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => new List<Transform>(enfants).GetEnumerator();
    }
}
