/*
 * Registers the GreenHills plugin with BepInEx, binds every setting of the mod to the BepInEx
 * config file, then applies the Harmony patches found in the assembly. The settings live in static
 * ConfigEntry fields, so other classes read them directly; for example, GreenHillsScrap reads
 * ValeurObjets and clamps it. The order inside Awake matters. Log, Instance and Dossier are set
 * first, the entries are bound next, and patching comes last, so no patched method can run against
 * an unbound entry. Each saved value is identified by its section string and key string.
 */
using System.IO;
using Unity.AI.Navigation;
using Unity.Netcode;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLevelLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace GreenHills;

/// <summary>
/// Changing the GUID renames every user's saved config file and no longer matches the Harmony id
/// used in Awake.
/// </summary>
[BepInPlugin("ak.greenhills", "GreenHills", "0.51.0")]
[BepInDependency("imabatby.lethallevelloader")]
public class GreenHillsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Shared logger, set to the plugin's BepInEx logger at the very start of Awake; it is null
    /// before Awake has run.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// The loaded plugin instance, assigned in Awake.
    /// </summary>
    internal static GreenHillsPlugin Instance;
    internal static ConfigEntry<string> Filtre;
    internal static ConfigEntry<float> IntensiteFiltre;
    internal static ConfigEntry<float> VolumeMusique;
    internal static ConfigEntry<bool> ActiverMusique;
    internal static ConfigEntry<float> VolumeFond;
    internal static ConfigEntry<float> SilenceAvantNuit;
    internal static ConfigEntry<float> LumiereAmbiante;
    internal static ConfigEntry<bool> CruiserActif;
    internal static ConfigEntry<bool> CruiserBlanc;
    internal static ConfigEntry<float> DureeFondu;
    internal static ConfigEntry<bool> EffetLiminal;
    internal static ConfigEntry<float> VitesseMusique;
    internal static ConfigEntry<float> Echo;
    /// <summary>
    /// Folder that contains the plugin assembly, taken from Info.Location in Awake; it stays null
    /// until then.
    /// </summary>
    internal static string Dossier;

    /// <summary>
    /// Unity calls Awake once, when BepInEx loads the plugin; logging and patching below depend on
    /// the fields set at its top.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        Instance = this;
        Dossier = Path.GetDirectoryName(Info.Location);
        // Config.Bind returns the value already saved under this section and key, or writes the
        // default when none exists. Renaming a section or key string therefore drops the player's
        // saved value and brings back the default.
        IntensiteSoleil = Config.Bind("Light", "Sun intensity",
            6f, "Brightness of the sun in the interior (lux). Higher = brighter.");
        PartRemplissage = Config.Bind("Light", "Fill light share",
            0.45f, "Soft light coming from the other side (0 = none, 1 = as strong as the sun).");
        // Stored as a plain string, so this entry does no checking of the hours; the default gives
        // three nights, at 12.5, 16.5 and 21 in-game hours.
        HeuresNuits = Config.Bind("Nights", "Night times",
            "12.5;16.5;21", "In-game hours (6 to 24) when night suddenly falls, separated by semicolons. Empty = no night.");
        DureeNuitSecondes = Config.Bind("Nights", "Duration of each night (seconds)",
            35f, "Duration of the full dark night (stars), in real seconds, transitions not included.");
        IntensiteLampadaires = Config.Bind("Nights", "Street light intensity",
            1f, "Multiplier for the street lights at night.");
        DetecteurSons = Config.Bind("Debug", "Looping sound detector",
            false, "Writes to the log the looping sounds playing around the player in the interior.");
        // AcceptableValueList limits this entry to "Dazzling" or "None"; BepInEx replaces any
        // other value read from the file with an allowed one.
        Filtre = Config.Bind("Image", "Filter",
            "Dazzling", new ConfigDescription("Filter applied in the interior.",
            new AcceptableValueList<string>("Dazzling", "None")));
        IntensiteFiltre = Config.Bind("Image", "Filter intensity",
            0.85f, "From 0 (no effect) to 1 (full effect).");
        ActiverMusique = Config.Bind("Music", "Enable music",
            true, "false = no more music from the loudspeakers (the birds ambience stays). Can also be changed during a game with LethalConfig.");
        VolumeMusique = Config.Bind("Music", "Loudspeaker volume",
            0.45f, "Music volume (0 to 1). Put .ogg, .wav or .mp3 files in the Musique folder of the mod.");
        VolumeFond = Config.Bind("Music", "Ambience volume",
            0.18f, "Volume of the looping ambience (birds...), from 0 to 1. Put .ogg, .wav or .mp3 files in the Ambiance folder of the mod. Stops with the music before the night.");
        SilenceAvantNuit = Config.Bind("Music", "Silence before night (seconds)",
            5f, "The music stops this many seconds before each night.");
        LumiereAmbiante = Config.Bind("Light", "Ambient light",
            0.32f, "Soft light coming from every side (avoids black faces), as a share of the sun brightness.");
        CruiserActif = Config.Bind("Cruiser", "Abandoned Cruiser on a road",
            true, "A Company Cruiser appears on a road of the interior every game (never if a Cruiser already exists).");
        CruiserBlanc = Config.Bind("Cruiser", "White Cruiser",
            true, "The abandoned Cruiser of the interior is white (the one you buy never changes).");
        DureeFondu = Config.Bind("Nights", "Fade duration (seconds)",
            9f, "Duration of the sunset (day to full dark) and of the sunrise. Stars then appear in 9 s. Does not shorten the night. 0 = instant cut.");
        EffetLiminal = Config.Bind("Music", "Liminal effect",
            true, "Slowed down, distant music with a large hall echo.");
        VitesseMusique = Config.Bind("Music", "Music speed",
            0.92f, "1 = normal speed, lower = slower (and deeper). Only with the liminal effect.");
        Echo = Config.Bind("Music", "Echo",
            0.6f, "Amount of echo from 0 (none) to 1 (very strong). Only with the liminal effect.");
        MonstresActifs = Config.Bind("Smiles", "Smiles enabled",
            true, "The Smiles come out during the dark night (one per player). Only a house with a closed door protects you.");
        // An int entry, unlike most Smiles settings, so fractional values are not possible here.
        NombreMaxMonstres = Config.Bind("Smiles", "Maximum number",
            5, "Maximum number of Smiles at the same time (extra players are spared, picked at random).");
        VitesseDepart = Config.Bind("Smiles", "Starting speed (m per s)",
            12f, "Speed of a Smile when it appears.");
        Acceleration = Config.Bind("Smiles", "Acceleration (m per s each second)",
            3.2f, "Speed gained each second since it appeared (max speed 440 m per s).");
        TailleSourires = Config.Bind("Smiles", "Size",
            3f, "Size of the Smiles (1 = face 3 to 6 m wide, 3 = 10 to 18 m).");
        DebutSprint = Config.Bind("Smiles", "Final sprint start (seconds)",
            12f, "After this time since it appeared, the Smile accelerates much harder (to catch players at the edge of the map).");
        AccelerationFinale = Config.Bind("Smiles", "Final acceleration (m per s each second)",
            8f, "Total acceleration after that moment (instead of the normal acceleration).");
        VolumeSouffle = Config.Bind("Smiles", "Breathing and whispers volume",
            1f, "Volume of the breathing (heard from afar) and of the whispers (very close), from 0 to 1.");
        DelaiEntreeNuit = Config.Bind("Smiles", "Grace period for a player entering at night (seconds)",
            15f, "A player entering the interior during the dark night gets this delay before their Smile appears.");
        VolumeCoups = Config.Bind("Smiles", "Door knocking volume",
            1f, "Volume of the knocks on the door (0 to 1).");
        NombreMasked = Config.Bind("Masked", "Masked per game",
            1, "Masked appearing in the interior at random times (on the hills or in the houses). They freeze at night. 0 = none.");
        LimiterVisibiliteSorties = Config.Bind("Fire exits", "Limit visibility distance",
            false, "false = fire exits are visible from everywhere. true = they only show at the distances below.");
        VisibiliteSorties = Config.Bind("Fire exits", "Visibility distance (meters)",
            100f, "Fire exits only show when you are closer than this distance.");
        VisibiliteSortiesFace = Config.Bind("Fire exits", "Front visibility distance (meters)",
            250f, "Seen from the ground (not higher than the height below above the door), a fire exit shows up to this horizontal distance.");
        HauteurMaxSorties = Config.Bind("Fire exits", "Maximum height for front view (meters)",
            40f, "Above this height over the door (jetpack), only the short visibility distance applies.");
        // GreenHillsScrap clamps this multiplier to 0.05–5 before using it, so out-of-range values
        // in the file are limited there, not at binding time.
        ValeurObjets = Config.Bind("Scrap", "Scrap value",
            1f, "In the interior every house holds at least one item; their value is multiplied by this number (1 = normal value).");
        // PatchAll picks up every HarmonyPatch class in the assembly, including the door, scrap
        // and death patches; the id string matches the plugin GUID. It runs last so every config
        // entry is bound before a patched method can read one.
        new Harmony("ak.greenhills").PatchAll(typeof(GreenHillsPlugin).Assembly);
        Log.LogInfo("GreenHills chargé.");
    }

    /// <summary>
    /// The remaining config entries, declared after Awake but bound inside it like the fields
    /// above; each is null until Awake has run.
    /// </summary>
    internal static ConfigEntry<float> IntensiteSoleil;
    internal static ConfigEntry<float> PartRemplissage;
    internal static ConfigEntry<string> HeuresNuits;
    internal static ConfigEntry<float> DureeNuitSecondes;
    internal static ConfigEntry<float> IntensiteLampadaires;
    internal static ConfigEntry<bool> DetecteurSons;
    internal static ConfigEntry<bool> MonstresActifs;
    internal static ConfigEntry<int> NombreMaxMonstres;
    internal static ConfigEntry<int> NombreMasked;
    internal static ConfigEntry<float> VitesseDepart;
    internal static ConfigEntry<float> Acceleration;
    internal static ConfigEntry<float> VolumeCoups;
    internal static ConfigEntry<float> TailleSourires;
    internal static ConfigEntry<float> VolumeSouffle;
    internal static ConfigEntry<float> ValeurObjets;
    internal static ConfigEntry<float> DebutSprint;
    internal static ConfigEntry<float> AccelerationFinale;
    internal static ConfigEntry<float> VisibiliteSorties;
    internal static ConfigEntry<float> VisibiliteSortiesFace;
    internal static ConfigEntry<float> HauteurMaxSorties;
    internal static ConfigEntry<bool> LimiterVisibiliteSorties;
    internal static ConfigEntry<float> DelaiEntreeNuit;
}
