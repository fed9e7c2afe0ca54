// Stand-in de UnityEngine.Object et de ScriptableObject : identité, nom, destruction (un objet
// détruit vaut null, comme dans Unity), copie par Instantiate et recherche des objets vivants.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int prochainId = 1;
        private readonly int id;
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
        /// <summary>
        /// The delay t is ignored, and the object is destroyed at the end of the current image.
        /// Unity waits t seconds first.
        /// </summary>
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

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Instantiate(original, position, rotation, null);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (!Vivant(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return Moteur.CopierHierarchie(original, parent, position, rotation);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Moteur.Trouver<T>(false).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Moteur.Trouver<T>(false).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored, and results come in the order the objects were registered.
        /// Unity sorts them by instance ID when InstanceID is requested.
        /// </summary>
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
