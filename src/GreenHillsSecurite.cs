using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;

namespace GreenHills;

// Green Hills se construit sous la carte du jeu : la mort « sous la carte »
// (chute, sans corps) y tuait les joueurs en plein jeu. Seule cette mort-là est
// ignorée, entre -600 et SeuilGreenHills.
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
internal static class GreenHillsSecurite
{
    private const float SeuilGreenHills = -2000f;
    private static bool signale;

    /// <summary>
    /// Returning false cancels KillPlayer. Every other death goes through unchanged.
    /// </summary>
    private static bool Prefix(PlayerControllerB __instance, Vector3 bodyVelocity,
        bool spawnBody, CauseOfDeath causeOfDeath)
    {
        // Only the bodiless fall death with zero velocity is considered.
        if (causeOfDeath != CauseOfDeath.Gravity || spawnBody
            || bodyVelocity != Vector3.zero) return true;
        if (GreenHillsAmbiance.Instance == null || !__instance.isInsideFactory) return true;
        float y = __instance.transform.position.y;
        // Deaths at y ≥ -600 are normal, and those below -2000 are real falls. Only the band
        // [-2000, -600) is cancelled.
        if (y >= -600f) return true;
        if (y < SeuilGreenHills) return true; // vraie chute
        // Logs only once per process to avoid log spam.
        if (!signale)
        {
            signale = true;
            GreenHillsPlugin.Log.LogInfo(
                "[Sécurité] Mort « sous la carte » du jeu ignorée dans Green Hills (y = " + y.ToString("0") + ").");
        }
        return false;
    }
}
