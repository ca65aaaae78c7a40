// Stand-in for UnityEngine's graphics data: Texture/Texture2D (real RGBA pixels, PNG through Stb), Shader,
// Material (property store), Mesh, renderers, Camera (real perspective rays), Light, Collider, Physics
// (finds nothing), Graphics.DrawMesh (recorded only). Written from how the mod calls them; nothing renders.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public class Texture : Object
    {
        internal int w, h;
        public int width { get { return w; } }
        public int height { get { return h; } }
    }

    public class Texture2D : Texture
    {
        Color32[] px;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The mipChain flag is ignored and only one level of pixels is stored, while Unity
        /// allocates mip levels when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height; format = textureFormat;
            px = new Color32[width * height];
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var c = new Color32(255, 255, 255, 255);
                    for (int i = 0; i < white.px.Length; i++) white.px[i] = c;
                }
                return white;
            }
        }

        Color32 Fit(Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; return c; }
        public Color GetPixel(int x, int y)
        {
            // Coordinates outside the texture are always clamped to the edge here, while Unity
            // clamps or repeats them by the texture's wrap mode, which is Repeat by default.
            x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1);
            return px[y * w + x];
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = Fit(c); }
        public Color[] GetPixels()
        {
            var r = new Color[px.Length];
            for (int i = 0; i < r.Length; i++) r[i] = px[i];
            return r;
        }
        public Color32[] GetPixels32() { return (Color32[])px.Clone(); }
        public void SetPixels(Color[] colors) { for (int i = 0; i < px.Length; i++) px[i] = Fit(colors[i]); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < px.Length; i++) px[i] = Fit(colors[i]); }
        /// <summary>
        /// Both Apply overloads do nothing in this stub because the pixels live only in the array,
        /// while Unity uploads the changed pixels to the GPU on Apply.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        // Reads Engine.ScreenPixels (bottom-left origin) into this texture at (destX, destY); outside is black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture2D s = Engine.ScreenPixels;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    Color c = s != null && sx >= 0 && sy >= 0 && sx < s.w && sy < s.h ? s.GetPixel(sx, sy) : Color.black;
                    SetPixel(destX + x, destY + y, c);
                }
        }

        // PNG decode (StbImageSharp); rows are flipped to the bottom-left origin.
        public bool LoadImage(byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            w = img.Width; h = img.Height; format = TextureFormat.RGBA32;
            px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            return true;
        }

        // PNG encode (StbImageWriteSharp), top row first.
        public byte[] EncodeToPNG()
        {
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x]; int i = ((h - 1 - y) * w + x) * 4;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b; data[i + 3] = c.a;
                }
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<string, Shader> registered = new Dictionary<string, Shader>();

        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id)) { id = idNames.Count; ids[name] = id; idNames.Add(name); }
            return id;
        }
        // The properties the shader declares: a material answers HasProperty for these even while unset.
        internal readonly List<string> properties = new List<string>();
        // Host side: makes Shader.Find(name) answer this shader, with the properties it declares, from now on.
        public static Shader Register(string name, params string[] properties)
        {
            Shader s;
            if (!registered.TryGetValue(name, out s) || s == null) registered[name] = s = new Shader { name = name };
            foreach (string p in properties) if (!s.properties.Contains(p)) s.properties.Add(p);
            return s;
        }
        public static Shader Find(string name)
        {
            Shader s;
            return registered.TryGetValue(name, out s) && s != null ? s : null;
        }
    }

    public class Material : Object
    {
        class Tex { public Texture t; public Vector2 scale = new Vector2(1, 1), offset; }
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Tex> textures = new Dictionary<string, Tex>();
        readonly List<string> keywords = new List<string>();
        int queue = -1;

        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = new Tex { t = kv.Value.t, scale = kv.Value.scale, offset = kv.Value.offset };
            keywords.AddRange(source.keywords);
        }

        static string N(int id) { return Shader.idNames[id]; }
        // Unset: the shader's queue (2000, geometry).
        public int renderQueue { get { return queue >= 0 ? queue : 2000; } set { queue = value; } }
        public string[] shaderKeywords { get { return keywords.ToArray(); } set { keywords.Clear(); keywords.AddRange(value); } }
        public bool IsKeywordEnabled(string k) { return keywords.Contains(k); }
        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
        public void DisableKeyword(string k) { keywords.Remove(k); }

        public bool HasProperty(string n) { return (shader != null && shader.properties.Contains(n)) || floats.ContainsKey(n) || vectors.ContainsKey(n) || textures.ContainsKey(n); }
        public bool HasProperty(int id) { return HasProperty(N(id)); }

        public float GetFloat(string n) { float f; return floats.TryGetValue(n, out f) ? f : 0f; }
        public float GetFloat(int id) { return GetFloat(N(id)); }
        public void SetFloat(string n, float v) { floats[n] = v; }
        public void SetFloat(int id, float v) { SetFloat(N(id), v); }

        public Vector4 GetVector(string n) { Vector4 v; return vectors.TryGetValue(n, out v) ? v : Vector4.zero; }
        public Vector4 GetVector(int id) { return GetVector(N(id)); }
        public void SetVector(string n, Vector4 v) { vectors[n] = v; }
        public void SetVector(int id, Vector4 v) { SetVector(N(id), v); }
        public Color GetColor(string n) { return GetVector(n); }
        public Color GetColor(int id) { return GetColor(N(id)); }
        public void SetColor(string n, Color c) { vectors[n] = c; }
        public void SetColor(int id, Color c) { SetColor(N(id), c); }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        Tex T(string n) { Tex t; if (!textures.TryGetValue(n, out t)) textures[n] = t = new Tex(); return t; }
        public Texture GetTexture(string n) { Tex t; return textures.TryGetValue(n, out t) && t.t != null ? t.t : null; }
        public Texture GetTexture(int id) { return GetTexture(N(id)); }
        public void SetTexture(string n, Texture t) { T(n).t = t; }
        public void SetTexture(int id, Texture t) { SetTexture(N(id), t); }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 GetTextureScale(string n) { Tex t; return textures.TryGetValue(n, out t) ? t.scale : new Vector2(1, 1); }
        public Vector2 GetTextureScale(int id) { return GetTextureScale(N(id)); }
        public void SetTextureScale(string n, Vector2 s) { T(n).scale = s; }
        public void SetTextureScale(int id, Vector2 s) { SetTextureScale(N(id), s); }
        public Vector2 GetTextureOffset(string n) { Tex t; return textures.TryGetValue(n, out t) ? t.offset : Vector2.zero; }
        public Vector2 GetTextureOffset(int id) { return GetTextureOffset(N(id)); }
        public void SetTextureOffset(string n, Vector2 o) { T(n).offset = o; }
        public void SetTextureOffset(int id, Vector2 o) { SetTextureOffset(N(id), o); }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        readonly List<int[]> subs = new List<int[]> { new int[0] };
        readonly List<MeshTopology> topo = new List<MeshTopology> { MeshTopology.Triangles };

        public bool isReadable { get; set; } = true;   // host side may clear it
        public Rendering.IndexFormat indexFormat;
        Vector3[] nrm; Vector4[] tan; Vector2[] uv0; Color[] col; BoneWeight[] bw; Matrix4x4[] bp;
        public Bounds bounds;
        // Arrays go in and out as copies; a missing channel reads as an empty array.
        static T[] C<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }
        public Vector3[] normals { get { return C(nrm); } set { nrm = C(value); } }
        public Vector4[] tangents { get { return C(tan); } set { tan = C(value); } }
        public Vector2[] uv { get { return C(uv0); } set { uv0 = C(value); } }
        public Color[] colors { get { return C(col); } set { col = C(value); } }
        public BoneWeight[] boneWeights { get { return C(bw); } set { bw = C(value); } }
        public Matrix4x4[] bindposes { get { return C(bp); } set { bp = C(value); } }

        public Vector3[] vertices { get { return C(verts); } set { verts = C(value); } }
        public int vertexCount { get { return verts.Length; } }
        public int subMeshCount
        {
            get { return subs.Count; }
            set
            {
                while (subs.Count < value) { subs.Add(new int[0]); topo.Add(MeshTopology.Triangles); }
                if (value < subs.Count) { subs.RemoveRange(value, subs.Count - value); topo.RemoveRange(value, topo.Count - value); }
            }
        }
        // All triangle submeshes joined; setting them makes one submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < subs.Count; i++) if (topo[i] == MeshTopology.Triangles) all.AddRange(subs[i]);
                return all.ToArray();
            }
            set { subMeshCount = 1; SetIndices(value, MeshTopology.Triangles, 0); }
        }
        public int[] GetTriangles(int submesh) { return topo[submesh] == MeshTopology.Triangles ? (int[])subs[submesh].Clone() : new int[0]; }
        public void SetTriangles(int[] tris, int submesh) { SetIndices(tris, MeshTopology.Triangles, submesh); }
        public void SetTriangles(List<int> tris, int submesh) { SetIndices(tris.ToArray(), MeshTopology.Triangles, submesh); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            foreach (int i in indices) if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting indices: index " + i + " out of bounds"); return; }
            subs[submesh] = (int[])indices.Clone(); topo[submesh] = topology;
            RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 mn = verts[0], mx = verts[0];
            foreach (var v in verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            var b = new Bounds(); b.SetMinMax(mn, mx); bounds = b;
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        readonly HashSet<Material> owned = new HashSet<Material>();
        public bool enabled = true;

        public Material sharedMaterial { get { return mats.Length > 0 ? mats[0] : null; } set { mats = new[] { value }; } }
        public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = (Material[])value.Clone(); } }
        // First use copies each shared material for this renderer; later calls give the same copies.
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && !owned.Contains(mats[i]))
                    {
                        mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
                        owned.Add(mats[i]);
                    }
                return (Material[])mats.Clone();
            }
            set { mats = (Material[])value.Clone(); foreach (var m in mats) if (m != null) owned.Add(m); }
        }
        public Material material { get { var a = materials; return a.Length > 0 ? a[0] : null; } set { materials = new[] { value }; } }

        internal virtual Mesh BoundsMesh { get { var f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }
        // World-space box around the mesh's local bounds.
        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds lb = m.bounds; Matrix4x4 w = transform.localToWorldMatrix;
                Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), mx = -mn;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = w.MultiplyPoint3x4(c);
                    mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p);
                }
                var b = new Bounds(); b.SetMinMax(mn, mx); return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Mesh BoundsMesh { get { return sharedMesh; } }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;

        // First enabled camera on an active object, in creation order.
        public static Camera main
        {
            get
            {
                // The tag is not checked here, so any active and enabled camera can be returned,
                // while Unity's Camera.main gives only an enabled camera tagged MainCamera.
                foreach (var o in Object.Live.Values) { var c = o as Camera; if (c != null && c.isActiveAndEnabled) return c; }
                return null;
            }
        }

        // Perspective ray through a screen point (pixels, origin bottom-left), starting on the near plane.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            var d = new Vector3((2f * pos.x / Screen.width - 1f) * t * aspect, (2f * pos.y / Screen.height - 1f) * t, 1f);
            Vector3 wd = transform.rotation * d;
            return new Ray(transform.position + wd * nearClipPlane, wd);
        }
    }

    public class Light : Behaviour { }
    public class Collider : Component { }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    // No physics here: rays hit nothing.
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = new RaycastHit(); return false; }
    }

    public static class Graphics
    {
        public class DrawCall { public Mesh mesh; public Matrix4x4 matrix; public Material material; public int layer; public int frame; }
        // The DrawMesh calls of the current frame, in order (cleared as each Engine.Frame starts).
        public static readonly List<DrawCall> Drawn = new List<DrawCall>();
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
            Drawn.Add(new DrawCall { mesh = mesh, matrix = matrix, material = material, layer = layer, frame = Time.frameCount });
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
