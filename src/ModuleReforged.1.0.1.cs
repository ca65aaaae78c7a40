/*
 * Repaints a part's own renderers with a metallic finish, a colour tint and baked weather layers,
 * either over the whole part, on picked material slots, or on pieces of the hull cut off by
 * planes. The paint being edited lives in the persisted rdx* fields, and the other zones are
 * serialised into rdxZones; each public setter changes those fields and calls Rebuild. Rebuild
 * restores the originals when nothing is painted, and otherwise snapshots each renderer's
 * materials and mesh once before building fresh material copies and, for geometric zones, clipped
 * multi-submesh meshes. The copies and meshes of the previous pass are destroyed only after the
 * new ones are assigned. Texture baking, region geometry and fade masks come from WeatherCache,
 * and the finish shader is found by reflection in other loaded assemblies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ReforgedRedux
{
    public class ModuleReforged : PartModule
    {
        /// <summary>
        /// These persisted fields describe the zone currently being edited; Active, Rebuild and the
        /// single-zone path read them directly, while stored zones go through Zone objects.
        /// </summary>
        [KSPField(isPersistant = true)] public bool rdxFinish = false;
        [KSPField(isPersistant = true)] public float rdxMetal = 0f;
        [KSPField(isPersistant = true)] public float rdxSmooth = 0f;
        [KSPField(isPersistant = true)] public bool rdxColored = false;
        [KSPField(isPersistant = true)] public float rdxR = 1f;
        [KSPField(isPersistant = true)] public float rdxG = 1f;
        [KSPField(isPersistant = true)] public float rdxB = 1f;
        [KSPField(isPersistant = true)] public bool rdxKeepShiny = false;
        [KSPField(isPersistant = true)] public float rdxScale = 1f;
        /// <summary>
        /// Same 0/1/2 meaning as Zone.shineSpot for picked materials; in the single-zone plane
        /// split it also decides layout, where 1 puts the paint on the dropped side and 2 turns the
        /// split off.
        /// </summary>
        [KSPField(isPersistant = true)] public int rdxShineSpot = 0;
        /// <summary>
        /// Either "whole", "base", "pick|" followed by a RelPath renderer path, '#' and a material
        /// slot index, or a name that WeatherCache.RegionAxisDir resolves into a cut plane; the
        /// multi-zone path treats names starting with "g" as geometric.
        /// </summary>
        [KSPField(isPersistant = true)] public string rdxRegion = "whole";
        /// <summary>
        /// Weather layers separated by ';', each "texture:place:level" as AddWeather builds them,
        /// for example "soot:whole:40;rust:whole:20".
        /// </summary>
        [KSPField(isPersistant = true)] public string rdxStack = "";
        /// <summary>
        /// Stored zones in the SerZones format: zones joined by '^', the 11 fields of each joined
        /// by '~'. An empty string means no stored zones.
        /// </summary>
        [KSPField(isPersistant = true)] public string rdxZones = "";

        /// <summary>
        /// Per renderer, untouched copies of its materials owned by this module; every rebuild
        /// copies from these, and they are destroyed in OnDestroy and RestoreOriginals.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> pristine = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Per renderer, the material array to put back on sharedMaterials when the paint is
        /// removed.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> origShared = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Per renderer, the mesh that splits start from, the prefab's mesh when one is found;
        /// RestoreMeshesToOriginal puts it back on the MeshFilter.
        /// </summary>
        private readonly Dictionary<Renderer, Mesh> origMesh = new Dictionary<Renderer, Mesh>();
        /// <summary>
        /// Meshes built by region splits, destroyed whenever the originals are restored.
        /// </summary>
        private readonly List<Mesh> splitMeshes = new List<Mesh>();
        /// <summary>
        /// Every material instance built for the paint now on screen; a rebuild swaps in a new list
        /// and destroys the old one after assignment.
        /// </summary>
        private readonly List<Material> created = new List<Material>();

        // One finish+colour zone painted onto a part. The active editing zone lives in the rdx* fields
        // and joins the stored ones in rdxZones when another zone is selected.
        public class Zone
        {
            /// <summary>
            /// An empty region is read back as "whole" by LoadZoneIntoFields and ActiveZone.
            /// </summary>
            public string region = "whole";
            public bool finish;
            public float metal;
            public float smooth;
            public bool colored;
            public float r = 1f, g = 1f, b = 1f;
            public string stack = "";
            public int shineSpot;      // 0 = only the picked material, 1 = everything EXCEPT it, 2 = everything
            public float scale = 1f;   // weather size multiplier

            // has anything worth materialising (finish / colour / a weather layer)
            public bool HasContent { get { return finish || colored || !string.IsNullOrEmpty(stack); } }
            /// <summary>
            /// The three-argument Color constructor gives an alpha of 1.
            /// </summary>
            public Color Col { get { return new Color(r, g, b); } }
        }

        const int BakeCap = 48;
        /// <summary>
        /// Cached result of TuShader, and the flag that makes the lookup run only once; a null
        /// result stays cached too.
        /// </summary>
        private static Shader tuShader;
        private static bool tuTried;

        /// <summary>
        /// Shader property names are turned into integer IDs once, so the per-material calls below
        /// avoid repeated string lookups.
        /// </summary>
        private static readonly int IdMainTex = Shader.PropertyToID("_MainTex");
        private static readonly int IdBumpMap = Shader.PropertyToID("_BumpMap");
        private static readonly int IdColor = Shader.PropertyToID("_Color");
        private static readonly int IdMetal = Shader.PropertyToID("_Metal");
        private static readonly int IdSmooth = Shader.PropertyToID("_Smoothness");
        private static readonly int IdMetalGloss = Shader.PropertyToID("_MetallicGlossMap");

        // every live module, so the shared caches can be evicted when their textures stop being baked
        static readonly HashSet<ModuleReforged> liveModules = new HashSet<ModuleReforged>();

        /// <summary>
        /// True when the editing zone has a finish, a colour or weather, or when any stored zone
        /// text exists; Rebuild restores the originals when this is false.
        /// </summary>
        public bool Active
        {
            get { return rdxFinish || rdxColored || WeatherOn || !string.IsNullOrEmpty(rdxZones); }
        }

        public bool WeatherOn
        {
            get { return !string.IsNullOrEmpty(rdxStack); }
        }

        /// <summary>
        /// Tries three sources in order: the loader's getShader by reflection, a scan of every
        /// loaded Shader object by exact name, then Shader.Find. tuTried is set before searching,
        /// so a failed lookup is logged once and not retried.
        /// </summary>
        public static Shader TuShader()
        {
            if (tuTried) return tuShader;
            tuTried = true;
            // ask the TU loader ITSELF and take whatever it hands back, no name heuristics.
            try
            {
                // Each assembly carrying the loader type is asked in turn; an assembly whose
                // getShader is missing or returns null leaves the loop to try the next one.
                foreach (var la in AssemblyLoader.loadedAssemblies)
                {
                    if (la.assembly == null) continue;
                    var t = la.assembly.GetType("KSPShaderTools.TexturesUnlimitedLoader", false);
                    if (t == null) continue;
                    var m = t.GetMethod("getShader", BindingFlags.Public | BindingFlags.Static);
                    if (m != null) tuShader = m.Invoke(null, new object[] { "TU/Metallic" }) as Shader;
                    if (tuShader != null)
                    {
                        Debug.Log("[ReforgedRedux] TU/Metallic via TexturesUnlimitedLoader (" + la.assembly.GetName().Name + ")");
                        return tuShader;
                    }
                }
            }
            catch (Exception ex) { Debug.LogWarning("[ReforgedRedux] TU loader lookup failed: " + ex.Message); }
            // any loaded shader which is actually TU/Metallic, by its true name
            try
            {
                // Resources.FindObjectsOfTypeAll returns every loaded shader, and only one named
                // exactly "TU/Metallic" is accepted.
                var all = Resources.FindObjectsOfTypeAll<Shader>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && all[i].name == "TU/Metallic") { tuShader = all[i]; Debug.Log("[ReforgedRedux] TU/Metallic via loaded-shader scan"); return tuShader; }
                }
            }
            catch (Exception ex) { Debug.LogWarning("[ReforgedRedux] shader scan failed: " + ex.Message); }
            // Last resort; when this also fails, finishes are unavailable and SetFinish reports it
            // on screen.
            tuShader = Shader.Find("TU/Metallic");
            if (tuShader == null) Debug.LogError("[ReforgedRedux] TU/Metallic shader NOT FOUND - finishes disabled. Is TexturesUnlimited installed?");
            return tuShader;
        }

        // the shader to actually put on finished parts: Deferred's replacement for TU/Metallic when
        // that mod is loaded and offers one, otherwise TexturesUnlimited's own shader.
        static Shader deferredTu;
        static bool deferredTried;
        /// <summary>
        /// Returns null whenever TuShader fails, even if a replacement exists, and otherwise
        /// prefers the replacement. The replacement lookup also runs once: it reads the static
        /// ReplacementShaders dictionary of the first type named ShaderLoader in the first assembly
        /// named Deferred.
        /// </summary>
        private static Shader ActiveTuShader()
        {
            Shader tu = TuShader();
            if (tu == null) return null;
            if (deferredTried) return deferredTu != null ? deferredTu : tu;
            deferredTried = true;
            try
            {
                foreach (var la in AssemblyLoader.loadedAssemblies)
                {
                    if (la.assembly == null || la.assembly.GetName().Name != "Deferred") continue;
                    foreach (var t in la.assembly.GetTypes())
                    {
                        if (t.Name != "ShaderLoader") continue;
                        var p = t.GetProperty("ReplacementShaders", BindingFlags.Public | BindingFlags.Static);
                        if (p == null) continue;
                        var dict = p.GetValue(null, null) as System.Collections.IDictionary;
                        if (dict != null && dict.Contains("TU/Metallic"))
                        {
                            deferredTu = dict["TU/Metallic"] as Shader;
                            if (deferredTu != null) Debug.Log("[ReforgedRedux] using Deferred's replacement TU/Metallic shader");
                        }
                        // After the first ShaderLoader type the type search stops, whether or not
                        // a replacement was found.
                        break;
                    }
                    // Only the first assembly with that name is examined.
                    break;
                }
            }
            catch (Exception ex) { Debug.LogWarning("[ReforgedRedux] Deferred lookup failed: " + ex.Message); }
            return deferredTu != null ? deferredTu : tu;
        }

        /// <summary>
        /// One fill texture per RGBA combination, keyed as "r,g,b,a" (for example "0,0,0,255"),
        /// shared by every material that needs it and kept for the session.
        /// </summary>
        static readonly Dictionary<string, Texture2D> fillTex = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Builds a 2x2 RGBA32 texture without mipmaps in one colour; Apply(false, false) uploads
        /// it and leaves it readable. A cached entry whose texture was destroyed compares equal to
        /// null and is rebuilt.
        /// </summary>
        private static Texture2D FillTexture(byte r, byte g, byte b, byte a)
        {
            string key = r + "," + g + "," + b + "," + a;
            Texture2D t;
            if (fillTex.TryGetValue(key, out t) && t != null) return t;
            t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            var col = new Color32(r, g, b, a);
            t.SetPixels32(new Color32[] { col, col, col, col });
            t.Apply(false, false);
            fillTex[key] = t;
            return t;
        }

        /// <summary>
        /// Fills a slot only when the material has that property and it is empty, so textures the
        /// material already carries are never replaced.
        /// </summary>
        private static void FillSlot(Material m, string slot, byte r, byte g, byte b, byte a)
        {
            if (m.HasProperty(slot) && m.GetTexture(slot) == null) m.SetTexture(slot, FillTexture(r, g, b, a));
        }

        /// <summary>
        /// Gives every texture slot that the finish shader has but the material left empty a flat
        /// 2x2 texture made from the fixed RGBA bytes below.
        /// </summary>
        private static void FillEmptyTuSlots(Material m)
        {
            FillSlot(m, "_MainTex", 0, 0, 0, 255);
            FillSlot(m, "_BumpMap", 128, 128, 128, 128);
            FillSlot(m, "_Emissive", 0, 0, 0, 0);
            FillSlot(m, "_MetallicGlossMap", 255, 255, 255, 255);
            FillSlot(m, "_SpecGlossMap", 255, 255, 255, 255);
            FillSlot(m, "_MaskTex", 255, 0, 0, 255);
        }

        // shaders of effects, atmospheres and other mods' visuals, which are never painted
        private static readonly string[] AlienShaders = new string[]
        {
            "waterfall", "particle", "/additive", "smoke", "kerbalfx", "sootstreak", "scatterer",
            "eve/", "eve-", "eve ", "atmosphere", "deferred/", "sunflare", "sunspot", "kopernicus",
            "parallax", "/rings", "flare", "planetshine", "singularity", "firefly"
        };

        // renderer names which are never painted
        private static readonly string[] SkipNames = new string[] { "flag", "window", "glass", "canopy", "overlay" };

        /// <summary>
        /// Returns true for renderers that must not be painted. In order: anything other than a
        /// mesh or skinned mesh renderer, bounds whose diagonal is NaN, infinite or over 2000 (a
        /// 2500-unit diagonal is skipped), anything under a Camera, anything carrying a Light,
        /// listed shader names, and listed renderer names.
        /// </summary>
        internal static bool SkipRenderer(Renderer r)
        {
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) return true;
            float sz = r.bounds.size.magnitude;
            if (float.IsNaN(sz) || float.IsInfinity(sz) || sz > 2000f) return true;
            if (r.GetComponentInParent<Camera>() != null) return true;
            if (r.GetComponent<Light>() != null) return true;
            // Only the first shared material's shader is checked against the lists; the other
            // slots are not probed.
            Material probe = r.sharedMaterial;
            if (probe != null && probe.shader != null)
            {
                string shn = probe.shader.name.ToLowerInvariant();
                if (shn.Contains("depthmask")) return true;
                for (int k = 0; k < AlienShaders.Length; k++) if (shn.Contains(AlienShaders[k])) return true;
            }
            // Plain substring match on the lowercased name, so "MainWindowFrame" contains "window"
            // and is skipped.
            string rn = r.name.ToLowerInvariant();
            for (int k = 0; k < SkipNames.Length; k++) if (rn.Contains(SkipNames[k])) return true;
            return false;
        }

        // TexturesUnlimited's loader ships this helper, so use it if it is there, fall back if not.
        static MethodInfo tuIsTransparent;
        static bool tuIsTransparentTried;
        /// <summary>
        /// Asks the loader's isTransparentMaterial helper first when it exists. A true answer
        /// returns at once; a false one still runs the local checks: render queue 2900 or higher,
        /// or a shader name containing one of the listed words. If the helper ever throws, it is
        /// dropped for the rest of the session.
        /// </summary>
        private static bool IsGlass(Material m)
        {
            if (!tuIsTransparentTried)
            {
                tuIsTransparentTried = true;
                try
                {
                    foreach (var la in AssemblyLoader.loadedAssemblies)
                    {
                        if (la.assembly == null) continue;
                        var t = la.assembly.GetType("KSPShaderTools.TexturesUnlimitedLoader", false);
                        if (t == null) continue;
                        tuIsTransparent = t.GetMethod("isTransparentMaterial", BindingFlags.Public | BindingFlags.Static);
                        break;
                    }
                }
                catch { }
            }
            if (tuIsTransparent != null)
            {
                try { if ((bool)tuIsTransparent.Invoke(null, new object[] { m })) return true; } catch { tuIsTransparent = null; }
            }
            if (m.renderQueue >= 2900) return true;
            var sh = m.shader;
            if (sh != null)
            {
                string shn = sh.name.ToLowerInvariant();
                if (shn.Contains("transparent") || shn.Contains("translucent") || shn.Contains("glass") ||
                    shn.Contains("/alpha/") || shn.Contains("cutoff") || shn.Contains("unlit")) return true;
            }
            return false;
        }

        /// <summary>
        /// Worked out once in OnStart; Rebuild does nothing at all for an excluded part.
        /// </summary>
        bool excludedPart;
        /// <summary>
        /// A part with one of the named propeller modules is always excluded. An engine or robotic
        /// rotor part is excluded only when one of its renderers, inactive ones included, has
        /// "blur" in its name; other parts are never excluded.
        /// </summary>
        private bool ExcludedPart()
        {
            int i;
            for (i = 0; i < part.Modules.Count; i++)
            {
                string n = part.Modules[i].moduleName;
                if (n == "FSengineBladed" || n.StartsWith("FSpropeller")) return true;
            }
            bool engine = false;
            for (i = 0; i < part.Modules.Count; i++) if (part.Modules[i].moduleName.StartsWith("ModuleEngines") || part.Modules[i].moduleName == "ModuleRoboticServoRotor") { engine = true; break; }
            if (!engine) return false;
            Renderer[] rs = part.GetComponentsInChildren<Renderer>(true);
            for (i = 0; i < rs.Length; i++) if (rs[i] != null && rs[i].name.ToLowerInvariant().Contains("blur")) return true;
            return false;
        }

        /// <summary>
        /// Builds the slash-separated path from just below root down to t; for example, t "hull"
        /// under "body" under "model" under root gives "model/body/hull". The root's own name is
        /// left out, and if root is not an ancestor the walk goes up to the scene root.
        /// </summary>
        internal static string RelPath(Transform t, Transform root)
        {
            string p = t.name;
            Transform cur = t.parent;
            while (cur != null && cur != root) { p = cur.name + "/" + p; cur = cur.parent; }
            return p;
        }

        /// <summary>
        /// Finds the renderer at the same relative path in the part prefab, or else the first
        /// prefab renderer with the same name, and returns its shared materials; any missing link
        /// or exception gives null.
        /// </summary>
        private Material[] PrefabMats(Renderer r)
        {
            try
            {
                if (part == null || part.partInfo == null || part.partInfo.partPrefab == null || r == null) return null;
                Transform pt = part.partInfo.partPrefab.transform;
                Transform node = pt.Find(RelPath(r.transform, part.transform));
                Renderer pr = (node != null) ? node.GetComponent<Renderer>() : null;
                if (pr == null)
                {
                    Renderer[] all = part.partInfo.partPrefab.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].name == r.name) { pr = all[i]; break; }
                }
                return pr != null ? pr.sharedMaterials : null;
            }
            catch { return null; }
        }

        // the prefab's own mesh on a renderer, so a split always rebuilds from the true geometry rather
        // than from whatever an earlier split left on the part
        private Mesh PrefabMesh(Renderer r)
        {
            try
            {
                if (part == null || part.partInfo == null || part.partInfo.partPrefab == null || r == null) return null;
                Transform pt = part.partInfo.partPrefab.transform;
                Transform node = pt.Find(RelPath(r.transform, part.transform));
                // Same lookup as PrefabMats, but for the prefab's MeshFilter: relative path first,
                // then the first MeshFilter sharing the renderer's name.
                MeshFilter mf = (node != null) ? node.GetComponent<MeshFilter>() : null;
                if (mf == null)
                {
                    MeshFilter[] all = part.partInfo.partPrefab.GetComponentsInChildren<MeshFilter>(true);
                    for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].name == r.name) { mf = all[i]; break; }
                }
                return mf != null ? mf.sharedMesh : null;
            }
            catch { return null; }
        }

        // the part's own renderers under its model: internals, anything parented to a camera and
        // anything belonging to another part are left out
        List<Renderer> OwnRenderers()
        {
            List<Renderer> own = new List<Renderer>();
            if (part == null) return own;
            // Renderers under the internal model are left out even when they sit inside the part's
            // model.
            Transform intRoot = part.internalModel != null ? part.internalModel.transform : null;
            // The search covers the "model" child when there is one, and otherwise the whole part
            // transform.
            Transform scope = part.transform.Find("model");
            if (scope == null) scope = part.transform;
            Renderer[] ars = scope.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < ars.Length; i++)
            {
                if (ars[i] == null) continue;
                if (SkipRenderer(ars[i])) continue;
                if (intRoot != null && ars[i].transform.IsChildOf(intRoot)) continue;
                if (ars[i].GetComponentInParent<Camera>() != null) continue;
                // A renderer whose nearest Part is another part, such as a child part attached
                // under this transform, belongs to that part and is skipped.
                Part owner = ars[i].GetComponentInParent<Part>();
                if (owner != null && owner != part) continue;
                own.Add(ars[i]);
            }
            return own;
        }

        /// <summary>
        /// Registers the module for SweepCaches, works out exclusion once, and marks the part as a
        /// fairing when any module name contains "Fairing" in any case. The polling coroutine only
        /// runs in the editor.
        /// </summary>
        public override void OnStart(StartState state)
        {
            liveModules.Add(this);
            excludedPart = ExcludedPart();
            isFairing = false;
            for (int i = 0; i < part.Modules.Count; i++)
                if (part.Modules[i].moduleName.IndexOf("Fairing", StringComparison.OrdinalIgnoreCase) >= 0) { isFairing = true; break; }
            if (isFairing && HighLogic.LoadedSceneIsEditor) StartCoroutine(FairingWatch());
        }

        // a fairing rebuilds its own renderers in the editor without any event, so its renderer count
        // is polled and the paint rebuilt whenever that count changes.
        private bool isFairing;
        /// <summary>
        /// Starts at -1 so the first poll after start rebuilds an active fairing.
        /// </summary>
        private int lastRenderCount = -1;
        /// <summary>
        /// Counts every renderer under "model", inactive ones included and without the SkipRenderer
        /// filter, so any rebuild of the fairing changes it.
        /// </summary>
        private int ModelRenderCount()
        {
            Transform m = part != null ? part.transform.Find("model") : null;
            return m != null ? m.GetComponentsInChildren<Renderer>(true).Length : 0;
        }

        /// <summary>
        /// Polls every 0.3 s for as long as the part exists. Both rebuild paths store the current
        /// count in lastRenderCount when they finish, so only a later change in the count starts
        /// another rebuild.
        /// </summary>
        private System.Collections.IEnumerator FairingWatch()
        {
            while (part != null)
            {
                yield return new WaitForSeconds(0.3f);
                if (Active && ModelRenderCount() != lastRenderCount) Rebuild();
            }
        }

        /// <summary>
        /// Active paint is either queued for PumpLoadQueue or rebuilt at once; the heat buff is
        /// updated whether or not anything is painted.
        /// </summary>
        public override void OnStartFinished(StartState state)
        {
            if (Active)
            {
                if (DeferLoadBakes) EnqueueLoadBake(this);
                else Rebuild();
            }
            UpdateHeatBuff();
        }

        /// <summary>
        /// Unregisters the module and destroys every material and mesh it created, pristine copies
        /// included.
        /// </summary>
        void OnDestroy()
        {
            liveModules.Remove(this);
            for (int i = 0; i < created.Count; i++) if (created[i] != null) Destroy(created[i]);
            created.Clear();
            foreach (var kv in pristine) { for (int i = 0; i < kv.Value.Length; i++) if (kv.Value[i] != null) Destroy(kv.Value[i]); }
            pristine.Clear();
            for (int i = 0; i < splitMeshes.Count; i++) if (splitMeshes[i] != null) Destroy(splitMeshes[i]);
            splitMeshes.Clear();
        }

        /// <summary>
        /// When true, paint loaded with a part is queued instead of rebuilt during start-up.
        /// </summary>
        internal static bool DeferLoadBakes = true;
        static readonly Queue<ModuleReforged> loadQueue = new Queue<ModuleReforged>();

        private static void EnqueueLoadBake(ModuleReforged m) { if (m != null) loadQueue.Enqueue(m); }
        public static void ClearLoadQueue() { loadQueue.Clear(); }

        // bake one queued part per call; reports whether one was baked. Dead or inactive entries are skipped.
        public static bool PumpLoadQueue()
        {
            while (loadQueue.Count > 0)
            {
                ModuleReforged m = loadQueue.Dequeue();
                if (m == null || m.part == null || !m.Active) continue;
                try { m.Rebuild(); } catch (Exception e) { Debug.LogError("[ReforgedRedux] deferred paint failed: " + e.Message); }
                return true;
            }
            return false;
        }

        // keep the shared texture caches bounded by what is actually still in use.
        private static void SweepCaches()
        {
            // Modules destroyed without OnDestroy compare equal to null in Unity and are removed
            // here first.
            liveModules.RemoveWhere(mm => mm == null);
            HashSet<int> used = new HashSet<int>();
            foreach (ModuleReforged m in liveModules)
            {
                if (m == null) continue;
                // Walks the renderers each module has snapshotted but reads their current
                // sharedMaterials, so the painted and baked textures now on screen count as used.
                // Only main, normal and metallic-gloss textures are collected.
                foreach (var kv in m.pristine)
                {
                    Renderer r = kv.Key;
                    if (r == null) continue;
                    foreach (Material pm in r.sharedMaterials)
                    {
                        if (pm == null) continue;
                        Texture mt = pm.HasProperty(IdMainTex) ? pm.GetTexture(IdMainTex) : null;
                        if (mt != null) used.Add(mt.GetInstanceID());
                        Texture bt = pm.HasProperty(IdBumpMap) ? pm.GetTexture(IdBumpMap) : null;
                        if (bt != null) used.Add(bt.GetInstanceID());
                        Texture gm = pm.HasProperty(IdMetalGloss) ? pm.GetTexture(IdMetalGloss) : null;
                        if (gm != null) used.Add(gm.GetInstanceID());
                    }
                }
            }
            // Textures are matched by instance ID; WeatherCache decides what to drop from that
            // set.
            WeatherCache.EvictExcept(used);
        }

        /// <summary>
        /// Order matters here. The original shared arrays go back on the renderers before the
        /// module's copies are destroyed, so no renderer is left pointing at a destroyed material.
        /// Clearing pristine and origShared makes the next paint take a fresh snapshot, and the
        /// variant is re-run last so it can lay its own materials over the restored ones.
        /// </summary>
        private void RestoreOriginals()
        {
            foreach (var kv in origShared)
            {
                var r = kv.Key; var orig = kv.Value;
                if (r != null && orig != null) r.sharedMaterials = orig;
            }
            for (int i = 0; i < created.Count; i++) if (created[i] != null) Destroy(created[i]);
            created.Clear();
            foreach (var kv in pristine) { for (int i = 0; i < kv.Value.Length; i++) if (kv.Value[i] != null) Destroy(kv.Value[i]); }
            pristine.Clear();
            origShared.Clear();
            RestoreMeshesToOriginal();
            origMesh.Clear();
            ReapplyVariant();
        }

        // re-run the part's own variant switch so the variant's materials are put back on the part
        private void ReapplyVariant()
        {
            try
            {
                // Switching to another variant and back makes SetVariant apply the current one
                // again; with variants A and B and A selected, it sets B and then A. With one
                // variant, only SetVariant(cur) runs.
                var mpv = part.FindModuleImplementing<ModulePartVariants>();
                if (mpv == null || mpv.SelectedVariant == null || string.IsNullOrEmpty(mpv.SelectedVariant.Name)) return;
                string cur = mpv.SelectedVariant.Name;
                var list = mpv.variantList;
                if (list != null && list.Count > 1)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] != null && list[i].Name != cur) { mpv.SetVariant(list[i].Name); break; }
                    }
                }
                mpv.SetVariant(cur);
            }
            catch (Exception e) { Debug.LogWarning("[ReforgedRedux] variant reapply failed: " + e.Message); }
        }

        // re-route every layer of a weather stack to the WHOLE part; where the zone lands is decided
        // by the zone's own region, not by the layer.
        private static string StripPlaces(string stack)
        {
            // Example: "soot:top:40;rust:left:20:x" becomes "soot:whole:40;rust:whole:20". Any
            // field after the third is dropped, and layers with fewer than three fields are kept
            // as they are.
            if (string.IsNullOrEmpty(stack)) return stack;
            string[] layers = stack.Split(';');
            for (int i = 0; i < layers.Length; i++)
            {
                string[] f = layers[i].Split(':');
                if (f.Length >= 3) layers[i] = f[0] + ":whole:" + f[2];
            }
            return string.Join(";", layers);
        }

        // put every split renderer back on its original mesh and drop the split copies
        private void RestoreMeshesToOriginal()
        {
            // origMesh itself is kept, so the next split still starts from the same source mesh.
            foreach (var kv in origMesh)
            {
                var r = kv.Key; var m = kv.Value;
                if (r == null || m == null) continue;
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null) mf.sharedMesh = m;
            }
            for (int i = 0; i < splitMeshes.Count; i++) if (splitMeshes[i] != null) Destroy(splitMeshes[i]);
            splitMeshes.Clear();
        }

        /// <summary>
        /// Projects every vertex of every readable mesh into world space and onto wdir to get the
        /// lowest and highest value; vertices at world heights 0 to 2 with wdir up give lo = 0 and
        /// hi = 2. Unreadable meshes are skipped, and with none readable lo and hi stay at
        /// float.MaxValue and float.MinValue.
        /// </summary>
        private void RegionExtent(List<Renderer> rs, Vector3 wdir, out float lo, out float hi)
        {
            lo = float.MaxValue; hi = float.MinValue;
            for (int i = 0; i < rs.Count; i++)
            {
                var mf = rs[i].GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                var vs = mf.sharedMesh.vertices;
                var rt = rs[i].transform;
                for (int v = 0; v < vs.Length; v++)
                {
                    float f = Vector3.Dot(rt.TransformPoint(vs[v]), wdir);
                    if (f < lo) lo = f; if (f > hi) hi = f;
                }
            }
        }

        /// <summary>
        /// Copies the mesh into growable lists so ClipSoup can append cut vertices. Normals,
        /// tangents and UVs are kept only when their count matches the vertex count; otherwise they
        /// stay null and ClipSoup skips them.
        /// </summary>
        internal static void MeshToLists(Mesh m, out List<Vector3> V, out List<Vector3> N, out List<Vector4> T, out List<Vector2> U, out List<int> tris)
        {
            var va = m.vertices;
            V = new List<Vector3>(va);
            N = null; T = null; U = null;
            var na = m.normals; if (na != null && na.Length == va.Length) N = new List<Vector3>(na);
            var ta = m.tangents; if (ta != null && ta.Length == va.Length) T = new List<Vector4>(ta);
            var ua = m.uv; if (ua != null && ua.Length == va.Length) U = new List<Vector2>(ua);
            tris = new List<int>(m.triangles);
        }

        // split a triangle list along the plane dot(world point, wdir) == cw into the kept side and the
        // dropped side, adding interpolated vertices where a triangle is cut
        internal static void ClipSoup(List<Vector3> V, List<Vector3> N, List<Vector4> T, List<Vector2> U,
                                      Transform rt, Vector3 wdir, float cw, List<int> inTris, List<int> keep, List<int> drop)
        {
            // Each triangle is walked edge by edge: a corner at signed distance 0 or more joins
            // the kept polygon, otherwise the dropped one. Each edge that crosses the plane adds
            // one interpolated vertex to both polygons, and each polygon is then fanned into
            // triangles in the same winding.
            keep.Clear(); drop.Clear();
            var kpoly = new List<int>(4);
            var dpoly = new List<int>(4);
            int[] idx = new int[3];
            float[] dist = new float[3];
            for (int t = 0; t + 2 < inTris.Count; t += 3)
            {
                idx[0] = inTris[t]; idx[1] = inTris[t + 1]; idx[2] = inTris[t + 2];
                // Distances are taken in world space while new vertices are interpolated in local
                // space; because the transform is affine, the same fraction f lands on the plane
                // in both.
                for (int c = 0; c < 3; c++) dist[c] = Vector3.Dot(rt.TransformPoint(V[idx[c]]), wdir) - cw;
                kpoly.Clear(); dpoly.Clear();
                for (int c = 0; c < 3; c++)
                {
                    int a = idx[c], b = idx[(c + 1) % 3];
                    float da = dist[c], db = dist[(c + 1) % 3];
                    if (da >= 0f) kpoly.Add(a); else dpoly.Add(a);
                    // Example: distances 1, -1, -1. Edge 0-1 is cut at f = 1 / (1 + 1) = 0.5 and
                    // edge 2-0 at f = -1 / (-1 - 1) = 0.5, giving a kept polygon of corner 0 and
                    // the two cut points (one triangle) and a dropped quad of two triangles.
                    if ((da >= 0f) != (db >= 0f))
                    {
                        float f = da / (da - db);
                        // Cut points are not shared between neighbouring triangles, so each
                        // crossing appends its own vertex and the lists grow with every clip.
                        int ni = V.Count;
                        V.Add(Vector3.Lerp(V[a], V[b], f));
                        if (N != null) N.Add(Vector3.Lerp(N[a], N[b], f).normalized);
                        if (T != null) T.Add(Vector4.Lerp(T[a], T[b], f));
                        if (U != null) U.Add(Vector2.Lerp(U[a], U[b], f));
                        kpoly.Add(ni); dpoly.Add(ni);
                    }
                }
                for (int k = 1; k + 1 < kpoly.Count; k++) { keep.Add(kpoly[0]); keep.Add(kpoly[k]); keep.Add(kpoly[k + 1]); }
                for (int k = 1; k + 1 < dpoly.Count; k++) { drop.Add(dpoly[0]); drop.Add(dpoly[k]); drop.Add(dpoly[k + 1]); }
            }
        }

        // turn the renderer into a two-submesh hull: head (at the split) and the clipped shadow
        // copy, each with its own material. Returns false to fall back to one whole-part zone.
        private bool AssignRegionSplit(Renderer r, Material[] work, Material[] pris, bool geom,
                                       Vector3 wdir, float cw, Vector3 upDir, float cwHeight, bool useHeight, int target)
        {
            // Returns false so the caller paints the whole renderer when no usable region was
            // found, when target is 2, when the renderer has more than one material slot, or when
            // the source mesh is unreadable or has several submeshes.
            if (!geom || target == 2) return false;
            if (work.Length != 1 || pris.Length != 1 || pris[0] == null) return false;
            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return false;
            // The first split of a renderer records its source mesh, preferring the prefab's, so
            // later splits never start from a mesh this module made.
            if (!origMesh.ContainsKey(r))
            {
                Mesh pm = PrefabMesh(r);
                origMesh[r] = (pm != null) ? pm : mf.sharedMesh;
            }
            Mesh src = origMesh[r];
            if (src == null || !src.isReadable || src.subMeshCount != 1) return false;
            try
            {
                List<Vector3> V, N; List<Vector4> T; List<Vector2> U; List<int> tris;
                MeshToLists(src, out V, out N, out T, out U, out tris);
                var keep = new List<int>();
                var drop = new List<int>();
                ClipSoup(V, N, T, U, r.transform, wdir, cw, tris, keep, drop);
                // Horizontal/Height region: also keep only the part of the remainder
                // below the split height along the part's up axis.
                List<int> inside, outside;
                if (useHeight)
                {
                    var keepH = new List<int>(); var dropH = new List<int>();
                    // Negating both the axis and the height keeps the side where dot(p, up) is at
                    // most cwHeight: the distance becomes cwHeight - dot(p, up). With cwHeight =
                    // 1, a point at height 0.4 is kept and one at 1.6 goes to the outside.
                    ClipSoup(V, N, T, U, r.transform, -upDir, -cwHeight, keep, keepH, dropH);
                    inside = keepH;
                    // Triangles above the height cut join the ones dropped by the first plane, so
                    // the painted head is the piece that is both past the cut and below the
                    // height.
                    outside = drop; outside.AddRange(dropH);
                }
                else
                {
                    inside = keep; outside = drop;
                }
                // When everything falls on one side there is nothing to split, and the renderer is
                // painted whole instead.
                if (inside.Count == 0 || outside.Count == 0) return false;
                Mesh nm = new Mesh();
                // A 16-bit index buffer cannot address more than 65535 vertices, so larger meshes
                // switch to 32-bit indices.
                if (V.Count > 65000) nm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                nm.vertices = V.ToArray();
                if (N != null) nm.normals = N.ToArray();
                if (T != null) nm.tangents = T.ToArray();
                if (U != null) nm.uv = U.ToArray();
                nm.subMeshCount = 2;
                nm.SetTriangles(inside, 0);
                nm.SetTriangles(outside, 1);
                nm.RecalculateBounds();
                mf.sharedMesh = nm;
                splitMeshes.Add(nm);
                // The other submesh gets a plain copy of the pristine material. Target 1 swaps the
                // order, so the paint lands on the side outside the region.
                Material stock = new Material(pris[0]);
                created.Add(stock);
                r.materials = (target != 1) ? new Material[] { work[0], stock } : new Material[] { stock, work[0] };
                return true;
            }
            catch (Exception ex) { Debug.LogWarning("[ReforgedRedux] region split failed: " + ex.Message); return false; }
        }

        // switch the material to the finish shader, keeping its render queue and putting its own colour
        // and normal textures straight back, fill the slots the finish shader needs but the material
        // left empty, then set metal and smoothness.
        private void ApplyFinish(Material m, Shader tu)
        {
            ApplyFinish(m, tu, rdxMetal, rdxSmooth);
        }

        /// <summary>
        /// The render queue is saved and written back so the material keeps drawing in the same
        /// queue after the shader change. The main and normal textures are set again explicitly so
        /// they stay on the material under the new shader.
        /// </summary>
        private void ApplyFinish(Material m, Shader tu, float metal, float smooth)
        {
            Texture keepMain = m.HasProperty(IdMainTex) ? m.GetTexture(IdMainTex) : null;
            Texture keepBump = m.HasProperty(IdBumpMap) ? m.GetTexture(IdBumpMap) : null;
            int q = m.renderQueue;
            m.shader = tu;
            m.renderQueue = q;
            if (keepMain != null) m.SetTexture(IdMainTex, keepMain);
            if (keepBump != null) m.SetTexture(IdBumpMap, keepBump);
            FillEmptyTuSlots(m);
            m.SetFloat(IdMetal, metal);
            m.SetFloat(IdSmooth, smooth);
        }

        /// <summary>
        /// Does nothing without a part or for an excluded part; unpainted parts are restored, and
        /// after painting the texture caches are swept when WeatherCache asks for it.
        /// </summary>
        public void Rebuild()
        {
            if (part == null || excludedPart) return;
            if (!Active) { RestoreOriginals(); return; }
            RebuildInner();
            if (WeatherCache.NeedSweep()) SweepCaches();
        }

        private void RebuildInner()
        {
            // Stored zones, or an editing region with a fade width, send the rebuild through
            // RebuildMulti; otherwise only the rdx* fields are painted here.
            List<Zone> extras = ParseZones(rdxZones);
            // a region with a fade width goes through the multi-zone path, which is the one that can fade it in
            bool faded = false;
            if (extras.Count == 0)
            {
                Vector3 _a; float _lo, fade, _f;
                if (WeatherCache.RegionAxisDir(rdxRegion, out _a, out _lo, out fade, out _f))
                    faded = fade > 0.001f;
            }
            if (extras.Count > 0 || faded) { RebuildMulti(extras); return; }
            List<Renderer> rs = OwnRenderers();
            Shader tu = rdxFinish ? ActiveTuShader() : null;
            Color colTint = new Color(rdxR, rdxG, rdxB);

            string region = rdxRegion;
            // For "pick|model/body#1" the key is "model/body#1", which is matched against each
            // slot's path plus '#' plus slot index.
            bool pick = region != null && region.StartsWith("pick|");
            string pickKey = pick ? region.Substring(5) : null;

            // any named region other than a picked material splits the hull along a plane
            bool regional = !string.IsNullOrEmpty(region) && region != "whole" && !pick;
            // Weather layers cover the whole material here, and the region decides where the paint
            // goes.
            string stack = StripPlaces(rdxStack);

            // Putting the original meshes back first means the extent scan and any split below
            // start from true geometry, and the split meshes of the previous pass are destroyed.
            RestoreMeshesToOriginal();
            Vector3 wdir = Vector3.up; float cw = 0f;
            Vector3 upDir = part.transform.up; float cwHeight = 0f; bool useHeight = false;
            if (regional)
            {
                Vector3 rel; float cut, fade, hcut;
                if (WeatherCache.RegionAxisDir(region, out rel, out cut, out fade, out hcut))
                {
                    // The region's direction is in part space and is turned into a world direction
                    // to match the world-space vertex projections.
                    wdir = part.transform.TransformDirection(rel).normalized;
                    float lo, hi; RegionExtent(rs, wdir, out lo, out hi);
                    // The region's fraction is turned into a world position along wdir. For
                    // example, an extent of -1..3 with cut = 0.25 gives cw = -1 + 0.25 * 4 = 0.
                    cw = lo + cut * (hi - lo);
                    // A height fraction below 1 adds a second cut along the part's up axis. With
                    // an up extent of 0..2 and hcut = 0.5, cwHeight = 1.
                    if (hcut < 0.999f) { float hlo, hhi; RegionExtent(rs, upDir, out hlo, out hhi); cwHeight = hlo + hcut * (hhi - hlo); useHeight = true; }
                }
                else regional = false;
            }

            // The previous materials stay alive until every renderer has its new array, and are
            // destroyed only at the end.
            List<Material> oldCreated = new List<Material>(created);
            created.Clear();
            for (int ri = 0; ri < rs.Count; ri++)
            {
                var r = rs[ri];
                Material[] pris = EnsurePristine(r);
                Material[] mats = new Material[pris.Length];
                for (int i = 0; i < pris.Length; i++)
                {
                    if (pris[i] == null) { mats[i] = null; continue; }
                    Material m = new Material(pris[i]);
                    created.Add(m);
                    // Glass keeps its plain copy unless the part is a fairing, in which case every
                    // material is painted.
                    bool glass = IsGlass(m) && !isFairing;
                    bool apply = true;
                    if (pick)
                    {
                        bool hit = (RelPath(r.transform, part.transform) + "#" + i) == pickKey;
                        // Example with key "model/body#0": shineSpot 0 paints only slot 0 of that
                        // renderer, 1 paints every slot except it, and 2 paints every slot.
                        apply = rdxShineSpot == 2 || ((rdxShineSpot == 1) ? !hit : hit);
                    }
                    if (!glass && apply)
                    {
                        if (rdxFinish && tu != null) ApplyFinish(m, tu);

                        // When the main texture has areas WeatherCache reports as shiny and the
                        // keep-shiny switch is on, tint and weather are baked into the texture
                        // through MaskWindows instead of the colour property.
                        if (rdxKeepShiny && (rdxColored || WeatherOn) && m.HasProperty(IdMainTex) && WeatherCache.HasShiny(m.GetTexture(IdMainTex)))
                        {
                            Texture tex = m.GetTexture(IdMainTex);
                            if (tex != null)
                            {
                                Texture bump = m.HasProperty(IdBumpMap) ? m.GetTexture(IdBumpMap) : null;
                                Texture recol = tex;
                                if (WeatherOn)
                                {
                                    Texture newBump;
                                    Texture b = WeatherCache.Baked(tex, bump, stack, part, rdxScale, out newBump);
                                    if (b != null) recol = b;
                                    if (newBump != null && m.HasProperty(IdBumpMap))
                                    {
                                        var fixedBump = WeatherCache.MaskWindowsBump(newBump, bump, tex);
                                        m.SetTexture(IdBumpMap, fixedBump != null ? fixedBump : newBump);
                                    }
                                }
                                Texture windows = WeatherCache.MaskWindows(recol, tex, rdxColored, colTint);
                                if (windows != null) m.SetTexture(IdMainTex, windows);
                            }
                        }
                        else
                        {
                            // Otherwise the tint goes on the colour property and weather is baked
                            // straight into the main and normal textures.
                            if (rdxColored && m.HasProperty(IdColor)) m.SetColor(IdColor, colTint);
                            if (WeatherOn && m.HasProperty(IdMainTex))
                            {
                                Texture tex = m.GetTexture(IdMainTex);
                                if (tex != null)
                                {
                                    Texture bump = m.HasProperty(IdBumpMap) ? m.GetTexture(IdBumpMap) : null;
                                    Texture newBump; Texture b = WeatherCache.Baked(tex, bump, stack, part, rdxScale, out newBump);
                                    if (b != null) m.SetTexture(IdMainTex, b);
                                    if (newBump != null && m.HasProperty(IdBumpMap)) m.SetTexture(IdBumpMap, newBump);
                                }
                            }
                        }
                    }
                    mats[i] = m;
                }
                // The renderer gets the whole array unless the plane split succeeds, in which case
                // the split has assigned its own two materials.
                if (!AssignRegionSplit(r, mats, pris, regional, wdir, cw, upDir, cwHeight, useHeight, rdxShineSpot)) r.materials = mats;
            }
            for (int i = 0; i < oldCreated.Count; i++) if (oldCreated[i] != null) Destroy(oldCreated[i]);
            // Records the count so FairingWatch does not start another rebuild for this same
            // state.
            if (isFairing) lastRenderCount = ModelRenderCount();
        }

        /// <summary>
        /// Invariant culture keeps "0.5" readable whatever the locale; a failed parse in FP gives
        /// 0.
        /// </summary>
        private static string FS(float f) { return f.ToString(CultureInfo.InvariantCulture); }
        private static float FP(string x) { float f; float.TryParse(x, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out f); return f; }

        // (de)serialisation of the multi-zone layout, kept in its own string field
        private static string SerZones(List<Zone> zs)
        {
            // Example: region "base", finish on, metal 0.5, smooth 0.8, no tint, white, shineSpot
            // 0, scale 1, stack "soot:whole:40" becomes
            // "base~1~0.5~0.8~0~1~1~1~0~1~soot:whole:40". A null or empty list gives "".
            if (zs == null || zs.Count == 0) return "";
            var b = new System.Text.StringBuilder();
            for (int i = 0; i < zs.Count; i++)
            {
                if (i > 0) b.Append('^');
                var z = zs[i];
                b.Append(z.region).Append('~').Append(z.finish ? '1' : '0').Append('~').Append(FS(z.metal)).Append('~')
                 .Append(FS(z.smooth)).Append('~').Append(z.colored ? '1' : '0').Append('~').Append(FS(z.r)).Append('~')
                 .Append(FS(z.g)).Append('~').Append(FS(z.b)).Append('~').Append(z.shineSpot).Append('~').Append(FS(z.scale)).Append('~')
                 .Append(z.stack ?? "");
            }
            return b.ToString();
        }

        /// <summary>
        /// Entries with fewer than 11 fields are skipped, and fields after the stack are ignored. A
        /// number that fails to parse comes back as 0, so a broken scale field gives a scale of 0.
        /// </summary>
        private static List<Zone> ParseZones(string str)
        {
            var zs = new List<Zone>();
            if (string.IsNullOrEmpty(str)) return zs;
            string[] zp = str.Split('^');
            for (int i = 0; i < zp.Length; i++)
            {
                string[] f = zp[i].Split(new char[] { '~' });
                if (f.Length < 11) continue;
                Zone z = new Zone();
                z.region = f[0];
                z.finish = f[1] == "1";
                z.metal = FP(f[2]);
                z.smooth = FP(f[3]);
                z.colored = f[4] == "1";
                z.r = FP(f[5]); z.g = FP(f[6]); z.b = FP(f[7]);
                int.TryParse(f[8], out z.shineSpot);
                z.scale = FP(f[9]);
                z.stack = f[10];
                zs.Add(z);
            }
            return zs;
        }

        // the zone currently being edited is the rdx* fields; mirror it into a Zone so it
        // can be collected with the stored zones when materialising
        private Zone ActiveZone()
        {
            // An empty region becomes "whole" and a null stack becomes "", so the zone compares
            // and serialises like a stored one.
            return new Zone
            {
                region = string.IsNullOrEmpty(rdxRegion) ? "whole" : rdxRegion,
                finish = rdxFinish, metal = rdxMetal, smooth = rdxSmooth,
                colored = rdxColored, r = rdxR, g = rdxG, b = rdxB,
                stack = rdxStack ?? "", shineSpot = rdxShineSpot, scale = rdxScale
            };
        }

        /// <summary>
        /// Overwrites every editing field, region included, from the zone.
        /// </summary>
        private void LoadZoneIntoFields(Zone z)
        {
            rdxRegion = string.IsNullOrEmpty(z.region) ? "whole" : z.region;
            rdxFinish = z.finish; rdxMetal = z.metal; rdxSmooth = z.smooth;
            rdxColored = z.colored; rdxR = z.r; rdxG = z.g; rdxB = z.b;
            rdxStack = z.stack ?? ""; rdxShineSpot = z.shineSpot; rdxScale = z.scale;
        }

        // Switch the zone being edited WITHOUT touching any paint: look up (or create empty) the zone
        // keyed by the new region, and load it into the editing fields.
        public void SetRegion(string reg)
        {
            // Example: editing a tinted "whole" zone and switching to "gTop" stores the whole zone
            // in rdxZones and loads the stored gTop zone, or a blank one. Nothing is rebuilt, so
            // the screen stays as it was.
            if (string.IsNullOrEmpty(reg)) reg = "whole";
            if (reg == rdxRegion) return;                  // already editing it, nothing to do

            List<Zone> zs = ParseZones(rdxZones);
            Zone act = ActiveZone();
            zs.RemoveAll(zz => zz.region == act.region);   // drop the stale entry for the zone we are leaving
            if (act.HasContent) zs.Add(act);               // keep its paint so clicking back restores it

            Zone target = zs.Find(zz => zz.region == reg);
            // The loaded zone leaves the stored list so it is not kept twice while it is being
            // edited.
            if (target != null) zs.Remove(target); else target = new Zone();
            target.region = reg;
            LoadZoneIntoFields(target);                    // becomes the zone being edited
            rdxZones = SerZones(zs);
        }

        /// <summary>
        /// Takes the snapshot once per renderer. If any live material's main texture is one
        /// WeatherCache baked, the live materials are already painted, so the prefab's materials
        /// are copied instead when the prefab has the same slot count. The pristine copies keep the
        /// live render queue.
        /// </summary>
        private Material[] EnsurePristine(Renderer r)
        {
            Material[] existing;
            if (pristine.TryGetValue(r, out existing)) return existing;

            Material[] inst = r.materials;
            Material[] prefab = PrefabMats(r);
            Material[] shared = r.sharedMaterials;
            bool baked = false;
            for (int i = 0; i < inst.Length; i++)
            {
                var lm = inst[i];
                if (lm == null || !lm.HasProperty(IdMainTex) || !WeatherCache.IsBaked(lm.GetTexture(IdMainTex))) continue;
                baked = true; break;
            }
            bool usePrefab = baked && prefab != null && prefab.Length == inst.Length;

            Material[] pris = new Material[inst.Length];
            Material[] sharedRef = new Material[inst.Length];
            for (int i = 0; i < inst.Length; i++)
            {
                Material src = usePrefab ? prefab[i] : inst[i];
                pris[i] = src != null ? new Material(src) : null;
                int liveQ = inst[i] != null ? inst[i].renderQueue : -1;
                if (pris[i] != null && liveQ != -1) pris[i].renderQueue = liveQ;
                Material orig = usePrefab ? prefab[i] : (i < shared.Length ? shared[i] : null);
                // A prefab material whose queue differs from the live one is copied with the live
                // queue, so restoring it does not move the slot to another queue.
                if (usePrefab && orig != null && liveQ != -1 && orig.renderQueue != liveQ)
                {
                    orig = new Material(orig);
                    orig.renderQueue = liveQ;
                }
                sharedRef[i] = orig;
            }
            origShared[r] = sharedRef;
            pristine[r] = pris;
            return pris;
        }

        // a primary finish / colour zone stacks under a brush / geometric zone: same hull, layered
        private Zone MergeBase(Zone baseZ, Zone z)
        {
            // Example: base tinted red with "soot:whole:40", zone with finish 1/0.8, no tint and
            // "rust:whole:20" gives a finish of 1/0.8, red tint and "soot:whole:40;rust:whole:20".
            // The zone wins wherever it sets something, stacks are joined base first, and a scale
            // of exactly 1 takes the base's scale.
            if (baseZ == null || !baseZ.HasContent) return z;
            Zone m = new Zone();
            m.region = z.region;
            m.finish = z.finish || baseZ.finish;
            if (z.finish) { m.metal = z.metal; m.smooth = z.smooth; }
            else { m.metal = baseZ.metal; m.smooth = baseZ.smooth; }
            if (z.colored) { m.colored = true; m.r = z.r; m.g = z.g; m.b = z.b; }
            else if (baseZ.colored) { m.colored = true; m.r = baseZ.r; m.g = baseZ.g; m.b = baseZ.b; }
            string bs = baseZ.stack ?? "";
            string zs = z.stack ?? "";
            m.stack = bs == "" ? zs : (zs == "" ? bs : bs + ";" + zs);
            m.shineSpot = z.shineSpot;
            m.scale = (z.scale != 1f) ? z.scale : baseZ.scale;
            return m;
        }

        // Wipe EVERY weather layer, on every zone, primary included. The editing zone keeps its
        // layers in rdxStack rather than in rdxZones (ActiveZone mirrors the rdx* fields), so it is
        // cleared on its own; zones left with nothing in them are dropped.
        public void ClearWeatherAll()
        {
            // Changes the fields first, then updates the heat buff and repaints, since tile layers
            // may have been removed.
            rdxStack = "";
            List<Zone> zs = ParseZones(rdxZones);
            for (int i = 0; i < zs.Count; i++) zs[i].stack = "";
            zs.RemoveAll(zz => !zz.HasContent);
            rdxZones = SerZones(zs);
            UpdateHeatBuff();
            Rebuild();
        }

        // bare renderer copy of a pristine material, no baked weather on it
        private Material StockCopy(Material pristineMat)
        {
            // Tracked in created so it is destroyed on the next rebuild like any painted copy.
            var m = new Material(pristineMat);
            created.Add(m);
            return m;
        }

        // bare copy of a pristine material whose main texture is a fresh copy of the stock one;
        // used for the leftover hull next to faded zones
        private Material BlitStock(Material pristineMat)
        {
            var m = new Material(pristineMat);
            created.Add(m);
            if (m.HasProperty(IdMainTex))
            {
                // If WeatherCache.BlitCopy gives nothing back, the material keeps the stock
                // texture.
                var cp = WeatherCache.BlitCopy(m.GetTexture(IdMainTex));
                if (cp != null) m.SetTexture(IdMainTex, cp);
            }
            return m;
        }

        // scale every layer's density percent by s; levels of 5 or less count as 250% (2-5) or 60% (0-1)
        // before scaling, so the scale still changes their look
        private static string ScaleStack(string stack, float s)
        {
            // Example with s = 0.5: level 40 gives 0.4 and becomes 20, level 3 gives 2.5 and
            // becomes 125, and level 1 gives 0.6 and becomes 30; results are clamped to 1..250. A
            // scale of 0.999 or more returns the stack unchanged, and layers whose level is not an
            // integer are left alone.
            if (string.IsNullOrEmpty(stack) || s >= 0.999f) return stack;
            string[] layers = stack.Split(';');
            for (int i = 0; i < layers.Length; i++)
            {
                string[] f = layers[i].Split(':');
                if (f.Length < 3) continue;
                int level;
                if (!int.TryParse(f[2], out level)) continue;
                float baseV = (level <= 5) ? ((level >= 2) ? 2.5f : 0.6f) : (level / 100f);
                int scaled = Mathf.Clamp(Mathf.RoundToInt(s * baseV * 100f), 1, 250);
                f[2] = scaled.ToString();
                layers[i] = string.Join(":", f);
            }
            return string.Join(";", layers);
        }

        private Material BuildZoneMaterial(Material pristineMat, Zone z)
        {
            return BuildZoneMaterial(pristineMat, z, 1f);
        }

        // per-zone colour / finish / weather on a copy of the pristine material. `strength`
        // (0-1) tapers the paint off at a region's rim so zones blend instead of cutting in.
        private Material BuildZoneMaterial(Material pristineMat, Zone z, float strength)
        {
            // Strength scales metal and smoothness (0.8 at strength 0.5 gives 0.4), moves the tint
            // from the material's colour toward the zone colour, and scales the weather levels
            // through ScaleStack. Glass, outside fairings, comes back as a plain copy that is
            // still tracked.
            Material m = new Material(pristineMat);
            created.Add(m);
            if (IsGlass(m) && !isFairing) return m;

            bool zoneWeather = !string.IsNullOrEmpty(z.stack);
            string layersStr = ScaleStack(StripPlaces(z.stack), strength);
            Shader tu = z.finish ? ActiveTuShader() : null;
            if (z.finish && tu != null) ApplyFinish(m, tu, z.metal * strength, z.smooth * strength);
            Color col = z.Col;
            // The keep-shiny switch read here is the module-wide rdxKeepShiny, not a setting of
            // the zone.
            if (rdxKeepShiny && (z.colored || zoneWeather) && m.HasProperty(IdMainTex) && WeatherCache.HasShiny(m.GetTexture(IdMainTex)))
            {
                Texture tex = m.GetTexture(IdMainTex);
                if (tex != null)
                {
                    Texture bump = m.HasProperty(IdBumpMap) ? m.GetTexture(IdBumpMap) : null;
                    Texture recol = tex;
                    if (zoneWeather)
                    {
                        Texture newBump;
                        Texture b = WeatherCache.Baked(tex, bump, layersStr, part, z.scale, out newBump);
                        if (b != null) recol = b;
                        if (newBump != null && m.HasProperty(IdBumpMap))
                        {
                            var fixedBump = WeatherCache.MaskWindowsBump(newBump, bump, tex);
                            m.SetTexture(IdBumpMap, fixedBump != null ? fixedBump : newBump);
                        }
                    }
                    Texture windows = WeatherCache.MaskWindows(recol, tex, z.colored, Color.Lerp(Color.white, col, strength));
                    if (windows != null) m.SetTexture(IdMainTex, windows);
                }
            }
            else
            {
                if (z.colored && m.HasProperty(IdColor)) m.SetColor(IdColor, Color.Lerp(m.GetColor(IdColor), col, strength));
                if (zoneWeather && m.HasProperty(IdMainTex))
                {
                    Texture tex = m.GetTexture(IdMainTex);
                    if (tex != null)
                    {
                        Texture bump = m.HasProperty(IdBumpMap) ? m.GetTexture(IdBumpMap) : null;
                        Texture newBump;
                        Texture b = WeatherCache.Baked(tex, bump, layersStr, part, z.scale, out newBump);
                        if (b != null) m.SetTexture(IdMainTex, b);
                        if (newBump != null && m.HasProperty(IdBumpMap)) m.SetTexture(IdBumpMap, newBump);
                    }
                }
            }
            return m;
        }

        // 6-digit uppercase hex for a colour (RRGGBB), used to name a tint layer
        private static string HexRGB(Color c)
        {
            // Each channel is truncated, not rounded: (1, 0.5, 0) gives 255, 127 and 0, which is
            // "FF7F00".
            return string.Format("{0:X2}{1:X2}{2:X2}", Mathf.Clamp((int)(c.r * 255f), 0, 255), Mathf.Clamp((int)(c.g * 255f), 0, 255), Mathf.Clamp((int)(c.b * 255f), 0, 255));
        }

        // override a layer stack's scope token with a single place, keeping counts/percent already in it
        private static string PlaceStack(string stack, string place)
        {
            // Example: "soot:whole:40;rust:top:20" with place "gTop" becomes
            // "soot:gTop:40;rust:gTop:20". Unlike StripPlaces, fields after the third are kept.
            if (string.IsNullOrEmpty(stack)) return "";
            string[] layers = stack.Split(';');
            for (int i = 0; i < layers.Length; i++)
            {
                string[] f = layers[i].Split(':');
                if (f.Length >= 3) { f[1] = place; layers[i] = string.Join(":", f); }
            }
            return string.Join(";", layers);
        }

        // a fade mask only counts when it has real weight somewhere; when it is all empty the caller
        // bakes without one.
        private static bool MaskUsable(float[] m)
        {
            // Any value above 0.02 makes the mask count; null or an all-low mask makes the caller
            // bake without one.
            if (m == null) return false;
            for (int i = 0; i < m.Length; i++) if (m[i] > 0.02f) return true;
            return false;
        }

        // A zone faded onto a copy of baseMat: tint and weather layers are baked into the main and
        // normal textures through the fade mask, and a finish gets a metallic gloss map from the same mask.
        // A material without a main texture is left as a plain copy.
        private Material BuildSmoothFadeMaterial(Material baseMat, Zone z, float[] customMask)
        {
            Material m = new Material(baseMat);
            created.Add(m);
            if (IsGlass(m) && !isFairing) return m;
            if (!m.HasProperty(IdMainTex)) return m;

            Texture main = m.GetTexture(IdMainTex);
            if (main == null) return m;

            string layers = "";
            // The tint becomes its own layer ahead of the weather, for example
            // "tint#FF0000:gTop:2" for a red zone on region gTop.
            if (z.colored) layers = "tint#" + HexRGB(z.Col) + ":" + z.region + ":2";
            string placed = PlaceStack(z.stack, z.region);
            if (!string.IsNullOrEmpty(placed)) layers = (layers == "") ? placed : layers + ";" + placed;
            if (layers != "")
            {
                Texture bump = m.HasProperty(IdBumpMap) ? m.GetTexture(IdBumpMap) : null, newBump;
                // Both tint and weather go through the optional fade mask in one bake; the caller
                // passes null when MaskUsable rejects the mask.
                Texture b = WeatherCache.Baked(main, bump, layers, part, z.scale, out newBump, customMask);
                Texture recol = (b != null) ? b : main;
                if (rdxKeepShiny && WeatherCache.HasShiny(main))
                {
                    Texture windows = WeatherCache.MaskWindows(recol, main, false, Color.white);
                    if (windows != null) recol = windows;
                }
                m.SetTexture(IdMainTex, recol);
                if (newBump != null && m.HasProperty(IdBumpMap))
                {
                    if (rdxKeepShiny && WeatherCache.HasShiny(main))
                    {
                        var fixedBump = WeatherCache.MaskWindowsBump(newBump, bump, main);
                        m.SetTexture(IdBumpMap, fixedBump != null ? fixedBump : newBump);
                    }
                    else m.SetTexture(IdBumpMap, newBump);
                }
            }

            // The finish comes after the bake; ApplyFinish puts the baked main and normal textures
            // back, so they survive the shader change. The shader's metal and smoothness are set
            // to 1 and the zone's values go into the gloss map from WeatherCache.MetallicMask.
            if (z.finish)
            {
                Shader tu = ActiveTuShader();
                if (tu != null)
                {
                    ApplyFinish(m, tu, 1f, 1f);
                    Texture2D metalMask = WeatherCache.MetallicMask(part, z.region, z.metal, z.smooth, customMask);
                    if (metalMask != null && m.HasProperty(IdMetalGloss)) m.SetTexture(IdMetalGloss, metalMask);
                }
            }
            return m;
        }

        // clip plane, split-head height and fade widths for one region of the hull, in world space; `upDir` is the axis the split height runs along
        private bool ZoneGeom(string region, List<Renderer> rs, out Vector3 wdir, out float cw, Vector3 upDir, out float cwHeight, out bool useHeight, out float fadeAxisW, out float fadeHeightW)
        {
            // Every out value is set before the early return, so a region that does not resolve
            // leaves the defaults: up, cut 0, no height cut and no fade.
            wdir = Vector3.up; cw = 0f; cwHeight = 0f; useHeight = false; fadeAxisW = 0f; fadeHeightW = 0f;
            Vector3 rel; float cut, fade, hcut;
            if (!WeatherCache.RegionAxisDir(region, out rel, out cut, out fade, out hcut)) return false;
            wdir = part.transform.TransformDirection(rel).normalized;
            // the region's fractions are of the part's extent; every scan here runs in WORLD metres,
            // so the fade width is turned into metres as well
            float lo, hi; RegionExtent(rs, wdir, out lo, out hi);
            cw = lo + cut * (hi - lo);
            // The fade fraction is turned into metres over the span from the cut to the far end.
            // For example, fade = 0.5, hi = 3 and cw = 1 give a 1 metre fade. The floor of 0.0001
            // keeps the later division from being by zero.
            fadeAxisW = fade * Mathf.Max(0.0001f, hi - cw);
            if (hcut < 0.999f) {
                float hlo, hhi; RegionExtent(rs, upDir, out hlo, out hhi);
                cwHeight = hlo + hcut * (hhi - hlo); useHeight = true;
                // The height fade runs over the span from the bottom up to the height cut; with
                // hlo = 0, cwHeight = 1.5 and fade = 0.2 it is 0.3 metres.
                fadeHeightW = fade * Mathf.Max(0.0001f, cwHeight - hlo);
            }
            return true;
        }

        private void RebuildMulti(List<Zone> extras)
        {
            List<Renderer> rs = OwnRenderers();
            RestoreMeshesToOriginal();

            // Stored zones plus the editing zone, which replaces any stored zone with the same
            // region; an empty editing zone is left out.
            List<Zone> zs = new List<Zone>(extras);
            Zone act = ActiveZone();
            if (act.HasContent) { zs.RemoveAll(z => z.region == act.region); zs.Add(act); }

            // 'whole' / "" zones always act as a PRIMARY (every material of every renderer), so they
            // can stack under a brush / vertical / horizontal zone on the same hull
            Zone whole = zs.Find(z => z.region == "whole" || string.IsNullOrEmpty(z.region));
            // 'base' paints whatever of the hull no geometric zone takes
            Zone baseZ = zs.Find(z => z.region == "base");

            List<Material> old = new List<Material>(created);
            created.Clear();

            for (int ri = 0; ri < rs.Count; ri++)
            {
                var r = rs[ri];
                Material[] pris = EnsurePristine(r);
                // A renderer with no material slots is left untouched.
                if (pris.Length == 0) continue;

                var mfR = r.GetComponent<MeshFilter>();
                // Same snapshot rule as AssignRegionSplit; the prefab mesh is preferred so splits
                // start from true geometry.
                if (!origMesh.ContainsKey(r)) {
                    Mesh pm = PrefabMesh(r);
                    origMesh[r] = (pm != null) ? pm : ((mfR != null) ? mfR.sharedMesh : null); }
                Mesh src = origMesh[r];
                // A plane split needs a readable one-submesh source and a single material slot;
                // any other renderer goes to the pick or uniform path.
                bool geom = (mfR != null) && (src != null) && src.isReadable && src.subMeshCount == 1
                            && pris.Length == 1 && pris[0] != null;

                List<Zone> geoms = zs.FindAll(z => z.region != null && z.region.StartsWith("g"));
                List<Zone> picks = zs.FindAll(z => z.region != null && z.region.StartsWith("pick|"));
                bool hasPick = false;
                // A renderer with any picked slot uses the pick path even when geometric zones
                // exist, so one renderer is never both split and picked.
                for (int i = 0; i < pris.Length && !hasPick; i++) { string pk = "pick|" + RelPath(r.transform, part.transform) + "#" + i; if (picks.Exists(z => z.region == pk)) hasPick = true; }

                // Three paths per renderer: split or fade by geometric zones, paint picked slots,
                // or paint every slot with the base-over-whole zone.
                if (geoms.Count > 0 && geom && !hasPick)
                {
                    try
                    {
                        List<Vector3> V, N; List<Vector4> T; List<Vector2> U; List<int> tris;
                        MeshToLists(src, out V, out N, out T, out U, out tris);

                        // whole first (the bottom layer), then each geometric zone faded on top, in list order
                        Vector3 upDir = part.transform.up;
                        // When every geometric zone resolves and has a fade width, nothing is
                        // picked anywhere, and the mesh has full UVs, the mesh is not split at
                        // all. Each zone is instead baked through a UV-space fade mask onto a
                        // single material.
                        bool fadeOnly = geoms.Count > 0 && picks.Count == 0 && U != null && U.Count == V.Count;
                        for (int i = 0; i < geoms.Count && fadeOnly; i++)
                        {
                            float _cw, _ch; Vector3 _wd; bool _uh; float _afw, _hfw;
                            if (!ZoneGeom(geoms[i].region, rs, out _wd, out _cw, upDir, out _ch, out _uh, out _afw, out _hfw) || _afw <= 0.0001f) fadeOnly = false;
                        }
                        if (fadeOnly)
                        {
                            Material mBase = (whole != null && whole.HasContent) ? BuildZoneMaterial(pris[0], whole) : pris[0];
                            // Masks are cached per source mesh and region, for example
                            // "fm|12345|gTop", so a repaint reuses them instead of clipping again.
                            string fk = "fm|" + src.GetInstanceID() + "|";
                            for (int i = 0; i < geoms.Count; i++)
                            {
                                float[] mask;
                                if (!WeatherCache.TryFadeMask(fk + geoms[i].region, out mask))
                                {
                                    Vector3 wdir; float cw, cwHeight; bool useHeight; float fadeAxisW, fadeHeightW;
                                    if (!ZoneGeom(geoms[i].region, rs, out wdir, out cw, upDir, out cwHeight, out useHeight, out fadeAxisW, out fadeHeightW)) continue;
                                    var k1 = new List<int>(); var d1 = new List<int>();
                                    ClipSoup(V, N, T, U, r.transform, wdir, cw, tris, k1, d1);
                                    List<int> inside = k1;
                                    if (useHeight) { var k2 = new List<int>(); var d2 = new List<int>(); ClipSoup(V, N, T, U, r.transform, -upDir, -cwHeight, k1, k2, d2); inside = k2; }
                                    if (inside.Count == 0) continue;

                                    // fade widths are in world metres, so the distance is measured in world space as well
                                    List<float> rawFade = new List<float>(V.Count);
                                    for (int v = 0; v < V.Count; v++)
                                    {
                                        Vector3 wp = r.transform.TransformPoint(V[v]);
                                        // The weight rises from 0 at the cut to 1 at fadeAxisW
                                        // metres past it: with cw = 1 and a width of 1, a vertex
                                        // at 1.5 gets 0.5, one at 2.5 gets 1, and one at 0.5 gets
                                        // 0. The height factor multiplies it the same way below
                                        // the height cut.
                                        float fv = Mathf.Clamp01((Vector3.Dot(wp, wdir) - cw) / fadeAxisW);
                                        if (useHeight) fv *= Mathf.Clamp01((cwHeight - Vector3.Dot(wp, upDir)) / fadeHeightW);
                                        rawFade.Add(fv);
                                    }
                                    // The weights also cover the vertices ClipSoup appended, and
                                    // WeatherCache.RasterMask is given the UVs, the weights and
                                    // the inside triangles to build the mask.
                                    mask = WeatherCache.RasterMask(U, rawFade, inside);
                                    WeatherCache.PutFadeMask(fk + geoms[i].region, mask);
                                }
                                // Each zone is baked onto the result of the previous one, so zones
                                // stack in list order over the whole zone's material.
                                mBase = BuildSmoothFadeMaterial(mBase, geoms[i], MaskUsable(mask) ? mask : null);
                            }
                            // The mesh is left as it is, so one material carries every faded zone.
                            r.materials = new Material[] { mBase };
                            continue;
                        }
                        // Hard split: each zone clips the triangles still unclaimed, and each
                        // claimed piece becomes its own submesh.
                        List<int> rest = tris;
                        List<List<int>> subs = new List<List<int>>();
                        List<Material> subMats = new List<Material>();
                        bool anyFaded = false;
                        // The list is reversed so the last-listed zone clips first and claims its
                        // triangles. Earlier zones only see the triangles left over in rest.
                        geoms.Reverse();
                        for (int i = 0; i < geoms.Count; i++)
                        {
                            Vector3 tip = part.transform.up;
                            Vector3 wdirI; float cwI, cwHeightI; bool useHeightI;
                            float fadeAxisW, fadeHeightW;
                            if (!ZoneGeom(geoms[i].region, rs, out wdirI, out cwI, tip, out cwHeightI, out useHeightI, out fadeAxisW, out fadeHeightW)) continue;
                            var k1 = new List<int>(); var d1 = new List<int>();
                            ClipSoup(V, N, T, U, r.transform, wdirI, cwI, rest, k1, d1);
                            List<int> head = k1;
                            // The piece above the height cut goes back into rest along with the
                            // piece the plane dropped.
                            if (useHeightI) { var k2 = new List<int>(); var d2 = new List<int>(); ClipSoup(V, N, T, U, r.transform, -tip, -cwHeightI, k1, k2, d2); head = k2; d1.AddRange(d2); }
                            rest = d1;
                            // A zone whose plane takes nothing adds no submesh.
                            if (head.Count == 0) continue;
                            Zone merged = MergeBase(whole, geoms[i]);
                            // A zone with a fade width gets its own submesh, baked through the
                            // mask onto the whole zone's material. A zone without one gets a hard-edged
                            // merged material.
                            if (fadeAxisW > 0.0001f && U != null && U.Count == V.Count)
                            {
                                // Separate cache key prefix from the fade-only path, since here
                                // the mask is built over this zone's head triangles only.
                                string fk = "fs|" + src.GetInstanceID() + "|" + geoms[i].region;
                                float[] fade;
                                if (!WeatherCache.TryFadeMask(fk, out fade))
                                {
                                    List<float> rawFade = new List<float>(V.Count);
                                    for (int v = 0; v < V.Count; v++)
                                    {
                                        Vector3 wp = r.transform.TransformPoint(V[v]);
                                        float fv = Mathf.Clamp01((Vector3.Dot(wp, wdirI) - cwI) / fadeAxisW);
                                        if (useHeightI) fv *= Mathf.Clamp01((cwHeightI - Vector3.Dot(wp, tip)) / fadeHeightW);
                                        rawFade.Add(fv);
                                    }
                                    fade = WeatherCache.RasterMask(U, rawFade, head);
                                    WeatherCache.PutFadeMask(fk, fade);
                                }
                                // A faded zone is baked onto the whole zone's material through its
                                // own mask, and is not merged with it as the hard-edged zones are.
                                Material mBase = (whole != null && whole.HasContent) ? BuildZoneMaterial(pris[0], whole) : pris[0];
                                subs.Add(head); subMats.Add(BuildSmoothFadeMaterial(mBase, geoms[i], MaskUsable(fade) ? fade : null)); anyFaded = true; continue;
                            }
                            subs.Add(head);
                            subMats.Add(BuildZoneMaterial(pris[0], merged));
                        }
                        // Whatever no zone claimed goes to the 'base' zone merged over the
                        // whole zone, or else the whole zone alone. When neither has paint and any zone
                        // faded, it gets a stock copy with its own main texture.
                        if (rest.Count > 0)
                        {
                            // Example: with a tinted "base" zone and a finished "whole" zone, the
                            // rest gets both through MergeBase.
                            Zone restZone = (baseZ != null && baseZ.HasContent) ? MergeBase(whole, baseZ) : whole;
                            Material mBase = (restZone != null && restZone.HasContent) ? BuildZoneMaterial(pris[0], restZone)
                                             : (anyFaded ? BlitStock(pris[0]) : StockCopy(pris[0]));
                            subs.Add(rest); subMats.Add(mBase);
                        }
                        // Only reached when no zone claimed anything and rest is empty, which
                        // leaves one plain stock copy.
                        if (subs.Count == 0) { r.materials = new Material[] { StockCopy(pris[0]) }; continue; }
                        Mesh nm = new Mesh();
                        if (V.Count > 65000) nm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                        nm.vertices = V.ToArray();
                        if (N != null) nm.normals = N.ToArray();
                        if (T != null) nm.tangents = T.ToArray();
                        if (U != null) nm.uv = U.ToArray();
                        // One submesh per claimed piece in reversed zone order, with the unclaimed
                        // rest last; materials were added in the same order.
                        nm.subMeshCount = subs.Count;
                        for (int m = 0; m < subs.Count; m++) nm.SetTriangles(subs[m], m);
                        nm.RecalculateBounds();
                        mfR.sharedMesh = nm;
                        splitMeshes.Add(nm);
                        r.materials = subMats.ToArray();
                    }
                    catch (Exception ex) { Debug.LogWarning("[ReforgedRedux] multi-zone split failed: " + ex.Message); }
                }
                else if (picks.Count > 0)
                {
                    // Each picked slot gets its zone over the whole zone; the other slots get the
                    // base-over-whole zone, or a stock copy when there is no paint.
                    Material[] arr = new Material[pris.Length];
                    for (int i = 0; i < pris.Length; i++)
                    {
                        if (pris[i] == null) { arr[i] = null; continue; }
                        string key = "pick|" + RelPath(r.transform, part.transform) + "#" + i;
                        var pz = picks.Find(z => z.region == key);
                        if (pz != null) arr[i] = BuildZoneMaterial(pris[i], MergeBase(whole, pz));
                        else
                        {
                            Zone restZone = (baseZ != null && baseZ.HasContent) ? MergeBase(whole, baseZ) : whole;
                            arr[i] = (restZone != null && restZone.HasContent) ? BuildZoneMaterial(pris[i], restZone) : StockCopy(pris[i]);
                        }
                    }
                    r.materials = arr;
                }
                else
                {
                    // Every slot gets the base-over-whole zone, or a stock copy when neither zone
                    // has paint.
                    Zone restZone = (baseZ != null && baseZ.HasContent) ? MergeBase(whole, baseZ) : whole;
                    Material[] arr = new Material[pris.Length];
                    for (int i = 0; i < pris.Length; i++)
                    {
                        if (pris[i] == null) { arr[i] = null; continue; }
                        arr[i] = (restZone != null && restZone.HasContent) ? BuildZoneMaterial(pris[i], restZone) : StockCopy(pris[i]);
                    }
                    r.materials = arr;
                }
            }
            // Same deferred destroy as RebuildInner: the old materials go only after every
            // renderer has its new array.
            for (int i = 0; i < old.Count; i++) if (old[i] != null) Destroy(old[i]);
            if (isFairing) lastRenderCount = ModelRenderCount();
        }

        public void SetFinish(float metal, float smooth)
        {
            // Without the shader the finish fields stay as they were and nothing is rebuilt.
            if (ActiveTuShader() == null) { ScreenMessages.PostScreenMessage("Reforged: TU/Metallic shader not found (TexturesUnlimited missing?)", 5f, ScreenMessageStyle.UPPER_LEFT); return; }
            rdxFinish = true; rdxMetal = metal; rdxSmooth = smooth; Rebuild();
        }

        public void SetColour(Color c)
        {
            rdxColored = true; rdxR = c.r; rdxG = c.g; rdxB = c.b; Rebuild();
        }

        public void SetBoth(float metal, float smooth, Color c)
        {
            rdxFinish = true; rdxMetal = metal; rdxSmooth = smooth;
            rdxColored = true; rdxR = c.r; rdxG = c.g; rdxB = c.b; Rebuild();
        }

        public void ClearFinish()
        {
            rdxFinish = false; Rebuild();
        }

        public void ClearColourAndTints()
        {
            // Example: "tint#FF0000:whole:2;soot:whole:40" becomes "soot:whole:40"; only the
            // editing zone's stack is filtered.
            rdxColored = false;
            if (WeatherOn)
            {
                List<string> kept = new List<string>();
                string[] layers = rdxStack.Split(';');
                for (int i = 0; i < layers.Length; i++) if (!layers[i].StartsWith("tint#")) kept.Add(layers[i]);
                rdxStack = string.Join(";", kept.ToArray());
            }
            Rebuild();
        }

        /// <summary>
        /// Example with place "whole": layers placed elsewhere are dropped first. A fourth
        /// "soot:whole" layer replaces the last existing one instead of being added, and past 8
        /// layers the oldest are removed. Empty texture and place default to "soot" and "whole".
        /// </summary>
        public void AddWeather(int level, string tex, string place)
        {
            if (string.IsNullOrEmpty(tex)) tex = "soot";
            if (string.IsNullOrEmpty(place)) place = "whole";
            string prefix = tex + ":" + place + ":";
            List<string> layers = new List<string>();
            if (WeatherOn) layers.AddRange(rdxStack.Split(';'));
            for (int i = layers.Count - 1; i >= 0; i--)
            {
                var f = layers[i].Split(':');
                // Layers with fewer than two fields carry no place and are kept.
                if (f.Length >= 2 && f[1] != place) layers.RemoveAt(i);
            }
            int same = 0;
            for (int i = 0; i < layers.Count; i++) if (layers[i].StartsWith(prefix)) same++;
            if (same >= 3)
            {
                for (int i = layers.Count - 1; i >= 0; i--) if (layers[i].StartsWith(prefix)) { layers[i] = prefix + level; break; }
            }
            else layers.Add(prefix + level);
            while (layers.Count > 8) layers.RemoveAt(0);
            rdxStack = string.Join(";", layers.ToArray());
            UpdateHeatBuff();
            Rebuild();
        }

        public void AppendStack(string add)
        {
            // Appended as given; no count limit or duplicate check is applied here.
            if (!string.IsNullOrEmpty(add)) rdxStack = string.IsNullOrEmpty(rdxStack) ? add : (rdxStack + ";" + add);
            UpdateHeatBuff();
            Rebuild();
        }

        public void ClearAll()
        {
            // Region, finish values, colour values and scale stay as they are; only the on and off
            // switches, the stack and the stored zones are cleared.
            rdxFinish = false; rdxColored = false; rdxStack = ""; rdxZones = "";
            UpdateHeatBuff();
            Rebuild();
        }

        // a combo needs more than the rdx* fields now: layers, tint, finish and zone can all sit in different zones, so everything has to be walked
        private List<Zone> AllZones()
        {
            // Same merge as RebuildMulti: the editing zone is added last and replaces a stored
            // zone of the same region.
            List<Zone> zs = ParseZones(rdxZones);
            Zone act = ActiveZone();
            if (act.HasContent) { zs.RemoveAll(z => z.region == act.region); zs.Add(act); }
            return zs;
        }

        /// <summary>every weather layer's texture name across all zones, in order, joined with ';'.</summary>
        public string ComboRecipe()
        {
            // Example: zones with "soot:whole:40;rust:gTop:20" and "tiles:whole:60" give
            // "soot;rust;tiles". Layers whose name is empty are skipped.
            List<Zone> zs = AllZones();
            List<string> all = new List<string>();
            for (int i = 0; i < zs.Count; i++)
            {
                if (string.IsNullOrEmpty(zs[i].stack)) continue;
                string[] layers = zs[i].stack.Split(';');
                for (int k = 0; k < layers.Length; k++)
                {
                    int c = layers[k].IndexOf(':');
                    string t = (c > 0) ? layers[k].Substring(0, c) : layers[k];
                    if (string.IsNullOrEmpty(t)) continue;
                    all.Add(t);
                }
            }
            return string.Join(";", all.ToArray());
        }

        public bool ComboFinish(out float m, out float sm)
        {
            List<Zone> zs = AllZones();
            // The first finished zone wins, and stored zones come before the editing zone.
            for (int i = 0; i < zs.Count; i++) if (zs[i].finish) { m = zs[i].metal; sm = zs[i].smooth; return true; }
            m = 0f; sm = 0f; return false;
        }

        public bool ComboColor(out float cr, out float cg, out float cb)
        {
            List<Zone> zs = AllZones();
            for (int i = 0; i < zs.Count; i++) if (zs[i].colored) { cr = zs[i].r; cg = zs[i].g; cb = zs[i].b; return true; }
            cr = 0f; cg = 0f; cb = 0f; return false;
        }

        /// <summary>applies a combo's layers at the given region and level, plus its colour and finish when it has them, on top of the editing zone.</summary>
        public void ApplyComboLayers(string region, int level, string[] layers, bool hasColor, Color col, bool hasFinish, float metal, float smooth, float scale)
        {
            // The scale is overwritten even when no layers are given. Example: layers "soot" and
            // "rust", region "gTop" and level 40 append "soot:gTop:40;rust:gTop:40" to the editing
            // stack.
            rdxScale = scale;
            if (hasColor) { rdxColored = true; rdxR = col.r; rdxG = col.g; rdxB = col.b; }
            if (layers != null)
            {
                for (int i = 0; i < layers.Length; i++)
                {
                    if (string.IsNullOrEmpty(layers[i])) continue;
                    string add = layers[i] + ":" + region + ":" + level;
                    rdxStack = string.IsNullOrEmpty(rdxStack) ? add : (rdxStack + ";" + add);
                }
            }
            if (hasFinish) { rdxFinish = true; rdxMetal = metal; rdxSmooth = smooth; }
            UpdateHeatBuff();
            Rebuild();
        }

        /// <summary>
        /// Overwrites every persisted field at once, with null strings turned into "" and an empty
        /// region into "whole", then updates the heat buff and repaints.
        /// </summary>
        public void RestoreState(bool fin, float m, float s, bool col, float r, float g, float b, string stack, string zones, string region, int spot, float scale)
        {
            rdxFinish = fin; rdxMetal = m; rdxSmooth = s;
            rdxColored = col; rdxR = r; rdxG = g; rdxB = b;
            rdxStack = stack ?? ""; rdxZones = zones ?? "";
            rdxRegion = string.IsNullOrEmpty(region) ? "whole" : region;
            rdxShineSpot = spot; rdxScale = scale;
            UpdateHeatBuff(); Rebuild();
        }

        // apply a change to every painted zone, the editing one included, then reload the last of
        // them as the editing zone and repaint.
        private void ForPainted(Action<Zone> act)
        {
            // Example: stored A and B, editing C with paint. The change runs on A, B and C, then C
            // is loaded back for editing and A and B are stored. If the editing zone is empty it
            // is dropped and the last stored zone becomes the editing one; with no painted zones
            // at all nothing happens.
            List<Zone> zs = ParseZones(rdxZones);
            Zone cur = ActiveZone();
            if (cur.HasContent) { zs.RemoveAll(z => z.region == cur.region); zs.Add(cur); }

            if (zs.Count == 0) return;
            for (int i = 0; i < zs.Count; i++) act(zs[i]);

            Zone last = zs[zs.Count - 1];
            zs.RemoveAt(zs.Count - 1);
            rdxZones = SerZones(zs);
            LoadZoneIntoFields(last);
            UpdateHeatBuff();
            Rebuild();
        }

        public void PaintedFinish(float metal, float smooth, bool alsoCol, Color c)
        {
            ForPainted(z => {
                // A negative metal clears the finish on each zone instead of setting one.
                if (metal < 0f) { z.finish = false; return; }
                z.finish = true; z.metal = metal; z.smooth = smooth;
                if (alsoCol) { z.colored = true; z.r = c.r; z.g = c.g; z.b = c.b; }
            });
        }

        public void PaintedColour(Color c)
        {
            ForPainted(z => { z.colored = true; z.r = c.r; z.g = c.g; z.b = c.b; });
        }

        public void PaintedClearColour()
        {
            ForPainted(z => { z.colored = false; });
        }

        public void PaintedWeather(int level, string tex, float scale)
        {
            ForPainted(z => {
                // Tint layers leave the zone's scale alone; other layers set it.
                if (!string.IsNullOrEmpty(tex) && !tex.StartsWith("tint#")) z.scale = scale;
                // Layers are added with place "whole"; each zone's own region decides where they
                // land.
                string add = (string.IsNullOrEmpty(tex) ? "soot" : tex) + ":" + "whole" + ":" + level;
                z.stack = string.IsNullOrEmpty(z.stack) ? add : z.stack + ";" + add;
            });
        }

        // Heat buff: a part whose editing zone carries heat-shield tile layers gets 2.5x the prefab's
        // max and skin max temperatures; otherwise both go back to the prefab's values.
        public void UpdateHeatBuff()
        {
            // Only the editing zone's stack is checked; stored zones do not count. Example: a
            // prefab maxTemp of 2000 becomes 5000 with a "tiles:" or "tilesw:" layer, and goes
            // back to 2000 without one.
            if (part == null || part.partInfo == null || part.partInfo.partPrefab == null) return;
            var prefab = part.partInfo.partPrefab;
            bool tiled = false;
            if (WeatherOn)
            {
                string[] layers = rdxStack.Split(';');
                for (int i = 0; i < layers.Length; i++)
                    if (layers[i].StartsWith("tiles:") || layers[i].StartsWith("tilesw:")) { tiled = true; break; }
            }
            part.maxTemp = tiled ? prefab.maxTemp * 2.5 : prefab.maxTemp;
            part.skinMaxTemp = tiled ? prefab.skinMaxTemp * 2.5 : prefab.skinMaxTemp;
        }
    }
}
