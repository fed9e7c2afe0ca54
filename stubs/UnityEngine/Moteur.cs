// Stand-in de la boucle de Unity : scènes, registre des objets vivants, messages (Awake, Start,
// Update, LateUpdate, OnDestroy), coroutines, horloge (Time) et copie des objets (Instantiate).
// Moteur.Image(dt) avance d'une image : c'est l'appel par lequel l'exemple et les tests font
// tourner le temps ; Moteur.Prefab(nom) crée un objet hors scène, comme un prefab du jeu.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float secondes;
        public WaitForSeconds(float seconds) { secondes = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// progress is only ever 0 or 1 in this stub, while in Unity it rises gradually while the
        /// operation runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour proprio;
        internal readonly Stack<IEnumerator> pile = new Stack<IEnumerator>();
        internal object attente;
        internal float reveil;
        internal int imageAttente;
        internal bool fini;
    }

    public static class Moteur
    {
        // Une scène du stand-in (Scene n'en est que la poignée).
        internal sealed class DonneesScene
        {
            internal string nom;
            internal int poignee;
            internal bool chargee = true;
        }

        private static readonly List<DonneesScene> scenes = new List<DonneesScene>();
        internal static DonneesScene SceneActive;
        private static readonly List<GameObject> objets = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> aDetruire = new List<Object>();
        
        /// <summary>Exceptions levées par les messages et coroutines (Unity les journalise et continue).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        static Moteur() { SceneActive = CreerScene("SampleScene"); }

        internal static DonneesScene CreerScene(string nom)
        {
            var s = new DonneesScene { nom = nom, poignee = scenes.Count + 1 };
            scenes.Add(s);
            return s;
        }

        internal static DonneesScene SceneNommee(string nom) => scenes.FirstOrDefault(s => s.nom == nom && s.chargee);
        internal static DonneesScene SceneParPoignee(int poignee) => scenes.FirstOrDefault(s => s.poignee == poignee);

        internal static Scene SceneDe(GameObject go)
        {
            DonneesScene s = go.transform.root.gameObject.sceneRacine;
            return s != null ? new Scene(s.poignee) : default;
        }

        internal static bool EnScene(GameObject go)
        {
            DonneesScene s = go.transform.root.gameObject.sceneRacine;
            return s != null && s.chargee;
        }

        internal static IEnumerable<GameObject> Racines(DonneesScene s) =>
            objets.Where(o => !o.detruit && o.transform.parent == null && o.sceneRacine == s);

        /// <summary>Un objet hors de toute scène : un prefab, copié ensuite par Instantiate.</summary>
        public static GameObject Prefab(string nom) => new GameObject(nom, null);

        /// <summary>
        /// Comme un nouveau chargement du jeu : tous les objets des scènes sont détruits (OnDestroy
        /// compris), les scènes déchargées, et une scène vide devient active.
        /// </summary>
        public static void Vider()
        {
            foreach (GameObject go in objets.ToList())
                if (!go.detruit && go.transform.parent == null && go.sceneRacine != null) Detruire(go);
            foreach (DonneesScene s in scenes) s.chargee = false;
            coroutines.Clear();
            aDetruire.Clear();
            Exceptions.Clear();
            SceneActive = CreerScene("SampleScene");
        }

        internal static void Enregistrer(GameObject go) => objets.Add(go);

        internal static T Premier<T>(List<Component> liste)
        {
            foreach (Component c in liste)
                if (!c.detruit && c is T t) return t;
            return default;
        }

        internal static void Parcourir<T>(GameObject go, bool inactifs, List<T> liste)
        {
            if (!inactifs && !go.activeInHierarchy) return;
            foreach (Component c in go.composants)
                if (!c.detruit && c is T t) liste.Add(t);
            foreach (Transform enfant in go.transform.enfants)
                Parcourir(enfant.gameObject, inactifs, liste);
        }

        internal static IEnumerable<T> Trouver<T>(bool inactifs) where T : Object
        {
            foreach (GameObject go in objets.ToList())
            {
                if (go.detruit || !EnScene(go) || (!inactifs && !go.activeInHierarchy)) continue;
                if (go is T g) { yield return g; continue; }
                foreach (Component c in go.composants.ToList())
                    if (!c.detruit && c is T t) yield return t;
            }
        }

        // ---------------------------------------------------------------- messages

        // Les messages qu'un type de composant déclare (toute visibilité, classes de base comprises).
        internal sealed class Messages
        {
            /// <summary>
            /// Only these five messages are looked up, so FixedUpdate, OnEnable, OnDisable and the
            /// other Unity messages are never called on components in this stub.
            /// </summary>
            internal MethodInfo awake, start, update, lateUpdate, onDestroy;
            internal bool anime => start != null || update != null || lateUpdate != null;
        }

        private static readonly Dictionary<Type, Messages> messages = new Dictionary<Type, Messages>();
        private static readonly List<Component> animes = new List<Component>();

        internal static Messages MessagesDe(Type type)
        {
            if (messages.TryGetValue(type, out Messages m)) return m;
            m = new Messages
            {
                awake = Chercher(type, "Awake"), start = Chercher(type, "Start"), update = Chercher(type, "Update"),
                lateUpdate = Chercher(type, "LateUpdate"), onDestroy = Chercher(type, "OnDestroy")
            };
            messages[type] = m;
            return m;
        }

        private static MethodInfo Chercher(Type type, string nom)
        {
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(nom, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static void Nouveau(Component c)
        {
            c.msg = MessagesDe(c.GetType());
            if (c.msg.anime) animes.Add(c);
        }

        private static object Appeler(Component c, MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(c, null); }
            catch (TargetInvocationException e) { Signaler(c.GetType().Name + "." + m.Name, e.InnerException ?? e); }
            return null;
        }

        private static void Signaler(string ou, Exception e)
        {
            Exceptions.Add(e);
            Console.Error.WriteLine("[Unity] exception dans " + ou + " : " + e);
        }

        private static bool Actif(Component c) =>
            !c.detruit && c.go != null && !c.go.detruit && EnScene(c.go) && c.go.activeInHierarchy
            && (!(c is Behaviour b) || b.enabled);

        // Awake des composants d'une hiérarchie active dans une scène chargée.
        internal static void Eveiller(GameObject go)
        {
            if (go.detruit || !EnScene(go) || !go.activeInHierarchy) return;
            var liste = new List<Component>();
            Parcourir(go, false, liste);
            foreach (Component c in liste)
            {
                if (c.eveille || c.detruit) continue;
                c.eveille = true;
                Appeler(c, c.msg.awake);
            }
        }

        // ---------------------------------------------------------------- destruction

        internal static void DetruireFinImage(Object o)
        {
            if (!aDetruire.Contains(o)) aDetruire.Add(o);
        }

        internal static void Detruire(Object o)
        {
            if (o.detruit) return;
            if (o is GameObject go)
            {
                foreach (Transform enfant in go.transform.enfants.ToList()) Detruire(enfant.gameObject);
                foreach (Component c in go.composants.ToList())
                {
                    if (c.eveille) Appeler(c, c.msg.onDestroy);
                    c.detruit = true;
                }
                go.transform.parent?.enfants.Remove(go.transform);
                go.detruit = true;
                objets.Remove(go);
            }
            else if (o is Component c)
            {
                if (c is Transform) return;
                if (c.eveille) Appeler(c, c.msg.onDestroy);
                c.detruit = true;
                c.go?.composants.Remove(c);
            }
            else o.detruit = true;
        }

        // ---------------------------------------------------------------- coroutines

        internal static Coroutine Lancer(MonoBehaviour proprio, IEnumerator routine)
        {
            var co = new Coroutine { proprio = proprio };
            co.pile.Push(routine);
            coroutines.Add(co);
            Avancer(co);
            return co;
        }

        private static void Avancer(Coroutine co)
        {
            co.attente = null;
            while (!co.fini)
            {
                IEnumerator haut = co.pile.Peek();
                bool suite;
                try { suite = haut.MoveNext(); }
                catch (Exception e)
                {
                    Signaler("coroutine de " + co.proprio?.GetType().Name, e);
                    co.fini = true;
                    return;
                }
                if (!suite)
                {
                    co.pile.Pop();
                    if (co.pile.Count == 0) co.fini = true;
                    continue;
                }
                object courant = haut.Current;
                if (courant is IEnumerator imbrique) { co.pile.Push(imbrique); continue; }
                co.attente = courant;
                co.imageAttente = Time.frameCount;
                if (courant is WaitForSeconds w) co.reveil = Time.time + w.secondes;
                return;
            }
        }

        private static bool Prete(Coroutine co, bool fixe)
        {
            object a = co.attente;
            if (fixe) return a is WaitForFixedUpdate;
            switch (a)
            {
                case WaitForFixedUpdate _: return false;
                case WaitForSeconds _: return Time.time >= co.reveil;
                case AsyncOperation op: return op.isDone;
                case Coroutine autre: return autre.fini;
                default: return Time.frameCount > co.imageAttente;
            }
        }

        private static void Reprendre(bool fixe)
        {
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.fini) continue;
                // Une coroutine s'arrête avec son objet (détruit ou désactivé).
                if (co.proprio == null || !co.proprio.gameObject.activeInHierarchy) { co.fini = true; continue; }
                if (Prete(co, fixe)) Avancer(co);
            }
            coroutines.RemoveAll(c => c.fini);
        }

        // ---------------------------------------------------------------- l'image

        /// <summary>Une image du jeu : Start, pas fixe, Update, coroutines, LateUpdate, destructions.</summary>
        public static void Image(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            animes.RemoveAll(c => c.detruit);
            Component[] liste = animes.ToArray();
            foreach (Component c in liste)
            {
                if (c.demarre || !c.eveille || !Actif(c)) continue;
                c.demarre = true;
                if (Appeler(c, c.msg.start) is IEnumerator routine && c is MonoBehaviour mb) Lancer(mb, routine);
            }
            // The fixed step runs exactly once per image, whatever dt and Time.fixedDeltaTime are,
            // and only resumes coroutines waiting on WaitForFixedUpdate. Unity may run zero or
            // several fixed steps in one frame and calls FixedUpdate on each of them.
            Reprendre(true);
            foreach (Component c in liste) if (c.demarre && c.msg.update != null && Actif(c)) Appeler(c, c.msg.update);
            Reprendre(false);
            foreach (Component c in liste) if (c.demarre && c.msg.lateUpdate != null && Actif(c)) Appeler(c, c.msg.lateUpdate);
            foreach (Object o in aDetruire.ToList()) Detruire(o);
            aDetruire.Clear();
        }

        // ---------------------------------------------------------------- Instantiate

        internal static GameObject CopierHierarchie(GameObject source, Transform parent, Vector3 position, Quaternion rotation)
        {
            var table = new Dictionary<Object, Object>();
            DonneesScene scene = parent != null ? parent.root.gameObject.sceneRacine : SceneActive;
            GameObject racine = Construire(source, table);
            racine.name = source.name + "(Clone)";
            racine.sceneRacine = scene;
            if (parent != null) racine.transform.Rattacher(parent);
            racine.transform.position = position;
            racine.transform.rotation = rotation;
            foreach (var paire in table)
                if (paire.Key is Component sc && paire.Value is Component cc && !(sc is Transform)) CopierChamps(sc, cc, table);
            Eveiller(racine);
            return racine;
        }

        private static GameObject Construire(GameObject source, Dictionary<Object, Object> table)
        {
            var go = new GameObject(source.name, null) { layer = source.layer, tag = source.tag };
            if (!source.activeSelf) go.SetActive(false);
            table[source] = go;
            table[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.composants)
            {
                if (c is Transform || c.detruit) continue;
                var copie = (Component)Activator.CreateInstance(c.GetType(), true);
                copie.go = go;
                go.composants.Add(copie);
                table[c] = copie;
            }
            foreach (Transform enfant in source.transform.enfants)
            {
                Construire(enfant.gameObject, table).transform.Rattacher(go.transform);
            }
            return go;
        }

        // Champs copiés comme le fait la sérialisation de Unity : valeurs, chaînes, objets Unity
        // (renvoyés vers leur copie s'ils sont dans la hiérarchie copiée), tableaux et listes copiés.
        private static void CopierChamps(Component source, Component copie, Dictionary<Object, Object> table)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field of any visibility is copied, not only the serialized
                    // ones. Unity's Instantiate copies only public or SerializeField fields and
                    // leaves the other fields at their initial values. Readonly reference fields
                    // are skipped here, so the copy keeps the value its constructor gave them.
                    if (f.IsInitOnly && !f.FieldType.IsValueType) continue;
                    object v = f.GetValue(source);
                    if (!Copiable(f.FieldType, v)) continue;
                    f.SetValue(copie, Remplacer(v, table));
                }
            }
            if (source is Behaviour bs && copie is Behaviour bc) bc.enabled = bs.enabled;
        }

        private static bool Copiable(Type type, object v)
        {
            if (type.IsValueType || type == typeof(string) || v == null) return true;
            if (typeof(Object).IsAssignableFrom(type) || type.IsArray) return true;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return true;
            return Attribute.IsDefined(type, typeof(SerializableAttribute)) && !typeof(Delegate).IsAssignableFrom(type) && !typeof(IEnumerable).IsAssignableFrom(type);
        }

        private static object Remplacer(object v, Dictionary<Object, Object> table)
        {
            if (v is Object o) return table.TryGetValue(o, out Object copie) ? copie : o;
            if (v is Array tableau)
            {
                // Array.Clone is shallow. Elements that are instances of a Serializable class are
                // therefore shared by the original and the copy, whereas Unity gives the clone its
                // own copies of them.
                var nouveau = (Array)tableau.Clone();
                for (int i = 0; i < nouveau.Length; i++)
                    if (nouveau.GetValue(i) is Object e) nouveau.SetValue(Remplacer(e, table), i);
                return nouveau;
            }
            if (v is IList liste && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var nouvelle = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in liste) nouvelle.Add(Remplacer(e, table));
                return nouvelle;
            }
            // A field holding a Serializable class instance is assigned by reference, so both
            // components share one instance. In Unity the clone gets its own copy.
            return v;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int poignee;
        internal Scene(int poignee) { this.poignee = poignee; }
        private Moteur.DonneesScene Interne => Moteur.SceneParPoignee(poignee);
        public int handle => poignee;
        public string name => Interne?.nom;
        public bool isLoaded => Interne != null && Interne.chargee;
        public bool IsValid() => Interne != null;
        public GameObject[] GetRootGameObjects() => Interne != null ? Moteur.Racines(Interne).ToArray() : new GameObject[0];
    }

    public static class SceneManager
    {
        public static Scene GetSceneByName(string name)
        {
            var s = Moteur.SceneNommee(name);
            return s != null ? new Scene(s.poignee) : default;
        }
        public static Scene CreateScene(string sceneName) => new Scene(Moteur.CreerScene(sceneName).poignee);
        public static bool SetActiveScene(Scene scene)
        {
            var s = Moteur.SceneParPoignee(scene.handle);
            // Only the scene's existence is checked, so a scene that has been unloaded can still
            // become active. Unity returns false for a scene that is not loaded.
            if (s == null) return false;
            Moteur.SceneActive = s;
            return true;
        }
    }
}
