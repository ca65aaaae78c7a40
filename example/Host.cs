using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ReforgedRedux.Example
{
    // The game's part for this mod, and no more: it loads the data, registers the shaders the game and
    // TexturesUnlimited would have loaded, builds a craft of three parts, patches ModuleReforged onto them,
    // loads scenes and runs frames. The start (Program) and the tests share it.
    public static class Host
    {
        public static readonly List<Part> Parts = new List<Part>();
        private static readonly string[] PartNames = { "pod", "tankL", "tankR" };

        public static void Start(string root)
        {
            Engine.Reset();
            Game.Reset();
            Parts.Clear();   // a fresh craft: Scene would otherwise carry the last start's parts over
            KSPUtil.ApplicationRootPath = root.TrimEnd('/', '\\') + "/";
            GameDatabase.Instance.Load();
            Shader.Register("KSP/Bumped", "_MainTex", "_BumpMap", "_Color");
            Shader.Register("TU/Metallic", "_MainTex", "_BumpMap", "_Emissive", "_MetallicGlossMap", "_Color", "_Metal", "_Smoothness");
            Shader.Register("Unlit/Transparent", "_MainTex");
            AssemblyLoader.loadedAssemblies.Add(new LoadedAssembly(typeof(ModuleReforged).Assembly));
            for (int i = 0; i < PartNames.Length; i++)
            {
                var prefab = BuildPart(PartNames[i], i);
                prefab.gameObject.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prefab.gameObject);
                PartLoader.Register(new AvailablePart { name = PartNames[i], title = PartNames[i], partPrefab = prefab });
            }
            Scene(GameScenes.EDITOR, null);
        }

        // Loads a scene as the game does; the craft comes back from its saved module fields.
        public static void Scene(GameScenes scene, ConfigNode craft)
        {
            if (craft == null && Parts.Count > 0) craft = SaveCraft();
            AddonLoader.StartScene(scene, typeof(ModuleReforged).Assembly);
            // The scene's camera looks at the craft from 6 m in front of it.
            new GameObject("camera").AddComponent<Camera>().transform.position = new Vector3(0f, 0f, -6f);
            LoadCraft(craft);
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.Frame();
        }

        // Drags with the left button as a user would: presses at from, moves to to, lets go there (both from
        // the top-left, as the windows are laid out).
        public static void Drag(Vector2 from, Vector2 to)
        {
            Input.mousePosition = new Vector3(to.x, Screen.height - to.y, 0f);
            Input.SetMouseButton(0, true);
            GuiHost.QueueEvent(new Event { type = EventType.MouseDown, mousePosition = from });
            GuiHost.QueueEvent(new Event { type = EventType.MouseDrag, mousePosition = to });
            Frames(1);
            Input.SetMouseButton(0, false);
            GuiHost.QueueEvent(new Event { type = EventType.MouseUp, mousePosition = to });
            Frames(2);
        }

        private static Part BuildPart(string name, int index)
        {
            var go = new GameObject(name);
            Part part = go.AddComponent<Part>();
            part.mass = 0.5f + index * 0.25f;
            part.maxTemp = 1200;
            part.skinMaxTemp = 1200;
            var model = new GameObject("model");
            model.transform.SetParent(go.transform);
            var body = new GameObject("body");
            body.transform.SetParent(model.transform);
            body.AddComponent<MeshFilter>().sharedMesh = Cylinder(name);
            var mat = new Material(Shader.Find("KSP/Bumped"));
            mat.name = name + "Mat";
            mat.SetTexture("_MainTex", Livery(name, new Color(0.35f + 0.2f * index, 0.4f, 0.45f)));
            mat.SetColor("_Color", Color.white);
            body.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return part;
        }

        // A closed-side cylinder, 1 m across and 2 m high, with UVs around and along it.
        private static Mesh Cylinder(string name)
        {
            const int seg = 12, rings = 5;
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            for (int r = 0; r < rings; r++)
                for (int s = 0; s <= seg; s++)
                {
                    float a = s * Mathf.PI * 2f / seg;
                    var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    v.Add(d * 0.5f + Vector3.up * (r * 2f / (rings - 1) - 1f));
                    n.Add(d);
                    uv.Add(new Vector2((float)s / seg, (float)r / (rings - 1)));
                }
            for (int r = 0; r < rings - 1; r++)
                for (int s = 0; s < seg; s++)
                {
                    int a = r * (seg + 1) + s, b = a + seg + 1;
                    tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            var mesh = new Mesh { name = name + "Mesh", vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray(), triangles = tris.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        // A flat, dull livery with a bright, glossy window-like block (gloss in alpha), as stock textures have.
        private static Texture2D Livery(string name, Color body)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name + "Tex" };
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    px[y * 64 + x] = x >= 40 && x < 56 && y >= 40 && y < 52 ? new Color(0.95f, 0.95f, 0.97f) : new Color(body.r, body.g, body.b, 0.3f);
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        // Builds the craft's parts from the prefabs' builder, applies the GameData patch (every MODULE of
        // an @PART[*] node goes on every part) and loads each module's persisted fields.
        private static void LoadCraft(ConfigNode craft)
        {
            Parts.Clear();
            ConfigNode[] saved = craft != null ? craft.GetNodes("PART") : new ConfigNode[0];
            for (int i = 0; i < PartNames.Length; i++)
            {
                Part p = BuildPart(PartNames[i], i);
                p.partInfo = PartLoader.getPartInfoByName(PartNames[i]);
                foreach (ConfigNode patch in GameDatabase.Instance.GetConfigNodes("@PART[*]"))
                    foreach (ConfigNode m in patch.GetNodes("MODULE")) p.AddModule(m.GetValue("name"));
                if (i < saved.Length)
                    foreach (ConfigNode m in saved[i].GetNodes("MODULE"))
                        for (int k = 0; k < p.Modules.Count; k++)
                            if (p.Modules[k].moduleName == m.GetValue("name")) p.Modules[k].Load(m);
                Parts.Add(p);
            }
            // The two tanks hang on the pod as a symmetry pair.
            for (int i = 1; i < Parts.Count; i++)
            {
                Parts[i].transform.SetParent(Parts[0].transform);
                Parts[i].transform.localPosition = new Vector3(i == 1 ? -1f : 1f, 0f, 0f);
                Parts[i].parent = Parts[0];
                Parts[0].children.Add(Parts[i]);
                Parts[i].symmetryCounterparts.Add(Parts[3 - i]);
            }
            if (HighLogic.LoadedSceneIsEditor)
                EditorLogic.fetch = new EditorLogic { ship = new ShipConstruct { parts = new List<Part>(Parts) } };
            else
                FlightGlobals.ActiveVessel = new Vessel { parts = new List<Part>(Parts), rootPart = Parts[0] };
            Frames(1);
        }

        public static ConfigNode SaveCraft()
        {
            var craft = new ConfigNode("SHIP");
            foreach (Part p in Parts)
            {
                ConfigNode pn = craft.AddNode("PART");
                pn.AddValue("name", p.partInfo.name);
                for (int k = 0; k < p.Modules.Count; k++)
                {
                    ConfigNode mn = pn.AddNode("MODULE");
                    mn.AddValue("name", p.Modules[k].moduleName);
                    p.Modules[k].Save(mn);
                }
            }
            return craft;
        }

        // The part's persisted fields, mass and heat, then each renderer's shader, finish and main texture.
        public static string Describe(Part p)
        {
            var sb = new StringBuilder(p.partInfo.name);
            ModuleReforged m = p.FindModuleImplementing<ModuleReforged>();
            p.UpdateMass();
            sb.AppendFormat(CultureInfo.InvariantCulture, " mass={0:0.####} maxTemp={1:0}", p.mass, p.maxTemp);
            if (m != null)
                foreach (var f in typeof(ModuleReforged).GetFields())
                    if (f.Name.StartsWith("rdx")) sb.Append(' ').Append(f.Name).Append('=').Append(Convert.ToString(f.GetValue(m), CultureInfo.InvariantCulture));
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                if (r.GetComponentInParent<Part>() == p)
                foreach (Material mt in r.sharedMaterials)
                {
                    sb.Append("\n  ").Append(r.name).Append(": ").Append(mt.shader != null ? mt.shader.name : "-");
                    if (mt.HasProperty("_Metal")) sb.AppendFormat(CultureInfo.InvariantCulture, " _Metal={0:0.##} _Smoothness={1:0.##}", mt.GetFloat("_Metal"), mt.GetFloat("_Smoothness"));
                    var t = mt.GetTexture("_MainTex") as Texture2D;
                    if (t == null) continue;
                    Color c = t.GetPixel(t.width / 2, t.height / 2);
                    sb.AppendFormat(" _MainTex {0}x{1} centre #{2:X2}{3:X2}{4:X2}", t.width, t.height, Mathf.RoundToInt(c.r * 255f), Mathf.RoundToInt(c.g * 255f), Mathf.RoundToInt(c.b * 255f));
                }
            return sb.ToString();
        }
    }
}
