/*
 * Moves loose items along with a drawer. In each LateUpdate it compares the transform's position
 * with the one from the last frame; when the drawer has moved, it shifts every item found in its
 * box by the same delta. The first frame only records the position.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GreenHills;

// Tiroir : les objets posés dans sa boîte suivent ses déplacements.
public class GreenHillsTiroir : MonoBehaviour
{
    public Vector3 centre;
    public Vector3 demiTaille;
    private Vector3 dernier;
    private bool pret;
    /// <summary>
    /// Shared by all drawers; each query gathers at most 24 colliders.
    /// </summary>
    private static readonly Collider[] tampon = new Collider[24];
    private static readonly HashSet<GrabbableObject> vus = new HashSet<GrabbableObject>();
    private const int CalqueObjets = 64; // couche Props

    private void LateUpdate()
    {
        var position = transform.position;
        if (!pret)
        {
            dernier = position;
            pret = true;
            return;
        }
        var delta = position - dernier;
        // Ignores jitter under 0.1 mm, where the squared move is under 1e-8.
        if (delta.sqrMagnitude < 1e-8f) return;
        dernier = position;
        var e = transform.lossyScale;
        var taille = new Vector3(Mathf.Abs(demiTaille.x * e.x), Mathf.Abs(demiTaille.y * e.y),
            Mathf.Abs(demiTaille.z * e.z));
        // The box sits at the previous position (current centre minus delta), where the items
        // still are. Its half-extents are demiTaille scaled by lossyScale, taken as absolute
        // values so mirrored scales still work.
        int n = Physics.OverlapBoxNonAlloc(transform.TransformPoint(centre) - delta,
            taille, tampon, transform.rotation, CalqueObjets, QueryTriggerInteraction.Collide);
        vus.Clear();
        for (int i = 0; i < n; i++)
        {
            var obj = tampon[i].GetComponentInParent<GrabbableObject>();
            // vus makes sure an item with several colliders moves only once.
            if (obj == null || obj.isHeld || obj.isHeldByEnemy || !vus.Add(obj)) continue;
            obj.transform.position += delta;
            var parent = obj.transform.parent;
            // Leurs positions de chute suivent aussi, sinon le jeu les ramènerait à l'ancienne place.
            obj.targetFloorPosition = parent != null
                ? parent.InverseTransformPoint(parent.TransformPoint(obj.targetFloorPosition) + delta)
                : obj.targetFloorPosition + delta;
            obj.startFallingPosition = parent != null
                ? parent.InverseTransformPoint(parent.TransformPoint(obj.startFallingPosition) + delta)
                : obj.startFallingPosition + delta;
        }
    }
}
