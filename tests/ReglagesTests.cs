using System.Linq;
using GreenHills.Exemple;
using HarmonyLib;
using LethalLevelLoader;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace GreenHills.Tests
{
    // L'hôte partage ses réglages de jeu, les clients s'en servent ; les heures de nuit.
    // Les tags de lune par défaut de l'intérieur « Green Hills » pour LethalLevelLoader.
    public class ReglagesTests
    {
        private const string Message = "GreenHills.Reglages";

        /// <summary>
        /// Un client dans le même processus : son NetworkManager devient le Singleton, il démarre,
        /// puis StartOfRound.Start repasse pour que le patch du plug-in y enregistre l'écoute de
        /// l'hôte ; l'hôte redevient ensuite le Singleton.
        /// </summary>
        private static NetworkManager Client(Partie p)
        {
            var client = new GameObject("NetworkManager_Client").AddComponent<NetworkManager>();
            client.StartClient();
            AccessTools.Method(typeof(StartOfRound), "Start").Invoke(p.Tour, null);
            p.Reseau.SetSingleton();
            return client;
        }

        /// <summary>Envoie un texte brut sous le nom du message des réglages, depuis un pair donné.</summary>
        private static void Envoyer(NetworkManager depuis, string contenu)
        {
            using var ecrivain = new FastBufferWriter(1024, Allocator.Temp);
            if (contenu != null) ecrivain.WriteValueSafe(contenu, true);
            depuis.CustomMessagingManager.SendNamedMessageToAll(Message, ecrivain, NetworkDelivery.ReliableSequenced);
        }

        private static int Recus() => Banc.Journal.Count(l => l.Contains("réglages de jeu de l'hôte reçus"));

        [Fact]
        public void LHoteEnvoieSesReglagesEtLeClientSeSertDeCeuxDeLHote()
        {
            Partie p = Banc.Lancer(Banc.Config(("Nights", "Night times", "13;17")));
            Client(p);

            // Le niveau se génère : GreenHillsAmbiance.Start envoie les réglages de l'hôte une seconde après.
            Niveau.Generer(p);
            Niveau.Avancer(1.2f);
            Assert.Contains("réglages de jeu de l'hôte reçus (12) : nuits « 13;17 »", Banc.Ligne("[Réglages] réglages de jeu de l'hôte reçus"));
            Assert.True(Banc.Dit("[Réglages] réglages de jeu envoyés aux autres joueurs."));

            // Un réglage changé pendant la partie est renvoyé aussitôt.
            GreenHillsPlugin.HeuresNuits.Value = "7.5";
            Assert.Contains("nuits « 7.5 »", Banc.Ligne("réglages de jeu de l'hôte reçus"));

            // Ce que l'hôte envoie l'emporte sur les réglages du client ; ce qu'il ne dit pas reste local.
            Envoyer(p.Reseau, "heures=8,5;20|nuit=77|sourires=0|max=2");
            Assert.Contains("reçus (4) : nuits « 8,5;20 »", Banc.Ligne("réglages de jeu de l'hôte reçus"));
            Assert.Equal("7.5", GreenHillsPlugin.HeuresNuits.Value);
            Assert.Equal(new[] { 8.5f, 20f }, GreenHillsReglages.Heures);
            Assert.Equal(77f, GreenHillsReglages.DureeNuit);
            Assert.False(GreenHillsReglages.SouriresActifs);
            Assert.Equal(2, GreenHillsReglages.MaxSourires);
            Assert.Equal(GreenHillsPlugin.VitesseDepart.Value, GreenHillsReglages.VitesseDepart);
        }

        [Fact]
        public void LesHeuresDeNuitSeLisentDansLOrdreEcritEtTriees()
        {
            Banc.Lancer();

            GreenHillsPlugin.HeuresNuits.Value = "12.5;16.5;21";
            Assert.Equal(new[] { 12.5f, 16.5f, 21f }, GreenHillsReglages.Heures);

            // Vide : aucune nuit.
            GreenHillsPlugin.HeuresNuits.Value = "";
            Assert.Empty(GreenHillsReglages.Heures);
            Assert.Empty(GreenHillsReglages.HeuresTriees);

            // La virgule décimale est lue comme un point.
            GreenHillsPlugin.HeuresNuits.Value = "13,5";
            Assert.Equal(new[] { 13.5f }, GreenHillsReglages.Heures);

            // Un morceau illisible est écarté ; Heures garde l'ordre écrit, HeuresTriees est croissant.
            GreenHillsPlugin.HeuresNuits.Value = "21; midi ;7,25;;9";
            Assert.Equal(new[] { 21f, 7.25f, 9f }, GreenHillsReglages.Heures);
            Assert.Equal(new[] { 7.25f, 9f, 21f }, GreenHillsReglages.HeuresTriees);
        }

        [Fact]
        public void UnMessageDouteuxLaisseLeClientASesPropresReglages()
        {
            Partie p = Banc.Lancer(Banc.Config(("Nights", "Night times", "13")));
            NetworkManager client = Client(p);
            Envoyer(p.Reseau, "heures=20|nuit=77");
            Assert.Equal(new[] { 20f }, GreenHillsReglages.Heures);

            // Un autre client (identifiant 2) n'est pas l'hôte : son message est ignoré.
            var autre = new GameObject("NetworkManager_Autre").AddComponent<NetworkManager>();
            autre.StartClient();
            p.Reseau.SetSingleton();
            int avant = Recus();
            Envoyer(autre, "heures=9");
            Assert.Equal(avant, Recus());
            Assert.Equal(new[] { 20f }, GreenHillsReglages.Heures);

            // Paires sans clé ou sans « = » sautées, la valeur va jusqu'au bout, la dernière répétée
            // l'emporte ; un nombre illisible donne le réglage local, un booléen autre que « 1 » est faux.
            Envoyer(p.Reseau, "=3|bidon|heures=18|heures=19=x|nuit=beaucoup|sourires=oui");
            Assert.Contains("reçus (3) : nuits « 19=x »", Banc.Ligne("réglages de jeu de l'hôte reçus"));
            Assert.Empty(GreenHillsReglages.Heures);
            Assert.Equal(GreenHillsPlugin.DureeNuitSecondes.Value, GreenHillsReglages.DureeNuit);
            Assert.False(GreenHillsReglages.SouriresActifs);

            // Un message illisible (tampon vide) : avertissement, retour aux réglages locaux.
            Envoyer(p.Reseau, "heures=20");
            Envoyer(p.Reseau, null);
            Assert.True(Banc.Dit("[Réglages] message de l'hôte illisible, réglages locaux gardés"));
            Assert.Equal(new[] { 13f }, GreenHillsReglages.Heures);

            // Un message vide aussi ramène aux réglages locaux.
            Envoyer(p.Reseau, "heures=20");
            Envoyer(p.Reseau, "");
            Assert.Equal(new[] { 13f }, GreenHillsReglages.Heures);

            // Une nouvelle partie (StartOfRound.Start) oublie les réglages de l'hôte précédent.
            Envoyer(p.Reseau, "heures=20");
            client.SetSingleton();
            AccessTools.Method(typeof(StartOfRound), "Start").Invoke(p.Tour, null);
            Assert.Equal(new[] { 13f }, GreenHillsReglages.Heures);
        }

        [Fact]
        public void LEnvoiNeteLesSeparateursEtRenonceAUnTexteTropLong()
        {
            Partie p = Banc.Lancer(Banc.Config(("Nights", "Night times", "13")));
            Client(p);

            // « | » et « = » dans les heures ne coupent pas le message : les autres réglages arrivent.
            GreenHillsPlugin.HeuresNuits.Value = "14|nuit=1;15";
            Assert.Contains("reçus (12) : nuits « 14 nuit 1;15 »", Banc.Ligne("réglages de jeu de l'hôte reçus"));
            Assert.Equal(new[] { 15f }, GreenHillsReglages.Heures);
            Assert.Equal(GreenHillsPlugin.DureeNuitSecondes.Value, GreenHillsReglages.DureeNuit);

            // Trop long pour le tampon : rien n'est envoyé, le client garde le dernier envoi.
            int avant = Recus();
            GreenHillsPlugin.HeuresNuits.Value = string.Join(";", Enumerable.Repeat("12.5", 200));
            Assert.Equal(avant, Recus());
            Assert.False(Banc.Dit("envoi impossible"));
            Assert.Equal(new[] { 15f }, GreenHillsReglages.Heures);
        }

        [Fact]
        public void GreenHillsSansTagDeLunePrendLesTagsParDefaut()
        {
            Banc.Lancer();
            var flow = new ExtendedDungeonFlow { DungeonName = "Green Hills" };
            var config = new ExtendedDungeonConfig();

            config.BindConfigs(flow);

            Assert.Equal("Custom:100,Vanilla:100", config.EtiquettesLiees);
            Assert.Contains("Apparition par défaut : Custom:100,Vanilla:100", Banc.Ligne("Apparition par défaut"));
        }

        [Fact]
        public void LesTagsExistantsEtLesAutresDonjonsSontLaisses()
        {
            Banc.Lancer();
            var config = new ExtendedDungeonConfig();

            var tague = new ExtendedDungeonFlow { DungeonName = "Green Hills" };
            tague.LevelMatchingProperties.levelTags.Add(new StringWithRarity("Snowy", 40));
            config.BindConfigs(tague);
            Assert.Equal("Snowy:40", config.EtiquettesLiees);

            var autre = new ExtendedDungeonFlow { DungeonName = "Facility" };
            config.BindConfigs(autre);
            Assert.Equal("", config.EtiquettesLiees);

            var sansProprietes = new ExtendedDungeonFlow { DungeonName = "Green Hills", LevelMatchingProperties = null };
            config.BindConfigs(sansProprietes);
            config.BindConfigs(null);
            Assert.Equal("", config.EtiquettesLiees);
            Assert.False(Banc.Dit("Apparition par défaut"));
        }
    }
}
