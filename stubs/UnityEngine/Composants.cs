// Stand-in de GameObject, Component, Behaviour et MonoBehaviour de Unity : objets de scène,
// composants (recherche polymorphe, dans les enfants et les parents), état actif, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        internal readonly List<Component> composants = new List<Component>();
        internal readonly Transform t;
        // Scène de l'objet racine ; null pour un prefab (asset hors scène).
        internal Moteur.DonneesScene sceneRacine;
        private bool actif = true;

        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Moteur.SceneActive) { }

        internal GameObject(string name, Moteur.DonneesScene scene)
        {
            this.name = name;
            sceneRacine = scene;
            t = new Transform();
            t.go = this;
            composants.Add(t);
            Moteur.Enregistrer(this);
        }

        public GameObject gameObject => this;
        public Transform transform => t;
        public bool activeSelf => actif;
        public bool activeInHierarchy => actif && (t.parent == null || t.parent.gameObject.activeInHierarchy);
        public Scene scene => Moteur.SceneDe(this);

        /// <summary>
        /// Only activation calls into the engine (Eveiller); deactivating just clears the flag
        /// here, whereas Unity sends OnDisable to the enabled behaviours of the object and of its
        /// children.
        /// </summary>
        public void SetActive(bool valeur)
        {
            if (actif == valeur) return;
            actif = valeur;
            if (valeur) Moteur.Eveiller(this);
        }

        public bool CompareTag(string nom) => tag == nom;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            composants.Add(c);
            Moteur.Eveiller(this);
            return c;
        }

        public T GetComponent<T>() => Moteur.Premier<T>(composants);
        public T[] GetComponents<T>() => composants.Where(c => !c.detruit).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => t.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => t.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => t.GetComponentInParent<T>(includeInactive);
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool eveille, demarre;
        internal Moteur.Messages msg;

        public Component() { Moteur.Nouveau(this); }

        public GameObject gameObject => go;
        public Transform transform => go?.t;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string nom) => go.tag == nom;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (T c in GetComponentsInChildren<T>(includeInactive)) return c;
            return default;
        }

        // Parcours en profondeur, l'objet lui-même d'abord ; les objets inactifs sont sautés
        // (avec leurs enfants) sauf demande contraire.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var liste = new List<T>();
            Moteur.Parcourir(go, includeInactive, liste);
            return liste.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform p = transform; p != null; p = p.parent)
            {
                if (!includeInactive && !p.gameObject.activeInHierarchy) continue;
                T c = p.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        private bool actif = true;
        /// <summary>
        /// The setter only stores the flag: no OnEnable or OnDisable is sent, unlike Unity, which
        /// calls them when this changes on an active object.
        /// </summary>
        public bool enabled { get => actif; set => actif = value; }
        public bool isActiveAndEnabled => actif && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Moteur.Lancer(this, routine);
    }
}
