/*
 * On the server in Green Hills, scales the value of scrap and gives each house without scrap one
 * extra item. The prefix on SpawnScrapInLevel sets actif and multiplies scrapValueMultiplier by
 * Valeur; the finalizer restores the saved multiplier afterwards. While actif is true, the prefix
 * on waitForScrapToSpawnToSync replaces its ref arguments with longer arrays that include the
 * house items. RemplirMaisonsVides picks a free spawn point in each empty house, then a
 * rarity-weighted item for that point.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace GreenHills;

// Objets dans Green Hills : chaque maison reçoit au moins un objet, tiré des
// emplacements libres de la maison. La valeur des objets est multipliée (ValeurObjets).
[HarmonyPatch(typeof(RoundManager))]
internal static class GreenHillsScrap
{
    /// <summary>
    /// True only between Avant and Apres, on the server; Completer does nothing outside that
    /// window.
    /// </summary>
    private static bool actif;
    /// <summary>
    /// The multiplier as it was before scaling, written back by Apres.
    /// </summary>
    private static float multiplicateurOrigine;

    /// <summary>
    /// Green Hills counts as loaded whenever a GreenHillsAmbiance instance exists.
    /// </summary>
    private static bool DansGreenHills => GreenHillsAmbiance.Instance != null;
    // 1 tant que la config n'est pas chargée.
    private static float Valeur => GreenHillsPlugin.ValeurObjets == null ? 1f
        : Mathf.Clamp(GreenHillsPlugin.ValeurObjets.Value, 0.05f, 5f);

    [HarmonyPatch("SpawnScrapInLevel")]
    [HarmonyPrefix]
    private static void Avant(RoundManager __instance)
    {
        actif = false;
        if (!__instance.IsServer || !DansGreenHills) return;
        actif = true;
        // Saving the value before multiplying lets Apres undo the change exactly: with 1.2 and a
        // Valeur of 1.5, the round uses 1.8, and 1.2 is restored afterwards.
        multiplicateurOrigine = __instance.scrapValueMultiplier;
        __instance.scrapValueMultiplier *= Valeur;
    }

    /// <summary>
    /// A finalizer runs even when SpawnScrapInLevel throws, so the multiplier is restored in that
    /// case too.
    /// </summary>
    [HarmonyPatch("SpawnScrapInLevel")]
    [HarmonyFinalizer]
    private static void Apres(RoundManager __instance)
    {
        if (!actif) return;
        actif = false;
        __instance.scrapValueMultiplier = multiplicateurOrigine;
    }

    // Juste avant la synchro des objets : on complète la liste serveur
    // (celle qui est envoyée aux clients) avec les objets des maisons.
    [HarmonyPatch("waitForScrapToSpawnToSync")]
    [HarmonyPrefix]
    private static void Completer(RoundManager __instance,
        ref NetworkObjectReference[] spawnedScrap, ref int[] scrapValues)
    {
        if (!actif) return;
        try
        {
            // The arrays are copied into lists and grown, then assigned back through ref, so the
            // original method receives the longer arrays.
            var refs = spawnedScrap.ToList();
            var valeurs = scrapValues.ToList();
            int ajoutes = RemplirMaisonsVides(__instance, refs, valeurs, out int nbMaisons);
            spawnedScrap = refs.ToArray();
            scrapValues = valeurs.ToArray();
            GreenHillsPlugin.Log.LogInfo(
                $"[Scrap] {nbMaisons} maisons, {ajoutes} objet(s) ajouté(s) dans les maisons vides, {refs.Count} objets en tout, valeur totale {valeurs.Sum()} (x{Valeur:0.##}).");
        }
        catch (System.Exception e)
        {
            GreenHillsPlugin.Log.LogError("[Scrap] " + e);
        }
    }

    // Chaque maison sans objet reçoit un objet tiré au sort sur ses emplacements libres.
    private static int RemplirMaisonsVides(RoundManager rm, List<NetworkObjectReference> refs,
        List<int> valeurs, out int nbMaisons)
    {
        // Houses are the Maison_ transforms under centreDome that have a Corps child; their count
        // is reported even when the level has no scrap list.
        var maisons = GreenHillsAmbiance.Instance.centreDome.GetComponentsInChildren<Transform>()
            .Where(t => t.name.StartsWith("Maison_") && t.Find("Corps") != null).ToList();
        nbMaisons = maisons.Count;
        var points = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>();
        var objetsMaisons = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => g.itemProperties != null && g.itemProperties.isScrap).ToList();
        var niveau = rm.currentLevel;
        if (niveau == null || niveau.spawnableScrap == null || niveau.spawnableScrap.Count == 0) return 0;
        // Seeded from the map seed, so the same seed gives the same choices of point, item and
        // value.
        var rnd = new System.Random(StartOfRound.Instance.randomMapSeed + 9431);
        int ajoutes = 0;
        foreach (var maison in maisons)
        {
            // Une maison qui a déjà un objet n'en reçoit pas.
            if (objetsMaisons.Any(g => GreenHillsMonstres.DansMaison(maison, g.transform.position))) continue;
            var libres = points.Where(p => p != null && !p.spawnUsed
                && GreenHillsMonstres.DansMaison(maison, p.transform.position)).ToList();
            if (libres.Count == 0) continue;
            var point = libres[rnd.Next(libres.Count)];
            // An item with no spawn position types fits any point; any other item must list the
            // point's type.
            var possibles = niveau.spawnableScrap.Where(s => s.spawnableItem != null && s.rarity > 0
                && (s.spawnableItem.spawnPositionTypes == null || s.spawnableItem.spawnPositionTypes.Count == 0
                    || s.spawnableItem.spawnPositionTypes.Contains(point.spawnableItems))).ToList();
            if (possibles.Count == 0) continue;
            int total = possibles.Sum(s => s.rarity);
            // Weighted draw: with rarities 10, 30 and 60, a draw of 45 falls to 35, then to 5,
            // then to -55, so the third item is chosen.
            int tirage = rnd.Next(total);
            var item = possibles.First(s => (tirage -= s.rarity) < 0).spawnableItem;
            if (point.spawnedItemsCopyPosition) point.spawnUsed = true;
            var pos = point.transform.position + (point.spawnedItemsCopyPosition
                ? Vector3.zero : Vector3.up * item.verticalOffset);
            var go = UnityEngine.Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity);
            var objet = go.GetComponent<GrabbableObject>();
            objet.transform.rotation = Quaternion.Euler(objet.itemProperties.restingRotation);
            objet.fallTime = 0f;
            // rnd.Next excludes maxValue. The multiplier already includes Valeur, and the cast
            // truncates, so a draw of 40 at 0.8 gives 32.
            int valeur = (int)(rnd.Next(item.minValue, item.maxValue) * rm.scrapValueMultiplier);
            objet.scrapValue = valeur;
            var net = go.GetComponent<NetworkObject>();
            // Spawn makes the object networked; its reference and value are then appended to the
            // lists that Completer writes back.
            net.Spawn();
            refs.Add(net);
            valeurs.Add(valeur);
            objetsMaisons.Add(objet);
            ajoutes++;
        }
        return ajoutes;
    }
}
