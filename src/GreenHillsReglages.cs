/*
 * Shares a fixed set of gameplay settings from the host to the other players over a Netcode named
 * message. On the host, Envoyer flattens its config entries into a "key=value|key=value" text and
 * sends it to all players. Each client registers Recu at StartOfRound.Start and parses that text
 * into the hote dictionary. Every property then reads the host value first, falling back to the
 * local config entry, or to the given default when the entry is null. Night hours are parsed from
 * their text and cached until that text changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace GreenHills
{
    // Réglages de jeu partagés : l'hôte envoie les siens aux autres joueurs, qui les
    // utilisent à la place de leurs réglages locaux tant qu'ils en ont reçu.
    static class GreenHillsReglages
    {
        /// <summary>
        /// Name shared by the send in Envoyer and the handler registered in PatchPartie; both sides
        /// must use the same string.
        /// </summary>
        private const string Message = "GreenHills.Reglages";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Host values keyed by the short names Envoyer writes; an empty dictionary means local
        /// settings apply. It is emptied at each new round and whenever a message cannot be read.
        /// </summary>
        private static readonly Dictionary<string, string> hote = new Dictionary<string, string>();
        private static string heuresSource;
        private static float[] heures = new float[0];
        /// <summary>
        /// heures keeps the written order and heuresTriees is ascending, e.g. "21;12,5;16.5" gives
        /// [21, 12.5, 16.5] and [12.5, 16.5, 21].
        /// </summary>
        private static float[] heuresTriees = new float[0];

        internal static string HeuresNuits => S("heures", GreenHillsPlugin.HeuresNuits, "12.5;16.5;21");
        internal static float DureeNuit => F("nuit", GreenHillsPlugin.DureeNuitSecondes, 35f);
        internal static float DureeFondu(float defaut) => F("fondu", GreenHillsPlugin.DureeFondu, defaut);
        internal static bool SouriresActifs => B("sourires", GreenHillsPlugin.MonstresActifs, true);
        internal static int MaxSourires => I("max", GreenHillsPlugin.NombreMaxMonstres, 5);
        internal static float VitesseDepart => F("vitesse", GreenHillsPlugin.VitesseDepart, 12f);
        internal static float Acceleration => F("acceleration", GreenHillsPlugin.Acceleration, 3.2f);
        internal static float DebutSprint => F("sprint", GreenHillsPlugin.DebutSprint, 12f);
        internal static float AccelerationFinale => F("accelerationFinale", GreenHillsPlugin.AccelerationFinale, 8f);
        internal static float TailleSourires => F("taille", GreenHillsPlugin.TailleSourires, 3f);
        internal static float DelaiEntreeNuit => F("delai", GreenHillsPlugin.DelaiEntreeNuit, 15f);
        internal static float TailleAnim => F("tailleAnim", GreenHillsPlugin.TailleAnim, 1.1f);

        internal static float[] Heures
        {
            get { LireHeures(); return heures; }
        }

        internal static float[] HeuresTriees
        {
            get { LireHeures(); return heuresTriees; }
        }

        // Relit les heures de nuit seulement quand le texte a changé.
        private static void LireHeures()
        {
            string texte = HeuresNuits ?? "";
            // heuresSource starts null and texte is never null, so the first read always parses;
            // an empty text yields empty arrays, meaning no nights.
            if (texte == heuresSource) return;
            heuresSource = texte;
            var liste = new List<float>();
            foreach (var morceau in texte.Split(';'))
            {
                // Commas become dots so "12,5" reads as 12.5 under the invariant culture; pieces
                // that fail to parse are dropped with no range check.
                if (float.TryParse(morceau.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out float h))
                    liste.Add(h);
            }
            heures = liste.ToArray();
            liste.Sort();
            heuresTriees = liste.ToArray();
        }

        private static string S(string cle, ConfigEntry<string> e, string defaut)
        {
            // A key missing from the host message falls back to the local entry, key by key.
            if (hote.Count > 0 && hote.TryGetValue(cle, out string v)) return v;
            return e == null ? defaut : e.Value;
        }

        private static float F(string cle, ConfigEntry<float> e, float defaut)
        {
            // A host value that does not parse as a float also falls back to the local entry.
            if (hote.Count > 0 && hote.TryGetValue(cle, out string v) &&
                float.TryParse(v, NumberStyles.Float, Inv, out float f)) return f;
            return e == null ? defaut : e.Value;
        }

        private static int I(string cle, ConfigEntry<int> e, int defaut)
        {
            if (hote.Count > 0 && hote.TryGetValue(cle, out string v) &&
                int.TryParse(v, NumberStyles.Integer, Inv, out int i)) return i;
            return e == null ? defaut : e.Value;
        }

        private static bool B(string cle, ConfigEntry<bool> e, bool defaut)
        {
            // Only "1" reads as true, matching the "1"/"0" that Envoyer writes.
            if (hote.Count > 0 && hote.TryGetValue(cle, out string v)) return v == "1";
            return e == null ? defaut : e.Value;
        }

        // Côté hôte : envoie les réglages de jeu à tous les joueurs.
        internal static void Envoyer()
        {
            try
            {
                var net = NetworkManager.Singleton;
                // Sends only from a listening server; the plugin's SettingChanged handler calls
                // this whenever a setting changes while GreenHillsAmbiance.Instance exists, so
                // clients receive updates mid-game.
                if (net == null || !net.IsServer || !net.IsListening || net.CustomMessagingManager == null) return;

                var texte = new StringBuilder();
                void Ajout(string cle, string valeur)
                {
                    if (texte.Length > 0) texte.Append('|');
                    texte.Append(cle).Append('=').Append(valeur);
                }

                // '|' and '=' are the separators, so they are blanked out of the only free-text
                // value; the other values are numbers or "1"/"0".
                Ajout("heures", (GreenHillsPlugin.HeuresNuits.Value ?? "").Replace('|', ' ').Replace('=', ' '));
                // The "R" round-trip format lets the client parse back exactly the same float.
                Ajout("nuit", GreenHillsPlugin.DureeNuitSecondes.Value.ToString("R", Inv));
                Ajout("fondu", GreenHillsPlugin.DureeFondu.Value.ToString("R", Inv));
                Ajout("sourires", GreenHillsPlugin.MonstresActifs.Value ? "1" : "0");
                Ajout("max", GreenHillsPlugin.NombreMaxMonstres.Value.ToString(Inv));
                Ajout("vitesse", GreenHillsPlugin.VitesseDepart.Value.ToString("R", Inv));
                Ajout("acceleration", GreenHillsPlugin.Acceleration.Value.ToString("R", Inv));
                Ajout("sprint", GreenHillsPlugin.DebutSprint.Value.ToString("R", Inv));
                Ajout("accelerationFinale", GreenHillsPlugin.AccelerationFinale.Value.ToString("R", Inv));
                Ajout("taille", GreenHillsPlugin.TailleSourires.Value.ToString("R", Inv));
                Ajout("delai", GreenHillsPlugin.DelaiEntreeNuit.Value.ToString("R", Inv));
                Ajout("tailleAnim", GreenHillsPlugin.TailleAnim.Value.ToString("R", Inv));

                string contenu = texte.ToString();
                // Longer texts are not sent at all, so clients keep whatever settings they already
                // had; this limit leaves room in the 1024-byte writer.
                if (contenu.Length > 900) return;

                using (var ecrivain = new FastBufferWriter(1024, Allocator.Temp))
                {
                    // The true flag writes one byte per character and must match the true passed
                    // to ReadValueSafe in Recu.
                    ecrivain.WriteValueSafe(contenu, true);
                    net.CustomMessagingManager.SendNamedMessageToAll(Message, ecrivain, NetworkDelivery.ReliableSequenced);
                }
                // The host counts among the connected ids, so the message is logged only when at
                // least one other player is present.
                if (net.ConnectedClientsIds.Count > 1)
                    GreenHillsPlugin.Log.LogInfo("[Réglages] réglages de jeu envoyés aux autres joueurs.");
            }
            catch (Exception e)
            {
                GreenHillsPlugin.Log.LogWarning("[Réglages] envoi impossible, chacun garde ses réglages : " + e.Message);
            }
        }

        // Côté client : reçoit les réglages de l'hôte.
        private static void Recu(ulong expediteur, FastBufferReader lecteur)
        {
            try
            {
                var net = NetworkManager.Singleton;
                // Ignored on the host itself and from any sender other than client id 0.
                if (net == null || net.IsServer || expediteur != 0ul) return;

                lecteur.ReadValueSafe(out string contenu, true);
                // Cleared before parsing so that keys absent from the new message revert to local
                // values; an empty message resets the client to its local settings.
                hote.Clear();
                if (string.IsNullOrEmpty(contenu)) return;

                foreach (var paire in contenu.Split('|'))
                {
                    int egal = paire.IndexOf('=');
                    // egal > 0 skips pieces with no '=' or an empty key; splitting at the first
                    // '=' keeps any later '=' inside the value.
                    if (egal > 0) hote[paire.Substring(0, egal)] = paire.Substring(egal + 1);
                }
                GreenHillsPlugin.Log.LogInfo($"[Réglages] réglages de jeu de l'hôte reçus ({hote.Count}) : nuits « {HeuresNuits} ».");
            }
            catch (Exception e)
            {
                hote.Clear();
                GreenHillsPlugin.Log.LogWarning("[Réglages] message de l'hôte illisible, réglages locaux gardés : " + e.Message);
            }
        }

        // À chaque partie : oublie les réglages de l'hôte précédent et écoute le nouveau.
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        private static class PatchPartie
        {
            [HarmonyPostfix]
            private static void Apres()
            {
                try
                {
                    // Values from a previous host are forgotten before the handler for this
                    // session is registered.
                    hote.Clear();
                    var net = NetworkManager.Singleton;
                    if (net != null && net.CustomMessagingManager != null)
                        net.CustomMessagingManager.RegisterNamedMessageHandler(Message, Recu);
                }
                catch (Exception e)
                {
                    GreenHillsPlugin.Log.LogWarning("[Réglages] écoute de l'hôte impossible : " + e.Message);
                }
            }
        }
    }
}
