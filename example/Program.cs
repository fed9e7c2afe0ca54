/*
 * Runs one scripted day of the Green Hills example and prints each stage. It loads the plug-in,
 * reads LethalLevelLoader's config for the Green Hills dungeon, builds the scene through Niveau,
 * starts an in-process client and generates the level. It then places players and objects by hand
 * between Niveau.JusquA and Avancer calls that move the clock forward. Each stage reads the Partie
 * and the scene and reports through Dire; MannequinsSortis, Mannequins and Etat only read.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GreenHills.Exemple
{
    /// <summary>
    /// Le départ : BepInEx charge le plug-in (config dans BepInEx/config, musiques dans
    /// BepInEx/plugins/GreenHills), le jeu pose le vaisseau sur la lune où l'intérieur Green Hills
    /// est généré, puis une journée passe : arrivée, nuits, Sourires, apparatus, mannequins, départ.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Every printed line carries the [Exemple] prefix.
        /// </summary>
        private static void Dire(string texte) => Console.WriteLine("[Exemple] " + texte);

        public static void Main(string[] args)
        {
            // The BepInEx folder is resolved against the current working directory.
            var plugin = Niveau.ChargerPlugin(Path.GetFullPath("BepInEx"));
            Dire("config : " + plugin.Config.ConfigFilePath + " ; musiques : " + Path.Combine(GreenHillsPlugin.Dossier, "Musique"));
            // LethalLevelLoader lit la configuration du donjon « Green Hills ».
            var donjon = new ExtendedDungeonFlow { DungeonName = "Green Hills", LevelMatchingProperties = new LevelMatchingProperties() };
            new ExtendedDungeonConfig().BindConfigs(donjon);
            Dire("tags de Green Hills pour LethalLevelLoader : " + string.Join(", ", donjon.LevelMatchingProperties.levelTags.Select(t => t.Name + ":" + t.Rarity)));
            Partie p = Niveau.Construire(plugin);

            // Un client dans le même processus : sa partie commence (StartOfRound.Start), il écoute l'hôte.
            var client = new GameObject("NetworkManager_Client").AddComponent<NetworkManager>();
            client.StartClient();
            AccessTools.Method(typeof(StartOfRound), "Start").Invoke(p.Tour, null);
            p.Reseau.SetSingleton();

            Dire("génération du niveau de la lune « " + p.Lune.sceneName + " » (graine " + p.Tour.randomMapSeed + ").");
            Niveau.Generer(p);

            // Les joueurs entrent par l'entrée principale ; mort, le joueur suivra Second.
            p.Joueur.spectatedPlayerScript = p.Second;
            // TeleportPlayer moves the local player; the ClientRpc calls with ids 1 and 2 move
            // Second and Troisieme.
            p.EntreePrincipale.TeleportPlayer();
            p.EntreePrincipale.TeleportPlayerClientRpc(1);
            p.EntreePrincipale.TeleportPlayerClientRpc(2);
            Niveau.Avancer(0.5f);
            Etat(p, "à l'intérieur");

            // Le second se met à l'abri dans la deuxième maison, porte fermée.
            Transform abri = p.Maisons[1];
            // 0.5 m above the house origin, inside the house box.
            p.Second.transform.position = abri.TransformPoint(new Vector3(0f, 0.5f, 0f));
            Dire("Second entre dans " + abri.name + " et ferme la porte.");

            Niveau.JusquA(p, 7f);
            Niveau.RemplirTiroir(p);
            // L'orage charge l'objet posé dans le tiroir : il crépite.
            AccessTools.Field(typeof(StormyWeather), "setStaticGrabbableObject").SetValue(Object.FindObjectOfType<StormyWeather>(), p.DansLeTiroir);
            p.DansLeTiroir.isInFactory = true;
            p.Gresillement.Play();
            Niveau.Avancer(0.2f);
            // Positions after 0.2 s of settling, the baseline for the distances printed below.
            Vector3 avant = p.DansLeTiroir.transform.position, avantTenu = p.TenuDansLeTiroir.transform.position;
            // 20 frames × 0.02 m = 0.40 m along the drawer's local z, one step per frame, the
            // opening the message prints.
            for (int i = 0; i < 20; i++)
            {
                p.Tiroir.transform.localPosition += new Vector3(0f, 0f, 0.02f);
                Moteur.Image(Niveau.Pas);
            }
            Dire($"tiroir ouvert de 0.40 m : l'objet posé a bougé de {(p.DansLeTiroir.transform.position - avant).magnitude:0.00} m, "
                + $"l'objet tenu de {(p.TenuDansLeTiroir.transform.position - avantTenu).magnitude:0.00} m ; "
                + $"l'objet chargé par l'orage est à l'intérieur, son grésillement est {(p.Gresillement.isPlaying ? "audible" : "coupé")}.");

            // Le troisième tombe dans un trou, bien plus bas que Green Hills.
            Niveau.JusquA(p, 8f);
            // 1500 m below the dome centre at −1000.
            p.Troisieme.transform.position = new Vector3(0f, -2500f, 0f);
            Niveau.Avancer(0.1f);
            Dire("Troisieme tombé à y = -2500 : " + (p.Troisieme.isPlayerDead ? "mort (" + p.Troisieme.causeOfDeath + ")" : "vivant") + ".");

            VehicleController cruiser = Object.FindObjectOfType<VehicleController>();
            // Null when no VehicleController is in the scene, which skips the colour comparison.
            if (cruiser != null)
            {
                // Before is the prefab's own texture (TextureCamion, 384 red pixels of 1024),
                // inactive renderers included; after is the spawned cruiser's first material,
                // counted for the exact colour (236, 236, 232).
                Texture avantPeinture = p.PrefabCruiser.GetComponentInChildren<Renderer>(true).sharedMaterials[0].GetTexture("_BaseColorMap");
                Material peint = cruiser.GetComponentInChildren<Renderer>().sharedMaterials[0];
                int rouges = Niveau.Pixels(avantPeinture).Count(c => c.r > 150 && c.g < 60);
                int blancs = Niveau.Pixels(peint.GetTexture("_BaseColorMap")).Count(c => c.r == 236 && c.g == 236 && c.b == 232);
                Dire($"Cruiser à ({cruiser.transform.position.x:0}, {cruiser.transform.position.y:0}, {cruiser.transform.position.z:0}), "
                    + $"matériau « {peint.name} » : {rouges} pixels rouges sur 1024 avant, {blancs} pixels (236, 236, 232) après.");
            }

            // Un monstre du jeu marche jusqu'à une porte de maison.
            Transform visitee = p.Maisons[2];
            AnimatedObjectTrigger porte = Niveau.PorteDe(visitee);
            // 20 m forward of the house origin, 13.85 m from a door at z = 6.15. At 4 × 0.05 = 0.2
            // m per frame that is about 70 frames, under the 200-frame cap.
            Vector3 depart = visitee.TransformPoint(new Vector3(2.4f, 0f, 20f));
            var rodeur = p.Manche.SpawnEnemyGameObject(depart, 180f, 0, p.Rodeur);
            rodeur.TryGet(out NetworkObject objetRodeur);
            Transform monstre = objetRodeur.transform;
            // Stops early once the door's boolValue turns true.
            for (int i = 0; i < 200 && !porte.boolValue; i++)
            {
                monstre.position = Vector3.MoveTowards(monstre.position, porte.transform.position, 4f * Niveau.Pas);
                Moteur.Image(Niveau.Pas);
            }
            Dire($"le Flowerman arrive devant {visitee.name} : porte {(porte.boolValue ? "ouverte" : "fermée")}.");

            // La première nuit : le joueur est dehors, Second dans sa maison.
            float heureNuit = GreenHillsReglages.HeuresTriees.FirstOrDefault();
            if (heureNuit > 0f)
            {
                Niveau.JusquA(p, heureNuit + 0.05f);
                Etat(p, "tombée de la nuit");
                float ecartMax = 0f;
                // Leaf of the shelter's door, or null if no door or leaf is found; its rest
                // position is the reference for the displacement.
                Transform battant = Niveau.PorteDe(abri)?.transform.Find("Battant");
                Vector3 repos = battant != null ? battant.localPosition : Vector3.zero;
                bool coups = false;
                // Over 0.85 hour, each frame keeps the largest leaf displacement and whether any
                // source under the root is playing a clip named GreenHills_Coups.
                Niveau.JusquA(p, heureNuit + 0.9f, () =>
                {
                    if (battant != null) ecartMax = Mathf.Max(ecartMax, (battant.localPosition - repos).magnitude);
                    coups |= p.Racine.GetComponentsInChildren<AudioSource>().Any(s => s.isPlaying && s.clip != null && s.clip.name == "GreenHills_Coups");
                });
                Dire("Joueur : " + (p.Joueur.isPlayerDead ? "tué (" + p.Joueur.causeOfDeath + ")" : "vivant") + " ; Second : "
                    + (p.Second.isPlayerDead ? "tué" : "vivant") + $", coups contre sa porte : {(coups ? "oui" : "non")}, battant secoué de {ecartMax:0.000} m.");
            }

            // Second va chercher l'apparatus dans la maison dorée.
            Niveau.JusquA(p, Math.Max(p.Heure + 0.2f, 14f));
            // First LungProp found, if any; Second is placed by it and the held fields are set by
            // hand before EquipItem.
            LungProp apparatus = Object.FindObjectsOfType<LungProp>().FirstOrDefault();
            if (apparatus != null)
            {
                p.Second.transform.position = apparatus.transform.position + new Vector3(0f, -0.5f, 1f);
                apparatus.isHeld = true;
                apparatus.playerHeldBy = p.Second;
                apparatus.parentObject = p.Second.transform;
                apparatus.EquipItem();
                // Second ressort devant la maison.
                p.Second.transform.position = Niveau.PorteDe(MaisonDe(p, apparatus.transform.position)).transform.position + new Vector3(0f, 0.5f, 6f);
            }
            Niveau.Avancer(12f);
            Mannequins(p, "au-dehors");
            // First mannequin above garage level, or null.
            Transform vu = MannequinsSortis(p).FirstOrDefault();
            if (vu != null)
            {
                // Second regarde l'un d'eux : il lui court dessus ; les autres se placent hors de sa vue.
                Transform oeil = p.Second.gameplayCamera.transform;
                float distance = (vu.position - p.Second.transform.position).magnitude;
                // 40 frames (2 s) with the camera aimed 1.5 m above the mannequin's origin.
                for (int i = 0; i < 40; i++)
                {
                    oeil.rotation = Quaternion.LookRotation(vu.position + Vector3.up * 1.5f - oeil.position);
                    Moteur.Image(Niveau.Pas);
                }
                Dire($"Second regarde {vu.name} : il était à {distance:0} m, il est à {(vu.position - p.Second.transform.position).magnitude:0} m.");
                // Facing from the mannequin toward Second turns the camera away from it.
                oeil.rotation = Quaternion.LookRotation(p.Second.transform.position - vu.position);
                Niveau.Avancer(3f);
                Mannequins(p, "Second détourne les yeux");
            }

            // Second rejoint la sortie de secours et sort.
            Niveau.JusquA(p, 20f);
            // 1 m from the interior fire exit; the ClientRpc with id 1 then sends Second through
            // it.
            p.Second.transform.position = p.SortieInterieure.transform.position + new Vector3(0f, 0f, 1f);
            Niveau.Avancer(0.2f);
            p.SortieInterieure.TeleportPlayerClientRpc(1);
            Niveau.Avancer(1f);
            Etat(p, "Second est sorti");
            Niveau.JusquA(p, 24f);
            Dire("fin de la journée (" + Moteur.Exceptions.Count + " exception(s) dans le jeu).");
        }

        /// <summary>
        /// Nearest house origin by squared distance; First throws if Maisons is empty.
        /// </summary>
        private static Transform MaisonDe(Partie p, Vector3 position) =>
            p.Maisons.OrderBy(m => (m.position - position).sqrMagnitude).First();

        /// <summary>
        /// Spawned network objects named from GH_Animation whose y is above dome − 50 (−1050),
        /// which leaves out the garage at −1100.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Transform> MannequinsSortis(Partie p) =>
            p.Reseau.SpawnManager.SpawnedObjectsList.Where(n => n.name.StartsWith("GH_Animation") && n.transform.position.y > p.Dome.position.y - 50f)
                .Select(n => n.transform);

        private static void Mannequins(Partie p, string moment)
        {
            // Built once, so the count and the per-mannequin distances come from the same set.
            var sortis = MannequinsSortis(p).ToList();
            Dire($"{moment} : {sortis.Count} mannequin(s) dehors"
                + string.Concat(sortis.Select(m => $", {m.name} à {(m.position - p.Second.transform.position).magnitude:0} m de Second")) + ".");
        }

        private static void Etat(Partie p, string moment)
        {
            // First speaker source, inactive ones included; the background source is looked up by
            // name and may be null.
            AudioSource hp = p.Extras.hautParleurs.GetComponentsInChildren<AudioSource>(true).First();
            AudioSource fond = p.Extras.GetComponentsInChildren<AudioSource>(true).FirstOrDefault(s => s.name == "GreenHills_FondSonore");
            var a = p.Ambiance;
            // Names of the active Volume components in the scene.
            var volumes = GameObject.FindObjectsOfType<UnityEngine.Rendering.Volume>().Select(v => v.name).ToList();
            Dire($"{moment} : dedans={a.JoueurDedans}, nuit={a.EstNuit}, sombre={a.Sombre:0.00}, soleil {(a.soleil.enabled ? a.soleil.intensity.ToString("0.00") : "éteint")}, "
                + $"volumes [{string.Join(", ", volumes)}], météo {(p.Horloge.effects.Any(e => e.effectEnabled) ? "active" : "coupée")}, "
                + $"horloge du HUD {p.Hud.Clock.canvasGroup.alpha:0}, soleil de la lune {(p.SoleilDeLaLune.enabled ? "visible" : "caché")}, "
                + $"vent de la lune {(p.VentDeLaLune.mute ? "muet" : "audible")}, haut-parleurs "
                + (hp.isPlaying ? $"« {hp.clip.name} » (hauteur {hp.pitch:0.00}, volume {hp.volume:0.00})" : "muets")
                + (fond != null && fond.isPlaying ? $", fond sonore à {fond.volume:0.00}" : "") + ".");
        }
    }
}
