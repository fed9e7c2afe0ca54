/*
 * Gives each test a fresh game. Console output is captured line by line into a shared journal.
 * Lancer resets static plug-in state and Harmony patches, creates a new temporary BepInEx root and
 * lets the caller write files there, then loads the plug-in and builds the level. Entree does the
 * same and then generates the level and sends the local player through the main entrance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using GreenHills.Exemple;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GreenHills.Tests
{
    /// <summary>
    /// Banc d'essai : chaque test relance le jeu (scènes vidées, patchs retirés, dossier BepInEx
    /// neuf) puis construit le niveau de l'exemple ; le journal du plug-in est relevé.
    /// </summary>
    internal static class Banc
    {
        /// <summary>
        /// Every completed console line ends up here, and both writers and readers lock on the list
        /// itself.
        /// </summary>
        public static readonly List<string> Journal = new List<string>();

        private sealed class Capture : TextWriter
        {
            private readonly StringBuilder ligne = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char c)
            {
                // A line is stored only when its '\n' arrives, so an unterminated fragment stays
                // in the buffer; '\r' is dropped, so "a\r\n" and "a\n" both give "a".
                if (c == '\n') { lock (Journal) Journal.Add(ligne.ToString()); ligne.Clear(); }
                else if (c != '\r') ligne.Append(c);
            }
        }

        /// <summary>
        /// Runs once, when Banc is first used, so console output from every later test is captured.
        /// </summary>
        static Banc() { Console.SetOut(new Capture()); }

        /// <summary>Un dossier BepInEx neuf ; avant reçoit sa racine pour y écrire la config ou des musiques.</summary>
        public static Partie Lancer(Action<string> avant = null, int graine = 4242)
        {
            Moteur.Vider();
            UnityEngine.Random.InitState(0);
            // Removes every patch under this id, so the plug-in loaded below can patch again
            // without stacking duplicates.
            new Harmony("ak.greenhills").UnpatchAll("ak.greenhills");
            // Each of the three collections is cleared through its own Clear method, found by
            // reflection, whatever its concrete type.
            foreach (string nom in new[] { "musiques", "fonds", "integres" })
                Champ(typeof(GreenHillsExtras), nom).GetValue(null).GetType().GetMethod("Clear")
                    .Invoke(Champ(typeof(GreenHillsExtras), nom).GetValue(null), null);
            Champ(typeof(GreenHillsExtras), "chargementLance").SetValue(null, false);
            Champ(typeof(GreenHillsSecurite), "signale").SetValue(null, false);
            // The journal is cleared before loading, so Dit and Ligne see only this launch's
            // messages.
            lock (Journal) Journal.Clear();
            // Each launch gets a new GUID folder, so no config or music from an earlier test is
            // read.
            string racine = Path.Combine(Path.GetTempPath(), "GreenHillsTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(racine, "config"));
            Directory.CreateDirectory(Path.Combine(racine, "plugins", "GreenHills"));
            // Runs after the folders exist and before the plug-in loads, so whatever it writes is
            // what gets read.
            avant?.Invoke(racine);
            return Niveau.Construire(Niveau.ChargerPlugin(racine), graine);
        }

        /// <summary>Lancée, générée, le joueur local entré par l'entrée principale.</summary>
        public static Partie Entree(Action<string> avant = null, int graine = 4242)
        {
            Partie p = Lancer(avant, graine);
            Niveau.Generer(p);
            p.EntreePrincipale.TeleportPlayer();
            Niveau.Avancer(0.2f);
            return p;
        }

        /// <summary>Écrit la config avant le chargement : une ligne « Clé = valeur » par réglage, dans sa section.</summary>
        public static Action<string> Config(params (string section, string cle, string valeur)[] reglages) => racine =>
        {
            var texte = new StringBuilder();
            // GroupBy keeps sections in first-seen order; for example, ("Nights", "Night times",
            // "13") gives "[Nights]", then "Night times = 13", then a blank line.
            foreach (var g in reglages.GroupBy(r => r.section))
            {
                texte.AppendLine("[" + g.Key + "]");
                foreach (var r in g) texte.AppendLine(r.cle + " = " + r.valeur);
                texte.AppendLine();
            }
            File.WriteAllText(Path.Combine(racine, "config", "ak.greenhills.cfg"), texte.ToString());
        };

        public static bool Dit(string morceau)
        {
            lock (Journal) return Journal.Any(l => l.Contains(morceau));
        }

        public static string Ligne(string morceau)
        {
            // Returns the most recent matching line, or null if none matches.
            lock (Journal) return Journal.LastOrDefault(l => l.Contains(morceau));
        }

        /// <summary>
        /// Returns null when no field matches, and Lire then throws.
        /// </summary>
        public static FieldInfo Champ(Type type, string nom) =>
            type.GetField(nom, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        public static T Lire<T>(object objet, string nom) => (T)Champ(objet.GetType(), nom).GetValue(objet);

        /// <summary>Un WAV PCM 16 bits mono de la durée donnée (une note), pour les dossiers de musique.</summary>
        public static void Wav(string chemin, float secondes, float frequence = 440f)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(chemin));
            int taux = 8000, n = (int)(taux * secondes);
            using var f = new BinaryWriter(File.Create(chemin));
            // For example, 0.5 s gives n = 4000 samples, 8000 data bytes and a RIFF size of 8036.
            f.Write(Encoding.ASCII.GetBytes("RIFF")); f.Write(36 + n * 2); f.Write(Encoding.ASCII.GetBytes("WAVE"));
            f.Write(Encoding.ASCII.GetBytes("fmt ")); f.Write(16); f.Write((short)1); f.Write((short)1);
            // A byte rate of 16000 and a block align of 2 follow from 8000 Hz, one channel and 2
            // bytes per sample.
            f.Write(taux); f.Write(taux * 2); f.Write((short)2); f.Write((short)16);
            f.Write(Encoding.ASCII.GetBytes("data")); f.Write(n * 2);
            // An amplitude of 8000 stays well inside the 16-bit range.
            for (int i = 0; i < n; i++) f.Write((short)(Math.Sin(2 * Math.PI * frequence * i / taux) * 8000));
        }
    }
}
