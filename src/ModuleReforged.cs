using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ReforgedRedux
{
    // Repaints a part's own materials: metallic finishes through TexturesUnlimited's
    // TU/Metallic shader, colours and weathering baked into the main texture, per
    // zone, region or picked material. Every material is cloned first, so the stock
    // materials stay untouched and can be restored. Zones that cut through a mesh
    // split it into separate submeshes. Heat tile layers add mass and heat tolerance.
    public class ModuleReforged : PartModule, IPartMassModifier
    {
        // ---- heat tile mass and weather ----
        // Heat tiles weigh like a thin steel sheet: about 8 kg per m2 of tiled
        // area, summed over the part's tiled geometry triangles.
        private const float TileKgPerM2 = 8f;
        /// <summary>
        /// Metal and smoothness of the auto-stock steel finish that ApplyStockFinish gives coloured
        /// parts without an explicit finish. WinSmooth is the smoothness that the stock gloss mask
        /// gives the shiny areas of the main texture when keep-shiny is on.
        /// </summary>
        private const float StockMetal = 0f;
        private const float StockSmooth = 0.45f;
        private const float WinSmooth = 0.8f;

        // ---- TU material slots ----
        private static UnityEngine.Shader tuShader;
        /// <summary>
        /// Set on the first TuShader call, so a failed lookup is never repeated: once this is true
        /// and tuShader is null, every later call returns null at once.
        /// </summary>
        private static bool tuTried;
        // property ids computed once
        private static readonly int IdMainTex = UnityEngine.Shader.PropertyToID("_MainTex");
        private static readonly int IdBumpMap = UnityEngine.Shader.PropertyToID("_BumpMap");
        private static readonly int IdColor = UnityEngine.Shader.PropertyToID("_Color");
        private static readonly int IdMetal = UnityEngine.Shader.PropertyToID("_Metal");
        private static readonly int IdSmooth = UnityEngine.Shader.PropertyToID("_Smoothness");
        private static readonly int IdMetalGloss = UnityEngine.Shader.PropertyToID("_MetallicGlossMap");
        private static readonly int IdSpecColor = UnityEngine.Shader.PropertyToID("_SpecColor");
        private static readonly int IdShininess = UnityEngine.Shader.PropertyToID("_Shininess");

        // every live module, so setting changes can repaint or refresh heat tiles
        // on all parts currently loaded
        private static readonly HashSet<ModuleReforged> liveModules = new HashSet<ModuleReforged>();

        /// <summary>
        /// IPartMassModifier: the returned value is added to the part's mass as it stands. It is
        /// rdxTileMass in tonnes, as computed by UpdateHeatBuff, whatever defaultMass or the
        /// staging situation is.
        /// </summary>
        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit)
        {
            return rdxTileMass;
        }

        /// <summary>
        /// Reports the extra mass as fixed, so it does not change by itself. Changes are therefore
        /// pushed explicitly: UpdateHeatBuff calls part.UpdateMass in flight and flags massDirty in
        /// the editor.
        /// </summary>
        public ModifierChangeWhen GetModuleMassChangeWhen()
        {
            return ModifierChangeWhen.FIXED;
        }

        /// <summary>
        /// True when the active fields carry a finish, a colour or any stack entry, or when any
        /// stored zone string exists. When it is false, Rebuild restores the originals instead of
        /// painting.
        /// </summary>
        public bool Active
        {
            get { return rdxFinish || rdxColored || WeatherOn || !string.IsNullOrEmpty(rdxZones); }
        }

        /// <summary>
        /// Any non-empty active stack counts, whatever its entries are, so tile, tint and paint
        /// entries all make the part count as weathered.
        /// </summary>
        public bool WeatherOn
        {
            get { return !string.IsNullOrEmpty(rdxStack); }
        }

        // fetch TU/Metallic the way the TU loader itself does - through its
        // public static getShader method on whichever mod version is loaded -
        // then the loaded shaders list, then a plain Find
        public static Shader TuShader()
        {
            // Returns the cached shader. After a failed lookup it returns null without searching
            // again.
            if (tuShader != null || tuTried) return tuShader;
            // Marked before searching, so an exception in any of the three routes still prevents a
            // retry on later calls.
            tuTried = true;
            try
            {
                // Reflection avoids a compile-time reference to TexturesUnlimited. An assembly
                // whose loader type lacks getShader, or whose getShader returns no shader, is
                // passed over and the loop tries the next one.
                foreach (var asm in AssemblyLoader.loadedAssemblies)
                {
                    if (asm.assembly == null) continue;
                    var t = asm.assembly.GetType("KSPShaderTools.TexturesUnlimitedLoader", false);
                    if (t == null) continue;
                    var m = t.GetMethod("getShader", BindingFlags.Public | BindingFlags.Static);
                    // The 'as' cast gives null when the call returns something other than a
                    // Shader, so the loop moves on.
                    if (m != null) tuShader = m.Invoke(null, new object[] { "TU/Metallic" }) as Shader;
                    if (tuShader != null)
                    {
                        Debug.Log("[ReforgedRedux] TU/Metallic via TexturesUnlimitedLoader (" + asm.assembly.GetName().Name + ")");
                        return tuShader;
                    }
                }
            }
            catch (System.Exception ex) { Debug.LogWarning("[ReforgedRedux] TU loader lookup failed: " + ex.Message); }
            try
            {
                // Second route: scans every Shader object Unity has loaded, including ones no
                // scene references, for the exact name.
                Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != null && all[i].name == "TU/Metallic") { tuShader = all[i]; Debug.Log("[ReforgedRedux] TU/Metallic via loaded-shader scan"); return tuShader; }
            }
            catch (System.Exception ex) { Debug.LogWarning("[ReforgedRedux] shader scan failed: " + ex.Message); }
            // Last route. If this is null too, the error is logged once, every finish path sees a
            // null shader and the shader switch is skipped.
            tuShader = Shader.Find("TU/Metallic");
            if (tuShader == null) Debug.LogError("[ReforgedRedux] TU/Metallic shader NOT FOUND - finishes disabled. Is TexturesUnlimited installed?");
            return tuShader;
        }

        // When Deferred is loaded, prefer the shader it registered as TU/Metallic's
        // replacement; otherwise the normal lookup.
        private static UnityEngine.Shader deferredTu;
        private static bool deferredTried;
        /// <summary>
        /// Returns null whenever no TU/Metallic shader exists, even if Deferred is loaded, because
        /// the base lookup gates the replacement.
        /// </summary>
        private static UnityEngine.Shader ActiveTuShader()
        {
            UnityEngine.Shader baseShader = TuShader();
            if (baseShader == null) return null;
            // The Deferred lookup runs once per session. deferredTu stays null when Deferred is
            // absent or has no TU/Metallic entry, and the base shader is then used.
            if (!deferredTried)
            {
                deferredTried = true;
                try
                {
                    foreach (var asm in AssemblyLoader.loadedAssemblies)
                    {
                        // Only an assembly named exactly Deferred is examined. The break at the
                        // end of this loop body ends the scan after it, whether or not a
                        // replacement was found.
                        if (asm.assembly == null || asm.assembly.GetName().Name != "Deferred") continue;
                        // GetTypes can throw for assemblies with unloadable types. The catch below
                        // logs a warning and the base shader stays in use.
                        var types = asm.assembly.GetTypes();
                        for (int i = 0; i < types.Length; i++)
                        {
                            // The first type named ShaderLoader in any namespace is used. The
                            // inner break ends the search after it even when the property or the
                            // entry is missing.
                            if (types[i].Name != "ShaderLoader") continue;
                            var p = types[i].GetProperty("ReplacementShaders", BindingFlags.Public | BindingFlags.Static);
                            if (p == null) continue;
                            // Read through the non-generic IDictionary interface, so the
                            // dictionary's generic key and value types need not be known at
                            // compile time.
                            var dict = p.GetValue(null, null) as System.Collections.IDictionary;
                            if (dict != null && dict.Contains("TU/Metallic"))
                            {
                                deferredTu = dict["TU/Metallic"] as UnityEngine.Shader;
                                if (deferredTu != null) Debug.Log("[ReforgedRedux] using Deferred's replacement TU/Metallic shader");
                            }
                            break;
                        }
                        break;
                    }
                }
                catch (System.Exception ex) { Debug.LogWarning("[ReforgedRedux] Deferred lookup failed: " + ex.Message); }
            }
            return deferredTu != null ? deferredTu : baseShader;
        }

        // Texture slots a TU material expects: any empty slot gets a small solid
        // texture. _BumpMap gets a neutral normal ((0.5,0.5,0.5,0.5) is a flat normal).
        private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Texture2D> fillTex =
            new System.Collections.Generic.Dictionary<string, UnityEngine.Texture2D>();
        /// <summary>
        /// Gives one shared 2x2 solid texture per RGBA value, cached under a key such as
        /// '128,128,128,128'. A cached texture that Unity has since destroyed compares equal to
        /// null and is created again.
        /// </summary>
        private static UnityEngine.Texture2D FillTexture(byte r, byte g, byte b, byte a)
        {
            string key = r + "," + g + "," + b + "," + a;
            UnityEngine.Texture2D t;
            if (fillTex.TryGetValue(key, out t) && t != null) return t;
            // No mipmaps. The texture is uniform, so a 2x2 size samples the same colour at any UV.
            t = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
            var c = new UnityEngine.Color32(r, g, b, a);
            t.SetPixels32(new UnityEngine.Color32[] { c, c, c, c });
            // Uploads the pixels. These textures are shared by every material that uses them and
            // are never destroyed by this module.
            t.Apply(false, false);
            fillTex[key] = t;
            return t;
        }
        /// <summary>
        /// Fills a slot only when the current shader declares it and it holds no texture, so
        /// textures carried over from the original material survive.
        /// </summary>
        private static void FillSlot(UnityEngine.Material m, string slot, byte r, byte g, byte b, byte a)
        {
            if (m.HasProperty(slot) && m.GetTexture(slot) == null) m.SetTexture(slot, FillTexture(r, g, b, a));
        }
        /// <summary>
        /// Called after the switch to TU/Metallic, so slots the previous shader did not have get
        /// defaults instead of staying empty.
        /// </summary>
        private static void FillEmptyTuSlots(UnityEngine.Material m)
        {
            // A black main texture is used only when the original material had none.
            FillSlot(m, "_MainTex", 0, 0, 0, 255);
            FillSlot(m, "_BumpMap", 128, 128, 128, 128);     // neutral normal (RGB 0.5 + A 0.5 -> flat)
            FillSlot(m, "_Emissive", 0, 0, 0, 0);
            FillSlot(m, "_MetallicGlossMap", 255, 255, 255, 255); // white: smoothness = _Smoothness, metal = _Metal
            FillSlot(m, "_SpecGlossMap", 255, 255, 255, 255);
            FillSlot(m, "_MaskTex", 255, 0, 0, 255);
        }

        // ---- shared renderer rules (also read by the live info widget) ----
        internal static bool SkipRenderer(Renderer r) { return SkipReason(r) != null; }
        /// <summary>
        /// Checks run in order, and the first match is returned as a readable reason that LogDiag
        /// also prints. Null means paintable. Example: a MeshRenderer named 'HatchWindow' with an
        /// ordinary shader passes the earlier checks and returns "name contains 'window'".
        /// </summary>
        internal static string SkipReason(Renderer r)
        {
            // Other renderer kinds, such as line or trail renderers, have no mesh this code can
            // split or repaint.
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) return "not a mesh";
            // Measured on world-space bounds: a diagonal that is NaN, infinite or over 2000 units
            // excludes the renderer.
            float mag = r.bounds.size.magnitude;
            if (float.IsNaN(mag) || float.IsInfinity(mag) || mag > 2000f) return "oversized bounds";
            // anything under a camera is an effect layer, not part surface
            if (r.GetComponentInParent<Camera>() != null) return "camera child";
            // lights drawn as visible glow spheres
            if (r.GetComponent<Light>() != null) return "light";
            var mm = r.sharedMaterial;
            if (mm != null && mm.shader != null)
            {
                // Lower-cased once, so the substring tests against the lower-case lists below
                // ignore case.
                string sh = mm.shader.name.ToLowerInvariant();
                // DepthMask shaders write the camera depth buffer instead of colour
                if (sh.Contains("depthmask")) return "depth mask shader";
                // Plain substring matching. 'eve/', 'eve-' and 'eve ' only match when those
                // letters are followed by that character, so a shader name containing 'level' is
                // not caught.
                for (int i = 0; i < AlienShaders.Length; i++)
                    if (sh.Contains(AlienShaders[i])) return "effect shader (" + AlienShaders[i] + ")";
            }
            // Name checks run last, on the lower-cased renderer name.
            string nm = r.name.ToLowerInvariant();
            for (int i = 0; i < SkipNames.Length; i++)
                if (nm.Contains(SkipNames[i])) return "name contains '" + SkipNames[i] + "'";
            return null;
        }

        // effect, atmosphere and scenery shaders that must never become solid metal
        private static readonly string[] AlienShaders = {
            "waterfall", "particle", "/additive", "smoke", "kerbalfx", "sootstreak",
            "scatterer",
            "eve/", "eve-", "eve ", "atmosphere",
            "deferred/",
            "sunflare", "sunspot",
            "kopernicus",
            "parallax",
            "/rings",
            "flare",
            "planetshine",
            "singularity",
            "firefly"
        };

        /// <summary>
        /// Lower-case fragments tested against renderer names. A match anywhere excludes the
        /// renderer, so a name like 'flagpole' is skipped too.
        /// </summary>
        private static readonly string[] SkipNames = { "flag", "window", "glass", "canopy", "overlay" };

        /// <summary>
        /// Cached handle to TU's isTransparentMaterial. It is set to null for the rest of the
        /// session after its first failed invocation.
        /// </summary>
        private static MethodInfo tuIsTransparent;
        private static bool tuIsTransparentTried;

        // transparent materials keep their shader: asks TU first, then the render
        // queue and the shader name
        private static bool IsGlass(Material m)
        {
            // The loader type is looked up once. Finding the type but not the method still ends
            // the search and leaves tuIsTransparent null.
            if (!tuIsTransparentTried)
            {
                tuIsTransparentTried = true;
                try
                {
                    foreach (var asm in AssemblyLoader.loadedAssemblies)
                    {
                        if (asm.assembly == null) continue;
                        var t = asm.assembly.GetType("KSPShaderTools.TexturesUnlimitedLoader", false);
                        if (t == null) continue;
                        tuIsTransparent = t.GetMethod("isTransparentMaterial", BindingFlags.Public | BindingFlags.Static);
                        break;
                    }
                }
                catch { }
            }
            if (tuIsTransparent != null)
            {
                try
                {
                    // A false answer from TU does not end the check: the render queue and shader
                    // name tests below can still mark the material as transparent.
                    if ((bool)tuIsTransparent.Invoke(null, new object[] { m })) return true;
                }
                catch { tuIsTransparent = null; }
            }
            // A queue of 2900 or above counts as transparent, whatever the shader.
            if (m.renderQueue >= 2900) return true;
            Shader sh = m.shader;
            if (sh != null)
            {
                // Besides blended shaders, unlit and cutoff shaders also count. Callers use the
                // result to skip the TU finish (and, in BuildSmoothFadeMaterial, all painting)
                // unless the part is a fairing.
                string n = sh.name.ToLowerInvariant();
                if (n.Contains("transparent") || n.Contains("translucent") || n.Contains("glass")
                    || n.Contains("/alpha/") || n.Contains("cutoff") || n.Contains("unlit")) return true;
            }
            return false;
        }

        /// <summary>
        /// Cached result of ExcludedPart, set in OnStart and by RefreshIgnored. While it is true,
        /// Rebuild returns at once and UpdateHeatBuff treats the part as having no tiles.
        /// </summary>
        private bool excludedPart;
        /// <summary>
        /// True when any module name contains 'Fairing'. It makes the paint paths ignore
        /// transparency and starts FairingWatch in the editor.
        /// </summary>
        private bool isFairing;

        // part names that are never painted
        internal static readonly HashSet<string> IgnoredParts = new HashSet<string>();

        internal bool Excluded { get { return excludedPart; } }

        // re-evaluate the exclusion of every live part of this name after the
        // ignore list changed
        internal static void RefreshIgnored(string partName)
        {
            // Destroyed modules compare equal to null under Unity's equality and are pruned first.
            // The loop then works on a snapshot copy, not on the live set.
            liveModules.RemoveWhere(mm => mm == null);
            var snapshot = new List<ModuleReforged>(liveModules);
            for (int i = 0; i < snapshot.Count; i++)
            {
                var m = snapshot[i];
                if (m == null || m.part == null || m.part.partInfo == null || m.part.partInfo.name != partName)
                    continue;
                // Work happens only when the exclusion changes. Parts whose status stays the same
                // keep their current paint.
                bool was = m.excludedPart;
                m.excludedPart = m.ExcludedPart();
                if (m.excludedPart && !was)
                {
                    // the part just became excluded: an already-painted part hands
                    // its surface back
                    m.RestoreOriginals();
                    m.FixDecals();
                    m.UpdateHeatBuff();
                }
                else if (!m.excludedPart && was)
                {
                    // excluded earlier: paint it now the ignore list clears
                    if (m.Active) m.Rebuild();
                    m.UpdateHeatBuff();
                }
            }
        }

        private bool ExcludedPart()
        {
            // Excluded when the part name is on the ignore list, when a module is named
            // FSengineBladed or starts with FSpropeller, or, below, when an engine or rotor part
            // has a blur renderer.
            if (part.partInfo != null && IgnoredParts.Contains(part.partInfo.name)) return true;
            for (int i = 0; i < part.Modules.Count; i++)
            {
                string mn = part.Modules[i].moduleName;
                if (mn == "FSengineBladed" || mn.StartsWith("FSpropeller")) return true;
            }
            // engines and rotors with a blur mesh (spinning props) are left alone
            bool rotating = false;
            for (int i = 0; i < part.Modules.Count; i++)
                if (part.Modules[i].moduleName.StartsWith("ModuleEngines")
                    || part.Modules[i].moduleName == "ModuleRoboticServoRotor")
                { rotating = true; break; }
            if (!rotating) return false;
            // Inactive renderers are included, so a blur mesh that is hidden until the engine
            // spins still counts.
            Renderer[] rs = part.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
                if (rs[i] != null && rs[i].name.ToLowerInvariant().Contains("blur")) return true;
            return false;
        }

        // Path of a transform relative to a root (both assumed under one part).
        internal static string RelPath(Transform t, Transform root)
        {
            // Builds the slash path that Transform.Find accepts. Example: strut under body under
            // model under the part root gives 'model/body/strut'; the root's own name is left out.
            // If root is not an ancestor, the loop runs up to the scene root and every ancestor is
            // named.
            string p = t.name;
            for (Transform c = t.parent; c != null && c != root; c = c.parent)
                p = c.name + "/" + p;
            return p;
        }

        // The stock prefab's pristine materials for one of this part's renderers, matched
        // by its path below the part root (names repeat heavily, e.g. many struts), then by
        // name. Returns null when no prefab material is available.
        private Material[] PrefabMats(Renderer r)
        {
            try
            {
                // A missing part info, prefab or renderer gives null, and any exception in the
                // lookup also gives null. Callers then fall back to the live materials.
                if (part == null || part.partInfo == null || part.partInfo.partPrefab == null || r == null) return null;
                Transform pRoot = part.partInfo.partPrefab.transform;
                // The live renderer's path is resolved under the prefab root, which finds the same
                // object when the hierarchies match.
                Transform pt = pRoot.Find(RelPath(r.transform, part.transform));
                Renderer pr = (pt != null) ? pt.GetComponent<Renderer>() : null;
                if (pr == null)
                {
                    // Fallback: the first prefab renderer with the same name, inactive ones
                    // included. With repeated names this can be a different instance than the live
                    // one.
                    Renderer[] all = part.partInfo.partPrefab.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].name == r.name) { pr = all[i]; break; }
                }
                // Returns the prefab's shared material objects themselves, not clones, so callers
                // must copy before editing them.
                return pr != null ? pr.sharedMaterials : null;
            }
            catch { return null; }
        }

        // mesh of a renderer either way (skinned or filtered)
        internal static Mesh MeshOf(Renderer r)
        {
            // A SkinnedMeshRenderer holds its mesh itself. Other renderers read it from a
            // MeshFilter on the same object, and get null when there is none.
            if (r == null) return null;
            var skin = r as SkinnedMeshRenderer;
            if (skin != null) return skin.sharedMesh;
            var f = r.GetComponent<MeshFilter>();
            return f != null ? f.sharedMesh : null;
        }

        /// <summary>
        /// Counterpart of MeshOf. A renderer with neither a skin nor a MeshFilter is left unchanged
        /// without error.
        /// </summary>
        private static void SetMeshOf(Renderer r, Mesh m)
        {
            if (r == null) return;
            var skin = r as SkinnedMeshRenderer;
            if (skin != null) { skin.sharedMesh = m; return; }
            var f = r.GetComponent<MeshFilter>();
            if (f != null) f.sharedMesh = m;
        }

        // Geometry clipping copies positions/normals/tangents/uvs/triangles, so a skinned
        // mesh keeps deforming only when its bone weights are handed over explicitly.
        private static System.Collections.Generic.List<BoneWeight> SkinWeights(Mesh src, Renderer r)
        {
            // Null for non-skinned renderers, or when the weights do not cover every vertex.
            // ClipSoup then adds no weights for the vertices it creates.
            if (!(r is SkinnedMeshRenderer) || src == null) return null;
            BoneWeight[] b = src.boneWeights;
            // Returned as a list because ClipSoup appends one weight for each vertex it adds.
            return (b != null && b.Length == src.vertexCount) ? new System.Collections.Generic.List<BoneWeight>(b) : null;
        }
        /// <summary>
        /// A skinned mesh may be cut only when every vertex has a bone weight, because only then
        /// can the cut copy keep deforming. Otherwise callers paint without cutting.
        /// </summary>
        private static bool SkinOk(Renderer r, Mesh src)
        {
            if (!(r is SkinnedMeshRenderer)) return true;        // filtered mesh: no vertex deformation
            return src != null && src.boneWeights != null && src.boneWeights.Length == src.vertexCount;
        }

        // ---- geometry clipping ----
        // A zone cutting through a mesh is plane-clipped: the mesh is replaced by a copy
        // whose triangles are split into one submesh per side, each with its own material.
        private static readonly HashSet<int> ourSplitIds = new HashSet<int>();   // instance IDs of meshes our splits created

        /// <summary>
        /// Recognises split meshes by instance id, or by the 'RDXcut' name TrackSplit gives them.
        /// The name test also catches a cut whose id is no longer in the static set.
        /// </summary>
        private static bool IsCut(Mesh m)
        {
            return m != null && (ourSplitIds.Contains(m.GetInstanceID()) || m.name.StartsWith("RDXcut"));
        }

        /// <summary>
        /// The mesh to cut from: the current mesh when it is not a cut, otherwise the prefab's mesh
        /// for this renderer, and the cut itself only when no prefab mesh is found.
        /// </summary>
        private Mesh OriginalMesh(Renderer r, Mesh cur)
        {
            if (cur != null && !IsCut(cur)) return cur;
            Mesh pm = PrefabMesh(r);
            return pm != null ? pm : cur;
        }

        /// <summary>
        /// Each split mesh is named, assigned to the renderer, listed in this module's splitMeshes
        /// so it can be destroyed later, and added to the static id set so IsCut recognises it from
        /// any module.
        /// </summary>
        private void TrackSplit(Renderer r, Mesh nm)
        {
            nm.name = "RDXcut";
            SetMeshOf(r, nm);
            splitMeshes.Add(nm);
            ourSplitIds.Add(nm.GetInstanceID());
        }

        // a renderer carrying a destroyed mesh or another part's cut (a copied part)
        // gets the prefab's mesh and materials back
        private bool ResetForeignMesh(Renderer r)
        {
            Mesh cur = MeshOf(r);
            // Unity's == reports a destroyed object as null while the reference itself is not
            // null. The pair of tests detects a mesh destroyed under the renderer.
            bool dead = !object.ReferenceEquals(cur, null) && cur == null;
            // A cut mesh that is not in this module's own list was made by another module
            // instance.
            bool foreign = IsCut(cur) && !splitMeshes.Contains(cur);
            if (!dead && !foreign) return false;
            Mesh pm = PrefabMesh(r);
            // Without a prefab mesh there is nothing to reset to, and the renderer is left as it
            // is.
            if (pm == null) return false;
            SetMeshOf(r, pm);
            Material[] mats = PrefabMats(r);
            if (mats != null) r.sharedMaterials = mats;
            return true;
        }

        /// <summary>
        /// Only renderers not yet in pristine are checked, that is, ones this module has not
        /// painted. Painted ones get their meshes back through RestoreMeshesToOriginal.
        /// </summary>
        private void ResetForeignMeshes(List<Renderer> rs)
        {
            for (int i = 0; i < rs.Count; i++)
                if (rs[i] != null && !pristine.ContainsKey(rs[i])) ResetForeignMesh(rs[i]);
        }

        // Destroy the materials of the previous paint pass. A renderer still showing one
        // of them gets its original mesh and shared materials back first.
        private void ReleaseMaterials(List<Material> prev)
        {
            if (prev.Count == 0) return;
            // Instance ids of the previous pass's clones. A renderer still showing any of them is
            // rolled back to its original mesh and shared materials before the clones are
            // destroyed, so it never displays a destroyed material.
            var held = new HashSet<int>();
            for (int i = 0; i < prev.Count; i++) if (prev[i] != null) held.Add(prev[i].GetInstanceID());
            foreach (var kv in pristine)
            {
                var r = kv.Key;
                if (r == null) continue;
                Material[] cur = r.sharedMaterials;
                bool have = false;
                for (int i = 0; i < cur.Length && !have; i++)
                    if (!object.ReferenceEquals(cur[i], null) && held.Contains(cur[i].GetInstanceID())) have = true;
                if (!have) continue;
                Mesh ms;
                // The mesh goes back first, so the restored material array fits the original
                // submesh count.
                if (origMesh.TryGetValue(r, out ms) && ms != null) SetMeshOf(r, ms);
                Material[] keep;
                if (origShared.TryGetValue(r, out keep) && keep != null) r.sharedMaterials = keep;
            }
            // Only the previous pass's clones are destroyed. The new pass's materials are not in
            // prev and survive.
            for (int i = 0; i < prev.Count; i++) if (prev[i] != null) Destroy(prev[i]);
        }

        // Keep a cut renderer's material array as long as its mesh's submesh list:
        // the last material pads over the missing slots.
        private void PadMaterials(List<Renderer> rs)
        {
            for (int i = 0; i < rs.Count; i++)
            {
                Renderer r = rs[i];
                if (r == null) continue;
                Mesh m = MeshOf(r);
                if (!IsCut(m)) continue;
                Material[] cur = r.sharedMaterials;
                if (cur.Length == 0 || cur.Length >= m.subMeshCount) continue;
                Material[] pad = new Material[m.subMeshCount];
                // Example: a cut mesh with 3 submeshes showing [A, B] becomes [A, B, B]. Uncut
                // renderers and empty arrays are skipped, and arrays already long enough are never
                // shortened.
                for (int j = 0; j < pad.Length; j++) pad[j] = cur[Mathf.Min(j, cur.Length - 1)];
                r.sharedMaterials = pad;
            }
        }

        // ---- Conformal Decals on child parts ----
        // A decal projected onto this part keeps a reference to its target mesh; when
        // that mesh was cut or destroyed, the decal is pointed back at the full mesh.
        private static int cdlState = -1;
        /// <summary>
        /// Set to ModuleConformalDecal's type only when all three private fields were found.
        /// cdlState holds -1 before the lookup, 0 when decal repair is unavailable and 1 when it is
        /// ready.
        /// </summary>
        private static System.Type cdlType;
        private static System.Reflection.FieldInfo cdlTargets, cdlRend, cdlMesh;

        /// <summary>
        /// Resolves the decal types once per session. The first assembly holding both types ends
        /// the search, whether or not its fields were found.
        /// </summary>
        private static bool CdlReady()
        {
            if (cdlState >= 0) return cdlState == 1;
            cdlState = 0;
            try
            {
                foreach (var asm in AssemblyLoader.loadedAssemblies)
                {
                    if (asm == null || asm.assembly == null) continue;
                    var modType = asm.assembly.GetType("ConformalDecals.ModuleConformalDecal", false);
                    var targetType = asm.assembly.GetType("ConformalDecals.ProjectionTarget", false);
                    if (modType == null || targetType == null) continue;
                    // The private instance fields are read by name. If any of them is missing,
                    // cdlType stays null and FixDecals does nothing.
                    var bf = BindingFlags.Instance | BindingFlags.NonPublic;
                    cdlTargets = modType.GetField("_targets", bf);
                    cdlRend = targetType.GetField("_targetRenderer", bf);
                    cdlMesh = targetType.GetField("_targetMesh", bf);
                    if (cdlTargets != null && cdlRend != null && cdlMesh != null) cdlType = modType;
                    break;
                }
            }
            catch { cdlType = null; }
            cdlState = cdlType != null ? 1 : 0;
            return cdlState == 1;
        }

        /// <summary>
        /// Picks an uncut mesh for a decal target: the recorded original first, then the live mesh
        /// if it is not a cut, then the prefab's mesh. Null when none is found.
        /// </summary>
        private Mesh FullMesh(Renderer r)
        {
            Mesh om;
            if (origMesh.TryGetValue(r, out om) && om != null && !IsCut(om)) return om;
            Mesh cur = MeshOf(r);
            if (cur != null && !IsCut(cur)) return cur;
            return PrefabMesh(r);
        }

        /// <summary>
        /// Checks each decal module on the child parts. A target whose stored mesh is destroyed or
        /// cut is switched to the full mesh of its renderer, and intact targets are left alone.
        /// Reflection errors on one target are swallowed so the others are still processed.
        /// </summary>
        private void FixDecals()
        {
            if (part == null || part.children == null || part.children.Count == 0 || !CdlReady()) return;
            for (int i = 0; i < part.children.Count; i++)
            {
                Part child = part.children[i];
                if (child == null) continue;
                for (int j = 0; j < child.Modules.Count; j++)
                {
                    PartModule pm = child.Modules[j];
                    if (pm == null || !cdlType.IsInstanceOfType(pm)) continue;
                    System.Collections.IList targets = null;
                    try { targets = cdlTargets.GetValue(pm) as System.Collections.IList; }
                    catch { }
                    if (targets == null) continue;
                    for (int k = 0; k < targets.Count; k++)
                    {
                        object target = targets[k];
                        if (target == null) continue;
                        try
                        {
                            Renderer rnd = cdlRend.GetValue(target) as Renderer;
                            if (rnd == null) continue;
                            Mesh mesh = cdlMesh.GetValue(target) as Mesh;
                            // Same destroyed-object test as in ResetForeignMesh.
                            bool dead = !object.ReferenceEquals(mesh, null) && mesh == null;
                            if (!dead && !IsCut(mesh)) continue;
                            Mesh full = FullMesh(rnd);
                            // No assignment when no full mesh exists or it is already the stored
                            // one.
                            if (full != null && full != mesh) cdlMesh.SetValue(target, full);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Runs FixDecals for every live module with child parts. It does nothing when the decal
        /// fields could not be resolved.
        /// </summary>
        internal static void FixAllDecals()
        {
            if (!CdlReady()) return;
            foreach (var m in liveModules)
                if (m != null && m.part != null && m.part.children != null && m.part.children.Count > 0) m.FixDecals();
        }

        /// <summary>
        /// Destroys every mesh this module created by splitting and removes its id from the shared
        /// set. RestoreMeshesToOriginal calls it after reassigning the originals, and OnDestroy
        /// calls it at teardown.
        /// </summary>
        private void FreeSplitMeshes()
        {
            for (int i = 0; i < splitMeshes.Count; i++)
                if (splitMeshes[i] != null)
                {
                    ourSplitIds.Remove(splitMeshes[i].GetInstanceID());
                    Destroy(splitMeshes[i]);
                }
            splitMeshes.Clear();
        }

        // The prefab's mesh for one of this part's renderers: by path, then by name
        // and renderer type.
        private Mesh PrefabMesh(Renderer r)
        {
            // Like PrefabMats, but the name fallback also requires the same renderer type, so a
            // skinned renderer is not given a filtered mesh of the same name. It also keeps
            // searching past matches that have no mesh.
            try
            {
                if (part == null || part.partInfo == null || part.partInfo.partPrefab == null || r == null) return null;
                Transform pRoot = part.partInfo.partPrefab.transform;
                Transform pt = pRoot.Find(RelPath(r.transform, part.transform));
                Mesh m = (pt != null) ? MeshOf(pt.GetComponent<Renderer>()) : null;
                if (m == null)
                {
                    Renderer[] all = part.partInfo.partPrefab.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < all.Length; i++)
                        if (all[i] != null && all[i].name == r.name && all[i].GetType() == r.GetType())
                        {
                            m = MeshOf(all[i]);
                            if (m != null) break;
                        }
                }
                return m;
            }
            catch { return null; }
        }

        // renderers of jettison covers (fairings, shrouds) that sit outside the part's
        // own transform
        private List<Renderer> JettisonRenderers()
        {
            // Gathers renderers only from jettison transforms that are still attached and live
            // outside the part's own hierarchy. Covers under the part are found by OwnRenderers'
            // normal walk. Duplicates and renderers that SkipRenderer rejects are left out.
            var list = new List<Renderer>();
            if (part == null) return list;
            for (int i = 0; i < part.Modules.Count; i++)
            {
                var jet = part.Modules[i] as ModuleJettison;
                if (jet == null || jet.isJettisoned) continue;
                Transform jt = jet.jettisonTransform;
                if (jt == null || jt.IsChildOf(part.transform)) continue;
                Renderer[] rs = jt.GetComponentsInChildren<Renderer>(true);
                for (int j = 0; j < rs.Length; j++)
                    if (rs[j] != null && !list.Contains(rs[j]) && !SkipRenderer(rs[j])) list.Add(rs[j]);
            }
            return list;
        }

        // Materials and cut meshes of renderers that left the part (jettisoned, decoupled)
        // are still on screen: they are kept until their renderer is gone.
        private class Orphan
        {
            public Renderer r;
            public readonly List<Material> mats = new List<Material>();
            public Mesh mesh;
        }
        /// <summary>
        /// Static because orphans outlive the module that painted them. SweepOrphans frees an entry
        /// once its renderer is destroyed.
        /// </summary>
        private static readonly List<Orphan> orphans = new List<Orphan>();

        /// <summary>
        /// Moves ownership of a departing renderer's current materials and split mesh from this
        /// module to an Orphan entry, so later Rebuild or OnDestroy calls do not destroy what is
        /// still on screen.
        /// </summary>
        private void HandOff(Renderer r)
        {
            var o = new Orphan();
            o.r = r;
            Material[] pris;
            pristine.TryGetValue(r, out pris);
            Material[] cur = r.sharedMaterials;
            for (int i = 0; i < cur.Length; i++)
            {
                Material m = cur[i];
                if (m == null || o.mats.Contains(m)) continue;
                // A material counts as ours when it is a clone from the current pass, which is
                // taken out of created so it is not destroyed with the others, or a pristine copy
                // shown directly.
                if (created.Remove(m) || (pris != null && System.Array.IndexOf(pris, m) >= 0)) o.mats.Add(m);
            }
            // Pristine copies that are not on screen are no longer needed and are destroyed now.
            if (pris != null)
                for (int i = 0; i < pris.Length; i++)
                    if (pris[i] != null && !o.mats.Contains(pris[i])) Destroy(pris[i]);
            Mesh mesh = MeshOf(r);
            // The split mesh is taken out of splitMeshes, so FreeSplitMeshes no longer destroys
            // it.
            if (mesh != null && splitMeshes.Remove(mesh)) o.mesh = mesh;
            pristine.Remove(r);
            origShared.Remove(r);
            origMesh.Remove(r);
            // Entries with nothing to free are not kept.
            if (o.mats.Count > 0 || o.mesh != null) orphans.Add(o);
        }

        private void ReleaseLeavers(bool dying)
        {
            // A painted renderer has left when it is no longer under the part's transform and is
            // not a still-attached jettison cover. With dying true the cover list is not built, so
            // every renderer outside the part is handed off.
            if (part == null || pristine.Count == 0) return;
            List<Renderer> jet = dying ? null : JettisonRenderers();
            List<Renderer> leavers = null;
            foreach (var kv in pristine)
            {
                Renderer r = kv.Key;
                if (r == null || r.transform.IsChildOf(part.transform) || (jet != null && jet.Contains(r))) continue;
                // Collected first and handed off after the loop, because HandOff removes entries
                // from pristine, which cannot change while it is being enumerated.
                if (leavers == null) leavers = new List<Renderer>();
                leavers.Add(r);
            }
            if (leavers != null)
                for (int i = 0; i < leavers.Count; i++) HandOff(leavers[i]);
        }

        internal static void SweepOrphans()
        {
            // Walks backwards so RemoveAt does not skip entries. Only orphans whose renderer has
            // been destroyed are freed; the others wait for a later sweep.
            for (int i = orphans.Count - 1; i >= 0; i--)
            {
                Orphan o = orphans[i];
                if (o.r != null) continue;
                for (int j = 0; j < o.mats.Count; j++) if (o.mats[j] != null) Destroy(o.mats[j]);
                if (o.mesh != null)
                {
                    ourSplitIds.Remove(o.mesh.GetInstanceID());
                    Destroy(o.mesh);
                }
                orphans.RemoveAt(i);
            }
        }

        // the part model's paintable renderers (no IVA, no camera children, none of
        // an attached child part) plus its jettison covers
        private List<Renderer> OwnRenderers()
        {
            // The walk starts at the 'model' child when there is one, else at the part transform.
            // Inactive renderers are included.
            var list = new List<Renderer>();
            if (part == null) return list;
            Transform iva = part.internalModel != null ? part.internalModel.transform : null;
            Transform model = part.transform.Find("model");
            if (model == null) model = part.transform;
            Renderer[] all = model.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null || SkipRenderer(all[i])) continue;
                if (iva != null && all[i].transform.IsChildOf(iva)) continue;
                if (all[i].GetComponentInParent<Camera>() != null) continue;
                // A renderer whose nearest Part ancestor is another part belongs to an attached
                // child part and is left to that part's module.
                Part owner = all[i].GetComponentInParent<Part>();
                if (owner == null || owner == part) list.Add(all[i]);
            }
            // Jettison covers outside the model are appended after the model's own renderers,
            // without duplicates.
            List<Renderer> jet = JettisonRenderers();
            for (int i = 0; i < jet.Count; i++) if (!list.Contains(jet[i])) list.Add(jet[i]);
            return list;
        }

        private static string TexInfo(Texture t)
        {
            // '-' for no texture, otherwise name and size, such as 'body 1024x512'.
            return t == null ? "-" : t.name + " " + t.width + "x" + t.height;
        }

        // writes a report of the part's state, renderers and materials to the log
        internal void LogDiag()
        {
            // Everything is gathered into one string, so the report appears as a single log entry.
            var sb = new System.Text.StringBuilder();
            string name = part.partInfo != null ? part.partInfo.name : part.name;
            string title = part.partInfo != null ? part.partInfo.title : "";
            sb.Append("[ReforgedRedux] part report: ").Append(name).Append(" (").Append(title).Append(")\n");
            sb.Append("  painted=").Append(Active).Append(" excluded=").Append(excludedPart).Append(" fairing=").Append(isFairing)
              .Append(" colour=").Append(rdxColored).Append(" mode=").Append(rdxColorMode).Append(" finish=").Append(rdxFinish)
              .Append(" keepShiny=").Append(rdxKeepShiny).Append(" region=").Append(rdxRegion)
              .Append(" detail=").Append(rdxPaintDetail.ToString("0.00")).Append(" texDetail=").Append(rdxTexDetail).Append("\n");
            // The zone count covers the stored zones only, not the active one.
            sb.Append("  stack=").Append(string.IsNullOrEmpty(rdxStack) ? "-" : rdxStack).Append(" zones=").Append(ParseZones(rdxZones).Count)
              .Append(" paintRes=").Append(WeatherCache.LowVram ? "low" : WeatherCache.SmallPaintPart(part) ? "small" : "full").Append("\n");
            sb.Append("  modules:");
            for (int i = 0; i < part.Modules.Count; i++) sb.Append(' ').Append(part.Modules[i].moduleName);
            sb.Append("\n");
            List<Renderer> own = OwnRenderers();
            // Every renderer under the part, plus own renderers outside it such as jettison
            // covers, so each candidate is listed with the reason it is painted or skipped.
            var all = new List<Renderer>(part.GetComponentsInChildren<Renderer>(true));
            for (int i = 0; i < own.Count; i++) if (!all.Contains(own[i])) all.Add(own[i]);
            for (int i = 0; i < all.Count; i++)
            {
                Renderer r = all[i];
                if (r == null) continue;
                Part owner = r.GetComponentInParent<Part>();
                // Renderers of attached child parts are left out of the report.
                if (owner != null && owner != part && !own.Contains(r)) continue;
                string why = SkipReason(r);
                // Passes SkipReason but OwnRenderers did not collect it, for example because it
                // sits under the IVA or outside the model transform.
                if (why == null && !own.Contains(r)) why = "outside the part model or IVA";
                Mesh mesh = MeshOf(r);
                sb.Append("  [").Append(i).Append("] ").Append(RelPath(r.transform, part.transform)).Append(" | ").Append(r.GetType().Name)
                  .Append(r.enabled && r.gameObject.activeInHierarchy ? " visible" : " hidden").Append(" | ")
                  .Append(why == null ? "paintable" : "skipped: " + why);
                if (mesh != null)
                    sb.Append(" | mesh ").Append(mesh.name).Append(" v=").Append(mesh.vertexCount).Append(" sub=").Append(mesh.subMeshCount)
                      .Append(mesh.isReadable ? " readable" : " not-readable")
                      .Append(IsCut(mesh) && !splitMeshes.Contains(mesh) ? " (cut of another part)" : "");
                else sb.Append(" | no mesh");
                Material[] mats = r.sharedMaterials;
                sb.Append(" | mats=").Append(mats.Length);
                sb.Append("\n");
                for (int j = 0; j < mats.Length; j++)
                {
                    Material mt = mats[j];
                    if (mt == null) { sb.Append("      mat").Append(j).Append(": none\n"); continue; }
                    // 'reforged' marks clones owned by the current paint pass.
                    sb.Append("      mat").Append(j).Append(": ").Append(mt.shader != null ? mt.shader.name : "?").Append(" q=").Append(mt.renderQueue)
                      .Append(IsGlass(mt) ? " transparent" : "").Append(created.Contains(mt) ? " reforged" : "");
                    if (mt.HasProperty("_Opacity") && mt.GetFloat("_Opacity") < 0.99f) sb.Append(" opacity=").Append(mt.GetFloat("_Opacity").ToString("0.00"));
                    if (mt.HasProperty(IdSpecColor))
                    {
                        Color sc = mt.GetColor(IdSpecColor);
                        sb.Append(" spec=").Append(((sc.r + sc.g + sc.b) / 3f).ToString("0.00"));
                    }
                    if (mt.HasProperty(IdShininess)) sb.Append(" shine=").Append(mt.GetFloat(IdShininess).ToString("0.00"));
                    if (mt.HasProperty(IdMainTex))
                    {
                        Texture main = mt.GetTexture(IdMainTex);
                        sb.Append(" main=").Append(TexInfo(main)).Append(WeatherCache.IsBaked(main) ? " (painted)" : "");
                    }
                    if (mt.HasProperty(IdBumpMap)) sb.Append(" bump=").Append(TexInfo(mt.GetTexture(IdBumpMap)));
                    if (mt.HasProperty("_MaskTex")) sb.Append(" mask=").Append(TexInfo(mt.GetTexture("_MaskTex")));
                    string[] kws = mt.shaderKeywords;
                    if (kws != null && kws.Length > 0) sb.Append(" keywords=").Append(string.Join(",", kws));
                    sb.Append("\n");
                }
            }
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Registers the module so the static repaint and heat helpers reach it, and decides
        /// exclusion and fairing status. Painting waits for OnStartFinished.
        /// </summary>
        public override void OnStart(PartModule.StartState state)
        {
            ReforgedPainter.EnsureSettings();
            liveModules.Add(this);
            excludedPart = ExcludedPart();
            isFairing = false;
            for (int i = 0; i < part.Modules.Count; i++)
                if (part.Modules[i].moduleName.IndexOf("Fairing", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isFairing = true;
                    break;
                }
            // The polling coroutine runs only for fairings in the editor.
            if (isFairing && HighLogic.LoadedSceneIsEditor) StartCoroutine(FairingWatch());
        }

        private int ModelRenderCount()
        {
            // Counts renderers under 'model', inactive ones included, and gives 0 when there is no
            // such child. FairingWatch compares this with the count stored after the last paint.
            Transform model = part != null ? part.transform.Find("model") : null;
            return model != null ? model.GetComponentsInChildren<Renderer>(true).Length : 0;
        }

        public override void OnStartFinished(PartModule.StartState state)
        {
            BaseField f = Fields["rdxTileMass"];
            if (f != null) f.guiName = Loc.T("#RDX_HeatTiles", "Heat tiles");
            // Parts that load with paint are painted now, or queued for PumpLoadQueue when
            // DeferLoadBakes is set.
            if (Active)
            {
                if (DeferLoadBakes) EnqueueLoadBake(this);
                else Rebuild();
            }
            // notify false: during start, the editor raises no ship-modified flag, and in flight
            // the mass is pushed directly.
            UpdateHeatBuff(false);
        }

        [KSPEvent(active = true)]
        public void OnPartModelChanged(BaseEventDetails data)
        {
            // Only marks the shape dirty and timestamps it. Update does the repaint after the
            // changes settle.
            shapeDirty = true;
            shapeTime = Time.realtimeSinceStartup;
        }

        [KSPEvent(active = true)]
        public void OnChangeTextureScale(BaseEventDetails data)
        {
            // A texture scale change alters tiling, so it uses the same delayed repaint, and
            // Update copies the new tiling onto the pristine clones.
            shapeDirty = true;
            shapeTime = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Each new event moves shapeTime forward, so a burst of events produces a single repaint.
        /// </summary>
        private bool shapeDirty;
        private float shapeTime;

        // ---- paint-time settings ----
        // when set, parts loading with paint queue their bake instead of painting at once
        internal static bool DeferLoadBakes = false;
        // coloured parts without a finish get the stock steel finish
        internal static bool EvenShine = true;
        // heat tiles' part mass (+8 kg/m2) and the heat-tolerance x2.5 bonus
        internal static bool HeatTileWeight = true;
        internal static bool HeatTileHeat = true;
        /// <summary>
        /// -1 before the check, 0 when Realism Overhaul is absent, 1 when it is present.
        /// </summary>
        private static int roState = -1;
        /// <summary>
        /// Modules waiting for a deferred paint. An entry may be destroyed or unpainted by the time
        /// it is pumped and is then skipped.
        /// </summary>
        private static readonly Queue<ModuleReforged> loadQueue = new Queue<ModuleReforged>();
        /// <summary>
        /// Set by editor tile mass changes and cleared by FlushMassChange, which fires one
        /// ship-modified event however many parts changed.
        /// </summary>
        private static bool massDirty;

        // Repaint after a model or texture scale change, once the changes settle.
        private void Update()
        {
            // Returns at once on every frame unless a shape change is pending.
            if (!shapeDirty) return;
            // Example: a change at 10.0 s is acted on in the first frame after 10.3 s, and another
            // event at 10.2 s pushes that to 10.5 s.
            if (Time.realtimeSinceStartup - shapeTime < 0.3f) return;   // editor size sliders and history flood
            shapeDirty = false;
            if (part == null) return;
            // Tiling goes onto the pristine clones first, because the repaint clones its materials
            // from them.
            RefreshPristineTiling();
            var meshIds = new System.Collections.Generic.List<int>();
            // The ids of the recorded original meshes are passed to WeatherCache.ForgetShape
            // together with the part.
            foreach (var kv in origMesh) if (kv.Value != null) meshIds.Add(kv.Value.GetInstanceID());
            WeatherCache.ForgetShape(part, meshIds);
            if (Active) Rebuild();
            // Tile area depends on the geometry, so the tile mass is recomputed even for parts
            // without paint.
            UpdateHeatBuff();
        }

        // Copy the current _MainTex/_BumpMap tiling of the stock (or live) materials onto
        // the pristine copies wherever it differs.
        private void RefreshPristineTiling()
        {
            // For each slot the stored shared material's tiling is taken when it differs from the
            // clone's, otherwise the live material's. Live materials are ignored on a cut mesh,
            // because its material array follows the split submeshes and not the pristine slot
            // index.
            int[] slots = { IdMainTex, IdBumpMap };
            foreach (var kv in pristine)
            {
                Renderer rnd = kv.Key;
                if (rnd == null) continue;
                Material[] stockMats;
                origShared.TryGetValue(rnd, out stockMats);
                Mesh me = MeshOf(rnd);
                Material[] live = IsCut(me) ? null : rnd.sharedMaterials;
                for (int i = 0; i < kv.Value.Length; i++)
                {
                    Material c = kv.Value[i];
                    if (c == null) continue;
                    Material src = (stockMats != null && i < stockMats.Length) ? stockMats[i] : null;
                    Material lv = (live != null && i < live.Length) ? live[i] : null;
                    for (int s = 0; s < slots.Length; s++)
                    {
                        int slot = slots[s];
                        if (!c.HasProperty(slot)) continue;
                        Vector2 sc = c.GetTextureScale(slot), off = c.GetTextureOffset(slot);
                        Material pick = null;
                        if (src != null && src.HasProperty(slot) && (src.GetTextureScale(slot) != sc || src.GetTextureOffset(slot) != off)) pick = src;
                        else if (lv != null && lv.HasProperty(slot) && (lv.GetTextureScale(slot) != sc || lv.GetTextureOffset(slot) != off)) pick = lv;
                        if (pick == null) continue;
                        c.SetTextureScale(slot, pick.GetTextureScale(slot));
                        c.SetTextureOffset(slot, pick.GetTextureOffset(slot));
                    }
                }
            }
        }

        private void OnDestroy()
        {
            // Unregistered first, so static helpers no longer reach a dying module. Leavers are
            // then handed off, which takes their materials out of created before the remaining
            // clones, pristine copies and split meshes are destroyed.
            liveModules.Remove(this);
            // renderers that left the part keep their materials until they are gone
            try { ReleaseLeavers(true); } catch { }
            for (int i = 0; i < created.Count; i++)
                if (created[i] != null) Destroy(created[i]);
            created.Clear();
            foreach (var kv in pristine)
                for (int i = 0; i < kv.Value.Length; i++)
                    if (kv.Value[i] != null) Destroy(kv.Value[i]);
            pristine.Clear();
            FreeSplitMeshes();
        }

        // With Realism Overhaul loaded our weight/heat-tolerance tiles stand down.
        internal static bool RealismOverhaul
        {
            get
            {
                // Checked once per session by assembly name. An exception during the check leaves
                // it recorded as absent.
                if (roState < 0)
                {
                    roState = 0;
                    try
                    {
                        foreach (var asm in AssemblyLoader.loadedAssemblies)
                            if (asm != null && asm.name == "RealismOverhaul") { roState = 1; break; }
                    }
                    catch { }
                    if (roState == 1) Debug.Log("[ReforgedRedux] Realism Overhaul found, heat tile effects are off");
                }
                return roState == 1;
            }
        }

        // the auto-stock look: same steel finish on every coloured part
        private static bool AutoStock(bool colored, int cmode) { return EvenShine && colored && cmode == 0; }
        /// <summary>
        /// AutoStock applies this only when EvenShine is on and the zone is coloured with mode 0
        /// (paint#). A finish at the stock metal and smoothness goes on first, and keep-shiny may
        /// then replace its white gloss map with a mask.
        /// </summary>
        private void ApplyStockFinish(Material m, Shader tu)
        {
            ApplyFinish(m, tu, StockMetal, StockSmooth);
            // "keep shiny": windows/brights of the main texture get their own
            // smoothness through a gloss mask
            if (rdxKeepShiny && m.HasProperty(IdMainTex) && m.HasProperty(IdMetalGloss)
                && WeatherCache.HasShiny(m.GetTexture(IdMainTex)))
            {
                // With the mask set, _Metal and _Smoothness go to 1, so the mask alone carries the
                // levels, following the multiplication noted at FillEmptyTuSlots.
                Texture gm = WeatherCache.StockGlossMask(m.GetTexture(IdMainTex), StockMetal, StockSmooth, WinSmooth);
                if (gm != null) { m.SetTexture(IdMetalGloss, gm); m.SetFloat(IdMetal, 1f); m.SetFloat(IdSmooth, 1f); }
            }
        }

        // ---- TU recolouring ----
        private static UnityEngine.Texture TexOf(UnityEngine.Material m, string n) { return m.HasProperty(n) ? m.GetTexture(n) : null; }
        /// <summary>
        /// Missing properties fall back: TexOf to null, ColOf to white and VecOf to the given
        /// default.
        /// </summary>
        private static UnityEngine.Color ColOf(UnityEngine.Material m, string n) { return m.HasProperty(n) ? m.GetColor(n) : UnityEngine.Color.white; }
        private static UnityEngine.Vector4 VecOf(UnityEngine.Material m, string n, UnityEngine.Vector4 def) { return m.HasProperty(n) ? m.GetVector(n) : def; }

        // Bake a material's recolour masks into its main texture and drop the keywords.
        private static void FlattenRecolor(UnityEngine.Material m)
        {
            // Only materials with TU_RECOLOR enabled and a main texture are touched. When
            // WeatherCache.FlattenTu reports failure, the material stays unchanged, keywords
            // included.
            if (m == null || !m.IsKeywordEnabled("TU_RECOLOR") || !m.HasProperty(IdMainTex)) return;
            // The enabled keywords decide which mask inputs FlattenTu combines: the normalised
            // masks, the input masks and the stock specular handling.
            bool normal = m.IsKeywordEnabled("TU_RECOLOR_NORM") || m.IsKeywordEnabled("TU_RECOLOR_NORM_INPUT");
            bool input = m.IsKeywordEnabled("TU_RECOLOR_INPUT") || m.IsKeywordEnabled("TU_RECOLOR_NORM_INPUT");
            bool specRaw = m.IsKeywordEnabled("TU_STOCK_SPEC");
            // Default for the norm and detail vectors when the material lacks them.
            UnityEngine.Vector4 one = new UnityEngine.Vector4(1, 1, 1, 0);
            UnityEngine.Texture2D flat, newMetalGloss;
            if (!WeatherCache.FlattenTu(m.GetTexture(IdMainTex), TexOf(m, "_MaskTex"), TexOf(m, "_MetallicGlossMap"),
                    TexOf(m, "_MetalGlossNormMask"), TexOf(m, "_MetalGlossInputMask"),
                    normal, input, specRaw,
                    ColOf(m, "_MaskColor1"), ColOf(m, "_MaskColor2"), ColOf(m, "_MaskColor3"),
                    VecOf(m, "_MaskMetallic", UnityEngine.Vector4.zero),
                    VecOf(m, "_DiffuseNorm", one), VecOf(m, "_MetalNorm", one), VecOf(m, "_SmoothnessNorm", one), VecOf(m, "_DetailMult", one),
                    out flat, out newMetalGloss)) return;
            m.SetTexture(IdMainTex, flat);
            // The metallic-gloss map is replaced together with the main texture, so both come from
            // the same flattening.
            if (m.HasProperty(IdMetalGloss)) m.SetTexture(IdMetalGloss, newMetalGloss);
            string[] kws = m.shaderKeywords;
            if (kws == null) return;
            // Disabling keywords inside the loop is fine, because kws is an array copy taken
            // before it.
            for (int i = 0; i < kws.Length; i++)
                if (kws[i].StartsWith("TU_RECOLOR") || kws[i] == "TU_STOCK_SPEC") m.DisableKeyword(kws[i]);
        }

        /// <summary>
        /// Once a colour is baked into the texture, _Color goes back to white and the recolour
        /// keywords are turned off, so the material adds no tint of its own on top.
        /// </summary>
        private static void ColorDone(UnityEngine.Material m)
        {
            if (m.HasProperty(IdColor)) m.SetColor(IdColor, UnityEngine.Color.white);
            string[] kws = m.shaderKeywords;
            if (kws == null) return;
            for (int i = 0; i < kws.Length; i++)
                if (kws[i].StartsWith("TU_RECOLOR")) m.DisableKeyword(kws[i]);
        }

        internal static void RebuildAllPainted()
        {
            // Repaints every live part that has paint, working on a pruned snapshot like
            // RefreshIgnored.
            liveModules.RemoveWhere(mm => mm == null);
            var snapshot = new List<ModuleReforged>(liveModules);
            for (int i = 0; i < snapshot.Count; i++)
                if (snapshot[i] != null && snapshot[i].part != null && snapshot[i].Active) snapshot[i].Rebuild();
        }

        // ---- deferred load bakes ----
        private static void EnqueueLoadBake(ModuleReforged m)
        {
            if (m != null) loadQueue.Enqueue(m);
        }

        public static void ClearLoadQueue()
        {
            loadQueue.Clear();
        }

        // paints the next queued part; false when nothing was left to paint
        public static bool PumpLoadQueue()
        {
            // Destroyed or unpainted modules are skipped without counting, so each call paints at
            // most one part. A paint that throws still counts and returns true.
            while (loadQueue.Count > 0)
            {
                ModuleReforged m = loadQueue.Dequeue();
                if (m == null || m.part == null || !m.Active) continue;
                try { m.Rebuild(); }
                catch (System.Exception ex) { Debug.LogError("[ReforgedRedux] deferred paint failed: " + ex.Message); }
                return true;
            }
            return false;
        }

        // drop cached baked textures that no painted renderer shows any more
        private static void SweepCaches()
        {
            liveModules.RemoveWhere(mm => mm == null);
            // Gathers the ids of every main, bump and gloss texture still shown by a live module's
            // painted renderers or by an orphan. WeatherCache.EvictExcept is given this set.
            var keep = new HashSet<int>();
            foreach (var mod in liveModules)
            {
                if (mod == null) continue;
                foreach (var kv in mod.pristine)
                {
                    Renderer r = kv.Key;
                    if (r == null) continue;
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        Texture main = m.HasProperty(IdMainTex) ? m.GetTexture(IdMainTex) : null;
                        if (main != null) keep.Add(main.GetInstanceID());
                        Texture bump = m.HasProperty(IdBumpMap) ? m.GetTexture(IdBumpMap) : null;
                        if (bump != null) keep.Add(bump.GetInstanceID());
                        Texture gloss = m.HasProperty(IdMetalGloss) ? m.GetTexture(IdMetalGloss) : null;
                        if (gloss != null) keep.Add(gloss.GetInstanceID());
                    }
                }
            }
            for (int i = 0; i < orphans.Count; i++)
            {
                Renderer r = orphans[i].r;
                if (r == null) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    Texture main = m.HasProperty(IdMainTex) ? m.GetTexture(IdMainTex) : null;
                    if (main != null) keep.Add(main.GetInstanceID());
                    Texture bump = m.HasProperty(IdBumpMap) ? m.GetTexture(IdBumpMap) : null;
                    if (bump != null) keep.Add(bump.GetInstanceID());
                    Texture gloss = m.HasProperty(IdMetalGloss) ? m.GetTexture(IdMetalGloss) : null;
                    if (gloss != null) keep.Add(gloss.GetInstanceID());
                }
            }
            WeatherCache.EvictExcept(keep);
        }

        private void RestoreOriginals()
        {
            // Order matters: the stored shared materials go back before the clones are destroyed,
            // so no renderer is left showing a destroyed material.
            foreach (var kv in origShared)
                if (kv.Key != null && kv.Value != null) kv.Key.sharedMaterials = kv.Value;
            for (int i = 0; i < created.Count; i++)
                if (created[i] != null) Destroy(created[i]);
            created.Clear();
            foreach (var kv in pristine)
                for (int i = 0; i < kv.Value.Length; i++)
                    if (kv.Value[i] != null) Destroy(kv.Value[i]);
            pristine.Clear();
            origShared.Clear();
            // Also frees the split meshes. origMesh is cleared afterwards, so the next paint
            // records fresh originals.
            RestoreMeshesToOriginal();
            origMesh.Clear();
            // Meshes are back before the variant is applied again, so its materials land on the
            // original geometry.
            ReapplyVariant();
        }

        // switch away from and back to the selected variant, so it reapplies its materials
        private void ReapplyVariant()
        {
            // An exception from the variant module is logged as a warning and ignored. With a
            // single variant, only the current one is set again.
            try
            {
                ModulePartVariants pv = part.FindModuleImplementing<ModulePartVariants>();
                if (pv == null || pv.SelectedVariant == null || string.IsNullOrEmpty(pv.SelectedVariant.Name)) return;
                string cur = pv.SelectedVariant.Name;
                List<PartVariant> list = pv.variantList;
                if (list != null && list.Count > 1)
                {
                    for (int i = 0; i < list.Count; i++)
                        if (list[i] != null && list[i].Name != cur)
                        {
                            pv.SetVariant(list[i].Name);
                            break;
                        }
                }
                pv.SetVariant(cur);
            }
            catch (System.Exception ex) { Debug.LogWarning("[ReforgedRedux] variant reapply failed: " + ex.Message); }
        }

        // every stack entry "tex:place:level[:scale]" painted over the whole part
        private static string StripPlaces(string stack)
        {
            // Example: 'soot:top:40;rust:aft:60:1.5' becomes 'soot:whole:40;rust:whole:60:1.5'.
            // Entries with fewer than three fields pass unchanged, and fields after the fourth are
            // dropped.
            if (string.IsNullOrEmpty(stack)) return stack;
            string[] entries = stack.Split(';');
            for (int i = 0; i < entries.Length; i++)
            {
                string[] parts = entries[i].Split(':');
                if (parts.Length >= 3)
                    entries[i] = parts[0] + ":whole:" + parts[2] + (parts.Length >= 4 ? ":" + parts[3] : "");
            }
            return string.Join(";", entries);
        }

        internal static string ScaleSuffix(string tex, float scale)
        {
            // Colour-type entries carry no scale. Others get ':scale' in invariant culture: 1.25
            // gives ':1.25', and 0, 0.005 or NaN give ':1'.
            if (string.IsNullOrEmpty(tex) || tex.StartsWith("tint#") || tex.StartsWith("paint#") || tex.StartsWith("omul#")) return "";
            if (scale <= 0.01f || float.IsNaN(scale)) scale = 1f;
            return ":" + scale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Put the original meshes back. A renderer whose mesh was swapped by something
        // else meanwhile keeps the new mesh, which becomes its original.
        private void RestoreMeshesToOriginal()
        {
            // Renderers whose mesh was replaced elsewhere are collected and updated after the
            // loop, because origMesh cannot be written while it is enumerated. Renderers showing a
            // cut, or no mesh at all, get their recorded original back.
            List<Renderer> changed = null;
            foreach (var kv in origMesh)
            {
                if (kv.Key == null || kv.Value == null) continue;
                Mesh cur = MeshOf(kv.Key);
                if (cur != null && cur != kv.Value && !IsCut(cur))
                {
                    if (changed == null) changed = new List<Renderer>();
                    changed.Add(kv.Key);
                }
                else SetMeshOf(kv.Key, kv.Value);
            }
            if (changed != null)
                for (int i = 0; i < changed.Count; i++) origMesh[changed[i]] = MeshOf(changed[i]);
            FreeSplitMeshes();
        }

        // extent of the renderers' vertices along a world direction
        private void RegionExtent(List<Renderer> rs, Vector3 wdir, out float lo, out float hi)
        {
            // Unreadable or missing meshes are skipped. If every mesh is, lo stays float.MaxValue
            // and hi float.MinValue.
            lo = float.MaxValue;
            hi = float.MinValue;
            for (int i = 0; i < rs.Count; i++)
            {
                Mesh m = MeshOf(rs[i]);
                if (m == null || !m.isReadable) continue;
                Vector3[] verts = m.vertices;
                Transform t = rs[i].transform;
                for (int j = 0; j < verts.Length; j++)
                {
                    // Each vertex is moved to world space first, so scaled or rotated child
                    // transforms are measured correctly along wdir.
                    float d = Vector3.Dot(t.TransformPoint(verts[j]), wdir);
                    if (d < lo) lo = d;
                    if (d > hi) hi = d;
                }
            }
        }

        internal static void MeshToLists(Mesh m, out List<Vector3> V, out List<Vector3> N, out List<Vector4> T, out List<Vector2> U, out List<int> tris)
        {
            Vector3[] verts = m.vertices;
            V = new List<Vector3>(verts);
            Vector3[] normals = m.normals;
            // Normals, tangents and UVs become null when they do not cover every vertex, and
            // ClipSoup then skips that channel for the vertices it adds.
            N = (normals != null && normals.Length == verts.Length) ? new List<Vector3>(normals) : null;
            Vector4[] tangents = m.tangents;
            T = (tangents != null && tangents.Length == verts.Length) ? new List<Vector4>(tangents) : null;
            Vector2[] uv = m.uv;
            U = (uv != null && uv.Length == verts.Length) ? new List<Vector2>(uv) : null;
            tris = new List<int>(m.triangles);
        }

        internal static void ClipSoup(List<Vector3> V, List<Vector3> N, List<Vector4> T, List<Vector2> U, Transform rt, Vector3 wdir, float cw, List<int> inTris, List<int> keep, List<int> drop)
        {
            // Overload without bone weights, for meshes that do not deform.
            ClipSoup(V, N, T, U, null, rt, wdir, cw, inTris, keep, drop);
        }

        // Split triangles at the plane dot(p, wdir) = cw (world space): triangles on the
        // positive side go to keep, the rest to drop. Crossing edges get new vertices.
        internal static void ClipSoup(List<Vector3> V, List<Vector3> N, List<Vector4> T, List<Vector2> U, List<BoneWeight> W, Transform rt, Vector3 wdir, float cw, List<int> inTris, List<int> keep, List<int> drop)
        {
            // Each triangle is walked edge by edge. A corner goes to the side of its sign, with
            // points on the plane counting as positive, and each edge that changes side adds one
            // interpolated vertex to both sides. The resulting polygons of three or four corners
            // are then fanned into triangles.
            keep.Clear();
            drop.Clear();
            var pos = new List<int>(4);
            var neg = new List<int>(4);
            int[] idx = new int[3];
            float[] dist = new float[3];
            // Trailing indices that do not make a full triangle are ignored.
            for (int t = 0; t + 2 < inTris.Count; t += 3)
            {
                idx[0] = inTris[t];
                idx[1] = inTris[t + 1];
                idx[2] = inTris[t + 2];
                // V holds local positions, so rt places each corner in world space before the
                // signed distance to the plane is taken.
                for (int k = 0; k < 3; k++) dist[k] = Vector3.Dot(rt.TransformPoint(V[idx[k]]), wdir) - cw;
                pos.Clear();
                neg.Clear();
                for (int k = 0; k < 3; k++)
                {
                    int a = idx[k];
                    int b = idx[(k + 1) % 3];
                    float da = dist[k];
                    float db = dist[(k + 1) % 3];
                    if (da >= 0f) pos.Add(a); else neg.Add(a);
                    if ((da >= 0f) != (db >= 0f))
                    {
                        // Where the distance reaches zero along a to b: da = 2 and db = -1 give f
                        // = 2/3, two thirds of the way to b.
                        float f = da / (da - db);
                        // New vertices are appended to the shared lists, so V grows with every
                        // clip. An edge shared by two triangles gets a separate vertex for each.
                        int n = V.Count;
                        V.Add(Vector3.Lerp(V[a], V[b], f));
                        if (N != null) N.Add(Vector3.Lerp(N[a], N[b], f).normalized);
                        if (T != null) T.Add(Vector4.Lerp(T[a], T[b], f));
                        if (U != null) U.Add(Vector2.Lerp(U[a], U[b], f));
                        // Bone weights are not blended; the new vertex takes the weights of the
                        // nearer endpoint.
                        if (W != null) W.Add(f < 0.5f ? W[a] : W[b]);
                        pos.Add(n);
                        neg.Add(n);
                    }
                }
                // Fan from the first corner: a quad [p0, p1, p2, p3] becomes (p0, p1, p2) and (p0,
                // p2, p3). A triangle gives one, and fewer than three corners give none.
                for (int p = 1; p + 1 < pos.Count; p++)
                {
                    keep.Add(pos[0]);
                    keep.Add(pos[p]);
                    keep.Add(pos[p + 1]);
                }
                for (int p = 1; p + 1 < neg.Count; p++)
                {
                    drop.Add(neg[0]);
                    drop.Add(neg[p]);
                    drop.Add(neg[p + 1]);
                }
            }
        }

        private static bool InRegionPt(Vector3 p, Vector3 wdir, float cw, Vector3 upDir, float cwHeight, bool useHeight)
        {
            // Inside means at or past the cut along wdir and, with a height cap, not above
            // cwHeight along upDir.
            return Vector3.Dot(p, wdir) >= cw && (!useHeight || Vector3.Dot(p, upDir) <= cwHeight);
        }

        // Region painting of a single-zone part: the region side gets the painted
        // materials, the other side stock copies (target 1 swaps the sides, target 2
        // paints everything). Returns false when the renderer is not split.
        private bool AssignRegionSplit(Renderer r, Material[] work, Material[] pris, bool geom, Vector3 wdir, float cw, Vector3 upDir, float cwHeight, bool useHeight, int target)
        {
            // No geometric region, or target 2, returns false, and the caller then gives every
            // slot the painted array.
            if (!geom || target == 2) return false;
            int n = pris.Length;
            Material[] stock = new Material[n];
            // The stock side gets fresh clones of the pristine materials, added to created so the
            // next pass frees them.
            for (int i = 0; i < n; i++) stock[i] = pris[i] != null ? StockCopy(pris[i]) : null;
            Material[] inMats = target == 1 ? stock : work;
            Material[] outMats = target == 1 ? work : stock;
            Mesh cur = MeshOf(r);
            Mesh src = null;
            if (cur != null)
            {
                // The original is recorded once, so later cuts start from uncut geometry and not
                // from a previous split.
                if (!origMesh.ContainsKey(r)) origMesh[r] = OriginalMesh(r, cur);
                src = origMesh[r];
            }
            // The world bounds centre decides the side for the whole renderer whenever it cannot
            // be cut.
            bool centreIn = InRegionPt(r.bounds.center, wdir, cw, upDir, cwHeight, useHeight);
            // Cutting needs a readable mesh with one submesh per material slot and, for skinned
            // meshes, full bone weights. Otherwise every slot takes one side; a 2-submesh mesh
            // with 3 materials, for example, is not cut.
            if (src == null || !src.isReadable || src.subMeshCount != n || work.Length != n || !SkinOk(r, src))
            {
                r.materials = centreIn ? inMats : outMats;
                return true;
            }
            try
            {
                List<Vector3> V, N;
                List<Vector4> T;
                List<Vector2> U;
                List<int> tris;
                MeshToLists(src, out V, out N, out T, out U, out tris);
                List<BoneWeight> W = SkinWeights(src, r);
                var subs = new List<List<int>>();
                var subMats = new List<Material>();
                Material[] whole = new Material[n];
                bool split = false;
                for (int s = 0; s < n; s++)
                {
                    // With one submesh the full triangle list is used directly.
                    List<int> inTris = n == 1 ? tris : new List<int>(src.GetTriangles(s));
                    var keep = new List<int>();
                    var drop = new List<int>();
                    ClipSoup(V, N, T, U, W, r.transform, wdir, cw, inTris, keep, drop);
                    List<int> inside = keep;
                    List<int> outside = drop;
                    if (useHeight)
                    {
                        var keepH = new List<int>();
                        var dropH = new List<int>();
                        // The height cap clips the kept triangles again with the plane negated:
                        // dot(p, -up) >= -cwHeight means dot(p, up) <= cwHeight, so triangles
                        // above the cap move to the outside list.
                        ClipSoup(V, N, T, U, W, r.transform, -upDir, -cwHeight, keep, keepH, dropH);
                        inside = keepH;
                        outside.AddRange(dropH);
                    }
                    if (inside.Count > 0) { subs.Add(inside); subMats.Add(inMats[s]); }
                    if (outside.Count > 0) { subs.Add(outside); subMats.Add(outMats[s]); }
                    if (inside.Count > 0 && outside.Count > 0) split = true;
                    // Used only if no submesh ends up split: a submesh with inside triangles takes
                    // the region material, and an empty submesh falls back to the centre test.
                    whole[s] = (inside.Count > 0 || (outside.Count == 0 && centreIn)) ? inMats[s] : outMats[s];
                }
                if (!split)
                {
                    r.materials = whole;
                    return true;
                }
                Mesh nm = new Mesh();
                // Clipping adds vertices, so past this count the mesh switches to 32-bit indices
                // to stay within index range.
                if (V.Count > 65000) nm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                nm.vertices = V.ToArray();
                if (N != null) nm.normals = N.ToArray();
                if (T != null) nm.tangents = T.ToArray();
                if (U != null) nm.uv = U.ToArray();
                if (W != null)
                {
                    nm.boneWeights = W.ToArray();
                    // Bind poses are reused unchanged, because vertex positions stay in the same
                    // local space.
                    nm.bindposes = src.bindposes;
                }
                // Submeshes follow the order of subs, with inside before outside for each source
                // submesh, which matches subMats one to one.
                nm.subMeshCount = subs.Count;
                for (int s = 0; s < subs.Count; s++) nm.SetTriangles(subs[s], s);
                nm.RecalculateBounds();
                TrackSplit(r, nm);
                r.materials = subMats.ToArray();
                return true;
            }
            catch (System.Exception ex)
            {
                // Any failure falls back to the centre rule on the uncut mesh and still reports
                // the renderer as handled.
                Debug.LogWarning("[ReforgedRedux] region split failed: " + ex.Message);
                r.materials = centreIn ? inMats : outMats;
                return true;
            }
        }

        private void ApplyFinish(Material m, Shader tu)
        {
            // Uses the active zone's metal and smoothness.
            ApplyFinish(m, tu, rdxMetal, rdxSmooth);
        }

        // switch a material to TU/Metallic, keeping its textures and render queue,
        // with constant metal and smoothness levels
        private void ApplyFinish(Material m, Shader tu, float metal, float smooth)
        {
            // Textures and render queue are captured before the shader switch and written back
            // after it, so the material keeps its textures and draws in the same queue as before.
            Texture main = m.HasProperty(IdMainTex) ? m.GetTexture(IdMainTex) : null;
            Texture bump = m.HasProperty(IdBumpMap) ? m.GetTexture(IdBumpMap) : null;
            int queue = m.renderQueue;
            m.shader = tu;
            m.renderQueue = queue;
            if (main != null) m.SetTexture(IdMainTex, main);
            if (bump != null) m.SetTexture(IdBumpMap, bump);
            FillEmptyTuSlots(m);
            // A white metallic-gloss map replaces whatever was there, so the constant metal and
            // smoothness apply evenly. Callers may swap in a mask afterwards.
            if (m.HasProperty(IdMetalGloss)) m.SetTexture(IdMetalGloss, FillTexture(255, 255, 255, 255));
            m.DisableKeyword("TU_STOCK_SPEC");
            m.SetFloat(IdMetal, metal);
            m.SetFloat(IdSmooth, smooth);
        }

        public void Rebuild()
        {
            if (part == null || excludedPart) return;
            // Departing renderers are handed off before anything else, so neither path below
            // destroys materials still shown on them.
            ReleaseLeavers(false);
            if (!Active)
            {
                RestoreOriginals();
                FixDecals();
                return;
            }
            // The part's detail settings are set on WeatherCache's current-value fields before any
            // bake.
            WeatherCache.PaintDetailCur = rdxPaintDetail;
            WeatherCache.TexDetailCur = rdxTexDetail;
            RebuildInner();
            FixDecals();
            // The cache sweep runs only when WeatherCache asks for one.
            if (WeatherCache.NeedSweep()) SweepCaches();
        }

        private void RebuildInner()
        {
            // Stored zones, or a single region with a soft edge (an axis region with a fade, or a
            // plane with a fade length), go to RebuildMulti. Everything else is painted here.
            List<Zone> extras = ParseZones(rdxZones);
            bool faded = false;
            if (extras.Count == 0)
            {
                Vector3 ldir;
                float cut, fade, hcut;
                if (WeatherCache.RegionAxisDir(rdxRegion, out ldir, out cut, out fade, out hcut)) faded = fade > 0.001f;
                else if (IsPlaneTok(rdxRegion)) faded = PlaneFaded(rdxRegion);
            }
            if (extras.Count > 0 || faded)
            {
                RebuildMulti(extras);
                return;
            }

            List<Renderer> rs = OwnRenderers();
            // Auto-stock applies only when no explicit finish is set.
            bool stock = !rdxFinish && AutoStock(rdxColored, rdxColorMode);
            Shader tu = (rdxFinish || stock) ? ActiveTuShader() : null;
            Color col = new Color(rdxR, rdxG, rdxB);
            string reg = rdxRegion;
            // 'pick|path#index' regions address one material slot of one renderer.
            bool pick = reg != null && reg.StartsWith("pick|");
            string pickKey = pick ? reg.Substring(5) : null;
            // Any other region that is not 'whole' is geometric.
            bool geom = !string.IsNullOrEmpty(reg) && reg != "whole" && !pick;
            // Every place becomes 'whole', because the region split itself decides where the paint
            // shows.
            string stack = StripPlaces(rdxStack);
            // Meshes go back to their originals first, so RegionExtent measures uncut geometry and
            // the split starts from it.
            RestoreMeshesToOriginal();
            ResetForeignMeshes(rs);

            Vector3 wdir = Vector3.up;
            float cw = 0f;
            Vector3 upDir = part.transform.up;
            float cwHeight = 0f;
            bool useHeight = false;
            if (geom && IsPlaneTok(reg))
            {
                float fw, fhW;
                // An unparsable plane token drops the cut, and the part is painted whole.
                if (!PlaneWorld(part.transform, reg, out wdir, out cw, out fw, out upDir, out cwHeight, out useHeight, out fhW)) geom = false;
            }
            else if (geom)
            {
                Vector3 ldir;
                float cut, fade, hcut;
                if (WeatherCache.RegionAxisDir(reg, out ldir, out cut, out fade, out hcut))
                {
                    wdir = part.transform.TransformDirection(ldir).normalized;
                    float lo, hi;
                    RegionExtent(rs, wdir, out lo, out hi);
                    // cut is a fraction of the extent: lo = -2, hi = 2 and cut = 0.25 give cw =
                    // -1.
                    cw = lo + cut * (hi - lo);
                    // A height fraction below 0.999 adds a cap along the part's up axis, placed
                    // the same way.
                    if (hcut < 0.999f)
                    {
                        float hlo, hhi;
                        RegionExtent(rs, upDir, out hlo, out hhi);
                        cwHeight = hlo + hcut * (hhi - hlo);
                        useHeight = true;
                    }
                }
                else geom = false;
            }

            // The previous pass's clones are set aside and released only after the new materials
            // are assigned.
            var prev = new List<Material>(created);
            created.Clear();
            for (int ri = 0; ri < rs.Count; ri++)
            {
                Renderer r = rs[ri];
                Material[] pris = EnsurePristine(r);
                Material[] work = new Material[pris.Length];
                for (int i = 0; i < pris.Length; i++)
                {
                    if (pris[i] == null) { work[i] = null; continue; }
                    // Each slot gets a new clone of its pristine copy; the pristine copies are
                    // never edited.
                    Material c = new Material(pris[i]);
                    created.Add(c);
                    bool glass = IsGlass(c) && !isFairing;
                    bool paint = true;
                    if (pick)
                    {
                        // Example: pickKey 'model/body#1' hits slot 1 of the renderer at
                        // model/body. shineSpot 0 paints only the hit, 1 everything except it, 2
                        // every slot.
                        bool hit = RelPath(r.transform, part.transform) + "#" + i == pickKey;
                        paint = rdxShineSpot == 2 || (rdxShineSpot == 1 ? !hit : hit);
                    }
                    if (paint)
                    {
                        FlattenRecolor(c);
                        // The stock finish and the custom finish never both apply, because stock
                        // requires rdxFinish to be false.
                        if (stock && tu != null && !glass) ApplyStockFinish(c, tu);
                        if (rdxFinish && tu != null && !glass)
                        {
                            ApplyFinish(c, tu);
                            if (rdxKeepShiny && c.HasProperty(IdMainTex) && c.HasProperty(IdMetalGloss) && WeatherCache.HasShiny(c.GetTexture(IdMainTex)))
                            {
                                Texture mask = WeatherCache.ShinyMetalMask(c.GetTexture(IdMainTex));
                                if (mask != null) c.SetTexture(IdMetalGloss, mask);
                            }
                        }
                        // Keep-shiny path: the bake result is passed through MaskWindows with the
                        // unbaked texture, so the shiny areas come from the original, and a new
                        // bump map is masked the same way.
                        if (rdxKeepShiny && (rdxColored || WeatherOn) && c.HasProperty(IdMainTex) && WeatherCache.HasShiny(c.GetTexture(IdMainTex)))
                        {
                            Texture main = c.GetTexture(IdMainTex);
                            if (main != null)
                            {
                                Texture bump = c.HasProperty(IdBumpMap) ? c.GetTexture(IdBumpMap) : null;
                                Texture outMain = main;
                                // The colour goes first in the stack with place 'whole'. An empty
                                // result means there is nothing to bake.
                                string full = PrependPaint(stack, rdxColored, col, "whole", rdxColorMode);
                                if (full != "")
                                {
                                    Texture newBump;
                                    Texture baked = WeatherCache.Baked(main, bump, full, part, rdxScale, out newBump);
                                    if (baked != null) outMain = baked;
                                    if (newBump != null && c.HasProperty(IdBumpMap))
                                    {
                                        Texture maskedBump = WeatherCache.MaskWindowsBump(newBump, bump, main);
                                        c.SetTexture(IdBumpMap, maskedBump != null ? maskedBump : newBump);
                                    }
                                }
                                Texture masked = WeatherCache.MaskWindows(outMain, main);
                                if (masked != null) c.SetTexture(IdMainTex, masked);
                                // When the baked stack holds a colour entry, the material's own
                                // tint is neutralised.
                                if (StackHasColor(full)) ColorDone(c);
                            }
                        }
                        else
                        {
                            string full = PrependPaint(stack, rdxColored, col, "whole", rdxColorMode);
                            if (full != "" && c.HasProperty(IdMainTex))
                            {
                                Texture main = c.GetTexture(IdMainTex);
                                if (main != null)
                                {
                                    Texture bump = c.HasProperty(IdBumpMap) ? c.GetTexture(IdBumpMap) : null;
                                    Texture newBump;
                                    Texture baked = WeatherCache.Baked(main, bump, full, part, rdxScale, out newBump);
                                    if (baked != null) c.SetTexture(IdMainTex, baked);
                                    if (newBump != null && c.HasProperty(IdBumpMap)) c.SetTexture(IdBumpMap, newBump);
                                }
                                if (StackHasColor(full)) ColorDone(c);
                            }
                        }
                    }
                    work[i] = c;
                }
                // Returns false only when there is no region split to do, and then every slot gets
                // its painted clone.
                if (!AssignRegionSplit(r, work, pris, geom, wdir, cw, upDir, cwHeight, useHeight, rdxShineSpot)) r.materials = work;
            }
            // Padding runs after all assignments, for cut renderers whose arrays are shorter than
            // their submesh list.
            PadMaterials(rs);
            ReleaseMaterials(prev);
            // The fairing's renderer count is stored after painting, so FairingWatch reacts only
            // to later changes.
            if (isFairing) lastRenderCount = ModelRenderCount();
        }

        // ---- zone serialisation ----
        private static string FS(float f)
        {
            // Invariant culture keeps '.' as the decimal separator, so saved zones parse the same
            // under any locale.
            return f.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static float FP(string x)
        {
            float v;
            // Text that does not parse gives 0, since TryParse leaves v at 0 on failure.
            float.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
            return v;
        }

        // zones separated by '^', fields by '~'
        private static string SerZones(List<Zone> zs)
        {
            // Field order: region, finish, metal, smooth, colored, r, g, b, shineSpot, scale,
            // stack, cmode. Example: 'top~1~0.8~0.5~0~1~1~1~0~1~soot:whole:40~0'.
            if (zs == null || zs.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < zs.Count; i++)
            {
                if (i > 0) sb.Append('^');
                Zone z = zs[i];
                sb.Append(z.region).Append('~').Append(z.finish ? '1' : '0').Append('~').Append(FS(z.metal)).Append('~').Append(FS(z.smooth))
                  .Append('~').Append(z.colored ? '1' : '0').Append('~').Append(FS(z.r)).Append('~').Append(FS(z.g)).Append('~').Append(FS(z.b))
                  .Append('~').Append(z.shineSpot).Append('~').Append(FS(z.scale)).Append('~').Append(z.stack == null ? "" : z.stack)
                  .Append('~').Append(z.cmode);
            }
            return sb.ToString();
        }

        private static List<Zone> ParseZones(string str)
        {
            var list = new List<Zone>();
            // Entries with fewer than 11 fields are dropped. The 12th field, cmode, is optional
            // and stays 0 when absent, and any number that fails to parse becomes 0.
            if (string.IsNullOrEmpty(str)) return list;
            string[] entries = str.Split('^');
            for (int i = 0; i < entries.Length; i++)
            {
                string[] f = entries[i].Split('~');
                if (f.Length < 11) continue;
                var z = new Zone();
                z.region = f[0];
                z.finish = f[1] == "1";
                z.metal = FP(f[2]);
                z.smooth = FP(f[3]);
                z.colored = f[4] == "1";
                z.r = FP(f[5]);
                z.g = FP(f[6]);
                z.b = FP(f[7]);
                int.TryParse(f[8], out z.shineSpot);
                z.scale = FP(f[9]);
                z.stack = f[10];
                if (f.Length > 11) int.TryParse(f[11], out z.cmode);
                list.Add(z);
            }
            return list;
        }

        // the zone currently held in the rdx fields
        private Zone ActiveZone()
        {
            // A snapshot of the rdx fields as a Zone, with an empty region read as 'whole' and a
            // null stack as ''.
            return new Zone
            {
                region = string.IsNullOrEmpty(rdxRegion) ? "whole" : rdxRegion,
                finish = rdxFinish,
                metal = rdxMetal,
                smooth = rdxSmooth,
                colored = rdxColored,
                r = rdxR,
                g = rdxG,
                b = rdxB,
                cmode = rdxColorMode,
                stack = rdxStack == null ? "" : rdxStack,
                shineSpot = rdxShineSpot,
                scale = rdxScale
            };
        }

        private void LoadZoneIntoFields(Zone z)
        {
            // The inverse of ActiveZone. Every paint field is overwritten, so a blank zone clears
            // the active paint.
            rdxRegion = string.IsNullOrEmpty(z.region) ? "whole" : z.region;
            rdxFinish = z.finish;
            rdxMetal = z.metal;
            rdxSmooth = z.smooth;
            rdxColored = z.colored;
            rdxR = z.r;
            rdxG = z.g;
            rdxB = z.b;
            rdxColorMode = z.cmode;
            rdxStack = z.stack == null ? "" : z.stack;
            rdxShineSpot = z.shineSpot;
            rdxScale = z.scale;
        }

        // store the active zone and make the zone of this region the active one
        public void SetRegion(string reg)
        {
            if (string.IsNullOrEmpty(reg)) reg = "whole";
            // Choosing the current region does nothing.
            if (reg == rdxRegion) return;
            // The current fields are stored as a zone, replacing any stored zone of the same
            // region or dropped if empty. The target region's zone is then taken out of the list
            // into the fields, or blank fields are used for a new region, so the active zone is
            // never also in rdxZones.
            List<Zone> zones = ParseZones(rdxZones);
            Zone act = ActiveZone();
            zones.RemoveAll(zz => zz.region == act.region);
            if (act.HasContent) zones.Add(act);
            Zone next = zones.Find(zz => zz.region == reg);
            if (next != null) zones.Remove(next);
            else next = new Zone();
            next.region = reg;
            LoadZoneIntoFields(next);
            rdxZones = SerZones(zones);
        }

        // Pristine copies of a renderer's materials, taken once. A renderer that already
        // shows a baked texture (a copied painted part) takes the prefab's materials.
        private Material[] EnsurePristine(Renderer r)
        {
            Material[] pris;
            // Taken once per renderer. Later calls return the same copies until RestoreOriginals
            // or HandOff removes them.
            if (pristine.TryGetValue(r, out pris)) return pris;
            // Reading r.materials makes Unity give the renderer its own instances of its
            // materials, and these are what gets cloned.
            Material[] inst = r.materials;
            Material[] prefab = PrefabMats(r);
            Material[] shared = r.sharedMaterials;
            bool baked = false;
            for (int i = 0; i < inst.Length; i++)
                if (inst[i] != null && inst[i].HasProperty(IdMainTex) && WeatherCache.IsBaked(inst[i].GetTexture(IdMainTex)))
                {
                    baked = true;
                    break;
                }
            // Prefab materials are used only for a renderer already showing a baked texture, and
            // only when the prefab has the same slot count.
            bool usePrefab = baked && prefab != null && prefab.Length == inst.Length;
            Material[] orig = new Material[inst.Length];
            pris = new Material[inst.Length];
            for (int i = 0; i < inst.Length; i++)
            {
                Material src = usePrefab ? prefab[i] : inst[i];
                pris[i] = src != null ? new Material(src) : null;
                // Each copy keeps the live render queue, even when it was cloned from the prefab.
                int queue = inst[i] != null ? inst[i].renderQueue : -1;
                if (pris[i] != null && queue != -1) pris[i].renderQueue = queue;
                // origShared keeps what RestoreOriginals puts back: the prefab material, cloned
                // only when its queue must change, or the live shared one.
                Material o = usePrefab ? prefab[i] : (i < shared.Length ? shared[i] : null);
                if (usePrefab && o != null && queue != -1 && o.renderQueue != queue)
                {
                    o = new Material(o);
                    o.renderQueue = queue;
                }
                orig[i] = o;
            }
            origShared[r] = orig;
            pristine[r] = pris;
            return pris;
        }

        // a zone laid over the whole-part zone: its own finish/colour win, stacks add up
        private Zone MergeBase(Zone baseZ, Zone z)
        {
            // Example: a base with finish metal 0.9 and stack 'soot:whole:40', plus a zone
            // coloured red with stack 'rust:whole:60', merges to finish 0.9, red and
            // 'soot:whole:40;rust:whole:60'. A null or empty base returns the zone object itself.
            if (baseZ == null || !baseZ.HasContent) return z;
            var m = new Zone();
            m.region = z.region;
            m.finish = z.finish || baseZ.finish;
            if (z.finish)
            {
                m.metal = z.metal;
                m.smooth = z.smooth;
            }
            else
            {
                m.metal = baseZ.metal;
                m.smooth = baseZ.smooth;
            }
            if (z.colored)
            {
                m.colored = true;
                m.r = z.r;
                m.g = z.g;
                m.b = z.b;
                m.cmode = z.cmode;
            }
            else if (baseZ.colored)
            {
                m.colored = true;
                m.r = baseZ.r;
                m.g = baseZ.g;
                m.b = baseZ.b;
                m.cmode = baseZ.cmode;
            }
            string bs = baseZ.stack == null ? "" : baseZ.stack;
            string zs = z.stack == null ? "" : z.stack;
            m.stack = bs == "" ? zs : (zs == "" ? bs : bs + ";" + zs);
            m.shineSpot = z.shineSpot;
            // A zone scale of exactly 1 falls back to the base zone's scale.
            m.scale = z.scale != 1f ? z.scale : baseZ.scale;
            return m;
        }

        public void ClearWeatherAll()
        {
            // Zones left empty once their stacks are cleared are removed. The active fields keep
            // their region, even when they no longer hold paint.
            rdxStack = "";
            List<Zone> zones = ParseZones(rdxZones);
            for (int i = 0; i < zones.Count; i++) zones[i].stack = "";
            zones.RemoveAll(zz => !zz.HasContent);
            rdxZones = SerZones(zones);
            UpdateHeatBuff();
            Rebuild();
        }

        private Material StockCopy(Material pristine)
        {
            // A plain clone registered in created, so the next paint pass or OnDestroy frees it.
            Material m = new Material(pristine);
            created.Add(m);
            return m;
        }

        // stock copy with its own copy of the main texture
        private Material BlitStock(Material pristine)
        {
            Material m = new Material(pristine);
            created.Add(m);
            if (m.HasProperty(IdMainTex))
            {
                // Used for the untouched rest of a submesh when a fade material covers part of it.
                Texture copy = WeatherCache.BlitCopy(m.GetTexture(IdMainTex));
                if (copy != null) m.SetTexture(IdMainTex, copy);
            }
            return m;
        }

        // scale every stack entry's level by s
        private static string ScaleStack(string stack, float s)
        {
            // Levels up to 5 map to fixed factors (2 to 5 give 2.5, lower give 0.6), and higher
            // levels are percentages. Example: with s = 0.5, level 60 gives 30 and level 3 gives
            // 125. Results are clamped to 1..250, and s at or above 0.999 returns the stack
            // unchanged.
            if (string.IsNullOrEmpty(stack) || s >= 0.999f) return stack;
            string[] entries = stack.Split(';');
            for (int i = 0; i < entries.Length; i++)
            {
                string[] parts = entries[i].Split(':');
                if (parts.Length < 3) continue;
                int level;
                if (!int.TryParse(parts[2], out level)) continue;
                float f = level <= 5 ? (level >= 2 ? 2.5f : 0.6f) : level / 100f;
                int scaled = Mathf.Clamp(Mathf.RoundToInt(s * f * 100f), 1, 250);
                parts[2] = scaled.ToString();
                entries[i] = string.Join(":", parts);
            }
            return string.Join(";", entries);
        }

        private Material BuildZoneMaterial(Material pristineMat, Zone z)
        {
            // Full-strength overload.
            return BuildZoneMaterial(pristineMat, z, 1f);
        }

        private Material BuildZoneMaterial(Material pristineMat, Zone z, float strength)
        {
            // The same paint logic as RebuildInner's per-slot block, driven by a Zone. Finish
            // levels and weather levels are multiplied by strength, and the clone is registered in
            // created.
            Material m = new Material(pristineMat);
            created.Add(m);
            FlattenRecolor(m);
            bool glass = IsGlass(m) && !isFairing;
            bool weathered = !string.IsNullOrEmpty(z.stack);
            // Places are stripped first and levels scaled after; strength 1 leaves the levels as
            // they are.
            string stack = ScaleStack(StripPlaces(z.stack), strength);
            bool stock = !z.finish && AutoStock(z.colored, z.cmode);
            Shader tu = (z.finish || stock) ? ActiveTuShader() : null;
            if (stock && tu != null && !glass) ApplyStockFinish(m, tu);
            if (z.finish && tu != null && !glass)
            {
                ApplyFinish(m, tu, z.metal * strength, z.smooth * strength);
                if (rdxKeepShiny && m.HasProperty(IdMainTex) && m.HasProperty(IdMetalGloss) && WeatherCache.HasShiny(m.GetTexture(IdMainTex)))
                {
                    Texture mask = WeatherCache.ShinyMetalMask(m.GetTexture(IdMainTex));
                    if (mask != null) m.SetTexture(IdMetalGloss, mask);
                }
            }
            Color col = z.Col;
            if (rdxKeepShiny && (z.colored || weathered) && m.HasProperty(IdMainTex) && WeatherCache.HasShiny(m.GetTexture(IdMainTex)))
            {
                Texture main = m.GetTexture(IdMainTex);
                if (main != null)
                {
                    Texture bump = m.HasProperty(IdBumpMap) ? m.GetTexture(IdBumpMap) : null;
                    Texture outMain = main;
                    string full = PrependPaint(stack, z.colored, col, "whole", z.cmode);
                    if (full != "")
                    {
                        Texture newBump;
                        Texture baked = WeatherCache.Baked(main, bump, full, part, z.scale, out newBump);
                        if (baked != null) outMain = baked;
                        if (newBump != null && m.HasProperty(IdBumpMap))
                        {
                            Texture maskedBump = WeatherCache.MaskWindowsBump(newBump, bump, main);
                            m.SetTexture(IdBumpMap, maskedBump != null ? maskedBump : newBump);
                        }
                    }
                    Texture masked = WeatherCache.MaskWindows(outMain, main);
                    if (masked != null) m.SetTexture(IdMainTex, masked);
                    if (StackHasColor(full)) ColorDone(m);
                }
            }
            else
            {
                string full = PrependPaint(stack, z.colored, col, "whole", z.cmode);
                if (full != "" && m.HasProperty(IdMainTex))
                {
                    Texture main = m.GetTexture(IdMainTex);
                    if (main != null)
                    {
                        Texture bump = m.HasProperty(IdBumpMap) ? m.GetTexture(IdBumpMap) : null;
                        Texture newBump;
                        Texture baked = WeatherCache.Baked(main, bump, full, part, z.scale, out newBump);
                        if (baked != null) m.SetTexture(IdMainTex, baked);
                        if (newBump != null && m.HasProperty(IdBumpMap)) m.SetTexture(IdBumpMap, newBump);
                    }
                    if (StackHasColor(full)) ColorDone(m);
                }
            }
            return m;
        }

        internal static string HexRGB(Color c)
        {
            // Truncates each channel to 0..255 and writes two hex digits: (1, 0.5, 0) gives
            // 'FF7F00'.
            return string.Format("{0:X2}{1:X2}{2:X2}",
                Mathf.Clamp((int)(c.r * 255f), 0, 255),
                Mathf.Clamp((int)(c.g * 255f), 0, 255),
                Mathf.Clamp((int)(c.b * 255f), 0, 255));
        }

        private static string ColorToken(int cmode)
        {
            // Mode 1 uses the omul# token and any other mode paint#.
            return cmode == 1 ? "omul#" : "paint#";
        }

        internal static int CurColorMode
        {
            // Newly set colours take mode 0 while WeatherCache.ColorReplace is on, else 1.
            get { return WeatherCache.ColorReplace ? 0 : 1; }
        }

        private static bool StackHasColor(string s)
        {
            return s != null && (s.Contains("paint#") || s.Contains("omul#"));
        }

        // the colour as the first stack entry
        private static string PrependPaint(string weatherStack, bool colored, Color col, string region, int cmode)
        {
            // Example: red with mode 0 and stack 'soot:whole:40' gives
            // 'paint#FF0000:whole:2;soot:whole:40'. Uncoloured zones return the stack unchanged,
            // with null turned into ''.
            string stack = weatherStack == null ? "" : weatherStack;
            if (!colored) return stack;
            string paint = ColorToken(cmode) + HexRGB(col) + ":" + (string.IsNullOrEmpty(region) ? "whole" : region) + ":2";
            return stack == "" ? paint : paint + ";" + stack;
        }

        internal static string PlaceStack(string stack, string place)
        {
            // Sets each entry's place field and keeps level and scale: 'soot:whole:40' with place
            // 'top' becomes 'soot:top:40'.
            if (string.IsNullOrEmpty(stack)) return "";
            string[] entries = stack.Split(';');
            for (int i = 0; i < entries.Length; i++)
            {
                string[] parts = entries[i].Split(':');
                if (parts.Length >= 3)
                {
                    parts[1] = place;
                    entries[i] = string.Join(":", parts);
                }
            }
            return string.Join(";", entries);
        }

        private static bool MaskUsable(float[] m)
        {
            // A mask counts only when some value exceeds 0.02. Callers pass null instead of a mask
            // that never does.
            if (m == null) return false;
            for (int i = 0; i < m.Length; i++) if (m[i] > 0.02f) return true;
            return false;
        }

        // a zone with a soft edge: colour and weather are baked through a fade mask,
        // the finish through a metallic mask, on top of the base material
        private Material BuildSmoothFadeMaterial(Material baseMat, Zone z, float[] customMask)
        {
            Material m = new Material(baseMat);
            created.Add(m);
            // Transparent materials come back as unpainted clones, still registered in created.
            if (IsGlass(m) && !isFairing) return m;
            FlattenRecolor(m);
            if (!z.finish && AutoStock(z.colored, z.cmode))
            {
                Shader tu = ActiveTuShader();
                if (tu != null && m.shader != tu) ApplyStockFinish(m, tu);
            }
            if (!m.HasProperty(IdMainTex)) return m;
            Texture main = m.GetTexture(IdMainTex);
            if (main == null) return m;
            string stack = "";
            // Colour and weather entries keep the zone's region as their place, unlike the
            // hard-edged path, and customMask goes to the bake with them.
            if (z.colored) stack = ColorToken(z.cmode) + HexRGB(z.Col) + ":" + z.region + ":2";
            string placed = PlaceStack(z.stack, z.region);
            if (!string.IsNullOrEmpty(placed)) stack = stack == "" ? placed : stack + ";" + placed;
            if (stack != "")
            {
                Texture bump = m.HasProperty(IdBumpMap) ? m.GetTexture(IdBumpMap) : null;
                Texture newBump;
                Texture baked = WeatherCache.Baked(main, bump, stack, part, z.scale, out newBump, customMask);
                Texture outMain = baked != null ? baked : main;
                // Keep-shiny masking is applied only when the unbaked main texture has shiny
                // areas.
                if (rdxKeepShiny && WeatherCache.HasShiny(main))
                {
                    Texture masked = WeatherCache.MaskWindows(outMain, main);
                    if (masked != null) outMain = masked;
                }
                m.SetTexture(IdMainTex, outMain);
                if (z.colored) ColorDone(m);
                if (newBump != null && m.HasProperty(IdBumpMap))
                {
                    if (rdxKeepShiny && WeatherCache.HasShiny(main))
                    {
                        Texture maskedBump = WeatherCache.MaskWindowsBump(newBump, bump, main);
                        m.SetTexture(IdBumpMap, maskedBump != null ? maskedBump : newBump);
                    }
                    else m.SetTexture(IdBumpMap, newBump);
                }
            }
            // The finish comes last: the shader levels are set to 1, and the zone's metal and
            // smoothness reach the material through the mask WeatherCache builds for the region.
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

        // ---- plane regions ----
        // "pl|nx,ny,nz,d,fade[,ux,uy,uz,hd,hfade]" in part space
        internal static bool IsPlaneTok(string t)
        {
            return t != null && t.StartsWith("pl|");
        }

        private static string F5(float f)
        {
            // Up to five decimals in invariant culture: 0.123456 gives '0.12346' and 2 gives '2'.
            return f.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static bool ParsePlane(string tok, out Vector3 n, out float d, out float fl, out bool useH, out Vector3 u, out float hd, out float hf)
        {
            // Tokens with 5 to 9 values give a plane without a height cap, and 10 or more turn the
            // cap on. Example: 'pl|0,1,0,0.5,0.1' is the plane y = 0.5 in part space with a 0.1
            // fade. False for a near-zero normal.
            n = Vector3.up;
            d = 0f;
            fl = 0f;
            useH = false;
            u = Vector3.up;
            hd = 0f;
            hf = 0f;
            if (!IsPlaneTok(tok)) return false;
            // Substring(3) removes the 'pl|' prefix.
            string[] p = tok.Substring(3).Split(',');
            if (p.Length < 5) return false;
            n = new Vector3(FP(p[0]), FP(p[1]), FP(p[2]));
            d = FP(p[3]);
            fl = FP(p[4]);
            if (p.Length >= 10)
            {
                useH = true;
                u = new Vector3(FP(p[5]), FP(p[6]), FP(p[7]));
                hd = FP(p[8]);
                hf = FP(p[9]);
            }
            return n.sqrMagnitude > 1e-06f;
        }

        private static bool PlaneFaded(string tok)
        {
            Vector3 n, u;
            float d, fl, hd, hf;
            bool useH;
            // A fade length above 0.0001 makes the plane region soft.
            return ParsePlane(tok, out n, out d, out fl, out useH, out u, out hd, out hf) && fl > 0.0001f;
        }

        internal static string PlaneToken(Transform t, Vector3 wdir, float cw, float fw, bool useH, Vector3 upW, float cwH, float fhW)
        {
            // Converts a world plane and its fade width into part space. The normal goes through
            // InverseTransformVector, the offset comes from projecting the converted point wdir*cw
            // onto it, and the fade is the offset difference at cw + fw. The height cap is
            // converted the same way, with its fade measured downward from the cap.
            Vector3 n = t.InverseTransformVector(wdir).normalized;
            float d = Vector3.Dot(t.InverseTransformPoint(wdir * cw), n);
            float fl = Vector3.Dot(t.InverseTransformPoint(wdir * (cw + fw)), n) - d;
            string tok = "pl|" + F5(n.x) + "," + F5(n.y) + "," + F5(n.z) + "," + F5(d) + "," + F5(fl);
            if (useH)
            {
                Vector3 u = t.InverseTransformVector(upW).normalized;
                float hd = Vector3.Dot(t.InverseTransformPoint(upW * cwH), u);
                float hf = hd - Vector3.Dot(t.InverseTransformPoint(upW * (cwH - fhW)), u);
                tok = tok + "," + F5(u.x) + "," + F5(u.y) + "," + F5(u.z) + "," + F5(hd) + "," + F5(hf);
            }
            return tok;
        }

        internal static bool PlaneWorld(Transform t, string tok, out Vector3 wdir, out float cw, out float fw, out Vector3 upW, out float cwH, out bool useH, out float fhW)
        {
            wdir = Vector3.up;
            cw = 0f;
            fw = 0f;
            upW = t.up;
            cwH = 0f;
            fhW = 0f;
            Vector3 n, u;
            float d, fl, hd, hf;
            if (!ParsePlane(tok, out n, out d, out fl, out useH, out u, out hd, out hf)) return false;
            // The inverse of PlaneToken for the part's current transform, so a plane stays fixed
            // to the part as it moves or scales.
            wdir = t.TransformVector(n).normalized;
            cw = Vector3.Dot(t.TransformPoint(n * d), wdir);
            fw = Mathf.Max(0f, Vector3.Dot(t.TransformPoint(n * (d + fl)), wdir) - cw);
            if (useH)
            {
                upW = t.TransformVector(u).normalized;
                cwH = Vector3.Dot(t.TransformPoint(u * hd), upW);
                // The height fade is kept at 0.0001 or more, so divisions by fhW stay finite.
                fhW = Mathf.Max(0.0001f, cwH - Vector3.Dot(t.TransformPoint(u * (hd - hf)), upW));
            }
            return true;
        }

        internal static float PlaneWeight(Vector3 p, Vector3 n, float d, float fl, bool useH, Vector3 u, float hd, float hf)
        {
            // The weight ramps from 0 to 1 across fl past the plane: a = 0.05 with fl = 0.1 gives
            // 0.5, and with no fade it is a hard 0 or 1 step. The height factor ramps the same way
            // below the cap, and the two factors multiply.
            float a = Vector3.Dot(p, n) - d;
            float w = fl > 1e-05f ? Mathf.Clamp01(a / fl) : (a >= 0f ? 1f : 0f);
            if (useH)
            {
                float h = hd - Vector3.Dot(p, u);
                w *= hf > 1e-05f ? Mathf.Clamp01(h / hf) : (h >= 0f ? 1f : 0f);
            }
            return w;
        }

        // world-space cut plane, optional height cap and fade widths of a region
        private bool ZoneGeom(string region, List<Renderer> rs, out Vector3 wdir, out float cw, ref Vector3 upDir, out float cwHeight, out bool useHeight, out float fadeAxisW, out float fadeHeightW)
        {
            wdir = Vector3.up;
            cw = 0f;
            cwHeight = 0f;
            useHeight = false;
            fadeAxisW = 0f;
            fadeHeightW = 0f;
            // Plane tokens are read in part space. Other regions come from
            // WeatherCache.RegionAxisDir as a part-space axis with cut, fade and height fractions
            // measured against the renderers' extent. upDir changes only when a plane token brings
            // its own cap.
            if (IsPlaneTok(region))
            {
                Vector3 up;
                if (!PlaneWorld(part.transform, region, out wdir, out cw, out fadeAxisW, out up, out cwHeight, out useHeight, out fadeHeightW)) return false;
                if (useHeight) upDir = up;
                return true;
            }
            Vector3 ldir;
            float cut, fade, hcut;
            if (!WeatherCache.RegionAxisDir(region, out ldir, out cut, out fade, out hcut)) return false;
            wdir = part.transform.TransformDirection(ldir).normalized;
            float lo, hi;
            RegionExtent(rs, wdir, out lo, out hi);
            cw = lo + cut * (hi - lo);
            // fadeAxisW is fade times the distance from the cut to the far end: hi = 3, cw = 0 and
            // fade = 0.5 give 1.5. The 0.0001 floor keeps a zone cut at its far end from a width of 0
            // while a fade is set.
            fadeAxisW = fade * Mathf.Max(0.0001f, hi - cw);
            if (hcut < 0.999f)
            {
                float hlo, hhi;
                RegionExtent(rs, upDir, out hlo, out hhi);
                cwHeight = hlo + hcut * (hhi - hlo);
                useHeight = true;
                // The height fade is fade times the distance from the cap down to the bottom: hlo
                // = 0, cwHeight = 2 and fade = 0.25 give 0.5.
                fadeHeightW = fade * Mathf.Max(0.0001f, cwHeight - hlo);
            }
            return true;
        }

        private ZoneGeo ZoneGeoOf(string region, List<Renderer> rs)
        {
            ZoneGeo g;
            // Geometry for each region string is computed once per cache lifetime. RebuildMulti
            // clears the cache at its start and TileArea around its use, so no entry carries over
            // into another paint or area pass.
            if (zoneGeoCache.TryGetValue(region, out g)) return g;
            g = new ZoneGeo();
            g.up = part.transform.up;
            g.ok = ZoneGeom(region, rs, out g.wdir, out g.cw, ref g.up, out g.cwH, out g.useH, out g.faW, out g.fhW);
            zoneGeoCache[region] = g;
            return g;
        }

        // Several zones: geometry zones split each renderer's mesh (soft-edged zones of a
        // single-material mesh only fade through masks), picked materials get their own
        // zone, everything else the base/whole zone or stock copies.
        private void RebuildMulti(List<Zone> extras)
        {
            // Cleared so zone geometry is measured against the current transform and meshes.
            zoneGeoCache.Clear();
            List<Renderer> rs = OwnRenderers();
            // Original meshes go back before any extent is measured, so earlier cuts do not
            // distort the zones.
            RestoreMeshesToOriginal();
            ResetForeignMeshes(rs);
            var zones = new List<Zone>(extras);
            // The active zone replaces any stored zone of its region, as in AllZones, so the
            // fields win over the saved copy.
            Zone act = ActiveZone();
            if (act.HasContent)
            {
                zones.RemoveAll(zz => zz.region == act.region);
                zones.Add(act);
            }
            // whole is the layer under every other zone. base paints only what no geometry zone or
            // pick claims, merged over whole.
            Zone whole = zones.Find(z => z.region == "whole" || string.IsNullOrEmpty(z.region));
            Zone baseZ = zones.Find(z => z.region == "base");
            var prev = new List<Material>(created);
            created.Clear();
            for (int ri = 0; ri < rs.Count; ri++)
            {
                Renderer r = rs[ri];
                Material[] pris = EnsurePristine(r);
                if (pris.Length == 0) continue;
                Mesh cur = MeshOf(r);
                if (!origMesh.ContainsKey(r)) origMesh[r] = OriginalMesh(r, cur);
                Mesh src = origMesh[r];
                // The same cut preconditions as AssignRegionSplit: a readable source, one submesh
                // per material slot and full bone weights if skinned.
                bool canSplit = cur != null && src != null && src.isReadable && pris.Length > 0 && src.subMeshCount == pris.Length && SkinOk(r, src);
                bool single = canSplit && pris.Length == 1 && pris[0] != null;
                // Regions starting with 'g' and plane tokens count as geometry zones; 'whole',
                // 'base' and 'pick|' regions do not.
                List<Zone> geoZones = zones.FindAll(z => z.region != null && (z.region.StartsWith("g") || IsPlaneTok(z.region)));
                List<Zone> picks = zones.FindAll(z => z.region != null && z.region.StartsWith("pick|"));
                bool picked = false;
                // A renderer with any picked slot is painted slot by slot in the picks branch
                // instead of being cut.
                for (int s = 0; s < pris.Length && !picked; s++)
                {
                    string pk = "pick|" + RelPath(r.transform, part.transform) + "#" + s;
                    if (picks.Exists(z => z.region == pk)) picked = true;
                }

                if (geoZones.Count > 0 && canSplit && !picked)
                {
                    try
                    {
                        List<Vector3> V, N;
                        List<Vector4> T;
                        List<Vector2> U;
                        List<int> tris;
                        MeshToLists(src, out V, out N, out T, out U, out tris);
                        List<BoneWeight> W = SkinWeights(src, r);

                        // Fade-only mode: a single-material mesh with full UVs, where every
                        // geometry zone resolves and has a soft edge, is never cut. Instead each
                        // zone is layered onto one material through a UV-space fade mask.
                        bool fadeOnly = single && geoZones.Count > 0 && picks.Count == 0 && U != null && U.Count == V.Count;
                        for (int zi = 0; zi < geoZones.Count && fadeOnly; zi++)
                        {
                            ZoneGeo geo = ZoneGeoOf(geoZones[zi].region, rs);
                            if (!geo.ok || geo.faW <= 0.0001f) fadeOnly = false;
                        }
                        if (fadeOnly)
                        {
                            // The whole zone, if it has content, is baked first, and each geometry
                            // zone is layered over the previous result.
                            Material layered = (whole != null && whole.HasContent) ? BuildZoneMaterial(pris[0], whole) : pris[0];
                            // Masks are cached under the source mesh id and region, so repaints
                            // reuse them as long as WeatherCache keeps them.
                            string keyBase = "fm|" + src.GetInstanceID() + "|";
                            for (int zi = 0; zi < geoZones.Count; zi++)
                            {
                                float[] mask;
                                if (!WeatherCache.TryFadeMask(keyBase + geoZones[zi].region, out mask))
                                {
                                    ZoneGeo geo = ZoneGeoOf(geoZones[zi].region, rs);
                                    if (!geo.ok) continue;
                                    var keep = new List<int>();
                                    var drop = new List<int>();
                                    // This clip only finds which triangles fall inside the zone
                                    // for rasterising, and the mesh itself stays uncut. Weights
                                    // are computed after it, so the vertices it added get one too.
                                    ClipSoup(V, N, T, U, W, r.transform, geo.wdir, geo.cw, tris, keep, drop);
                                    List<int> inside = keep;
                                    if (geo.useH)
                                    {
                                        var keepH = new List<int>();
                                        var dropH = new List<int>();
                                        ClipSoup(V, N, T, U, W, r.transform, -geo.up, -geo.cwH, keep, keepH, dropH);
                                        inside = keepH;
                                    }
                                    if (inside.Count == 0) continue;
                                    var weights = new List<float>(V.Count);
                                    for (int vi = 0; vi < V.Count; vi++)
                                    {
                                        Vector3 wp = r.transform.TransformPoint(V[vi]);
                                        // Each vertex's weight ramps from 0 at the cut to 1 one
                                        // fade width inside: with cw = 1 and faW = 0.5, a vertex
                                        // at 1.25 gets 0.5.
                                        float w = Mathf.Clamp01((Vector3.Dot(wp, geo.wdir) - geo.cw) / geo.faW);
                                        if (geo.useH) w *= Mathf.Clamp01((geo.cwH - Vector3.Dot(wp, geo.up)) / geo.fhW);
                                        weights.Add(w);
                                    }
                                    mask = WeatherCache.RasterMask(U, weights, inside);
                                    WeatherCache.PutFadeMask(keyBase + geoZones[zi].region, mask);
                                }
                                // Each zone builds on the material returned for the previous one.
                                // Only the last is shown, and the earlier layers stay in created
                                // until the next pass frees them.
                                layered = BuildSmoothFadeMaterial(layered, geoZones[zi], MaskUsable(mask) ? mask : null);
                            }
                            r.materials = new Material[] { layered };
                            continue;
                        }

                        var subs = new List<List<int>>();
                        var subMats = new List<Material>();
                        // Reversed so the last zone in the list claims triangles first; when zones
                        // overlap, the later one in the original order wins.
                        geoZones.Reverse();
                        for (int s = 0; s < pris.Length; s++)
                        {
                            // rest holds the triangles no zone has claimed yet. Each zone clips it
                            // and passes on the remainder.
                            List<int> rest = pris.Length == 1 ? tris : new List<int>(src.GetTriangles(s));
                            // A null slot keeps its triangles in one submesh with no material.
                            if (pris[s] == null)
                            {
                                if (rest.Count > 0)
                                {
                                    subs.Add(rest);
                                    subMats.Add(null);
                                }
                                continue;
                            }
                            bool faded = false;
                            for (int zi = 0; zi < geoZones.Count; zi++)
                            {
                                ZoneGeo geo = ZoneGeoOf(geoZones[zi].region, rs);
                                if (!geo.ok) continue;
                                var keep = new List<int>();
                                var drop = new List<int>();
                                ClipSoup(V, N, T, U, W, r.transform, geo.wdir, geo.cw, rest, keep, drop);
                                List<int> inside = keep;
                                if (geo.useH)
                                {
                                    var keepH = new List<int>();
                                    var dropH = new List<int>();
                                    ClipSoup(V, N, T, U, W, r.transform, -geo.up, -geo.cwH, keep, keepH, dropH);
                                    inside = keepH;
                                    // Triangles above the height cap go back to rest for the next
                                    // zones.
                                    drop.AddRange(dropH);
                                }
                                rest = drop;
                                if (inside.Count == 0) continue;
                                Zone merged = MergeBase(whole, geoZones[zi]);
                                // A soft edge with full UVs gets a fade material over the
                                // whole-zone layer. A hard edge gets the merged zone material.
                                if (geo.faW > 0.0001f && U != null && U.Count == V.Count)
                                {
                                    // The mask key also holds the submesh index, since each
                                    // submesh has its own triangles.
                                    string key = "fs|" + src.GetInstanceID() + "|" + geoZones[zi].region + "#" + s;
                                    float[] mask;
                                    if (!WeatherCache.TryFadeMask(key, out mask))
                                    {
                                        var weights = new List<float>(V.Count);
                                        for (int vi = 0; vi < V.Count; vi++)
                                        {
                                            Vector3 wp = r.transform.TransformPoint(V[vi]);
                                            float w = Mathf.Clamp01((Vector3.Dot(wp, geo.wdir) - geo.cw) / geo.faW);
                                            if (geo.useH) w *= Mathf.Clamp01((geo.cwH - Vector3.Dot(wp, geo.up)) / geo.fhW);
                                            weights.Add(w);
                                        }
                                        mask = WeatherCache.RasterMask(U, weights, inside);
                                        WeatherCache.PutFadeMask(key, mask);
                                    }
                                    Material under = (whole != null && whole.HasContent) ? BuildZoneMaterial(pris[s], whole) : pris[s];
                                    subs.Add(inside);
                                    subMats.Add(BuildSmoothFadeMaterial(under, geoZones[zi], MaskUsable(mask) ? mask : null));
                                    faded = true;
                                }
                                else
                                {
                                    subs.Add(inside);
                                    subMats.Add(BuildZoneMaterial(pris[s], merged));
                                }
                            }
                            if (rest.Count > 0)
                            {
                                // Unclaimed triangles take base merged over whole, or whole alone,
                                // or a stock copy. BlitStock is used when a fade material shares
                                // this submesh.
                                Zone restZone = (baseZ != null && baseZ.HasContent) ? MergeBase(whole, baseZ) : whole;
                                Material restMat = (restZone != null && restZone.HasContent) ? BuildZoneMaterial(pris[s], restZone)
                                    : (faded ? BlitStock(pris[s]) : StockCopy(pris[s]));
                                subs.Add(rest);
                                subMats.Add(restMat);
                            }
                        }
                        // With no triangles anywhere, the renderer keeps its mesh and gets stock
                        // copies.
                        if (subs.Count == 0)
                        {
                            Material[] copies = new Material[pris.Length];
                            for (int s = 0; s < pris.Length; s++) copies[s] = pris[s] != null ? StockCopy(pris[s]) : null;
                            r.materials = copies;
                            continue;
                        }
                        Mesh nm = new Mesh();
                        if (V.Count > 65000) nm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                        nm.vertices = V.ToArray();
                        if (N != null) nm.normals = N.ToArray();
                        if (T != null) nm.tangents = T.ToArray();
                        if (U != null) nm.uv = U.ToArray();
                        if (W != null)
                        {
                            nm.boneWeights = W.ToArray();
                            nm.bindposes = src.bindposes;
                        }
                        nm.subMeshCount = subs.Count;
                        for (int s = 0; s < subs.Count; s++) nm.SetTriangles(subs[s], s);
                        nm.RecalculateBounds();
                        // The cut mesh is assigned and tracked before its materials are set, with
                        // one material per submesh.
                        TrackSplit(r, nm);
                        r.materials = subMats.ToArray();
                    }
                    catch (System.Exception ex)
                    {
                        // On failure the renderer keeps whatever materials it showed.
                        Debug.LogWarning("[ReforgedRedux] multi-zone split failed: " + ex.Message);
                    }
                }
                else if (picks.Count > 0)
                {
                    // Picks branch: each slot gets its picked zone merged over whole, otherwise
                    // the rest zone, otherwise a stock copy.
                    Material[] mats = new Material[pris.Length];
                    for (int s = 0; s < pris.Length; s++)
                    {
                        if (pris[s] == null) { mats[s] = null; continue; }
                        string key = "pick|" + RelPath(r.transform, part.transform) + "#" + s;
                        Zone pz = picks.Find(z => z.region == key);
                        if (pz != null) mats[s] = BuildZoneMaterial(pris[s], MergeBase(whole, pz));
                        else
                        {
                            Zone restZone = (baseZ != null && baseZ.HasContent) ? MergeBase(whole, baseZ) : whole;
                            mats[s] = (restZone != null && restZone.HasContent) ? BuildZoneMaterial(pris[s], restZone) : StockCopy(pris[s]);
                        }
                    }
                    r.materials = mats;
                }
                else
                {
                    // not splittable: the last zone holding the renderer's centre paints it
                    Zone hit = null;
                    for (int zi = geoZones.Count - 1; zi >= 0 && hit == null; zi--)
                        if (InZone(ZoneGeoOf(geoZones[zi].region, rs), r.bounds.center)) hit = geoZones[zi];
                    // Without a hit, the renderer takes base merged over whole or whole alone.
                    // When that holds no paint, each slot gets a stock copy.
                    Zone use = hit != null ? MergeBase(whole, hit) : ((baseZ != null && baseZ.HasContent) ? MergeBase(whole, baseZ) : whole);
                    Material[] mats = new Material[pris.Length];
                    for (int s = 0; s < pris.Length; s++)
                    {
                        if (pris[s] == null) mats[s] = null;
                        else mats[s] = (use != null && use.HasContent) ? BuildZoneMaterial(pris[s], use) : StockCopy(pris[s]);
                    }
                    r.materials = mats;
                }
            }
            PadMaterials(rs);
            ReleaseMaterials(prev);
            if (isFairing) lastRenderCount = ModelRenderCount();
        }

        // ---- paint commands ----
        public void SetFinish(float metal, float smooth)
        {
            // Without the TU shader no state changes, and a screen message shows for 5 s instead.
            if (ActiveTuShader() == null)
            {
                ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgNoTU", "Reforged: TU/Metallic shader not found (TexturesUnlimited missing?)"), 5f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            rdxFinish = true;
            rdxMetal = metal;
            rdxSmooth = smooth;
            Rebuild();
        }

        public void SetColour(Color c)
        {
            // The colour mode comes from the global setting at the time of painting and is stored
            // with the zone.
            rdxColored = true;
            rdxR = c.r;
            rdxG = c.g;
            rdxB = c.b;
            rdxColorMode = CurColorMode;
            Rebuild();
        }

        public void SetBoth(float metal, float smooth, Color c)
        {
            rdxFinish = true;
            rdxMetal = metal;
            rdxSmooth = smooth;
            rdxColored = true;
            rdxR = c.r;
            rdxG = c.g;
            rdxB = c.b;
            rdxColorMode = CurColorMode;
            Rebuild();
        }

        public void ClearFinish()
        {
            rdxFinish = false;
            Rebuild();
        }

        private static string StripHeat(string stack)
        {
            // Drops entries starting with 'heatd' and empty ones: 'heatd:whole:40;;soot:whole:20'
            // becomes 'soot:whole:20'.
            if (string.IsNullOrEmpty(stack)) return "";
            var kept = new List<string>();
            string[] entries = stack.Split(';');
            for (int i = 0; i < entries.Length; i++)
                if (entries[i].Length > 0 && !entries[i].StartsWith("heatd")) kept.Add(entries[i]);
            return string.Join(";", kept.ToArray());
        }

        public void RemoveMetal()
        {
            // Clears finish, colour and heatd entries from the active fields and from every stored
            // zone, dropping zones left empty. Other weather entries stay.
            rdxFinish = false;
            rdxColored = false;
            rdxStack = StripHeat(rdxStack);
            List<Zone> zones = ParseZones(rdxZones);
            for (int i = 0; i < zones.Count; i++)
            {
                zones[i].finish = false;
                zones[i].colored = false;
                zones[i].stack = StripHeat(zones[i].stack);
            }
            zones.RemoveAll(zz => !zz.HasContent);
            rdxZones = SerZones(zones);
            UpdateHeatBuff();
            Rebuild();
        }

        public void ClearColourAndTints()
        {
            // Only the active stack loses its tint#, paint# and omul# entries; stored zones keep
            // theirs.
            rdxColored = false;
            if (WeatherOn)
            {
                var kept = new List<string>();
                string[] entries = rdxStack.Split(';');
                for (int i = 0; i < entries.Length; i++)
                    if (!entries[i].StartsWith("tint#") && !entries[i].StartsWith("paint#") && !entries[i].StartsWith("omul#")) kept.Add(entries[i]);
                rdxStack = string.Join(";", kept.ToArray());
            }
            Rebuild();
        }

        // Add a weather layer for one place: layers of other places are dropped, at most
        // three of the same texture (the newest is then overwritten), eight in total.
        public void AddWeather(int level, string tex, string place, float scale)
        {
            if (string.IsNullOrEmpty(tex)) tex = "soot";
            if (string.IsNullOrEmpty(place)) place = "whole";
            string prefix = tex + ":" + place + ":";
            string suffix = ScaleSuffix(tex, scale);
            var list = new List<string>();
            if (WeatherOn) list.AddRange(rdxStack.Split(';'));
            // Entries for any other place are removed. Example: stack 'soot:top:40' followed by
            // AddWeather(60, 'soot', 'whole', 1) leaves 'soot:whole:60:1'.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                string[] parts = list[i].Split(':');
                if (parts.Length >= 2 && parts[1] != place) list.RemoveAt(i);
            }
            int same = 0;
            for (int i = 0; i < list.Count; i++) if (list[i].StartsWith(prefix)) same++;
            // A fourth layer of the same texture and place overwrites the newest existing one
            // instead of adding another.
            if (same >= 3)
            {
                for (int i = list.Count - 1; i >= 0; i--)
                    if (list[i].StartsWith(prefix))
                    {
                        list[i] = prefix + level + suffix;
                        break;
                    }
            }
            else list.Add(prefix + level + suffix);
            while (list.Count > 8) list.RemoveAt(0);
            // The trim above removes the oldest entries first and keeps the eight newest.
            rdxStack = string.Join(";", list.ToArray());
            UpdateHeatBuff();
            Rebuild();
        }

        public void AppendStack(string add)
        {
            // Appends raw entries without the place filtering or limits of AddWeather.
            if (!string.IsNullOrEmpty(add)) rdxStack = string.IsNullOrEmpty(rdxStack) ? add : rdxStack + ";" + add;
            UpdateHeatBuff();
            Rebuild();
        }

        public void ClearAll()
        {
            // Clears every paint field and all stored zones, then removes tile mass and buff and
            // restores the originals through Rebuild.
            rdxFinish = false;
            rdxColored = false;
            rdxStack = "";
            rdxZones = "";
            UpdateHeatBuff();
            Rebuild();
        }

        // stored zones plus the active one
        private List<Zone> AllZones()
        {
            // The active zone replaces any stored zone of its region and goes last.
            List<Zone> zones = ParseZones(rdxZones);
            Zone act = ActiveZone();
            if (act.HasContent)
            {
                zones.RemoveAll(z => z.region == act.region);
                zones.Add(act);
            }
            return zones;
        }

        // the weather textures used on this part, for saving as a combo
        public string ComboRecipe()
        {
            // Texture names only, in zone order and then stack order, with duplicates kept:
            // 'soot:whole:40;rust:top:60' gives 'soot;rust'.
            List<Zone> zones = AllZones();
            var texs = new List<string>();
            for (int i = 0; i < zones.Count; i++)
            {
                if (string.IsNullOrEmpty(zones[i].stack)) continue;
                string[] entries = zones[i].stack.Split(';');
                for (int j = 0; j < entries.Length; j++)
                {
                    int colon = entries[j].IndexOf(':');
                    string tex = colon > 0 ? entries[j].Substring(0, colon) : entries[j];
                    if (string.IsNullOrEmpty(tex)) continue;
                    texs.Add(tex);
                }
            }
            return string.Join(";", texs.ToArray());
        }

        public bool ComboFinish(out float m, out float sm)
        {
            // The first zone with a finish wins, with stored zones checked before the active one.
            List<Zone> zones = AllZones();
            for (int i = 0; i < zones.Count; i++)
                if (zones[i].finish)
                {
                    m = zones[i].metal;
                    sm = zones[i].smooth;
                    return true;
                }
            m = 0f;
            sm = 0f;
            return false;
        }

        public bool ComboColor(out float cr, out float cg, out float cb)
        {
            // The first coloured zone wins, in the same order as ComboFinish.
            List<Zone> zones = AllZones();
            for (int i = 0; i < zones.Count; i++)
                if (zones[i].colored)
                {
                    cr = zones[i].r;
                    cg = zones[i].g;
                    cb = zones[i].b;
                    return true;
                }
            cr = 0f;
            cg = 0f;
            cb = 0f;
            return false;
        }

        public void ApplyComboLayers(string region, int level, string[] layers, bool hasColor, Color col, bool hasFinish, float metal, float smooth, float scale)
        {
            // Layers are appended to the active stack with the given region and level, without
            // replacing existing entries or applying AddWeather's limits.
            if (hasColor)
            {
                rdxColored = true;
                rdxR = col.r;
                rdxG = col.g;
                rdxB = col.b;
                rdxColorMode = CurColorMode;
            }
            if (layers != null)
            {
                for (int i = 0; i < layers.Length; i++)
                {
                    if (string.IsNullOrEmpty(layers[i])) continue;
                    string entry = layers[i] + ":" + region + ":" + level + ScaleSuffix(layers[i], scale);
                    rdxStack = string.IsNullOrEmpty(rdxStack) ? entry : rdxStack + ";" + entry;
                }
            }
            if (hasFinish)
            {
                rdxFinish = true;
                rdxMetal = metal;
                rdxSmooth = smooth;
            }
            UpdateHeatBuff();
            Rebuild();
        }

        public void RestoreState(bool fin, float m, float s, bool col, float r, float g, float b, string stack, string zones, string region, int spot, float scale, bool keepShiny, int cmode, float pdet, bool tdet)
        {
            // Overwrites every persisted paint field at once. Null strings become '' and an empty
            // region becomes 'whole'.
            rdxFinish = fin;
            rdxMetal = m;
            rdxSmooth = s;
            rdxColored = col;
            rdxR = r;
            rdxG = g;
            rdxB = b;
            rdxStack = stack ?? "";
            rdxZones = zones ?? "";
            rdxRegion = string.IsNullOrEmpty(region) ? "whole" : region;
            rdxShineSpot = spot;
            rdxScale = scale;
            rdxKeepShiny = keepShiny;
            rdxColorMode = cmode;
            rdxPaintDetail = pdet;
            rdxTexDetail = tdet;
            UpdateHeatBuff();
            Rebuild();
        }

        // apply a change to every painted zone; the last zone becomes the active one
        private void ForPainted(System.Action<Zone> act)
        {
            // Works on the stored zones plus the active one. The last zone in that list, which is
            // the active one when it had content, is loaded back into the fields and the rest
            // re-serialised. Without any painted zone nothing happens.
            List<Zone> zones = ParseZones(rdxZones);
            Zone cur = ActiveZone();
            if (cur.HasContent)
            {
                zones.RemoveAll(z => z.region == cur.region);
                zones.Add(cur);
            }
            if (zones.Count == 0) return;
            for (int i = 0; i < zones.Count; i++) act(zones[i]);
            Zone last = zones[zones.Count - 1];
            zones.RemoveAt(zones.Count - 1);
            rdxZones = SerZones(zones);
            LoadZoneIntoFields(last);
            UpdateHeatBuff();
            Rebuild();
        }

        // a negative metal clears the finish
        public void PaintedFinish(float metal, float smooth, bool alsoCol, Color c)
        {
            // alsoCol sets a colour only when a finish is applied, not when it is cleared.
            ForPainted(z =>
            {
                if (metal < 0f)
                {
                    z.finish = false;
                    return;
                }
                z.finish = true;
                z.metal = metal;
                z.smooth = smooth;
                if (alsoCol)
                {
                    z.colored = true;
                    z.r = c.r;
                    z.g = c.g;
                    z.b = c.b;
                    z.cmode = CurColorMode;
                }
            });
        }

        public void PaintedColour(Color c)
        {
            ForPainted(z =>
            {
                z.colored = true;
                z.r = c.r;
                z.g = c.g;
                z.b = c.b;
                z.cmode = CurColorMode;
            });
        }

        public void PaintedClearColour()
        {
            ForPainted(z => { z.colored = false; });
        }

        public void PaintedWeather(int level, string tex, float scale)
        {
            // Unlike AddWeather, this appends to every zone with place 'whole' and no limit on the
            // count.
            ForPainted(z =>
            {
                string entry = (string.IsNullOrEmpty(tex) ? "soot" : tex) + ":whole:" + level + ScaleSuffix(tex, scale);
                z.stack = string.IsNullOrEmpty(z.stack) ? entry : z.stack + ";" + entry;
            });
        }

        // ---- heat tiles ----
        private static bool HasTiles(string stack)
        {
            // Tiles are entries starting with 'tiles:' or 'tilesw:'; a name that merely starts
            // with 'tiles', like 'tilesx:', does not count.
            if (string.IsNullOrEmpty(stack)) return false;
            string[] entries = stack.Split(';');
            for (int i = 0; i < entries.Length; i++)
                if (entries[i].StartsWith("tiles:") || entries[i].StartsWith("tilesw:")) return true;
            return false;
        }

        private static bool InZone(ZoneGeo g, Vector3 p)
        {
            // The same test as InRegionPt on cached geometry; geometry that failed to resolve is
            // never inside.
            return g.ok && Vector3.Dot(p, g.wdir) >= g.cw && (!g.useH || Vector3.Dot(p, g.up) <= g.cwH);
        }

        // tiled surface area in m2: whole/base zones count all triangles, picked
        // materials their submesh, geometry zones the triangles whose centre lies inside
        private float TileArea(List<Zone> tz)
        {
            // Tiled area in world-space square metres, summed over triangles.
            List<Renderer> rs = OwnRenderers();
            bool wholeTiled = tz.Exists(z => string.IsNullOrEmpty(z.region) || z.region == "whole" || z.region == "base");
            var geos = new List<ZoneGeo>();
            // Cleared before and after, so the extents come from the current meshes and do not
            // carry over into a paint pass.
            zoneGeoCache.Clear();
            for (int i = 0; i < tz.Count; i++)
                if (tz[i].region != null && (tz[i].region.StartsWith("g") || IsPlaneTok(tz[i].region))) geos.Add(ZoneGeoOf(tz[i].region, rs));
            zoneGeoCache.Clear();
            float area = 0f;
            for (int i = 0; i < rs.Count; i++)
            {
                Renderer r = rs[i];
                Mesh om;
                // The recorded original is preferred, so area is measured on uncut geometry where
                // one exists.
                Mesh mesh = (origMesh.TryGetValue(r, out om) && om != null) ? om : MeshOf(r);
                if (mesh == null || !mesh.isReadable) continue;
                Vector3[] verts = mesh.vertices;
                Transform t = r.transform;
                string path = RelPath(r.transform, part.transform);
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    string pk = "pick|" + path + "#" + s;
                    bool all = wholeTiled || tz.Exists(z => z.region == pk);
                    // Submeshes that are neither fully tiled nor testable against a geometry zone
                    // are skipped.
                    if (!all && geos.Count == 0) continue;
                    int[] tris = mesh.GetTriangles(s);
                    for (int k = 0; k + 2 < tris.Length; k += 3)
                    {
                        Vector3 a = t.TransformPoint(verts[tris[k]]);
                        Vector3 b = t.TransformPoint(verts[tris[k + 1]]);
                        Vector3 c = t.TransformPoint(verts[tris[k + 2]]);
                        // Half the cross product's length: a right triangle with 1 m legs gives
                        // 0.5 m2. World positions mean the part's scale is included.
                        float triArea = Vector3.Cross(b - a, c - a).magnitude * 0.5f;
                        if (all)
                        {
                            area += triArea;
                        }
                        else
                        {
                            // A triangle straddling a zone edge counts fully or not at all,
                            // decided by its centroid.
                            Vector3 centre = (a + b + c) / 3f;
                            for (int g = 0; g < geos.Count; g++)
                                if (InZone(geos[g], centre))
                                {
                                    area += triArea;
                                    break;
                                }
                        }
                    }
                }
            }
            return area;
        }

        public void UpdateHeatBuff()
        {
            UpdateHeatBuff(true);
        }

        private void UpdateHeatBuff(bool notify)
        {
            if (part == null) return;
            // With Realism Overhaul loaded, or on an excluded part, no zone counts as tiled, which
            // removes both the buff and the mass.
            List<Zone> tiled = (RealismOverhaul || excludedPart) ? new List<Zone>() : AllZones().FindAll(z => HasTiles(z.stack));
            bool any = tiled.Count > 0;
            SetHeatBuff(any && HeatTileHeat);
            float mass = 0f;
            if (any && HeatTileWeight)
            {
                // Example: 5 m2 of tiles at 8 kg/m2 is 40 kg, or 0.04 t, the unit rdxTileMass is
                // kept in. Any exception counts as no mass.
                try { mass = TileArea(tiled) * TileKgPerM2 / 1000f; }
                catch { mass = 0f; }
            }
            BaseField f = Fields["rdxTileMass"];
            if (f != null)
            {
                f.guiActive = mass > 0f;
                f.guiActiveEditor = mass > 0f;
            }
            // An unchanged mass needs no notification; the field's visibility was already updated
            // above.
            if (Mathf.Abs(mass - rdxTileMass) < 1e-06f) return;
            rdxTileMass = mass;
            // notify false, used during start: the editor skips the ship-modified flag, while
            // flight pushes the mass directly.
            if (!notify)
            {
                if (!HighLogic.LoadedSceneIsEditor)
                {
                    try { part.UpdateMass(); } catch { }
                }
            }
            else if (HighLogic.LoadedSceneIsEditor) massDirty = true;
            else part.UpdateMass();
        }

        // x2.5 heat tolerance; undone only where nothing else changed the limits since
        private void SetHeatBuff(bool on)
        {
            // rdxHeatOn keeps the buff from stacking, so repeated calls with on multiply only
            // once. Example: a maxTemp of 2000 becomes 5000, and 5000 is remembered.
            if (on && !rdxHeatOn)
            {
                part.maxTemp *= 2.5;
                part.skinMaxTemp *= 2.5;
                rdxHeatMax = part.maxTemp;
                rdxHeatSkin = part.skinMaxTemp;
                rdxHeatOn = true;
            }
            else if (!on && rdxHeatOn)
            {
                // A limit is divided back only while it still equals the remembered value. If
                // something else changed it, the current value stays.
                if (System.Math.Abs(part.maxTemp - rdxHeatMax) < 1e-06) part.maxTemp = rdxHeatMax / 2.5;
                if (System.Math.Abs(part.skinMaxTemp - rdxHeatSkin) < 1e-06) part.skinMaxTemp = rdxHeatSkin / 2.5;
                rdxHeatOn = false;
            }
        }

        internal static void FlushMassChange()
        {
            // Fires a single onEditorShipModified for all mass changes flagged since the last
            // flush.
            if (!massDirty) return;
            massDirty = false;
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }

        internal static void UpdateAllHeat()
        {
            // Recomputes tile mass and heat buff on every live part, working on a pruned snapshot.
            liveModules.RemoveWhere(mm => mm == null);
            var snapshot = new List<ModuleReforged>(liveModules);
            for (int i = 0; i < snapshot.Count; i++)
                if (snapshot[i] != null && snapshot[i].part != null) snapshot[i].UpdateHeatBuff();
        }

        // ---- persisted paint state ----
        [KSPField(isPersistant = true)]
        public bool rdxFinish = false;
        [KSPField(isPersistant = true)]
        public float rdxMetal = 0f;
        [KSPField(isPersistant = true)]
        public float rdxSmooth = 0f;
        [KSPField(isPersistant = true)]
        public bool rdxColored = false;
        /// <summary>
        /// 0 for paint# colours, 1 for omul#.
        /// </summary>
        [KSPField(isPersistant = true)]
        public int rdxColorMode = 0;
        /// <summary>
        /// Copied to WeatherCache.PaintDetailCur and TexDetailCur before each paint.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float rdxPaintDetail = 1f;
        [KSPField(isPersistant = true)]
        public bool rdxTexDetail = true;
        /// <summary>
        /// Active colour channels from 0 to 1, white by default.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float rdxR = 1f;
        [KSPField(isPersistant = true)]
        public float rdxG = 1f;
        [KSPField(isPersistant = true)]
        public float rdxB = 1f;
        /// <summary>
        /// Turns on the shiny-area masking in every bake path and in the stock finish.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool rdxKeepShiny = false;
        /// <summary>
        /// Weather scale passed to WeatherCache bakes; in MergeBase a zone scale of 1 falls back to
        /// the base zone's scale.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float rdxScale = 1f;
        /// <summary>
        /// Pick target: 0 paints the picked slot, 1 everything else and 2 every slot.
        /// AssignRegionSplit reads the same value, where 1 swaps the sides and 2 disables the
        /// split.
        /// </summary>
        [KSPField(isPersistant = true)]
        public int rdxShineSpot = 0;
        /// <summary>
        /// 'whole', 'base', a named axis region, a 'pl|' plane token or 'pick|path#slot'.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string rdxRegion = "whole";
        /// <summary>
        /// Entries separated by ';', each 'tex:place:level' with an optional ':scale'.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string rdxStack = "";
        /// <summary>
        /// Stored zones serialised by SerZones. After SetRegion it never holds the active region.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string rdxZones = "";
        /// <summary>
        /// Tile mass in tonnes, shown only while it is above zero.
        /// </summary>
        [KSPField(guiActive = false, guiActiveEditor = false, guiName = "Heat tiles", guiUnits = " t", guiFormat = "F3")]
        public float rdxTileMass = 0f;
        /// <summary>
        /// Heat buff state and the limits it produced. These fields are not marked persistent.
        /// </summary>
        public bool rdxHeatOn = false;
        public double rdxHeatMax = 0d;
        public double rdxHeatSkin = 0d;

        // ---- per-instance paint bookkeeping ----
        private readonly Dictionary<Renderer, Material[]> pristine = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// pristine holds the untouched clones that paint passes copy from. origShared holds what
        /// RestoreOriginals reassigns, and origMesh the uncut mesh each renderer had before this
        /// module cut it.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> origShared = new Dictionary<Renderer, Material[]>();
        private readonly Dictionary<Renderer, Mesh> origMesh = new Dictionary<Renderer, Mesh>();
        /// <summary>
        /// Cut meshes owned by this module and destroyed by FreeSplitMeshes.
        /// </summary>
        private readonly List<Mesh> splitMeshes = new List<Mesh>();
        /// <summary>
        /// Every material made during the current pass. The previous pass's list is released only
        /// after the new one is assigned.
        /// </summary>
        private readonly List<Material> created = new List<Material>();
        /// <summary>
        /// -1 until the first paint of a fairing stores the real count.
        /// </summary>
        private int lastRenderCount = -1;
        /// <summary>
        /// Region geometry keyed by region string, valid only within one pass.
        /// </summary>
        private readonly Dictionary<string, ZoneGeo> zoneGeoCache = new Dictionary<string, ZoneGeo>();

        /// <summary>
        /// One paint layer keyed by region. HasContent decides whether it is stored, merged or
        /// skipped.
        /// </summary>
        public class Zone
        {
            public string region = "whole";
            public bool finish;
            public float metal;
            public float smooth;
            public bool colored;
            public float r = 1f;
            public float g = 1f;
            public float b = 1f;
            public int cmode;
            public string stack = "";
            public int shineSpot;
            public float scale = 1f;

            public bool HasContent
            {
                get { return finish || colored || !string.IsNullOrEmpty(stack); }
            }

            public Color Col
            {
                get { return new Color(r, g, b); }
            }
        }

        /// <summary>
        /// Cached world geometry of a region: cut direction and offset, optional height cap, and
        /// the fade width along each. ok is false when the region could not be resolved.
        /// </summary>
        private class ZoneGeo
        {
            public bool ok;
            public bool useH;
            public Vector3 wdir;
            public Vector3 up;
            public float cw;
            public float cwH;
            public float faW;
            public float fhW;
        }

        // fairings rebuild their panels in the editor: repaint when the model's
        // renderer count changes
        private System.Collections.IEnumerator FairingWatch()
        {
            // Polls every 0.3 s until the part is gone. It repaints only while the part is painted
            // and the renderer count under 'model' differs from the count stored after the last
            // paint.
            var wait = new WaitForSeconds(0.3f);
            while (part != null)
            {
                yield return wait;
                if (Active && ModelRenderCount() != lastRenderCount) Rebuild();
            }
        }
    }
}
