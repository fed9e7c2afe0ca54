// Stand-in de la caméra de Unity : projection en perspective (WorldToViewportPoint) et plans du
// champ de vue, pour les règles « vu par un joueur ». Aucun rendu.
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Defaults to 16:9 until set, whereas Unity derives a camera's default aspect from the
        /// screen or render target size; the viewport projection and frustum planes below read only
        /// this value and fieldOfView.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        // La première caméra active et marquée « MainCamera ».
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        private Vector3 Locale(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - transform.position);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = Locale(position);
            float demiH = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float demiL = demiH * aspect;
            float z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(0.5f + l.x / (z * demiL) * 0.5f, 0.5f + l.y / (z * demiH) * 0.5f, l.z);
        }
    }

    public static class GeometryUtility
    {
        // Gauche, droite, bas, haut, proche, loin ; normales vers l'intérieur.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
            float h = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), l = h * camera.aspect;
            Vector3[] normales =
            {
                (r + f * l).normalized, (-r + f * l).normalized, (u + f * h).normalized, (-u + f * h).normalized
            };
            for (int i = 0; i < 4; i++) planes[i] = new Plane(normales[i], p);
            planes[4] = new Plane(f, p + f * camera.nearClipPlane);
            planes[5] = new Plane(-f, p + f * camera.farClipPlane);
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane pl in planes)
            {
                Vector3 mn = bounds.min, mx = bounds.max;
                var loin = new Vector3(pl.normal.x >= 0f ? mx.x : mn.x, pl.normal.y >= 0f ? mx.y : mn.y, pl.normal.z >= 0f ? mx.z : mn.z);
                if (pl.GetDistanceToPoint(loin) < 0f) return false;
            }
            return true;
        }
    }
}
