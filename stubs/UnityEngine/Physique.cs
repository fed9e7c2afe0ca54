// Stand-in de la physique de Unity (PhysX) : les colliders sont des boîtes orientées dans le
// repère de leur objet (boîte, sphère, capsule et maillage par leur boîte englobante) ; rayons,
// segments, capsules et boîtes sont testés contre elles, avec calques et déclencheurs. Les
// Rigidbody gardent leurs valeurs (pas de simulation).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider { get; internal set; }
        /// <summary>
        /// Always the collider's transform here, whereas Unity returns the transform of the
        /// attached Rigidbody when there is one and falls back to the collider's only otherwise.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> tous = new List<Collider>();
        public Collider() { tous.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // La boîte du collider dans le repère de son objet : centre et demi-tailles.
        internal virtual bool Boite(out Vector3 centre, out Vector3 demi)
        {
            centre = Vector3.zero;
            demi = Vector3.zero;
            return false;
        }

        public Bounds bounds
        {
            get
            {
                if (!Boite(out Vector3 c, out Vector3 h)) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + Vector3.Scale(h, Physics.Coin(i))));
                return b;
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) =>
            Physics.Toucher(this, ray.origin, ray.direction, maxDistance, out hitInfo);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool Boite(out Vector3 c, out Vector3 h) { c = center; h = size * 0.5f; return true; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool Boite(out Vector3 c, out Vector3 h) { c = center; h = Vector3.one * radius; return true; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override bool Boite(out Vector3 c, out Vector3 h)
        {
            c = center;
            float l = Math.Max(height, 2f * radius) * 0.5f;
            h = new Vector3(direction == 0 ? l : radius, direction == 1 ? l : radius, direction == 2 ? l : radius);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override bool Boite(out Vector3 c, out Vector3 h)
        {
            c = Vector3.zero;
            h = Vector3.zero;
            if (sharedMesh == null) return false;
            Bounds b = sharedMesh.bounds;
            c = b.center;
            h = b.extents;
            return true;
        }
    }

    // Le joueur : pas de boîte dans les requêtes ; isGrounded est posé par l'hôte.
    public class CharacterController : Collider
    {
        public bool isGrounded { get; set; }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Reads and writes go straight to the Transform at once, while Unity takes the body's pose
        /// and moves the Transform only at the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;

        // Sans simulation, le corps ne s'endort jamais : rien à réveiller.
        public void WakeUp() { }

        /// <summary>
        /// The velocity changes as soon as this is called, whereas Unity gathers added forces and
        /// applies them only during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            velocity += mode == ForceMode.VelocityChange ? force
                : mode == ForceMode.Impulse ? force / mass
                : mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime
                : force / mass * Time.fixedDeltaTime;
        }

        /// <summary>
        /// Only mass is used here, and Force and Acceleration give the same result, unlike Unity,
        /// which divides the torque by the body's inertia tensor in the Force and Impulse modes and
        /// applies it at the next physics step.
        /// </summary>
        public void AddRelativeTorque(Vector3 couple, ForceMode mode)
        {
            Vector3 monde = transform.TransformDirection(couple);
            angularVelocity += mode == ForceMode.VelocityChange ? monde
                : mode == ForceMode.Impulse ? monde / mass
                : monde * Time.fixedDeltaTime;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers = true;

        internal static Vector3 Coin(int i) =>
            new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);

        private static IEnumerable<Collider> Candidats(int masque, QueryTriggerInteraction qti)
        {
            bool declencheurs = qti == QueryTriggerInteraction.Collide
                || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            Collider.tous.RemoveAll(c => c.detruit);
            foreach (Collider c in Collider.tous)
            {
                if (!c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy || !Moteur.EnScene(c.gameObject)) continue;
                if ((masque & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !declencheurs) continue;
                yield return c;
            }
        }

        // Rayon contre la boîte d'un collider, calculé dans le repère de son objet (le paramètre du
        // rayon y est le même qu'en monde). Un rayon qui part de l'intérieur ne la touche pas.
        internal static bool Toucher(Collider c, Vector3 origine, Vector3 direction, float max, out RaycastHit hit)
        {
            hit = default;
            if (!c.Boite(out Vector3 centre, out Vector3 demi)) return false;
            Vector3 d = direction.normalized;
            Matrix4x4 inv = c.transform.VersMonde().inverse;
            Vector3 o = inv.MultiplyPoint3x4(origine) - centre;
            Vector3 v = inv.MultiplyVector(d);
            float entree = float.NegativeInfinity, sortie = float.PositiveInfinity;
            int axeEntree = -1;
            float signe = 0f;
            for (int a = 0; a < 3; a++)
            {
                float oa = a == 0 ? o.x : a == 1 ? o.y : o.z;
                float va = a == 0 ? v.x : a == 1 ? v.y : v.z;
                float ha = a == 0 ? demi.x : a == 1 ? demi.y : demi.z;
                if (Math.Abs(va) < 1e-12f)
                {
                    if (oa < -ha || oa > ha) return false;
                    continue;
                }
                float t1 = (-ha - oa) / va, t2 = (ha - oa) / va;
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > entree) { entree = t1; axeEntree = a; signe = s; }
                if (t2 < sortie) sortie = t2;
                if (entree > sortie) return false;
            }
            if (axeEntree < 0 || entree < 0f || entree > max) return false;
            Vector3 nl = new Vector3(axeEntree == 0 ? signe : 0f, axeEntree == 1 ? signe : 0f, axeEntree == 2 ? signe : 0f);
            Vector3 e = c.transform.lossyScale;
            nl = new Vector3(nl.x / (e.x == 0f ? 1f : e.x), nl.y / (e.y == 0f ? 1f : e.y), nl.z / (e.z == 0f ? 1f : e.z));
            hit.point = origine + d * entree;
            hit.distance = entree;
            hit.normal = (c.transform.rotation * nl).normalized;
            hit.collider = c;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool touche = false;
            foreach (Collider c in Candidats(layerMask, queryTriggerInteraction))
                if (Toucher(c, origin, direction, maxDistance, out RaycastHit h) && (!touche || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    touche = true;
                }
            return touche;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var liste = new List<RaycastHit>();
            foreach (Collider c in Candidats(layerMask, queryTriggerInteraction))
                if (Toucher(c, origin, direction, maxDistance, out RaycastHit h)) liste.Add(h);
            return liste.ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return d.sqrMagnitude > 0f && Raycast(start, d, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // Capsule : des sphères le long du segment, chacune contre le point le plus proche de la boîte.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = Math.Max(2, (int)Math.Ceiling((end - start).magnitude / Math.Max(0.05f, radius * 0.5f)) + 1);
            foreach (Collider c in Candidats(layerMask, queryTriggerInteraction))
            {
                if (!c.Boite(out Vector3 centre, out Vector3 demi)) continue;
                Matrix4x4 m = c.transform.VersMonde(), inv = m.inverse;
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = Vector3.Lerp(start, end, i / (float)(n - 1));
                    Vector3 l = inv.MultiplyPoint3x4(p) - centre;
                    Vector3 proche = centre + Vector3.Max(-demi, Vector3.Min(demi, l));
                    if ((m.MultiplyPoint3x4(proche) - p).magnitude <= radius) return true;
                }
            }
            return false;
        }

        // Boîte orientée contre boîtes orientées : axes séparateurs.
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            Vector3[] axesA = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            float[] demiA = { halfExtents.x, halfExtents.y, halfExtents.z };
            foreach (Collider c in Candidats(mask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (!c.Boite(out Vector3 centre, out Vector3 demi)) continue;
                Matrix4x4 m = c.transform.VersMonde();
                Vector3 cB = m.MultiplyPoint3x4(centre);
                Vector3[] colonnes = { m.MultiplyVector(Vector3.right), m.MultiplyVector(Vector3.up), m.MultiplyVector(Vector3.forward) };
                Vector3[] axesB = colonnes.Select(a => a.normalized).ToArray();
                float[] demiB = { demi.x * colonnes[0].magnitude, demi.y * colonnes[1].magnitude, demi.z * colonnes[2].magnitude };
                if (SeChevauchent(center, axesA, demiA, cB, axesB, demiB)) results[n++] = c;
            }
            return n;
        }

        private static bool SeChevauchent(Vector3 cA, Vector3[] aA, float[] hA, Vector3 cB, Vector3[] aB, float[] hB)
        {
            var axes = new List<Vector3>(aA);
            axes.AddRange(aB);
            foreach (Vector3 x in aA)
                foreach (Vector3 y in aB)
                {
                    Vector3 z = Vector3.Cross(x, y);
                    if (z.sqrMagnitude > 1e-8f) axes.Add(z.normalized);
                }
            Vector3 d = cB - cA;
            foreach (Vector3 axe in axes)
            {
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += hA[i] * Math.Abs(Vector3.Dot(aA[i], axe));
                    rb += hB[i] * Math.Abs(Vector3.Dot(aB[i], axe));
                }
                if (Math.Abs(Vector3.Dot(d, axe)) > ra + rb) return false;
            }
            return true;
        }
    }
}
