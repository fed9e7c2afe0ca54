using System.Linq;
using System.Reflection;
using GreenHills.Exemple;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GreenHills.Tests
{
    // Le Cruiser abandonné sur une route, posé une fois, tenu en place, peint en blanc.
    public class CruiserTests
    {
        private static readonly Color32 Blanc = new Color32(236, 236, 232, 255);

        /// <summary>Les images passent jusqu'à ce que le journal dise le morceau (au plus 200 s de jeu).</summary>
        private static void JusquAuJournal(string morceau)
        {
            for (int i = 0; i < 4000 && !Banc.Dit(morceau); i++) Moteur.Image(Niveau.Pas);
            Assert.True(Banc.Dit(morceau), "jamais dit : " + morceau);
        }

        private static void Egal(Color32 attendu, Color32 lu) =>
            Assert.Equal((attendu.r, attendu.g, attendu.b, attendu.a), (lu.r, lu.g, lu.b, lu.a));

        [Fact]
        public void LeCruiserAbandonneEstPoseSurUneRouteTenuEnPlaceEtPeintEnBlanc()
        {
            Partie p = Banc.Lancer();
            Niveau.Generer(p);
            JusquAuJournal("Cruiser de Green Hills posé sur la route");
            Moteur.Image(Niveau.Pas);

            VehicleController vc = Assert.Single(Object.FindObjectsOfType<VehicleController>());
            string route = Banc.Ligne("posé sur la route").Split('(', ')')[1];
            Transform point = p.Cruiser.points.Find(route);
            Assert.NotNull(point);
            Assert.Same(p.Manche.VehiclesContainer, vc.transform.parent);
            // Sur la route (haut à 0.1 m) et 0.6 m au-dessus, tourné comme l'emplacement.
            Vector3 pos = vc.transform.position;
            Vector3 local = p.Dome.InverseTransformPoint(pos);
            Assert.Equal(point.position.x, pos.x, 3);
            Assert.Equal(point.position.z, pos.z, 3);
            Assert.Equal(0.7f, local.y, 3);
            Assert.True(Quaternion.Angle(point.rotation, vc.transform.rotation) < 0.1f);
            Assert.True(vc.hasBeenSpawned);
            Assert.False(vc.magnetedToShip);
            Assert.True(vc.GetComponent<NetworkObject>().IsSpawned);

            // Peint en blanc : la bande rouge devient blanche, le fond et le logo restent.
            Assert.True(Banc.Dit("Cruiser de Green Hills peint en blanc (1 pièces)."));
            Material[] mats = vc.GetComponentInChildren<MeshRenderer>().sharedMaterials;
            Assert.Equal("TruckTexture (GreenHills blanc)", mats[0].name);
            Assert.Equal("M_Pneus", mats[1].name);
            Color32[] px = Niveau.Pixels(mats[0].GetTexture("_BaseColorMap"));
            Egal(Blanc, px[12 * 32 + 16]);
            Egal(Blanc, px[8 * 32 + 0]);
            Egal(Blanc, px[19 * 32 + 31]);
            Egal(new Color32(6, 6, 6, 255), px[3 * 32 + 16]);
            Egal(new Color32(120, 120, 120, 255), px[26 * 32 + 4]);
            // Celui du terminal n'a pas changé.
            Material original = p.PrefabCruiser.GetComponentInChildren<MeshRenderer>().sharedMaterials[0];
            Assert.Equal("TruckTexture", original.name);
            Egal(new Color32(190, 28, 24, 255), ((Texture2D)original.GetTexture("_BaseColorMap")).GetPixels32()[12 * 32 + 16]);

            // Tenu sur son emplacement : poussé, il y revient ; au-delà de 4 s, plus.
            vc.transform.position = pos + new Vector3(3f, 0f, 0f);
            vc.transform.rotation = point.rotation * Quaternion.Euler(0f, 40f, 0f);
            Moteur.Image(Niveau.Pas);
            Assert.Equal(pos.x, vc.transform.position.x, 3);
            Assert.Equal(pos.z, vc.transform.position.z, 3);
            Assert.True(Quaternion.Angle(point.rotation, vc.transform.rotation) < 0.1f);
            Niveau.Avancer(4.1f);
            vc.transform.position = pos + new Vector3(3f, 0f, 0f);
            Niveau.Avancer(0.2f);
            Assert.Equal(pos.x + 3f, vc.transform.position.x, 3);
            Assert.Single(Object.FindObjectsOfType<VehicleController>());
        }

        [Fact]
        public void VehiculeDejaLaCommandeOuCruiserCoupeAucunNEstAjouteEtCeluiDeLaRouteEstMarqueMemeEnPhaseDuVaisseau()
        {
            Partie p = Banc.Lancer(Banc.Config(("Cruiser", "White Cruiser", "false")));
            Assert.True(p.Tour.inShipPhase);

            // Pendant la phase du vaisseau : un Cruiser resté sur la route et celui du vaisseau.
            Transform est = p.Cruiser.points.Find("Route_Est");
            var surLaRoute = Object.Instantiate(p.PrefabCruiser, est.position, est.rotation, p.Manche.VehiclesContainer)
                .GetComponent<VehicleController>();
            var auVaisseau = Object.Instantiate(p.PrefabCruiser, new Vector3(0f, 0.5f, -20f), Quaternion.identity)
                .GetComponent<VehicleController>();
            Moteur.Image(Niveau.Pas);
            Assert.True(p.Tour.inShipPhase);
            Assert.False(surLaRoute.magnetedToShip);
            Assert.True(surLaRoute.hasBeenSpawned);
            Assert.True(auVaisseau.magnetedToShip);
            Assert.False(auVaisseau.hasBeenSpawned);
            // Peinture coupée dans le cfg : il garde la sienne.
            Assert.Equal("TruckTexture", surLaRoute.GetComponentInChildren<MeshRenderer>().sharedMaterials[0].name);

            Niveau.Generer(p);
            JusquAuJournal("Cruiser de Green Hills : un Cruiser existe déjà, on n'en ajoute pas.");
            Assert.Equal(2, Object.FindObjectsOfType<VehicleController>().Length);

            // Un véhicule commandé au terminal tout du long : aucun, après les essais.
            p = Banc.Lancer(Banc.Config(("Cruiser", "White Cruiser", "false")));
            p.Terminal.orderedVehicleFromTerminal = 0;
            Niveau.Generer(p);
            JusquAuJournal("Cruiser de Green Hills non posé : un véhicule est commandé (n°0).");
            Assert.Empty(Object.FindObjectsOfType<VehicleController>());

            // Coupé dans le cfg.
            p = Banc.Lancer(Banc.Config(("Cruiser", "Abandoned Cruiser on a road", "false"), ("Cruiser", "White Cruiser", "false")));
            Assert.True(Banc.Dit("Cruiser de Green Hills désactivé dans le cfg."));
            Niveau.Generer(p);
            Niveau.Avancer(70f);
            Assert.Empty(Object.FindObjectsOfType<VehicleController>());
        }

        [Fact]
        public void LeBlanchimentPasseAuBlancLesFormesRougesEtTousLesPixelsRougesEtBoucheLesPetitsTrous()
        {
            const int N = 2048;
            var px = new Color32[N * N];
            var sombre = new Color32(20, 20, 20, 255); // peinture sombre : une forme, pas du fond (canaux < 14)
            var fond = new Color32(0, 0, 0, 255);
            var rouge = new Color32(200, 60, 40, 255);
            var gris = new Color32(120, 120, 120, 255);
            for (int i = 0; i < px.Length; i++) px[i] = sombre;
            void Pave(int x0, int y0, int l, int h, Color32 c)
            {
                for (int y = y0; y < y0 + h; y++)
                    for (int x = x0; x < x0 + l; x++) px[y * N + x] = c;
            }
            // Chaque forme est détourée d'un liseré de fond de 2 px.
            void Forme(int x0, int y0, int l, int h) => Pave(x0 - 2, y0 - 2, l + 4, h + 4, fond);

            // Forme à 40 % rouge : toute blanche. Forme à 30 % rouge : seuls ses pixels rouges.
            Forme(100, 100, 20, 20); Pave(100, 100, 8, 20, rouge); Pave(108, 100, 12, 20, gris);
            Forme(300, 100, 20, 20); Pave(300, 100, 6, 20, rouge); Pave(306, 100, 14, 20, gris);
            // Rougeâtre sans être rouge (100, 50, 50) : inchangé. Rouge translucide : blanc, alpha gardé.
            Forme(500, 100, 10, 10); Pave(500, 100, 10, 10, new Color32(100, 50, 50, 255));
            Forme(700, 100, 5, 5); Pave(700, 100, 5, 5, new Color32(200, 60, 40, 128));
            // Anneau rouge autour d'un trou de 10 px : bouché. Autour d'un trou de 40 px : reste ouvert.
            Forme(100, 500, 40, 40); Pave(100, 500, 40, 40, rouge); Pave(115, 515, 10, 10, fond);
            Forme(300, 500, 80, 80); Pave(300, 500, 80, 80, rouge); Pave(320, 520, 40, 40, fond);

            typeof(Peinture).GetMethod("Blanchir", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(Color32[]) }, null)
                .Invoke(null, new object[] { px });

            Color32 P(int x, int y) => px[y * N + x];
            Egal(Blanc, P(103, 110));
            Egal(Blanc, P(115, 110));
            Egal(Blanc, P(302, 110));
            Egal(gris, P(315, 110));
            Egal(new Color32(100, 50, 50, 255), P(505, 105));
            Egal(new Color32(236, 236, 232, 128), P(702, 102));
            Egal(Blanc, P(120, 520));
            Egal(Blanc, P(115, 515));
            Egal(Blanc, P(124, 524));
            Egal(fond, P(340, 540));
            Egal(fond, P(321, 521));
            // Le liseré le long d'une forme blanche, qui n'est pas encadré, reste du fond ; la peinture sombre reste.
            Egal(fond, P(98, 110));
            Egal(fond, P(110, 121));
            Egal(sombre, P(1000, 1000));
        }
    }
}
