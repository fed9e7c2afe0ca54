/*
 * Before the game bakes the dungeon navmesh, and only when a Green Hills ambiance exists, this
 * makes sure the dungeon object has one NavMeshSurface for each agent type in the NavMesh
 * settings, and it forces each surface's voxel size to the configured value. The Harmony prefix
 * fetches the current DunGen dungeon and passes it to Preparer. Any exception is logged, and the
 * game's normal bake still runs.
 */
using System;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace GreenHills
{
    /// <summary>
    /// Navmesh du donjon pour toutes les tailles d'agents : juste avant le
    /// BakeDunGenNavMesh du RoundManager, chaque taille reçoit sa surface
    /// sur le donjon, avec la taille de cubes du cfg (0.25 m par défaut).
    /// </summary>
    internal static class GreenHillsChemins
    {
        private static void Preparer(RoundManager rm, GameObject donjon)
        {
            float cote = GreenHillsPlugin.TailleCubes != null ? GreenHillsPlugin.TailleCubes.Value : 0.25f;
            // A size at or below 0.01 m, including zero or a negative cfg value, skips every
            // change, so the game bakes with its own settings.
            if (cote <= 0.01f) return;
            // The mask is read from the RoundManager's private field so that added surfaces
            // collect the same layers as the game's bake.
            int masque = Traverse.Create(rm).Field("dungeonLayermask").GetValue<int>();
            int tailles = NavMesh.GetSettingsCount();
            for (int i = 0; i < tailles; i++)
            {
                NavMeshBuildSettings reglage = NavMesh.GetSettingsByIndex(i);
                NavMeshSurface surface = donjon.GetComponents<NavMeshSurface>()
                    .FirstOrDefault(s => s.agentTypeID == reglage.agentTypeID);
                // An existing surface for this agent type keeps its own collect settings and only
                // gets the voxel override. For example, with three agent types and one existing
                // surface, two surfaces are added.
                if (surface == null)
                {
                    surface = donjon.AddComponent<NavMeshSurface>();
                    surface.agentTypeID = reglage.agentTypeID;
                    surface.collectObjects = CollectObjects.Children;
                    surface.layerMask = masque;
                }
                surface.overrideVoxelSize = true;
                surface.voxelSize = cote;
            }
            GreenHillsPlugin.Log.LogInfo(
                $"[Chemins] {tailles} taille(s) de monstres, cubes de {cote:0.00} m.");
        }

        [HarmonyPatch(typeof(RoundManager), "BakeDunGenNavMesh")]
        private static class PatchCalcul
        {
            /// <summary>
            /// Priority.Last makes this prefix run after other mods' prefixes on the same method.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.Last)]
            private static void Avant(RoundManager __instance)
            {
                // Les parties normales n'ont pas d'Ambiance.
                if (GreenHillsAmbiance.Instance == null) return;
                try
                {
                    var generateur = __instance.dungeonGenerator;
                    if (generateur == null || generateur.Generator == null ||
                        generateur.Generator.CurrentDungeon == null) return;
                    Preparer(__instance, generateur.Generator.CurrentDungeon.gameObject);
                }
                catch (Exception e)
                {
                    GreenHillsPlugin.Log.LogWarning(
                        "[Chemins] réglage des cubes impossible, calcul normal du jeu : " + e.Message);
                }
            }
        }
    }
}
