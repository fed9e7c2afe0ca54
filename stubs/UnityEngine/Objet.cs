// Stand-in de UnityEngine.Object et de ScriptableObject : identité, nom, destruction (un objet
// détruit vaut null, comme dans Unity), copie par Instantiate et recherche des objets vivants.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int prochainId = 1;
        private int id;
        private string nom = "";
        internal bool detruit;

        public Object() { id = prochainId++; }

        public virtual string name { get => nom; set => nom = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        private static bool Vivant(Object o) => o is not null && !o.detruit;

        // Comme Unity : un objet détruit est égal à null.
        public static bool operator ==(Object a, Object b)
        {
            bool va = Vivant(a), vb = Vivant(b);
            if (!va || !vb) return va == vb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Vivant(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        // Destruction différée à la fin de l'image en cours, comme dans Unity.
        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (!Vivant(o)) return;
            Moteur.DetruireFinImage(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (!Vivant(o)) return;
            Moteur.Detruire(o);
        }

        public static T Instantiate<T>(T original) where T : Object => Copier(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copier(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Copier(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Copier(original, parent, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Copier(original, null, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Copier(original, parent, position, rotation);

        private static T Copier<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (!Vivant(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // Un asset (matériau, maillage...) : copie de ses champs.
                var copie = (T)original.MemberwiseClone();
                copie.id = prochainId++;
                copie.name = original.name + "(Clone)";
                return copie;
            }
            var table = new Dictionary<Object, Object>();
            GameObject clone = Moteur.CopierHierarchie(source, parent, position, rotation, table);
            if (original is GameObject) return clone as T;
            return (T)table[original];
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Moteur.Trouver<T>(false).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Moteur.Trouver<T>(false).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactifs, FindObjectsSortMode tri) where T : Object =>
            Moteur.Trouver<T>(inactifs == FindObjectsInactive.Include).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = "";
            return o;
        }
    }
}
