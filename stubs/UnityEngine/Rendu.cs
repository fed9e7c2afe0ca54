// Stand-in du rendu de Unity (UnityEngine, HDRP) : renderers, maillages, matériaux, shaders,
// textures aux vrais tableaux de pixels, textures de rendu, Graphics.Blit, lumières, LODGroup et
// GameObject.CreatePrimitive. Rien n'est dessiné : les objets gardent leurs valeurs, et les pixels
// sont lus, écrits, recopiés et redimensionnés pour de bon.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        sRGB = 2
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Cylinder = 2,
        Cube = 3,
        Quad = 5
    }

    // L'exception que Unity lève quand un script touche à ce que le moteur lui refuse (ici les
    // pixels d'une texture devenue illisible).
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    public class Renderer : Component
    {
        // Les matériaux partagés ; le tableau n'est jamais modifié en place, seulement remplacé.
        private Material[] partages = new Material[0];

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])partages.Clone();
            set => partages = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => partages.Length > 0 ? partages[0] : null;
            set
            {
                Material[] copie = partages.Length > 0 ? (Material[])partages.Clone() : new Material[1];
                copie[0] = value;
                partages = copie;
            }
        }

        // Comme Unity : chaque matériau partagé est remplacé, une seule fois, par une copie propre à
        // ce renderer, nommée « X (Instance) ».
        public Material[] materials
        {
            get
            {
                Material[] copie = (Material[])partages.Clone();
                for (int i = 0; i < copie.Length; i++)
                {
                    Material m = copie[i];
                    if (m == null || ReferenceEquals(m.proprietaire, this)) continue;
                    copie[i] = new Material(m) { name = m.name + " (Instance)" };
                    copie[i].proprietaire = this;
                }
                partages = copie;
                return (Material[])copie.Clone();
            }
        }

        // Boîte englobante dans le monde : les huit coins de la boîte du maillage passés par le
        // Transform ; sans maillage, la position avec une taille nulle.
        public Bounds bounds
        {
            get
            {
                MeshFilter filtre = GetComponent<MeshFilter>();
                if (filtre == null || filtre.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds locale = filtre.sharedMesh.bounds;
                Bounds monde = new Bounds(transform.TransformPoint(Coin(locale, 0)), Vector3.zero);
                for (int i = 1; i < 8; i++) monde.Encapsulate(transform.TransformPoint(Coin(locale, i)));
                return monde;
            }
        }

        private static Vector3 Coin(Bounds b, int i)
        {
            Vector3 e = b.extents;
            return b.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LODGroup : Component
    {
        /// <summary>
        /// Empty here, while Unity recomputes the group's reference point and size from its
        /// renderers.
        /// </summary>
        public void RecalculateBounds()
        {
        }
    }

    public class Mesh : Object
    {
        private Vector3[] sommets = new Vector3[0];
        private List<int[]> triangles = new List<int[]> { new int[0] };

        public Bounds bounds { get; set; }

        public Vector3[] vertices => (Vector3[])sommets.Clone();

        public void SetVertices(List<Vector3> inVertices)
        {
            sommets = inVertices.ToArray();
        }

        public int subMeshCount
        {
            get => triangles.Count;
            set
            {
                while (triangles.Count < value) triangles.Add(new int[0]);
                if (triangles.Count > value) triangles.RemoveRange(value, triangles.Count - value);
            }
        }

        /// <summary>
        /// Indices are neither checked nor used to update bounds here, unlike Unity, which rejects
        /// indices beyond the vertex count and by default recalculates the mesh bounds; callers
        /// must call RecalculateBounds themselves.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            this.triangles[submesh] = triangles.ToArray();
        }

        public void RecalculateBounds()
        {
            if (sommets.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds b = new Bounds(sommets[0], Vector3.zero);
            for (int i = 1; i < sommets.Length; i++) b.Encapsulate(sommets[i]);
            bounds = b;
        }

        /// <summary>
        /// Empty here, so no normals exist, whereas Unity computes them from the triangles.
        /// </summary>
        public void RecalculateNormals()
        {
        }
    }

    public class Shader : Object
    {
        // Les shaders connus et les propriétés que chacun déclare.
        private static readonly Dictionary<string, Shader> connus = new Dictionary<string, Shader>
        {
            ["HDRP/Lit"] = new Shader("HDRP/Lit", "_BaseColor", "_BaseColorMap", "_Color", "_MainTex", "_Metallic",
                "_Smoothness", "_EmissiveColor", "_EmissiveColorLDR"),
            ["HDRP/Unlit"] = new Shader("HDRP/Unlit", "_UnlitColor", "_UnlitColorMap"),
        };

        internal readonly HashSet<string> proprietes;

        private Shader(string nom, params string[] proprietes)
        {
            name = nom;
            this.proprietes = new HashSet<string>(proprietes);
        }

        /// <summary>
        /// Only the two names in the table resolve and any other gives null, whereas Unity finds
        /// every shader included in the build.
        /// </summary>
        public static Shader Find(string name) => connus.TryGetValue(name, out Shader s) ? s : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Color> couleurs = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> nombres = new Dictionary<string, float>();

        // Le renderer dont ce matériau est la copie propre (Renderer.materials).
        internal Renderer proprietaire;

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            textures = new Dictionary<string, Texture>(source.textures);
            couleurs = new Dictionary<string, Color>(source.couleurs);
            nombres = new Dictionary<string, float>(source.nombres);
        }

        public bool HasProperty(string name) => shader != null && shader.proprietes.Contains(name);

        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;

        /// <summary>
        /// An unset colour gives transparent black here, whereas Unity returns the shader's default
        /// value for that property.
        /// </summary>
        public Color GetColor(string name) => couleurs.TryGetValue(name, out Color c) ? c : default;
        public void SetColor(string name, Color value) => couleurs[name] = value;

        public void SetFloat(string name, float value) => nombres[name] = value;
    }

    public class Texture : Object
    {
        // Les pixels, ligne par ligne depuis le bas, comme dans Unity.
        internal Color32[] pixels;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal void Allouer(int largeur, int hauteur)
        {
            width = largeur;
            height = hauteur;
            pixels = new Color32[largeur * hauteur];
        }
    }

    public class Texture2D : Texture
    {
        private bool lisible = true;

        /// <summary>
        /// Format, mip chain and linear flags are ignored, so every texture holds one level of
        /// Color32 pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allouer(width, height);
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allouer(width, height);
        }

        /// <summary>
        /// Coordinates are not clamped or wrapped, unlike Unity, which applies the wrap mode to
        /// coordinates outside the texture.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            VerifierLisible();
            pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            VerifierLisible();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors)
        {
            VerifierLisible();
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32()
        {
            VerifierLisible();
            return (Color32[])pixels.Clone();
        }

        // Copie le rectangle source de RenderTexture.active dans cette texture, à (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            VerifierLisible();
            RenderTexture rt = RenderTexture.active;
            int x0 = (int)source.x, y0 = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                int sy = y0 + y, dy = destY + y;
                if (sy < 0 || sy >= rt.height || dy < 0 || dy >= height) continue;
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = x0 + x, dx = destX + x;
                    if (sx < 0 || sx >= rt.width || dx < 0 || dx >= width) continue;
                    pixels[dy * width + dx] = rt.pixels[sy * rt.width + sx];
                }
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            VerifierLisible();
            if (makeNoLongerReadable) lisible = false;
        }

        private void VerifierLisible()
        {
            if (!lisible)
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        private RenderTexture(int largeur, int hauteur)
        {
            Allouer(largeur, hauteur);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite)
        {
            // Depth, format and colour space are ignored, and each call creates a new texture
            // instead of reusing a pooled one.
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public static class Graphics
    {
        // Recopie la source dans la cible, redimensionnée au plus proche voisin.
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width;
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
            }
        }
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public bool useColorTemperature { get; set; }
        public float colorTemperature { get; set; } = 6570f;
    }

    public partial class GameObject
    {
        // Le matériau par défaut des primitives, partagé comme dans Unity.
        private static Material materiauParDefaut;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Mesh mesh = MaillagePrimitif(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (materiauParDefaut == null)
                materiauParDefaut = new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = materiauParDefaut;
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Quad:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }

        // Maillages des primitives aux tailles de Unity : cube 1×1×1, sphère de diamètre 1,
        // cylindre 1×2×1, quad 1×1 à plat dans le plan XY.
        private static Mesh MaillagePrimitif(PrimitiveType type)
        {
            List<Vector3> sommets = new List<Vector3>();
            List<int> triangles = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    for (int i = 0; i < 8; i++)
                        sommets.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
                    triangles.AddRange(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                        2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
                    break;
                case PrimitiveType.Sphere:
                    const int anneaux = 8, secteurs = 12;
                    for (int a = 0; a <= anneaux; a++)
                    {
                        float lat = Mathf.PI * a / anneaux;
                        for (int s = 0; s <= secteurs; s++)
                        {
                            float lon = 2f * Mathf.PI * s / secteurs;
                            sommets.Add(new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon)) * 0.5f);
                        }
                    }
                    for (int a = 0; a < anneaux; a++)
                        for (int s = 0; s < secteurs; s++)
                        {
                            int i0 = a * (secteurs + 1) + s, i1 = i0 + secteurs + 1;
                            triangles.AddRange(new[] { i0, i0 + 1, i1, i0 + 1, i1 + 1, i1 });
                        }
                    break;
                case PrimitiveType.Cylinder:
                    const int cotes = 20;
                    for (int s = 0; s < cotes; s++)
                    {
                        float a = 2f * Mathf.PI * s / cotes;
                        float x = Mathf.Cos(a) * 0.5f, z = Mathf.Sin(a) * 0.5f;
                        sommets.Add(new Vector3(x, -1f, z));
                        sommets.Add(new Vector3(x, 1f, z));
                    }
                    sommets.Add(new Vector3(0f, -1f, 0f));
                    sommets.Add(new Vector3(0f, 1f, 0f));
                    for (int s = 0; s < cotes; s++)
                    {
                        int b0 = 2 * s, h0 = b0 + 1, b1 = 2 * ((s + 1) % cotes), h1 = b1 + 1;
                        triangles.AddRange(new[] { b0, h0, b1, b1, h0, h1, 2 * cotes, b0, b1, 2 * cotes + 1, h1, h0 });
                    }
                    break;
                case PrimitiveType.Quad:
                    sommets.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                        new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) });
                    triangles.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
                    break;
            }
            Mesh mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(sommets);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
