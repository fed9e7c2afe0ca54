/*
 * Picks one house of the hamlet from the level seed, swaps its exterior for a golden version,
 * strips scrap spawns and upper AI nodes from it, builds a museum plinth with brass posts, velvet
 * ropes, a label and a spotlight, and sets a docked apparatus worth 350 on top. Harmony patches
 * set the order: Preparer runs before the navmesh bake, AvantScrap before scrap spawning and
 * ApresScrap after it on the server. Once a second, Update re-finds the apparatus near the plinth,
 * tints it sky blue and checks whether it has left, while LateUpdate pins it in place until then.
 * Taking it calls Pris, which starts red mode and a 1.6 s spotlight flicker that ends with the
 * light off. Created materials and meshes are tracked in crees and destroyed along with the
 * component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace GreenHills;

// LA MAISON DORÉE. Une maison du hameau, choisie selon la seed du niveau, est dorée et
// reçoit un socle de musée sur lequel l'apparatus est posé. Le prendre déclenche le mode rouge.
public class GreenHillsGenerateur : MonoBehaviour
{
    /// <summary>
    /// The live generator. Preparer replaces it, the static Pris and the patches read it, and
    /// OnDestroy clears it only if it still points here.
    /// </summary>
    internal static GreenHillsGenerateur Instance;

    /// <summary>
    /// maison is the chosen house and corps its "Corps" child, the source of meshes, layer and AI
    /// nodes.
    /// </summary>
    private Transform maison, corps;
    /// <summary>
    /// World point 1.49 above the plinth root, which is 0.5 above the 0.99 top plate, where the
    /// apparatus is held.
    /// </summary>
    private Vector3 haut;
    /// <summary>
    /// House rotation turned 90° about X, the pose given to the apparatus on the plinth.
    /// </summary>
    private Quaternion debout;

    /// <summary>
    /// Scrap value set at spawn and re-applied while the apparatus rests untouched.
    /// </summary>
    private const int Valeur = 350;
    /// <summary>
    /// Local Y inside Corps where the plinth root stands.
    /// </summary>
    private const float Plancher = 0.25f;
    private const float BasApparatus = 0.7f;
    /// <summary>
    /// Height of the holed top plate and of the post finials, in plinth space.
    /// </summary>
    private const float Dessus = 0.99f;
    /// <summary>
    /// Sag of each rope at its middle, since the curve 4x(1-x) peaks at 1 when x = 0.5.
    /// </summary>
    private const float Profond = 0.2f;
    /// <summary>
    /// Radius of the hole in the top plate and inner radius of the brass trim ring.
    /// </summary>
    private const float RayonPrise = 0.335f;

    private LungProp apparatus;
    /// <summary>
    /// Last apparatus tinted, so Bleuir runs once per distinct object.
    /// </summary>
    private LungProp bleui;
    /// <summary>
    /// Time of the next once-per-second scan in Update.
    /// </summary>
    private float prochaineRecherche;
    /// <summary>
    /// Set once the flicker has finished and the spotlight is off, which stops Animer.
    /// </summary>
    private bool eteint;
    private Transform socle;
    private Light lumiere;
    /// <summary>
    /// Intensity read back after the HD light setup, so the flicker scales from the real value.
    /// </summary>
    private float lumiereBase;
    /// <summary>
    /// Static, so the label texture is built once and shared by every generator.
    /// </summary>
    private static Texture2D texteCartel;

    /// <summary>
    /// Registers a created object for OnDestroy and returns it, so a constructor can be wrapped
    /// inline.
    /// </summary>
    private T Garde<T>(T o) where T : UnityEngine.Object { crees.Add(o); return o; }
    private readonly List<UnityEngine.Object> crees = new();

    private void OnDestroy()
    {
        // Destroy is deferred, so after Preparer installs a new generator the old one's OnDestroy
        // runs later; this check keeps the new Instance.
        if (Instance == this) Instance = null;
        if (socle != null) Destroy(socle.gameObject);
        foreach (var o in crees) if (o != null) Destroy(o);
        crees.Clear();
    }

    // ------------------------------------------------------------------ générateur
    internal static void Preparer()
    {
        // The ambiance's root hierarchy is searched for houses, and StartOfRound provides the
        // seed.
        var ambiance = GreenHillsAmbiance.Instance;
        if (ambiance == null || StartOfRound.Instance == null) return;
        if (Instance != null) Destroy(Instance);

        // Inactive transforms are included so the template can be found even if disabled; houses
        // themselves must be active.
        var descendants = ambiance.transform.root.GetComponentsInChildren<Transform>(true);
        // A house needs a 10-character name of the form "Maison_" plus a digit at index 7, such as
        // "Maison_012", a Corps child and no GH_PasDoree marker. Ordinal sorting gives every
        // client the same list, so the seeded index picks the same house.
        var maisons = descendants.Where(t => t.name.Length == 10 && t.name.StartsWith("Maison_")
            && char.IsDigit(t.name[7]) && t.gameObject.activeInHierarchy && t.Find("Corps") != null
            && t.Find("GH_PasDoree") == null).OrderBy(t => t.name, StringComparer.Ordinal).ToList();
        // Template whose mesh and materials become the golden exterior.
        var modele = descendants.FirstOrDefault(t => t.name == "GH_MaisonVide");
        // On failure no component is added, so the patches find no generator and do nothing.
        if (maisons.Count == 0 || modele == null)
        {
            GreenHillsPlugin.Log.LogWarning($"[Générateur] pas de maison dorée ({maisons.Count} maison(s) possible(s), maison vide {(modele != null ? "trouvée" : "absente")}).");
            return;
        }

        // Pareil pour tous les joueurs, tiré de la seed du niveau.
        var maison = maisons[new System.Random(StartOfRound.Instance.randomMapSeed + 4242).Next(maisons.Count)];
        (Instance = ambiance.gameObject.AddComponent<GreenHillsGenerateur>()).Installer(maison, modele);
    }

    /// <summary>
    /// The plinth must be built before haut is computed, because haut is taken from the plinth
    /// transform.
    /// </summary>
    private void Installer(Transform m, Transform modele)
    {
        maison = m;
        corps = m.Find("Corps");
        var visuel = modele.GetComponent<MeshFilter>();
        var rendu = modele.GetComponent<MeshRenderer>();

        // ----- Extérieur rose -> or.
        var lod0 = corps.Find("LOD0");
        var lod1 = corps.Find("LOD1");
        if (lod0 != null)
        {
            // LOD0 takes the template mesh, with gilded copies of the template materials.
            lod0.GetComponent<MeshFilter>().sharedMesh = visuel.sharedMesh;
            lod0.GetComponent<MeshRenderer>().sharedMaterials = Dorer(rendu.sharedMaterials);
        }
        var geometrie = corps.GetComponent<MeshCollider>();
        // The collider gets the same mesh so collisions match the new shape.
        if (geometrie != null) geometrie.sharedMesh = visuel.sharedMesh;
        if (lod1 != null)
        {
            // LOD1 keeps its own mesh; only its pink roof materials are swapped.
            var r1 = lod1.GetComponent<MeshRenderer>();
            r1.sharedMaterials = Dorer(r1.sharedMaterials);
        }
        var lod = corps.GetComponent<LODGroup>();
        // Bounds are recalculated because the LOD0 mesh changed.
        if (lod != null) lod.RecalculateBounds();
        int retires = 0;

        // ----- Intérieur : spawns de scrap et noeuds d'IA de l'étage retirés.
        foreach (var r in corps.GetComponentsInChildren<RandomScrapSpawn>(true))
            DestroyImmediate(r.gameObject);
        // The child list is copied first because children are destroyed during the loop. Only
        // direct children tagged AINode above local Y 3 are removed.
        foreach (var n in corps.Cast<Transform>().ToList())
            if (n.CompareTag("AINode") && n.localPosition.y > 3f)
            {
                DestroyImmediate(n.gameObject);
                retires++;
            }

        // ----- Socle de musée, posé au Y local 0.25 de Corps.
        var sol = corps.TransformPoint(new Vector3(0, Plancher, 0));
        ConstruireSocle(sol);

        debout = maison.rotation * Quaternion.Euler(90, 0, 0);
        haut = socle.TransformPoint(new Vector3(0, 1.49f, 0));
        GreenHillsPlugin.Log.LogInfo($"[Générateur] maison dorée : {maison.name} en ({sol.x:F0}, {sol.y:F0}, {sol.z:F0}) ; {retires} noeud(s) d'IA de l'étage retirés.");
    }

    // Remplace les matériaux de toit roses par le matériau doré.
    private Material[] Dorer(Material[] mats)
    {
        // The array is cloned so the renderer's own array is not edited in place; only entries
        // named M_Toit_Rose* are replaced.
        var o = (Material[])mats.Clone();
        for (int i = 0; i < o.Length; i++)
            if (o[i] != null && o[i].name.StartsWith("M_Toit_Rose")) o[i] = MateriauOr(o[i]);
        return o;
    }

    private Material materielOr;
    private static readonly Color Or = new(0.97f, 0.79f, 0.27f);

    private Material MateriauOr(Material source)
    {
        // One golden material per generator, copied from the first source seen; later calls return
        // it whatever the source.
        if (materielOr != null) return materielOr;
        materielOr = Garde(new Material(source) { name = "M_Toit_Dore" });
        // The colour map is cleared so plain gold shows. Each property is set only if the shader
        // has it, covering both HDRP and older property names.
        if (materielOr.HasProperty("_BaseColorMap"))  materielOr.SetTexture("_BaseColorMap", null);
        if (materielOr.HasProperty("_MainTex"))       materielOr.SetTexture("_MainTex", null);
        if (materielOr.HasProperty("_BaseColor"))     materielOr.SetColor("_BaseColor", Or);
        if (materielOr.HasProperty("_Color"))         materielOr.SetColor("_Color", Or);
        if (materielOr.HasProperty("_Metallic"))      materielOr.SetFloat("_Metallic", 0f);
        if (materielOr.HasProperty("_Smoothness"))    materielOr.SetFloat("_Smoothness", 0.2f);
        return materielOr;
    }

    // ------------------------------------------------------------------ scrap
    internal void AvantScrap()
    {
        TraiterMobilier();
    }

    // Pose l'apparatus du jeu sur le socle (serveur uniquement).
    internal void ApresScrap()
    {
        // The apparatus item is the first item in the list whose prefab has a LungProp.
        var item = StartOfRound.Instance.allItemsList.itemsList.FirstOrDefault(i =>
            i != null && i.spawnPrefab != null && i.spawnPrefab.GetComponent<LungProp>() != null);
        if (item == null)
        {
            GreenHillsPlugin.Log.LogWarning("[Générateur] apparatus du jeu introuvable.");
            return;
        }
        var objet = Instantiate(item.spawnPrefab, haut, debout, RoundManager.Instance.spawnedScrapContainer);
        var lp = objet.GetComponent<LungProp>();
        // PatchPrise reads isLungDocked before EquipItem to tell that this apparatus was taken
        // from the plinth.
        lp.isLungDocked = true;
        lp.isInFactory = true;
        lp.SetScrapValue(Valeur);
        // Spawned on the network only after its state and value are set.
        objet.GetComponent<NetworkObject>().Spawn();
        apparatus = lp;
        GreenHillsPlugin.Log.LogInfo($"[Générateur] apparatus posé sur le socle (valeur {Valeur}).");
    }

    // ------------------------------------------------------------------ mobilier -> or
    //
    // Les meubles (Meuble_*) de la maison dorée sont désactivés, la porte d'entrée est dorée.
    private void TraiterMobilier()
    {
        // Called before scrap spawning and then every second from Update until the flag is set.
        if (mobilierTraite || corps == null) return;
        var ancre = corps.Find("Mobilier");
        if (ancre == null) { mobilierTraite = true; return; } // autres variantes : rien à traiter
        // The furniture object is matched by name prefix and by lying within 0.5 m (squared 0.25)
        // of the Mobilier anchor.
        var mobilier = FindObjectsOfType<NetworkObject>().FirstOrDefault(n =>
            n.name.StartsWith("GH_Mobilier") && (n.transform.position - ancre.position).sqrMagnitude < 0.25f);
        // The flag stays unset, so Update retries until the object exists.
        if (mobilier == null) return; // pas encore spawné : on attend le prochain passage
        // Set before the Echelle lookup, so a missing Echelle is never retried.
        mobilierTraite = true;
        var echelle = mobilier.transform.Find("Echelle");
        if (echelle == null) return;
        int retires = 0;
        // Only direct children of Echelle are disabled; the door renderer is searched at any
        // depth.
        foreach (Transform enfant in echelle)
            if (enfant.name.StartsWith("Meuble_")) { enfant.gameObject.SetActive(false); retires++; }
        foreach (var r in echelle.GetComponentsInChildren<MeshRenderer>(true))
            if (r.name == "Porte_Entree") r.sharedMaterials = Dorer(r.sharedMaterials);
        GreenHillsPlugin.Log.LogInfo($"[Générateur] {retires} meuble(s) retiré(s), porte d'entrée dorée.");
    }
    private bool mobilierTraite;

    // ------------------------------------------------------------------ le socle du musée
    //
    // Plinthe, dessus troué (mesh en deux submeshes : plaque et puits), liseré doré, quatre
    // potelets reliés par des cordons, cartel incliné et projecteur.
    private void ConstruireSocle(Vector3 sol)
    {
        // Parented without keeping world position, then placed on the floor point with the house's
        // rotation.
        var root = new GameObject("GH_Musee").transform;
        root.SetParent(maison, false);
        root.position = sol;
        root.rotation = maison.rotation;
        socle = root;
        // Every piece uses the house layer, so it renders and collides like the house.
        int calque = corps.gameObject.layer;

        var rendu0 = corps.Find("LOD0")?.GetComponent<MeshRenderer>();
        // The empty array makes the lookups below return null, which sends Matiere to the HDRP/Lit
        // shader.
        var mats = rendu0 != null ? rendu0.sharedMaterials : new Material[0];
        var mur = mats.FirstOrDefault(m => m != null && m.name.StartsWith("M_Mur_Blanc"))
                  ?? mats.FirstOrDefault(m => m != null);
        var baseLit = mats.FirstOrDefault(m => m != null && m.name.StartsWith("M_Fondation")) ?? mur;

        // Copies the house's foundation or wall material so the shader matches, then sets colour,
        // metal and smoothness; a null tex clears the colour map.
        Material Matiere(Color c, float met, float smooth, Texture tex = null)
        {
            var mat = Garde(baseLit != null ? new Material(baseLit) : new Material(Shader.Find("HDRP/Lit")));
            if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", tex);
            if (mat.HasProperty("_BaseColor"))    mat.SetColor("_BaseColor", c);
            if (mat.HasProperty("_Color"))        mat.SetColor("_Color", c);
            if (mat.HasProperty("_Metallic"))     mat.SetFloat("_Metallic", met);
            if (mat.HasProperty("_Smoothness"))   mat.SetFloat("_Smoothness", smooth);
            return mat;
        }

        // Places a primitive in plinth space. Removing the collider is deferred, so it still
        // exists until the end of the frame.
        GameObject Forme(PrimitiveType type, Vector3 pos, Vector3 echelle, Material mat, bool collision)
        {
            var go = GameObject.CreatePrimitive(type);
            go.layer = calque;
            go.transform.SetParent(root, false);
            go.transform.localPosition = pos;
            go.transform.localScale = echelle;
            if (!collision) Destroy(go.GetComponent<Collider>());
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        // Adds a named object from a custom mesh, with one material per submesh and an optional
        // mesh collider.
        GameObject Piece(string nom, Vector3 pos, Mesh mesh, Material[] materiaux, bool collision)
        {
            var go = new GameObject(nom);
            go.layer = calque;
            go.transform.SetParent(root, false);
            go.transform.localPosition = pos;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = materiaux;
            if (collision) go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        var laiton = Matiere(new Color(0.8f, 0.62f, 0.3f), 0.9f, 0.75f);
        var velours = Matiere(new Color(0.5f, 0.04f, 0.06f), 0f, 0.15f);
        var noir = Matiere(new Color(0.05f, 0.05f, 0.055f), 0.3f, 0.3f);

        // Plinthe
        Forme(PrimitiveType.Cube, new Vector3(0, 0.04f, 0), new Vector3(0.94f, 0.08f, 0.94f), mur, true);
        // Base is 0.08 thick and the 0.66 column spans 0.08 to 0.74, centred at 0.41; the
        // 0.25-thick top plate at 0.99 spans 0.74 to 0.99 and rests on it.
        float h = 0.66f;
        Forme(PrimitiveType.Cube, new Vector3(0, 0.08f + h / 2f, 0), new Vector3(0.8f, h, 0.8f), mur, true);
        // A 0.88 m square top with a 0.335 hole and a 0.25 well, using the wall material for the
        // plate and black for the well.
        Piece("Dessus_Troue", new Vector3(0, Dessus, 0), Garde(PlaqueTrouee(0.44f, RayonPrise, 0.25f, 0.25f)), new[] { mur, noir }, true);
        // The ring runs from 0.986 to 0.998, just above the plate top at 0.99, between radii 0.335
        // and 0.37.
        Piece("Lisere", new Vector3(0, 0.986f, 0), Garde(Anneau(RayonPrise, 0.37f, 0.012f, 48)), new[] { laiton }, false);

        // Potelets
        var coins = new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(1, 0, 1), new Vector3(-1, 0, 1) };
        // Posts sit 1 m from the centre along both X and Z.
        foreach (var p in coins)
        {
            Forme(PrimitiveType.Cylinder, p + new Vector3(0, 0.015f, 0), new Vector3(0.3f, 0.015f, 0.3f), laiton, false);
            // The cylinder primitive is 2 units tall, so a Y scale of 0.475 makes a 0.95 post
            // spanning 0.015 to 0.965, topped by the sphere at 0.99.
            Forme(PrimitiveType.Cylinder, p + new Vector3(0, 0.49f, 0), new Vector3(0.05f, 0.475f, 0.05f), laiton, true);
            Forme(PrimitiveType.Sphere, p + new Vector3(0, Dessus, 0), new Vector3(0.09f, 0.09f, 0.09f), laiton, false);
        }

        // Cordons, en douze segments avec une flèche de Profond
        for (int q = 0; q < 4; q++)
        {
            // Ropes hang at 0.92 between consecutive corners; the modulo joins the last corner
            // back to the first.
            var debut = coins[q] + Vector3.up * 0.92f;
            var fin = coins[(q + 1) % 4] + Vector3.up * 0.92f;
            var precedent = debut;
            for (int s = 1; s <= 12; s++)
            {
                // At s = 6, x = 0.5 and the drop is 0.2 × 4 × 0.25 = 0.2; at s = 0 and 12 the drop
                // is zero.
                float x = s / 12f;
                var point = Vector3.Lerp(debut, fin, x) + Vector3.down * Profond * 4f * x * (1f - x);
                var segment = point - precedent;
                // The half-height is half the segment length because the primitive is 2 units
                // tall; its Y axis is then turned onto the segment.
                Forme(PrimitiveType.Cylinder, (precedent + point) / 2f, new Vector3(0.035f, segment.magnitude / 2f, 0.035f), velours, false)
                    .transform.localRotation = Quaternion.FromToRotation(Vector3.up, segment.normalized);
                precedent = point;
            }
        }

        // Cartel
        var pied = new Vector3(0, 0, 1.45f);
        Forme(PrimitiveType.Cylinder, pied + new Vector3(0, 0.45f, 0), new Vector3(0.04f, 0.45f, 0.04f), laiton, false);
        // A 0.34 × 0.234 quad on a 0.9 post, turned 180° and tilted 55°.
        Forme(PrimitiveType.Quad, pied + new Vector3(0, 0.93f, 0), new Vector3(0.34f, 0.234f, 1f), Matiere(Color.white, 0f, 0.1f, TexteCartel()), false)
            .transform.localRotation = Quaternion.Euler(55, 180, 0);
        // One box stands in for the label and its post, whose own colliders were removed.
        var cartel = new GameObject("Cartel_Collision") { layer = calque };
        cartel.transform.SetParent(root, false);
        cartel.transform.localPosition = pied + new Vector3(0, 0.5f, 0);
        cartel.AddComponent<BoxCollider>().size = new Vector3(0.38f, 1f, 0.3f);

        // Projecteur
        var spot = new GameObject("Spot");
        spot.transform.SetParent(root, false);
        spot.transform.localPosition = new Vector3(0, 6.5f, 0.6f);
        // From (0, 6.5, 0.6), one step along this direction reaches (0, 1.6, 0), so the beam aims
        // down the plinth axis at 1.6 above the root.
        spot.transform.localRotation = Quaternion.LookRotation(new Vector3(0, -4.9f, -0.6f));
        var hd = spot.AddHDLight(HDLightTypeAndShape.ConeSpot);
        hd.SetIntensity(4000f, LightUnit.Lumen);
        hd.SetRange(14f);
        hd.SetSpotAngle(28f, 0f);
        hd.color = new Color(1f, 0.94f, 0.82f);
        hd.affectsVolumetric = false;
        lumiere = spot.GetComponent<Light>();
        lumiereBase = lumiere.intensity;
    }

    // Plaque carrée percée d'un trou rond, avec son puits (submesh 1).
    private static Mesh PlaqueTrouee(float demi, float r, float epaisseur, float puits)
    {
        // Each of the 64 slices adds its own vertices for the plate, well wall and well bottom. No
        // vertices are shared, so RecalculateNormals gives each part flat, separate normals.
        var v = new List<Vector3>();
        int Ajout(Vector3 p) { v.Add(p); return v.Count - 1; }
        // Divides by the larger of |x| and |z| to push a direction onto the square's edge; (0.707,
        // 0, 0.707) becomes (1, 0, 1) × 0.44, a corner.
        Vector3 Bord(Vector3 dir) => dir / Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.z)) * demi;

        var plaque = new List<int>();
        var trou = new List<int>();
        var fond = Vector3.down * puits;
        for (int k = 0; k < 64; k++)
        {
            float a0 = k * Mathf.PI * 2f / 64f;
            float a1 = (k + 1) * Mathf.PI * 2f / 64f;
            var d0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
            var d1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));

            int i0 = Ajout(d0 * r);
            int i1 = Ajout(d1 * r);
            int e0 = Ajout(Bord(d0));
            int e1 = Ajout(Bord(d1));
            // Quad between the hole rim and the square edge for this slice.
            plaque.AddRange(new[] { i0, i1, e0, i1, e1, e0 });

            int h0 = Ajout(d0 * r);
            int h1 = Ajout(d1 * r);
            int b0 = Ajout(d0 * r + fond);
            int b1 = Ajout(d1 * r + fond);
            // Well wall from the rim down to depth puits.
            trou.AddRange(new[] { h0, b0, h1, b0, b1, h1 });

            // Bottom fan of the well; each slice adds its own centre vertex.
            int centre = Ajout(fond);
            int f0 = Ajout(d0 * r + fond);
            int f1 = Ajout(d1 * r + fond);
            trou.AddRange(new[] { centre, f1, f0 });
        }
        var cotes = new[]
        {
            (new Vector3(-1, 0, -1), new Vector3(1, 0, -1)),
            (new Vector3(1, 0, -1), new Vector3(1, 0, 1)),
            (new Vector3(1, 0, 1), new Vector3(-1, 0, 1)),
            (new Vector3(-1, 0, 1), new Vector3(-1, 0, -1)),
        };
        // Outer skirt of the plate, one quad per side, epaisseur deep.
        foreach (var (a, b) in cotes)
        {
            int s0 = Ajout(a * demi);
            int s1 = Ajout(b * demi);
            int t0 = Ajout(a * demi + Vector3.down * epaisseur);
            int t1 = Ajout(b * demi + Vector3.down * epaisseur);
            plaque.AddRange(new[] { s0, s1, t0, s1, t1, t0 });
        }
        var mesh = new Mesh { name = "GH_Dessus_Troue" };
        mesh.SetVertices(v);
        // Submesh 0 (plate and skirt) and submesh 1 (well) match the two materials Piece receives.
        mesh.subMeshCount = 2;
        mesh.SetTriangles(plaque, 0);
        mesh.SetTriangles(trou, 1);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Brass trim: n+1 columns of three vertices (inner top, outer top, outer bottom). The last
    /// column repeats angle 0, so k+1 never wraps; with n = 48 that gives 147 vertices. Each step
    /// adds a top face and an outer side.
    /// </summary>
    private static Mesh Anneau(float r0, float r1, float h, int n)
    {
        var v = new List<Vector3>();
        var tri = new List<int>();
        for (int c = 0; c <= n; c++)
        {
            float a = c * Mathf.PI * 2f / n;
            var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            v.Add(dir * r0 + Vector3.up * h);
            v.Add(dir * r1 + Vector3.up * h);
            v.Add(dir * r1);
        }
        for (int k = 0; k < n; k++)
        {
            int g = k * 3;
            int i = (k + 1) * 3;
            tri.AddRange(new[] { g, i, g + 1, g + 1, i, i + 1 });
            tri.AddRange(new[] { g + 1, i + 1, g + 2, g + 2, i + 1, i + 2 });
        }
        var mesh = new Mesh { name = "GH_Anneau" };
        mesh.SetVertices(v);
        mesh.SetTriangles(tri, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // Texture du cartel : lignes de "mots" sombres sur papier, tirées d'une seed fixe.
    private static Texture2D TexteCartel()
    {
        // Returns the cached texture after the first build.
        if (texteCartel != null) return texteCartel;
        var tex = new Texture2D(256, 176, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, name = "GH_Cartel" };
        var papier = new Color(0.93f, 0.91f, 0.86f);
        var encre = new Color(0.28f, 0.27f, 0.26f);
        var pixels = Enumerable.Repeat(papier, 256 * 176).ToArray();
        // The fixed seed makes the same text pattern every time.
        var rnd = new System.Random(94);
        int ligne = 0;
        // Rows start at y 150 and drop 26 after the 8 px title, then 14 per 4 px body row: 150,
        // 124, 110 and so on down to 26, nine rows, all within 176.
        int y = 150;
        while (y > 20)
        {
            int x = 18;
            // Ragged right margin: the title row ends up to 90 px short of 238, the others up to
            // 60.
            int fin = 238 - rnd.Next(0, ligne == 0 ? 90 : 60);
            int hauteur = ligne == 0 ? 8 : 4;
            while (x < fin)
            {
                int mot = 4 + rnd.Next(0, ligne == 0 ? 22 : 16);
                // Words are clipped at the row end; a 5 px gap follows each one.
                for (int i = x; i < Mathf.Min(x + mot, fin); i++)
                    for (int j = 0; j < hauteur; j++)
                        pixels[(y + j) * 256 + i] = encre;
                x += mot + 5;
            }
            y -= ligne == 0 ? 26 : 14;
            ligne++;
        }
        tex.SetPixels(pixels);
        tex.Apply();
        return texteCartel = tex;
    }

    // ------------------------------------------------------------------ l'apparatus
    private float priseTemps = -1;

    /// <summary>
    /// Does nothing until Installer has chosen a house.
    /// </summary>
    private void Update()
    {
        if (maison == null) return;
        if (Time.time >= prochaineRecherche)
        {
            // Searches and checks are throttled to once a second; only Animer runs every frame.
            prochaineRecherche = Time.time + 1f;
            TraiterMobilier();
            // On cherche l'apparatus dans un rayon de 3 m au-dessus du socle.
            if (apparatus == null && !GreenHillsAnimations.ModeRouge)
                apparatus = FindObjectsOfType<LungProp>()
                    .FirstOrDefault(l => (l.transform.position - haut).sqrMagnitude < 9f);
            // Tinting happens once per new apparatus object.
            if (apparatus != null && apparatus != bleui) { Bleuir(apparatus); bleui = apparatus; }
            // The value is restored only while the apparatus is not held and red mode is off.
            if (apparatus != null && !GreenHillsAnimations.ModeRouge && apparatus.scrapValue != Valeur && !apparatus.isHeld)
                apparatus.SetScrapValue(Valeur);
            if (apparatus != null && !GreenHillsAnimations.ModeRouge)
            {
                // Counted as taken when held, parented, or more than 2 m (squared 4) from its rest
                // point.
                if (apparatus.isHeld || apparatus.isHeldByEnemy || apparatus.playerHeldBy != null
                    || apparatus.parentObject != null || (apparatus.transform.position - haut).sqrMagnitude > 4f)
                    Pris(apparatus);
            }
        }
        // Runs every frame, after the throttled checks.
        Animer();
    }

    // Tant qu'il n'est pas tenu, l'apparatus reste figé sur le socle.
    private void LateUpdate()
    {
        // Runs after other updates to pin the apparatus; it stops once it is held, parented or red
        // mode is on.
        if (apparatus == null || apparatus.isHeld || apparatus.isHeldByEnemy || GreenHillsAnimations.ModeRouge || apparatus.parentObject != null) return;
        var parent = apparatus.transform.parent;
        // The falling state is marked as landed so the item's own fall logic does not move it; the
        // floor target is in parent space.
        apparatus.fallTime = 1;
        apparatus.hasHitGround = true;
        apparatus.reachedFloorTarget = true;
        apparatus.targetFloorPosition = parent != null ? parent.InverseTransformPoint(haut) : haut;
        apparatus.transform.SetPositionAndRotation(haut, debout);
    }

    // Après la prise, le projecteur vacille pendant 1.6 s puis s'éteint.
    private void Animer()
    {
        // Inactive until Pris sets priseTemps.
        if (eteint || priseTemps < 0f) return;
        float t = Time.time - priseTemps;
        if (t >= 1.6f)
        {
            eteint = true;
            if (lumiere != null) lumiere.enabled = false;
            return;
        }
        // 45% of frames go dark; otherwise a factor of 0.3 to 1.2 is scaled by the time left. At t
        // = 0.8 that gives 0.15 to 0.6 of the base.
        float k = UnityEngine.Random.value < 0.45f ? 0f : UnityEngine.Random.Range(0.3f, 1.2f) * (1f - t / 1.6f);
        if (lumiere != null) lumiere.intensity = lumiereBase * k;
    }

    private static readonly Color BleuCiel = new(0.4509804f, 0.6784314f, 0.96862745f);

    /// <summary>
    /// sharedMaterials is checked first so Renderer.materials, which makes per-renderer copies, is
    /// only touched on renderers that have TankLight.
    /// </summary>
    private static void Bleuir(LungProp lp)
    {
        foreach (var r in lp.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue;
            if (r.sharedMaterials.Any(m => m != null && m.name.StartsWith("TankLight")))
                foreach (var m in r.materials)
                {
                    if (m == null || !m.name.StartsWith("TankLight")) continue;
                    // The HDR emissive colour is set in linear space at 7× brightness.
                    m.SetColor("_EmissiveColor", BleuCiel.linear * 7f);
                    m.SetColor("_EmissiveColorLDR", BleuCiel);
                }
        }
        // Lights are tinted even when inactive.
        foreach (var l in lp.GetComponentsInChildren<Light>(true)) l.color = BleuCiel;
        GreenHillsPlugin.Log.LogInfo("[Générateur] apparatus : lumière bleu ciel.");
    }

    // ------------------------------------------------------------------ la prise de l'apparatus
    internal static void Pris(LungProp lp)
    {
        var generateur = Instance;
        // Ignored before setup or once red mode has started, so it triggers only once.
        if (generateur == null || GreenHillsAnimations.ModeRouge) return;
        // Any apparatus other than the tracked one must be within 4 m (squared 16) of the rest
        // point.
        if (lp != generateur.apparatus && (lp.transform.position - generateur.haut).sqrMagnitude > 16f) return;
        // Starts the spotlight flicker in Animer.
        generateur.priseTemps = Time.time;
        GreenHillsAnimations.Declencher();
        GreenHillsPlugin.Log.LogInfo("[Générateur] l'apparatus a été pris : mode rouge.");
    }

    // ------------------------------------------------------------------ patches
    [HarmonyPatch(typeof(RoundManager), "BakeDunGenNavMesh")]
    private static class PatchPreparer
    {
        /// <summary>
        /// High priority so the house is edited before the navmesh bake. Exceptions are logged so
        /// the game method still runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static void Avant()
        {
            try { Preparer(); }
            catch (Exception e) { GreenHillsPlugin.Log.LogWarning("[Générateur] préparation : " + e); }
        }
    }

    [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
    private static class PatchScrap
    {
        [HarmonyPrefix]
        private static void Avant()
        {
            // Furniture is handled before scrap spawning if it already exists; Update retries
            // otherwise.
            try { Instance?.AvantScrap(); }
            catch (Exception e) { GreenHillsPlugin.Log.LogWarning("[Générateur] meubles : " + e); }
        }

        [HarmonyPostfix]
        private static void Apres()
        {
            try
            {
                // Only the server spawns the networked apparatus.
                if (Instance != null && NetworkManager.Singleton.IsServer)
                    Instance.ApresScrap();
            }
            catch (Exception e) { GreenHillsPlugin.Log.LogWarning("[Générateur] apparatus : " + e); }
        }
    }

    [HarmonyPatch(typeof(LungProp), "EquipItem")]
    private static class PatchPrise
    {
        [HarmonyPrefix]
        private static void Avant(LungProp __instance, out bool __state)
        {
            // Records whether the apparatus was docked before EquipItem runs; the postfix calls
            // Pris only in that case.
            __state = __instance.isLungDocked;
        }

        [HarmonyPostfix]
        private static void Apres(LungProp __instance, bool __state)
        {
            try
            {
                if (__state) Pris(__instance);
            }
            catch (Exception e) { GreenHillsPlugin.Log.LogWarning("[Générateur] prise : " + e); }
        }
    }
}
