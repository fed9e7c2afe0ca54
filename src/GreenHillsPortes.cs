/*
 * Lets enemies inside the interior open house doors by day, on the server only. A Harmony prefix
 * on RoundManager.BakeDunGenNavMesh first excludes the simplified LOD1 shells of the houses from
 * the navmesh bake, so their meshes add nothing to it. Update then keeps a cached list of door
 * triggers, refreshed by Chercher on its own schedule. Every 0.2 s it opens any closed door an
 * enemy stands next to, unless ambiance reports night.
 */
using HarmonyLib;
using LethalLevelLoader;
using Unity.AI.Navigation;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;

namespace GreenHills;

// Les monstres ouvrent les portes des maisons la journée.
public class GreenHillsPortes : MonoBehaviour
{
    /// <summary>
    /// Must be assigned by whoever adds this component; while it is null, Update does nothing.
    /// </summary>
    public GreenHillsAmbiance ambiance;
    private class Porte
    {
        public AnimatedObjectTrigger ao;
        public Vector3 centre;
        /// <summary>
        /// Time.time before which this door is not triggered again; it is set 2 s ahead each time
        /// the door opens.
        /// </summary>
        public float attente;
    }

    private readonly List<Porte> portes = new List<Porte>();
    private float prochaineRecherche;
    /// <summary>
    /// Starts at -1, so the first scan can never count as stable.
    /// </summary>
    private int dernierCompte = -1;
    private float prochainControle;
    private bool portesSignalees;

    [HarmonyPatch(typeof(RoundManager), "BakeDunGenNavMesh")]
    private static class PatchNavMesh
    {
        [HarmonyPrefix]
        private static void Avant(RoundManager __instance)
        {
            try
            {
                // Les coques simplifiées (LOD1) des maisons sont exclues
                // du calcul des chemins.
                var ambiance = GreenHillsAmbiance.Instance;
                if (ambiance == null) return;
                int compte = 0;
                // The true argument includes inactive objects, so houses that are disabled at bake
                // time are covered too.
                foreach (var t in ambiance.transform.root.GetComponentsInChildren<Transform>(true))
                {
                    // Only a transform named LOD1, whose parent is Corps and whose grandparent's
                    // name starts with Maison_, qualifies.
                    if (t.name != "LOD1" || t.parent == null || t.parent.name != "Corps"
                        || t.parent.parent == null || !t.parent.parent.name.StartsWith("Maison_")) continue;
                    // Reuses an existing modifier, so repeated bakes do not stack components.
                    var modificateur = t.GetComponent<NavMeshModifier>() ?? t.gameObject.AddComponent<NavMeshModifier>();
                    modificateur.ignoreFromBuild = true;
                    compte++;
                }
                GreenHillsPlugin.Log.LogInfo(
                    $"[Portes] {compte} maison(s) ouvertes aux monstres (coques simplifiées exclues du calcul des chemins).");
            }
            catch (System.Exception e)
            {
                GreenHillsPlugin.Log.LogWarning("[Portes] chemins des maisons : " + e.Message);
            }
        }
    }

    private void Update()
    {
        var net = NetworkManager.Singleton;
        // Clients stop here, and so does a missing scene object; the door scan runs before the 0.2
        // s throttle, so it keeps its own timing.
        if (net == null || !net.IsServer || ambiance == null || RoundManager.Instance == null) return;
        if (Time.time >= prochaineRecherche) Chercher();
        if (Time.time < prochainControle) return;
        prochainControle = Time.time + 0.2f;
        if (portes.Count == 0 || ambiance.EstLaNuit()) return; // pas d'ouverture la nuit
        foreach (var ennemi in RoundManager.Instance.SpawnedEnemies)
        {
            if (ennemi == null || ennemi.isEnemyDead || ennemi.isOutside) continue;
            var pos = ennemi.transform.position;
            foreach (var p in portes)
            {
                // Skips destroyed triggers, doors already open (boolValue true) and doors still
                // inside their 2 s wait.
                if (p.ao == null || p.ao.boolValue || Time.time < p.attente) continue;
                var dif = p.centre - pos;
                // Reach test: within 2.5 m vertically and 1.6 m horizontally, compared squared. An
                // enemy 1 m off on both x and z gives 2, which is under 2.56, so the door opens;
                // at 1.2 m and 1.2 m it gives 2.88, so it does not.
                if (Mathf.Abs(dif.y) > 2.5f || dif.x * dif.x + dif.z * dif.z > 1.6f * 1.6f) continue;
                p.attente = Time.time + 2f;
                p.ao.TriggerAnimationNonPlayer();
                GreenHillsPlugin.Log.LogInfo(
                    $"[Portes] {ennemi.enemyType?.enemyName ?? ennemi.name} ouvre une porte de maison" +
                    $" en ({p.centre.x:F0}, {p.centre.y:F0}, {p.centre.z:F0}).");
            }
        }
    }

    private void Chercher()
    {
        var trouvees = UnityEngine.Object.FindObjectsOfType<AnimatedObjectTrigger>()
            .Where(t => t.doorType == 1
                && t.transform.root.name.StartsWith("GH_Mobilier")).ToList();
        // Liste stable (plus de nouvelle porte) : chercher moins souvent.
        bool stable = trouvees.Count > 0 && trouvees.Count == dernierCompte;
        dernierCompte = trouvees.Count;
        // For example, 12 doors found twice in a row puts the next scan 30 s away; a changed
        // count, or zero doors, rescans in 2 s.
        prochaineRecherche = Time.time + (stable ? 30f : 2f);
        if (stable && !portesSignalees)
        {
            portesSignalees = true;
            GreenHillsPlugin.Log.LogInfo(
                $"[Portes] {trouvees.Count} porte(s) de maison que les monstres peuvent ouvrir le jour.");
        }
        // The list is rebuilt only when the count changed or a cached trigger was destroyed, so
        // waits already in progress survive a scan.
        if (trouvees.Count == portes.Count && portes.All(p => p.ao != null)) return;
        portes.Clear();
        foreach (var ao in trouvees)
        {
            // A door's reach centre is the bounds centre of its first MeshRenderer, falling back
            // to the trigger's position; it is measured only when the list is built.
            var r = ao.GetComponentsInChildren<MeshRenderer>().FirstOrDefault();
            portes.Add(new Porte { ao = ao,
                centre = r != null ? r.bounds.center : ao.transform.position });
        }
    }
}
