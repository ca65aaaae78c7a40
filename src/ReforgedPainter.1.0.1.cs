/*
 * Runs a paint window for vessel parts and writes the chosen look onto each part's ModuleReforged.
 * The toolbar button toggles show, OnGUI draws the tabbed window, and swatch buttons arm a brush
 * by setting brushKind and the br* fields, keeping a closure in lastArm so it can be re-armed
 * later. Update turns the P key into ApplyBrush, which snapshots the targets for undo before
 * writing. CurRegion encodes the region or pick as one token, shared by the armed layers and the
 * red in-world preview. Presets, combos, pins and the palette are static lists, loaded once and
 * saved to a config file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using KSP.UI.Screens;
using UnityEngine;

namespace ReforgedRedux
{
    public class ReforgedPainter : MonoBehaviour
    {
        /// <summary>
        /// Shown beside the armed-brush icon and repeated in the message ApplyBrush posts after
        /// painting. "(none yet)" stays until the first Arm call.
        /// </summary>
        string brushLabel = "(none yet)";
        Color brColor = Color.white;
        int brLevel = 1;
        /// <summary>
        /// brTex holds either a weather texture file name or a "tint#RRGGBB" colour code. brPlace
        /// holds the CurRegion token taken at arming time. ApplyBrush passes both to AddWeather for
        /// brush kind 3.
        /// </summary>
        string brTex = "soot", brPlace = "whole";
        float brScale = 1f;   // pattern size of the weather being armed

        // ---- shine placement for finishes / colours -------------------
        // 'Whole part' = original behaviour.  'Region' paints only an
        // axis-band / a picked piece over the top of the shine, which can
        // then be restricted to never-painted areas or already-painted ones.
        const float HeatSmooth = 0.9f, MetalSmooth = 0.6901961f;
        /// <summary>
        /// Snapshot and RedoLast drop the oldest undo lists once the stack holds more than this, so
        /// at most twelve paint actions can be undone.
        /// </summary>
        const int UndoCap = 12;
        public const string Version = "1.0.1";
        /// <summary>
        /// The window lock and the region-hover lock have separate ids, so ManageInputLock and
        /// OnGUI can set and remove each one on its own.
        /// </summary>
        const string LockId = "ReforgedReduxWindow";
        const string RegLockId = "ReforgedReduxRegion";
        const float ColW = 166f, ColWs = 156f;
        /// <summary>
        /// In whole-vessel mode, P paints every part from GetParts. In spot mode it paints the
        /// latched pick or the hovered part, optionally with its children and symmetry
        /// counterparts.
        /// </summary>
        int mode = 1;               // 0 = whole vessel, 1 = spot brush
        /// <summary>
        /// The height of 10 is only a starting size; GUILayout.Window grows it to fit, and OnGUI
        /// resets it to 0 on a tab change so it can shrink again.
        /// </summary>
        Rect win = new Rect(300, 100, 360, 10);
        int lastWinTab = -1;
        bool regWhole = true;
        /// <summary>
        /// Index into the Top, Btm, Front, Back, Left, Right toolbar. CurRegion writes it as the
        /// digit after "g", so Front gives a token starting "g2_".
        /// </summary>
        int regAxis = 1;            // 0=Top..5=Right (vessel-local aligned)
        /// <summary>
        /// In whole-part mode CurRegion turns 1 into the "base" token. ApplyBrush copies this value
        /// into the module's rdxShineSpot only for picks.
        /// </summary>
        int regShineSpot = 0;       // 0 new, 1 original, 2 whole
        /// <summary>
        /// Fractions from 0 to 1. CurRegion writes them as rounded whole percentages, so 0.404 and
        /// 0.4 give the same "40" in the token.
        /// </summary>
        float regCut = 0.4f, regHeight = 1f, regFade = 0f;
        float regStrength = 1f, regPatScale = 1f;
        /// <summary>
        /// Text buffers for SliderNum; setting one to null makes its field re-read the stored value
        /// on the next draw.
        /// </summary>
        string regCutBuf, regHeightBuf, regFadeBuf, regStrBuf, regScaleBuf;
        int heatVariant;            // 0 mixed, 1 linear
        string dirtSearch = "";
        bool showOverlay = true;    // preview the region on the vessel outline
        Color brIconTint = Color.white;
        string comboName = "My combo", newName = "My preset";

        /// <summary>
        /// Each entry is the list of per-part states captured just before one paint action; the
        /// last list is the newest.
        /// </summary>
        List<List<UndoEntry>> undoStack = new List<List<UndoEntry>>();
        List<List<UndoEntry>> redoStack = new List<List<UndoEntry>>();
        /// <summary>
        /// Parallel lists: ovMeshes[i] is drawn with the matrix of ovTrs[i] every frame. The meshes
        /// are created by this painter and destroyed in ClearOverlay; the transforms belong to the
        /// parts.
        /// </summary>
        List<Mesh> ovMeshes = new List<Mesh>();
        List<Transform> ovTrs = new List<Transform>();
        /// <summary>
        /// Key of the overlay currently built: DrawRegionOverlay rebuilds when the anchor part,
        /// token or strength differs. A real token is never "~" and strength never falls below 0.1,
        /// so these reset values always force a rebuild.
        /// </summary>
        Part ovPart;
        string ovToken = "~";
        float ovStr = -1;

        bool uiKeepShiny = false;
        /// <summary>
        /// Part pinned by right-click in Update. While set, it replaces the hovered part as the
        /// overlay anchor and is the first choice in TargetPainted.
        /// </summary>
        Part ovLocked;
        /// <summary>
        /// Re-runs the last Arm* call with its original arguments. ReArm invokes it so the armed
        /// layer picks up the current CurRegion, StrengthCode and pattern size. It is null when the
        /// armed brush has nothing to rebuild.
        /// </summary>
        System.Action lastArm;
        /// <summary>
        /// inputLocked and regLocked record whether each control lock is set. lockedEyedrop records
        /// which mask the window lock was set with, so a change in eyedrop state makes
        /// ManageInputLock set it again.
        /// </summary>
        bool inputLocked;
        bool lockedEyedrop;
        bool regLocked;
        /// <summary>
        /// pH, pS and pV hold the colour builder's HSV values in 0..1. pBright multiplies the
        /// result in BuilderColor, up to 3.
        /// </summary>
        float pV = 1f;                        // builder colour value (HSV)
        float pBright = 1f;
        /// <summary>
        /// Hue, in whole degrees, that svTex was last drawn for; -1 forces EnsurePickerTex to
        /// redraw the square.
        /// </summary>
        int svHueKey = -1;
        static bool versionLogged;
        /// <summary>
        /// Shared by every painter instance and created by RegOverlayMat on first use.
        /// </summary>
        static Material regOverlayMat;

        // ---- custom weather textures (user drop-ins) ---------------------
        static bool customScanned;
        /// <summary>
        /// Appends user textures found under "ReforgedRedux/Weather/" to WeatherFiles and
        /// WeatherLabels, keeping the two lists aligned by index. The flag is set before the scan
        /// starts, so a scan that throws is not retried. A missing GameDatabase returns before the
        /// flag is set, so the scan runs again on a later call.
        /// </summary>
        void EnsureCustomScan()
        {
            if (customScanned || GameDatabase.Instance == null) return;
            customScanned = true;
            try
            {
                var list = GameDatabase.Instance.databaseTexture;
                for (int i = 0; i < list.Count; i++)
                {
                    string nm = list[i].name;
                    if (nm == null || !nm.StartsWith("ReforgedRedux/Weather/",
                            StringComparison.OrdinalIgnoreCase)) continue;
                    string leaf = nm.Substring("ReforgedRedux/Weather/".Length);
                    // Only textures directly in the folder count. "ReforgedRedux/Weather/sub/x"
                    // leaves "sub/x" and is skipped, as is an entry whose leaf is empty.
                    if (leaf.Length == 0 || leaf.IndexOf('/') >= 0) continue;
                    string lo = leaf.ToLowerInvariant();
                    if (lo.EndsWith("_n") || lo.EndsWith("_b")) continue; // maps
                    // The comparison ignores case, so a drop-in named "Soot" does not add a second
                    // entry beside the built-in "soot".
                    bool dup = false;
                    for (int k = 0; k < WeatherFiles.Count; k++)
                        if (string.Equals(WeatherFiles[k], leaf, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                    if (dup) continue;
                    WeatherFiles.Add(leaf);
                    WeatherLabels.Add(PrettyLabel(leaf));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ReforgedRedux] custom weather scan failed: " + e.Message);
            }
        }
        /// <summary>
        /// Turns underscores into spaces and upper-cases the first letter of each word, leaving the
        /// other letters as they are. "heavy_rust" becomes "Heavy Rust" and "xRay" becomes "XRay".
        /// </summary>
        static string PrettyLabel(string fn)
        {
            char[] c = fn.Replace('_', ' ').ToCharArray();
            bool up = true;
            for (int i = 0; i < c.Length; i++)
            {
                if (up && c[i] != ' ') c[i] = char.ToUpperInvariant(c[i]);
                up = (c[i] == ' ');
            }
            return new string(c);
        }

        /// <summary>
        /// Hooks the launcher-ready event and also adds the button at once if the launcher is
        /// already up; AddButton refuses a second add. The static flags make the palette, the
        /// presets and the version log run only for the first instance in a session.
        /// </summary>
        void Start()
        {
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            if (ApplicationLauncher.Ready) AddButton();
            if (!palLoaded)
            {
                LoadPalette();
                palLoaded = true;
            }
            if (!presetsLoaded)
            {
                LoadPresets();
                presetsLoaded = true;
            }
            if (!versionLogged)
            {
                versionLogged = true;
                Debug.Log("[ReforgedRedux] Reforged Materials Redux v1.0.1 loaded");
            }
        }

        /// <summary>
        /// Undoes what Start and the window set up: the event hook, the toolbar button, both
        /// control locks and the overlay meshes. This way a scene change cannot leave controls
        /// locked.
        /// </summary>
        void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            if (button != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(button);
            InputLockManager.RemoveControlLock(LockId);
            InputLockManager.RemoveControlLock(RegLockId);
            ClearOverlay();
        }

        ApplicationLauncherButton button;
        bool show;
        int tab;            // 0 Finish, 1 Colour, 2 Metals, 3 Dirt, 4 Combo
        bool includeChildren;
        bool paintSym;      // also paint each symmetry counterpart

        // armed brush: 1 finish, 2 colour, 3 weather, 4 clean, 5 combo, 6 reset, 7 original colour
        int brushKind;
        /// <summary>
        /// A brMetal below 0 is the "Stock" finish. ApplyBrush turns it into ClearFinish outside
        /// the whole-part Painted* path.
        /// </summary>
        float brMetal, brSmooth;
        bool brAlsoColor;
        Combo brCombo;
        string brComboStack;
        /// <summary>
        /// When set, ApplyBrush writes 0 to rdxShineSpot even on a pick. Arm clears it, so arming
        /// methods that need it set it after calling Arm.
        /// </summary>
        bool brForceNew;
        Vector2 dirtScroll, colScroll;

        void AddButton()
        {
            // Called both by the launcher event and directly from Start, so an existing button
            // stops a second one from being added.
            if (button != null || ApplicationLauncher.Instance == null) return;
            Texture2D icon = GameDatabase.Instance != null
                ? GameDatabase.Instance.GetTexture("ReforgedRedux/icon", false)
                : null;
            // When the icon is not found, a new 38 by 38 texture is passed so the button is still
            // added.
            if (icon == null)
            {
                icon = new Texture2D(38, 38);
            }
            button = ApplicationLauncher.Instance.AddModApplication(
                () => { show = true; },
                () => { show = false; },
                null, null, null, null,
                ApplicationLauncher.AppScenes.SPH | ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.FLIGHT,
                icon);
        }

        static readonly List<string> palNames = new List<string>();
        static readonly List<Color> palCols = new List<Color>();
        static bool palLoaded;

        /// <summary>
        /// Fills the palette from REDUX_COLOR config nodes whose "color" value is "r,g,b" in
        /// 0..255; "205,35,35" becomes (0.80, 0.14, 0.14). A node is skipped when it lacks a name
        /// or colour, has fewer than three parts, or has a number that won't parse. Any fourth part
        /// is ignored.
        /// </summary>
        static void LoadPalette()
        {
            palNames.Clear();
            palCols.Clear();
            // editor-tunable palette: REDUX_COLOR nodes
            var nodes = GameDatabase.Instance.GetConfigNodes("REDUX_COLOR");
            for (int i = 0; i < nodes.Length; i++)
            {
                string n = nodes[i].GetValue("name");
                string v = nodes[i].GetValue("color");
                if (string.IsNullOrEmpty(n) || string.IsNullOrEmpty(v)) continue;
                string[] p = v.Split(',');
                if (p.Length < 3) continue;
                float r, g, b;
                if (!float.TryParse(p[0], out r) || !float.TryParse(p[1], out g) ||
                    !float.TryParse(p[2], out b)) continue;
                palNames.Add(n);
                palCols.Add(new Color(r / 255f, g / 255f, b / 255f));
            }
            // The eight built-in colours are used only when no node produced a colour at all.
            if (palNames.Count == 0)
            {   // fallback if the config didn't load
                string[] n = { "White","Grey","Black","Red","Orange","Yellow","Green","Blue" };
                float[][] c = { new float[]{245,245,245}, new float[]{140,140,140}, new float[]{25,25,25},
                    new float[]{205,35,35}, new float[]{235,130,30}, new float[]{240,205,50},
                    new float[]{55,150,65}, new float[]{45,105,210} };
                for (int i = 0; i < n.Length; i++)
                {
                    palNames.Add(n[i]);
                    palCols.Add(new Color(c[i][0] / 255f, c[i][1] / 255f, c[i][2] / 255f));
                }
            }
            Debug.Log("[ReforgedRedux] palette: " + palNames.Count + " colours");
        }

        /// <summary>
        /// Runs every frame. It remembers the last hovered part, handles right-click pinning and
        /// redraws the overlay, since Graphics.DrawMesh lasts only one frame. It then handles at
        /// most one click or key per frame: the else-if chain puts the eyedropper before the mesh
        /// pick, and both before painting.
        /// </summary>
        void Update()
        {
            // lastHovered keeps the last non-null hover, so the overlay and live previews still
            // have a target when the cursor moves onto the window.
            if (Mouse.HoveredPart) lastHovered = Mouse.HoveredPart;
            if (show && !regWhole && Input.GetMouseButtonDown(1))
            {
                Part hp = Mouse.HoveredPart;
                // Right-clicking the pinned part again unpins it; right-clicking another part
                // moves the pin.
                if (hp != null) ovLocked = (ovLocked == hp) ? null : hp;  // pin / unpin the preview
            }
            if (regWhole) ovLocked = null;                 // not needed whole-part
            DrawRegionOverlay();
            if (eyedrop && Input.GetMouseButtonDown(0))
            {
                eyedrop = false;
                StartCoroutine(SamplePixel(Input.mousePosition));
            }
            else if (meshPick && Input.GetMouseButtonDown(2))   // middle-click to pick
            {
                meshPick = false;
                DoMeshPick(Input.mousePosition);
            }
            else if (show && GUIUtility.keyboardControl == 0 && Input.GetKeyDown(KeyCode.P) && brushKind != 0)
            {
                overlayApplied = true;                       // cut the preview
                // P is taken only while no text field has keyboard focus, so typing a P into a
                // name box does not paint. Setting overlayApplied first makes the next overlay
                // rebuild switch from fill to outline.
                if (mode == 0) ApplyBrush(GetParts(), false);
                else
                {
                    // A latched pick always wins over the hover, so after a middle-click pick the
                    // cursor can move away.
                    Part target = (pickId != null && pickPart != null)
                        ? pickPart : Mouse.HoveredPart;
                    if (target != null)
                    {
                        List<Part> one = new List<Part>();
                        one.Add(target);
                        if (includeChildren) CollectChildren(target, one);
                        ApplyBrush(one, true);
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first: appends every descendant of p (each child, then that child's own
        /// descendants, before the next sibling) but not p itself.
        /// </summary>
        static void CollectChildren(Part p, List<Part> into)
        {
            for (int i = 0; i < p.children.Count; i++)
            {
                into.Add(p.children[i]);
                CollectChildren(p.children[i], into);
            }
        }

        // Alpha-blended particle shader so the translucent red quads always
        // render (plain Sprites/Default could rely on vertex colours).
        static Material RegOverlayMat()
        {
            // Built once and kept in the static field, shared by all overlay meshes. The shader
            // names are tried in order and the first one found is used.
            if (regOverlayMat != null) return regOverlayMat;
            Shader sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (sh == null) sh = Shader.Find("Particles/Alpha Blended");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Unlit/Transparent");
            regOverlayMat = new Material(sh);
            regOverlayMat.mainTexture = Texture2D.whiteTexture;
            if (regOverlayMat.HasProperty("_TintColor")) regOverlayMat.SetColor("_TintColor", Color.white);
            if (regOverlayMat.HasProperty("_Color")) regOverlayMat.SetColor("_Color", Color.white);
            regOverlayMat.renderQueue = 4000;   // draw over the vessel
            return regOverlayMat;
        }

        /// <summary>
        /// Destroys only the meshes this painter created; the transforms are just forgotten.
        /// Resetting the cache keys makes DrawRegionOverlay rebuild on its next call.
        /// </summary>
        void ClearOverlay()
        {
            for (int i = 0; i < ovMeshes.Count; i++)
                if (ovMeshes[i] != null) UnityEngine.Object.Destroy(ovMeshes[i]);
            ovMeshes.Clear();
            ovTrs.Clear();
            ovPart = null;
            ovToken = "~";
            ovStr = -1;
        }

        /// <summary>
        /// Counts how many triangles use the undirected edge a-b. The smaller index goes into the
        /// high bits so that a-b and b-a share one key: edge (5, 3) gives (3 &lt;&lt; 22) | 5 =
        /// 12582917. The 0x3FFFFF mask used for unpacking reads back indices below 4,194,304.
        /// </summary>
        static void EdgeInc(Dictionary<long, int> d, int a, int b)
        {
            long k = a < b ? ((long)a << 22) | b : ((long)b << 22) | a;
            int c;
            d[k] = d.TryGetValue(k, out c) ? c + 1 : 1;
        }

        // preview: re-mesh the part exactly as Apply will section it and outline
        // the cut edges, shaded by depth so the cutoff and fade read visually
        void BuildOverlay(Part part, string token)
        {
            // The cache keys are set before any early return, so a target with no preview still
            // matches next frame and is not rebuilt every frame. "whole" draws nothing, "pickscan"
            // fills every piece and "pick|<id>" shows the picked piece. Any other token must
            // decode through RegionAxisDir into an axis plus cut, fade and height fractions.
            ClearOverlay();
            ovPart = part;
            ovToken = token;
            ovStr = regStrength;
            if (part == null || token == "whole") return;     // no cut: no preview
            if (token == "pickscan") { BuildPickPreview(part, null); return; }
            if (token.StartsWith("pick|", StringComparison.Ordinal))
            {
                BuildPickPreview(part, token.Substring(5));
                return;
            }
            Vector3 axLocal;
            float cutFrac, fadeFrac, heightFrac;
            if (!WeatherCache.RegionAxisDir(token, out axLocal, out cutFrac, out fadeFrac, out heightFrac)) return;
            // The axis is turned into world space so vertex extents and clipping are measured in
            // world units on one axis across all of the part's renderers.
            Vector3 n = part.transform.TransformDirection(axLocal).normalized;   // world
            Vector3 upN = part.transform.up;
            Transform model = part.transform.Find("model");
            // Meshes are collected under the "model" child when it exists, otherwise under the
            // whole part.
            Renderer[] rs = (model != null ? model : part.transform).GetComponentsInChildren<Renderer>(true);
            float gmin = float.MaxValue, gmax = float.MinValue;
            float upMin = float.MaxValue, upMax = float.MinValue;
            for (int i = 0; i < rs.Length; i++)
            {
                // Both passes use the same filter. They skip renderers ModuleReforged rejects,
                // disabled or inactive ones, meshes belonging to a child part, and meshes whose
                // data can't be read from script.
                if (rs[i] == null || ModuleReforged.SkipRenderer(rs[i]) || !rs[i].enabled) continue;
                if (!rs[i].gameObject.activeInHierarchy) continue;
                Part own = rs[i].GetComponentInParent<Part>();
                if (own != null && own != part) continue;     // never bleed onto children
                MeshFilter mf = rs[i].GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                Vector3[] vs = mf.sharedMesh.vertices;
                Transform tr = rs[i].transform;
                for (int v = 0; v < vs.Length; v++)
                {
                    Vector3 wp = tr.TransformPoint(vs[v]);
                    float d = Vector3.Dot(wp, n);
                    if (d < gmin) gmin = d;
                    if (d > gmax) gmax = d;
                    float u = Vector3.Dot(wp, upN);
                    if (u < upMin) upMin = u;
                    if (u > upMax) upMax = u;
                }
            }
            // Gets no preview when the part has no extent along the axis, or has no readable mesh
            // (which leaves gmin above gmax).
            if (gmax - gmin < 1e-5f) return;
            // The cut plane sits at a fraction cutFrac of the part's extent along the axis. For example
            // gmin 0, gmax 4 and cutFrac 0.4 put it at 1.6.
            float cut = gmin + cutFrac * (gmax - gmin);
            // The height band clips only when it is below full height and the part has extent
            // along its up axis; with heightFrac 1 the second clip is skipped.
            bool tall = heightFrac < 0.999f && upMax - upMin > 1e-5f;
            // For example upMin 0, upMax 2 and heightFrac 0.5 put the top of the band at y = 1.
            float tallY = upMin + heightFrac * (upMax - upMin);
            // Strength 1 gives 0.05 + 0.09 = 0.14, strength 0.1 gives 0.059.
            float cw = 0.05f + 0.09f * Mathf.Clamp01(regStrength);  // base alpha, rises with strength
            // The fade width is the fade fraction of whatever lies past the cut, floored at 5% of
            // the span so a cut near the far end still shades. For example fadeFrac 0.5, cutFrac 0.4 and span
            // 4 give 0.5 * 0.6 * 4 = 1.2.
            float fw = fadeFrac * Mathf.Max(0.05f, 1f - cutFrac) * (gmax - gmin);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null || ModuleReforged.SkipRenderer(rs[i]) || !rs[i].enabled) continue;
                if (!rs[i].gameObject.activeInHierarchy) continue;
                Part own = rs[i].GetComponentInParent<Part>();
                if (own != null && own != part) continue;     // never bleed onto children
                MeshFilter mf = rs[i].GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                List<Vector3> V;
                List<Vector4> T;
                List<Vector3> N;
                List<Vector2> U;
                List<int> tri;
                ModuleReforged.MeshToLists(mf.sharedMesh, out V, out N, out T, out U, out tri);
                List<int> keep = new List<int>();
                List<int> dropTris = new List<int>();
                // The first clip is against the cut plane along n; the triangle indices left in
                // keep form the band unless the height clip narrows it.
                ModuleReforged.ClipSoup(V, N, T, U, rs[i].transform, n, cut, tri, keep, dropTris);
                List<int> band = keep;
                if (tall)
                {
                    List<int> keepUp = new List<int>();
                    List<int> dropTris2 = new List<int>();
                    // Passing the flipped up axis with the negated offset places the second plane
                    // at tallY on the part's up axis. The already-kept triangles are clipped
                    // again, so the band obeys both planes.
                    ModuleReforged.ClipSoup(V, N, T, U, rs[i].transform, -upN, -tallY, keep, keepUp, dropTris2);
                    band = keepUp;
                }
                if (band.Count == 0) continue;
                Color[] col = new Color[V.Count];
                for (int v = 0; v < col.Length; v++)
                {
                    float alpha = cw;                                 // depth shading
                    if (fw > 0.0001f)
                    {
                        // Alpha ramps with depth past the cut: 15% of cw right at the cut, and the
                        // full cw from depth fw onward. With cw 0.14 and fw 1.2, a depth of 0.6
                        // gives 0.14 * (0.15 + 0.85 * 0.5) ≈ 0.08. Without fade, every vertex gets
                        // cw.
                        float depth = Vector3.Dot(rs[i].transform.TransformPoint(V[v]), n) - cut;
                        alpha = cw * (0.15f + 0.85f * Mathf.Clamp01(depth / fw));
                    }
                    col[v] = new Color(1f, 0.12f, 0.12f, alpha);
                }
                Vector3[] olocs = new Vector3[V.Count];
                bool hasN = N != null && N.Count == V.Count;
                for (int v = 0; v < olocs.Length; v++)
                    olocs[v] = hasN ? V[v] + N[v] * 0.004f : V[v];   // lifted off the hull
                // Once P has set overlayApplied, only the outline is rebuilt, so the painted
                // result shows instead of sitting under the red fill.
                if (!overlayApplied)                                 // cut not made yet - preview it
                {
                    Mesh mesh = new Mesh();
                    // Meshes with more than 65000 vertices switch to 32-bit indices, because
                    // 16-bit indices address at most 65536 vertices.
                    if (V.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices = olocs;
                    mesh.triangles = band.ToArray();
                    mesh.colors = col;
                    ovMeshes.Add(mesh);
                    ovTrs.Add(rs[i].transform);
                }
                // outline: edges that belong to exactly one remaining triangle
                Dictionary<long, int> edge = new Dictionary<long, int>();
                // An edge used by exactly one kept triangle lies on the band's boundary, so those
                // edges form the outline; edges shared by two triangles are interior.
                for (int t = 0; t + 2 < band.Count; t += 3)
                {
                    EdgeInc(edge, band[t], band[t + 1]);
                    EdgeInc(edge, band[t + 1], band[t + 2]);
                    EdgeInc(edge, band[t + 2], band[t]);
                }
                List<int> lines = new List<int>();
                foreach (KeyValuePair<long, int> e in edge)
                    if (e.Value == 1) { lines.Add((int)(e.Key >> 22)); lines.Add((int)(e.Key & 0x3FFFFF)); }
                if (lines.Count > 0)
                {
                    Color[] ec = new Color[V.Count];
                    Color hot = new Color(1f, 0.2f, 0.2f, 0.85f);
                    for (int v = 0; v < ec.Length; v++) ec[v] = hot;
                    Mesh outline = new Mesh();
                    if (V.Count > 65000) outline.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    outline.vertices = olocs;
                    outline.colors = ec;
                    outline.SetIndices(lines.ToArray(), MeshTopology.Lines, 0);
                    ovMeshes.Add(outline);
                    ovTrs.Add(rs[i].transform);
                }
            }
        }

        // middle-click option: pick a contiguous piece of this part's mesh
        void DoMeshPick(Vector3 mousePos)
        {
            // Casts a ray from the cursor against every triangle of every eligible sub-mesh of the
            // hovered part and keeps the nearest hit. The result is stored as
            // ModuleReforged.RelPath of the renderer against the part, plus "#" and the sub-mesh
            // index; CurRegion turns it into "pick|<id>". The part is latched and pinned, and
            // ReArm re-creates the armed brush with the new region.
            Part part = Mouse.HoveredPart;
            if (part == null)
            {
                ScreenMessages.PostScreenMessage("Point at a part first, then click.",
                    3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            Camera cam = Camera.main;
            if (cam == null) return;
            Ray ray = cam.ScreenPointToRay(mousePos);
            Transform model = part.transform.Find("model");
            Renderer[] rs = (model != null ? model : part.transform).GetComponentsInChildren<Renderer>(true);
            float best = float.MaxValue;
            Renderer hit = null;
            int hitSub = -1;
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r == null || ModuleReforged.SkipRenderer(r) || !r.enabled) continue;
                if (!r.gameObject.activeInHierarchy) continue;
                Part own = r.GetComponentInParent<Part>();
                if (own != null && own != part) continue;     // never bleed onto children
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                Mesh msh = mf.sharedMesh;
                Vector3[] vs = msh.vertices;
                Transform tr = r.transform;
                // Each sub-mesh is tested on its own, so a pick selects one sub-mesh, not a whole
                // renderer.
                for (int sub = 0; sub < msh.subMeshCount; sub++)
                {
                    int[] tri = msh.GetTriangles(sub);
                    for (int t = 0; t + 2 < tri.Length; t += 3)
                    {
                        float dist;
                        if (!RayTri(ray, tr.TransformPoint(vs[tri[t]]), tr.TransformPoint(vs[tri[t + 1]]),
                                tr.TransformPoint(vs[tri[t + 2]]), out dist)) continue;
                        if (dist < best) { best = dist; hit = r; hitSub = sub; }
                    }
                }
            }
            if (hit != null)
            {
                pickId = ModuleReforged.RelPath(hit.transform, part.transform) + "#" + hitSub;
                pickPart = part;                  // latch to this part
                ovLocked = part;
                ReArm();
                ScreenMessages.PostScreenMessage("Picked piece: " + hit.name,
                    3f, ScreenMessageStyle.UPPER_CENTER);
            }
            else ScreenMessages.PostScreenMessage("No mesh under the cursor - this part may not be splittable.",
                4f, ScreenMessageStyle.UPPER_CENTER);
        }

        // ray vs triangle (Moller-Trumbore), world space, returns hit distance
        static bool RayTri(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            // First rejects rays nearly parallel to the triangle, where the determinant is within
            // 1e-7 of zero. It then computes the barycentric u and v and rejects points outside
            // the triangle. Only hits more than 0.0001 ahead of the ray origin count, so triangles
            // behind the camera never win.
            t = 0;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 p = Vector3.Cross(ray.direction, e2);
            float det = Vector3.Dot(e1, p);
            if (det > -1e-7f && det < 1e-7f) return false;
            float inv = 1f / det;
            Vector3 s = ray.origin - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(ray.direction, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t > 0.0001f;
        }

        /// <summary>
        /// Steps the hue by 0.61803 per piece so neighbouring pieces get far-apart hues: piece 1
        /// gets 0.618, piece 2 gets 0.236 and piece 3 gets 0.854.
        /// </summary>
        static Color PieceColor(int i)
        {
            Color c = Color.HSVToRGB((i * 0.61803f) % 1f, 0.7f, 1f);
            c.a = 0.34f;     // translucent over the hull
            return c;
        }

        // open-edge outline for one sub-mesh (edges of exactly one triangle)
        void AddPieceOutline(Renderer r, Mesh msh, int sub)
        {
            // Outline of a picked piece after painting, using the same one-triangle-edge rule as
            // BuildOverlay, lifted 0.006 along the normals. An empty sub-mesh, or one with no open
            // edges, adds nothing.
            int[] tri = msh.GetTriangles(sub);
            if (tri.Length == 0) return;
            Vector3[] vs = msh.vertices;
            Vector3[] nrm = msh.normals;
            bool hasN = nrm != null && nrm.Length == vs.Length;
            Vector3[] lifted = new Vector3[vs.Length];
            for (int v = 0; v < vs.Length; v++)
                lifted[v] = hasN ? vs[v] + nrm[v] * 0.006f : vs[v];
            Dictionary<long, int> edge = new Dictionary<long, int>();
            for (int t = 0; t + 2 < tri.Length; t += 3)
            {
                EdgeInc(edge, tri[t], tri[t + 1]);
                EdgeInc(edge, tri[t + 1], tri[t + 2]);
                EdgeInc(edge, tri[t + 2], tri[t]);
            }
            List<int> lines = new List<int>();
            foreach (KeyValuePair<long, int> e in edge)
                if (e.Value == 1) { lines.Add((int)(e.Key >> 22)); lines.Add((int)(e.Key & 0x3FFFFF)); }
            if (lines.Count == 0) return;
            Color[] cols = new Color[vs.Length];
            Color hot = new Color(1f, 0.25f, 0.25f, 0.9f);
            for (int v = 0; v < cols.Length; v++) cols[v] = hot;
            Mesh mesh = new Mesh();
            if (vs.Length > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = lifted;
            mesh.colors = cols;
            mesh.SetIndices(lines.ToArray(), MeshTopology.Lines, 0);
            ovMeshes.Add(mesh);
            ovTrs.Add(r.transform);
        }

        // whole sub-piece, not just its outline, so the fill shows what it is
        // about to cover before you commit
        void AddPieceFill(Renderer r, Mesh msh, int sub, Color col)
        {
            // Copies the whole vertex array with one colour but only this sub-mesh's triangles, so
            // vertices of other sub-meshes come along but are never drawn.
            int[] tri = msh.GetTriangles(sub);
            if (tri.Length == 0) return;
            Vector3[] vs = msh.vertices;
            Vector3[] nrm = msh.normals;
            bool hasN = nrm != null && nrm.Length == vs.Length;
            Vector3[] lifted = new Vector3[vs.Length];
            for (int v = 0; v < vs.Length; v++)
                lifted[v] = hasN ? vs[v] + nrm[v] * 0.006f : vs[v];   // lifted off the hull
            Color[] cols = new Color[vs.Length];
            for (int v = 0; v < cols.Length; v++) cols[v] = col;
            Mesh mesh = new Mesh();
            if (vs.Length > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = lifted;
            mesh.triangles = tri;
            mesh.colors = cols;
            ovMeshes.Add(mesh);
            ovTrs.Add(r.transform);
        }

        // preview of the exact piece/pieces the current pick would paint
        void BuildPickPreview(Part part, string pickTarget)
        {
            // Walks the renderers with the same filter as BuildOverlay. Without a target, every
            // sub-mesh gets a PieceColor fill so the pieces can be told apart for the
            // middle-click. With a target, regShineSpot chooses what is shown: 0 shows only the
            // picked piece, 1 every piece except it, and 2 every piece.
            Transform model = part.transform.Find("model");
            Renderer[] rs = (model != null ? model : part.transform).GetComponentsInChildren<Renderer>(true);
            int pieceIdx = 0;
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r == null || ModuleReforged.SkipRenderer(r) || !r.enabled) continue;
                if (!r.gameObject.activeInHierarchy) continue;
                Part own = r.GetComponentInParent<Part>();
                if (own != null && own != part) continue;     // never bleed onto children
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                Mesh msh = mf.sharedMesh;
                for (int sub = 0; sub < msh.subMeshCount; sub++)
                {
                    if (pickTarget == null) { AddPieceFill(r, msh, sub, PieceColor(pieceIdx)); }
                    else
                    {
                        // The id is rebuilt the same way DoMeshPick builds it, so it matches only
                        // when both the renderer path and the sub-mesh index agree.
                        bool isPick = ModuleReforged.RelPath(r.transform, part.transform) + "#" + sub == pickTarget;
                        bool shown = (regShineSpot == 2) || (regShineSpot == 1 ? !isPick : isPick);
                        if (!shown) { }
                        else if (overlayApplied) AddPieceOutline(r, msh, sub);
                        else AddPieceFill(r, msh, sub, new Color(1f, 0.15f, 0.15f, 0.34f));
                    }
                    // pieceIdx counts every sub-mesh of every eligible renderer, so colours
                    // continue across renderers instead of restarting.
                    pieceIdx++;
                }
            }
        }

        // the semi-transparent red edit region drawn in-world
        void DrawRegionOverlay()
        {
            // Chooses what to preview, in this order: a latched pick, then the scan while waiting
            // for a middle-click, then the region around the pinned or last-hovered part.
            // Whole-part mode without a pick shows nothing. The overlay is rebuilt only when the
            // anchor, token, strength or applied state has changed; otherwise the cached meshes
            // are simply drawn again this frame.
            Part anchor;
            string ovl;
            if (pickId != null && pickPart != null)
            {
                anchor = pickPart;                         // persistent pick region
                ovl = "pick|" + pickId;
            }
            else if (meshPick)
            {
                anchor = (ovLocked != null) ? ovLocked : lastHovered;
                ovl = "pickscan";
            }
            else
            {
                anchor = (ovLocked != null) ? ovLocked : lastHovered;
                ovl = CurRegion();
            }
            // The second condition reduces to pickId != null || meshPick || !regWhole.
            bool valid = show && showOverlay && anchor != null &&
                (!(pickId == null && !meshPick) || !regWhole);
            if (!valid) { if (ovPart != null) ClearOverlay(); return; }
            // A new part or region clears overlayApplied, so the fill preview returns for the new
            // target after an earlier P press.
            if (anchor != ovPart || ovl != ovToken) overlayApplied = false;
            if (anchor != ovPart || ovl != ovToken || regStrength != ovStr
                || overlayApplied != ovApplied)
            {
                BuildOverlay(anchor, ovl);
                ovApplied = overlayApplied;
            }
            Material mat = RegOverlayMat();
            for (int i = 0; i < ovMeshes.Count; i++)
                if (ovTrs[i] != null && ovMeshes[i] != null)
                    Graphics.DrawMesh(ovMeshes[i], ovTrs[i].localToWorldMatrix, mat, ovTrs[i].gameObject.layer);
        }

        /// <summary>
        /// Returns a new list on each call, so ApplyBrush can append symmetry counterparts without
        /// touching the ship's own part list. It tries the editor ship first, then the active
        /// flight vessel, and otherwise returns an empty list.
        /// </summary>
        List<Part> GetParts()
        {
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                return new List<Part>(EditorLogic.fetch.ship.parts);
            if (FlightGlobals.ActiveVessel != null)
                return new List<Part>(FlightGlobals.ActiveVessel.parts);
            return new List<Part>();
        }

        /// <summary>
        /// Writes the armed brush onto the given parts. For spot paints with symmetry on,
        /// counterparts not already present are appended once. The whole list, counterparts
        /// included, is snapshotted before any change, so one undo restores all of it. Parts
        /// without ModuleReforged are skipped and left out of the count in the message.
        /// </summary>
        void ApplyBrush(List<Part> parts, bool spot)
        {
            if (parts.Count > 0) lastPaintedPart = parts[0];
            if (spot && paintSym)
            {
                List<Part> mirrors = new List<Part>();
                for (int i = 0; i < parts.Count; i++)
                {
                    Part p = parts[i];
                    if (p == null || p.symmetryCounterparts == null) continue;
                    for (int j = 0; j < p.symmetryCounterparts.Count; j++)
                    {
                        Part c = p.symmetryCounterparts[j];
                        if (c != null && !parts.Contains(c) && !mirrors.Contains(c)) mirrors.Add(c);
                    }
                }
                parts.AddRange(mirrors);
            }
            Snapshot(parts);
            int applied = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                ModuleReforged m = parts[i].Modules.GetModule<ModuleReforged>();
                if (m == null) continue;
                m.rdxKeepShiny = uiKeepShiny;
                // onWhole needs whole-part mode, no pick or pick scan, and a module that is
                // already Active. With regShineSpot 0 ("New"), brush kinds 1, 2, 3 and 7 go
                // through the Painted* calls and skip the region step; the other kinds fall
                // through to the general path.
                bool onWhole = regWhole && pickId == null && !meshPick && m.Active;
                if (onWhole && regShineSpot == 0)
                {
                    bool did = true;
                    switch (brushKind)
                    {
                        case 1: m.PaintedFinish(brMetal, brSmooth, brAlsoColor, brColor); break;
                        case 2: m.PaintedColour(brColor); break;
                        case 3: m.PaintedWeather(brLevel, brTex, brScale); break;
                        case 7:
                            m.PaintedClearColour(); break;
                        default: did = false; break;
                    }
                    if (did) { applied++; continue; }
                }
                // Clean (4) and reset (6) keep the module's region. Otherwise the region is "base"
                // when onWhole and regShineSpot is 1, "whole" for any other onWhole case, and the
                // CurRegion token such as "g1_40_00_100" in every remaining case.
                if (brushKind != 4 && brushKind != 6)
                    m.SetRegion(onWhole ? (regShineSpot == 1 ? "base" : "whole") : CurRegion());
                // Only a pick passes the New/Original/Whole choice on. Brushes armed with
                // brForceNew, and every non-pick paint, write 0.
                m.rdxShineSpot = (pickId != null && !brForceNew) ? regShineSpot : 0;
                switch (brushKind)
                {
                    case 1:
                        if (brMetal < 0f) m.ClearFinish();
                        else if (brAlsoColor) m.SetBoth(brMetal, brSmooth, brColor);
                        else m.SetFinish(brMetal, brSmooth);
                        applied++; break;
                    case 2: m.SetColour(brColor); applied++; break;
                    case 3:
                        // Tint layers carry no pattern, so only texture layers set the pattern
                        // scale.
                        if (!brTex.StartsWith("tint#", StringComparison.Ordinal)) m.rdxScale = brScale;
                        m.AddWeather(brLevel, brTex, brPlace); applied++; break;
                    case 4: m.ClearWeatherAll(); applied++; break;
                    case 5:
                        // Saved recipe combos are laid down layer by layer at the current region,
                        // strength code and pattern size. Other combos append their already-placed
                        // stack and then apply whichever of finish and colour they carry.
                        if (brCombo != null && !string.IsNullOrEmpty(brCombo.recipe))
                        {
                            m.ApplyComboLayers(CurRegion(), StrengthCode(), brCombo.recipe.Split(';'),
                                brCombo.hasColor, new Color(brCombo.r, brCombo.g, brCombo.b),
                                brCombo.hasFinish, brCombo.metal, brCombo.smooth, regPatScale);
                        }
                        else
                        {
                            m.rdxScale = regPatScale;
                            m.AppendStack(brComboStack);
                            if (brCombo != null)
                            {
                                if (brCombo.hasFinish && brCombo.hasColor)
                                    m.SetBoth(brCombo.metal, brCombo.smooth, new Color(brCombo.r, brCombo.g, brCombo.b));
                                else if (brCombo.hasFinish) m.SetFinish(brCombo.metal, brCombo.smooth);
                                else if (brCombo.hasColor) m.SetColour(new Color(brCombo.r, brCombo.g, brCombo.b));
                            }
                        }
                        applied++; break;
                    case 6: m.ClearAll(); applied++; break;
                    case 7:
                        m.ClearColourAndTints();
                        applied++;
                        break;
                }
            }
            ScreenMessages.PostScreenMessage((spot ? "Spot: '" : "Vessel: '") + brushLabel + "' -> " + applied + " parts", 3f,
                ScreenMessageStyle.UPPER_CENTER);
        }

        /// <summary>
        /// Shared tail of the arming methods. Because brForceNew is reset here, every arming starts
        /// by respecting the shine spot unless the caller sets the flag again afterwards.
        /// </summary>
        void Arm(int kind, string label)
        {
            brushKind = kind;
            brushLabel = label;
            brForceNew = false;
        }
        void ReArm() { if (lastArm != null) lastArm(); }

        // ---- arming the brush ---------------------------------------------
        void ArmFinish(string label, float metal, float smooth)
        {
            // A negative metal is the "Stock" finish and gets no icon. When the finish builder is
            // open, its sliders follow the armed finish, and clearing their buffers makes the
            // fields show the new values.
            lastArm = () => ArmFinish(label, metal, smooth);
            brMetal = metal; brSmooth = smooth; brAlsoColor = false;
            brIcon = (metal >= 0f) ? ShineIcon(metal, smooth) : null;
            brIconTint = Color.white;
            if (buildingFinish && metal >= 0f)
            {
                bMetal = Mathf.Clamp01(metal); bSmooth = Mathf.Clamp01(smooth);
                bufMetal = bufShine = null;
            }
            Arm(1, label);
        }

        /// <summary>
        /// Truncates each channel to 0..255 and prints it as two upper-case hex digits. (1, 0.5, 0)
        /// gives "FF7F00", because 0.5 * 255 = 127.5 truncates to 127.
        /// </summary>
        static string Hex(Color c)
        {
            return string.Format("{0:X2}{1:X2}{2:X2}",
                Mathf.Clamp((int)(c.r * 255f), 0, 255),
                Mathf.Clamp((int)(c.g * 255f), 0, 255),
                Mathf.Clamp((int)(c.b * 255f), 0, 255));
        }
        void ArmMetal(int i)
        {
            // In whole-part mode the metal becomes a plain finish-plus-colour brush. In region or
            // pick mode it becomes a combo whose single layer has the form
            // "tint#RRGGBB:<region>:2" at a fixed level of 2, plus the metal finish; brForceNew is
            // set after Arm.
            Color c = new Color(MetalRGB[i][0] / 255f, MetalRGB[i][1] / 255f, MetalRGB[i][2] / 255f);
            lastArm = () => ArmMetal(i);
            brIcon = MetalIcon(c);
            brIconTint = Color.white;
            if (regWhole)
            {
                brMetal = 1f; brSmooth = MetalSmooth; brAlsoColor = true;
                brColor = c;
                Arm(1, MetalNames[i]);
            }
            else
            {
                Combo cb = new Combo();
                cb.name = MetalNames[i];
                cb.hasFinish = true; cb.metal = 1f; cb.smooth = MetalSmooth;
                cb.stack = "tint#" + Hex(c) + ":" + CurRegion() + ":2";
                brCombo = cb;
                brComboStack = cb.stack;
                Arm(5, MetalNames[i] + " / region");
                brForceNew = true;
            }
        }
        void ArmHeatDiscolor(int i)
        {
            // The stack is one layer: the heat file with "b" appended for the Linear variant, then
            // the current region and the strength code. Temper, Linear, full strength and
            // whole-part mode give "heatd1b:whole:90".
            lastArm = () => ArmHeatDiscolor(i);
            Combo cb = new Combo();
            cb.name = HeatNames[i];
            // full-coverage mask, one temper (or linear) shader
            cb.stack = HeatFiles[i] + (heatVariant == 1 ? "b" : "") + ":" + CurRegion() + ":" + StrengthCode();
            brIcon = HeatIcon(i, heatVariant == 1);
            brIconTint = Color.white;
            cb.hasFinish = true; cb.metal = 1f; cb.smooth = HeatSmooth;
            brCombo = cb;
            brComboStack = cb.stack;
            Arm(5, "Heat: " + HeatNames[i] + (regWhole ? "" : " / region"));
            brForceNew = true;
        }
        void ArmColour(Color c, string label)
        {
            lastArm = () => ArmColour(c, label);
            // The colour is loaded into the builder first, so opening the builder shows the armed
            // colour. Only whole-part mode with no pick uses the plain colour brush. A region or
            // pick turns the colour into a tint layer at level 2 on the weather path.
            LoadPickerColour(c);
            brIcon = Texture2D.whiteTexture;
            brIconTint = c;
            if (regWhole && pickId == null)
            {
                brColor = c;
                Arm(2, label);
            }
            else
            {   // region or pick: tint over structure via the stack path
                brLevel = 2;
                brTex = "tint#" + Hex(c);
                brPlace = CurRegion();
                Arm(3, label + " / region");
            }
        }
        void ArmWeather(int idx)
        {
            // Index -1 arms the clean brush. Textures listed in DefaultShine are armed as a combo
            // that also sets their finish. All other textures become a weather layer at the
            // current strength, pattern size and region.
            lastArm = () => ArmWeather(idx);
            brIcon = null;
            brIconTint = Color.white;
            if (idx < 0)
            {
                Arm(4, "Clean weathering");
                return;
            }
            float dm, ds;
            if (DefaultShine(WeatherFiles[idx], out dm, out ds))
            {   // texture carries its own PartShine - keep it
                Combo cb = new Combo();
                cb.name = WeatherLabels[idx];
                cb.stack = WeatherFiles[idx] + ":" + CurRegion() + ":" + StrengthCode();
                cb.hasFinish = true; cb.metal = dm; cb.smooth = ds;
                brCombo = cb;
                brComboStack = cb.stack;
                Arm(5, WeatherLabels[idx] + (regWhole ? "" : " / region"));
                brForceNew = true;
            }
            else
            {
                brLevel = StrengthCode();
                brScale = regPatScale;
                brTex = WeatherFiles[idx];
                brPlace = CurRegion();
                Arm(3, WeatherLabels[idx] + (regWhole ? "" : " / region"));
                brForceNew = true;
            }
        }

        // real texture-carried PartShine: metal, smoothness
        static bool DefaultShine(string name, out float metal, out float smooth)
        {
            // Matches exact, case-sensitive names. A custom drop-in texture gets no finish unless
            // its leaf name equals one of these.
            metal = smooth = 0f;
            switch (name)
            {
                case "carbon": metal = 0.75f; smooth = 0.82f; return true;    // carbon fibre
                case "brushed":
                case "diamond":
                case "metal3":
                case "plates14":
                case "mli":
                case "metalgrid":
                    metal = 0.75f; smooth = 0.82f; return true;               // sheet / tread
                case "tiles138": metal = 0.40f; smooth = 0.72f; return true;  // panel tiles
                case "tiles": case "tilesw": metal = 0.40f; smooth = 0.72f; return true;
                case "plates6": metal = 0.85f; smooth = 0.65f; return true;   // cast metal
                case "msheet": case "tactile1": case "tactile2": case "chip":
                    metal = 0.55f; smooth = HeatSmooth; return true;          // soft metal sheets
                case "heatd1": case "heatd2": case "heatd3": case "heatd4":
                case "heatd5": case "heatd6": case "heatd7": case "heatd8":
                    metal = 1f; smooth = HeatSmooth; return true;             // heated steel
            }
            return false;
        }
        void ArmDirtTint(int i)
        {
            // DirtRGB holds whole numbers, so the casts are exact: Rusty (148, 84, 51) gives
            // "tint#945433". Unlike ArmColour, the level follows the strength slider.
            lastArm = () => ArmDirtTint(i);
            brLevel = StrengthCode();
            brTex = "tint#" + string.Format("{0:X2}{1:X2}{2:X2}",
                (int)DirtRGB[i][0], (int)DirtRGB[i][1], (int)DirtRGB[i][2]);
            brPlace = CurRegion();
            Arm(3, DirtNames[i] + " tint" + (regWhole ? "" : " / region"));
        }
        void ArmCombo(Combo c)
        {
            ArmCombo(c, false);
        }
        void ArmCombo(Combo c, bool snapScale)
        {
            // Re-arming passes false, so a later region or strength change keeps the user's
            // current pattern size instead of snapping back to the combo's. Recipe combos leave
            // brComboStack empty because ApplyBrush places their layers itself. Stack combos are
            // re-placed at the current region and strength through RemapPlace.
            lastArm = () => ArmCombo(c, false);
            brIcon = null;
            brIconTint = Color.white;
            brCombo = c;
            // Only a positive saved scale replaces the slider value; clearing regScaleBuf makes
            // the slider's text show it.
            if (snapScale && c.scale > 0f)
            {   // saved combos bring their own pattern size
                regPatScale = c.scale;
                regScaleBuf = null;
            }
            brComboStack = string.IsNullOrEmpty(c.recipe) ? RemapPlace(c.stack, CurRegion(), StrengthCode()) : "";
            Arm(5, "Combo: " + c.name + (regWhole ? "" : " / region"));
        }
        string CurRegion()
        {
            // Token forms are "pick|<id>" for a pick, "whole" or "base" for whole-part mode, and
            // "g<axis>_<cut>_<fade>_<height>" for a region, each fraction as a rounded percentage.
            // Axis 2 with cut 0.4, fade 0 and height 1 gives "g2_40_00_100"; the "00" format pads
            // to two digits and lets 100 through.
            if (pickId != null) return "pick|" + pickId;     // explicit mesh pick
            if (regWhole)
            {
                // Both 2 and 0 map to "whole"; only 1 changes the token.
                if (regShineSpot == 2) return "whole";        // whole part
                if (regShineSpot == 1) return "base";         // whole-part scan on original shine
                return "whole";
            }
            int cut = Mathf.Clamp(Mathf.RoundToInt(regCut * 100f), 0, 100);
            int fade = Mathf.Clamp(Mathf.RoundToInt(regFade * 100f), 0, 100);
            int height = Mathf.Clamp(Mathf.RoundToInt(regHeight * 100f), 0, 100);
            return "g" + regAxis + "_" + cut.ToString("00") + "_" + fade.ToString("00") + "_" + height.ToString("00");
        }

        // returns true if anything (region/axis/cutoff) changed
        bool DrawRegion()
        {
            // The toolbar index is derived from state: Region when regWhole is false, otherwise
            // Whole unless a pick is active or pending. Choosing a tab clears any pick and sets
            // regShineSpot to 2 for Whole and 0 otherwise. Choosing Region also restores the
            // default cutoff, height and fade. The return value tells the tab to ReArm.
            bool changed = false;
            int tMode = !regWhole ? 1 : (!meshPick && pickId == null ? 0 : 2);
            int tm = GUILayout.Toolbar(tMode, new string[] { "Whole part", "Region", "Pick" });
            if (tm != tMode)
            {
                pickId = null; pickPart = null; meshPick = false;
                regShineSpot = (tm == 0) ? 2 : 0;
                regWhole = (tm != 1);
                if (tm == 1) { regCut = 0.4f; regHeight = 1f; regFade = 0f;
                    regCutBuf = regHeightBuf = regFadeBuf = null; }
                else if (tm == 2) meshPick = true;
                changed = true;
            }
            // Clears a pick while the toolbar shows another mode. For example, a pick made while
            // regWhole is false reads as Region here and is dropped.
            if (tm != 2 && (pickId != null || meshPick)) { pickId = null; pickPart = null; meshPick = false; changed = true; }
            if (tm == 1)
            {
                int nr = GUILayout.Toolbar(regAxis, new string[] { "Top", "Btm", "Front", "Back", "Left", "Right" });
                if (nr != regAxis) { regAxis = nr; changed = true; }
                // Each slider result is compared with the stored value, so only a real change
                // marks the region as changed.
                float nc = SliderNum("Cutoff", regCut, 0f, 1f, ref regCutBuf);
                if (nc != regCut) { regCut = nc; changed = true; }
                float nh = SliderNum("Height", regHeight, 0f, 1f, ref regHeightBuf);
                if (nh != regHeight) { regHeight = nh; changed = true; }
                float nf = SliderNum("Fade", regFade, 0f, 1f, ref regFadeBuf);
                if (nf != regFade) { regFade = nf; changed = true; }
            }
            else if (tm == 2)
            {
                if (pickId == null) Hint("Middle-click a coloured piece to select just that piece, then paint it.\nEach separate piece has its own colour. A part drawn as one piece can't be split.");
                else if (GUILayout.Button("Pick a different piece", GUILayout.Height(20f)))
                {
                    pickId = null; pickPart = null; meshPick = true; changed = true;
                }
            }
            if (tm != 0)
            {
                showOverlay = GUILayout.Toggle(showOverlay, "<b>Show preview</b>", toggleBold);
                if (showOverlay) Hint((ovLocked != null ? "Preview PINNED. " : "") +
                    "Right-click a part to pin/unpin the preview.");
            }
            return changed;
        }

        Part lastHovered;       // last part the cursor was over
        Part lastPaintedPart;  // latest part the painter touched, even if hover leaves it

        /// <summary>
        /// Chooses the target for the filter choice in this order: the pinned part, the last
        /// painted part, then the hovered part. A part counts as painted when its module reports
        /// Active.
        /// </summary>
        bool TargetPainted()
        {
            Part p = ovLocked;
            if (p == null) p = lastPaintedPart;
            if (p == null) p = Mouse.HoveredPart;
            if (p == null) return false;
            ModuleReforged m = p.Modules.GetModule<ModuleReforged>();
            return m != null && m.Active;
        }

        void DrawRegionTarget()
        {
            // Fixes the shine spot where only one choice makes sense: picks and region cuts always
            // paint "new", and a whole part with nothing painted yet uses "whole". The
            // New/Original/Whole row is offered only for an already painted whole part, and stays
            // hidden until "Extra filters" is opened.
            if (pickId != null || meshPick) { regShineSpot = 0; return; } // a pick is always 'new'
            if (!regWhole) { regShineSpot = 0; return; }    // a region cut is always 'new'
            if (!TargetPainted()) { regShineSpot = 2; return; } // nothing underneath yet
            string[] labels = new string[] { "New", "Original", "Whole" };
            if (GUILayout.Button("Extra filters  (" + labels[regShineSpot].ToLower() + ")",
                    GUILayout.Height(20f))) filtersOpen = !filtersOpen;
            if (filtersOpen)
            {
                regShineSpot = GUILayout.Toolbar(regShineSpot, labels);
                Hint("New = only paints over the new textures youve applied.  Original = only paints over the original texture, not the new ones.  Whole = the whole part.");
            }
        }
        // returns true if strength changed
        bool DrawStrength()
        {
            // The slider starts at 0.1, so StrengthCode never gets less than 0.1 from here. The
            // preset buttons clear the text buffer so the field shows the new value.
            bool changed = false;
            float v = SliderNum("Strength", regStrength, 0.1f, 1f, ref regStrBuf);
            if (v != regStrength) { regStrength = v; changed = true; }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Low", GUILayout.Height(20f))) { regStrength = 0.25f; regStrBuf = null; changed = true; }
            if (GUILayout.Button("Med", GUILayout.Height(20f))) { regStrength = 0.55f; regStrBuf = null; changed = true; }
            if (GUILayout.Button("Max", GUILayout.Height(20f))) { regStrength = 1.0f; regStrBuf = null; changed = true; }
            GUILayout.EndHorizontal();
            return changed;
        }

        // how big the pattern draws, 0.25x (tiny) .. 3x (huge); 1 = authored size
        bool DrawPatternSize()
        {
            // Range is 0.25 to 3; the reset button appears only while the size differs from 1.
            bool changed = false;
            float v = SliderNum("Pattern size", regPatScale, 0.25f, 3f, ref regScaleBuf);
            if (v != regPatScale) { regPatScale = v; changed = true; }
            if (regPatScale != 1f
                && GUILayout.Button("Reset pattern size", GUILayout.Height(18f)))
            {
                regPatScale = 1f;
                regScaleBuf = null;
                changed = true;
            }
            return changed;
        }

        // pattern strength on a 12..90 scale: 0.1 -> 12, 1.0 -> 90
        int StrengthCode()
        {
            // Maps strength 0.1..1 onto 12..90. For example 0.1 gives 12, 0.55 gives 51 and 1.0
            // gives 90.
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(12f, 90f, (regStrength - 0.1f) / 0.9f)), 12, 90);
        }
        // re-emit a placed stack with a new region + strength
        static string RemapPlace(string stack, string place, int lvl)
        {
            // Replaces the place and level of each "tex:place:lvl" layer. "soot:whole:90;x" with
            // "g1_40_00_100" and 51 gives "soot:g1_40_00_100:51;x". Layers with fewer than three
            // fields pass through, and a layer with more than three keeps only its first field.
            if (string.IsNullOrEmpty(stack)) return stack;
            string[] layers = stack.Split(';');
            for (int i = 0; i < layers.Length; i++)
            {
                string[] p = layers[i].Split(':');
                if (p.Length < 3) continue;   // other entries pass through untouched
                layers[i] = p[0] + ":" + place + ":" + lvl;
            }
            return string.Join(";", layers);
        }
        List<UndoEntry> Capture(List<Part> parts)
        {
            // Copies each part's module paint fields. Parts without the module are left out, so
            // the list can be shorter than parts.
            List<UndoEntry> l = new List<UndoEntry>(parts.Count);
            for (int i = 0; i < parts.Count; i++)
            {
                ModuleReforged m = parts[i] != null ? parts[i].Modules.GetModule<ModuleReforged>() : null;
                if (m == null) continue;
                l.Add(new UndoEntry {
                    part = parts[i],
                    fin = m.rdxFinish, m = m.rdxMetal, s = m.rdxSmooth,
                    col = m.rdxColored, r = m.rdxR, g = m.rdxG, b = m.rdxB,
                    stack = m.rdxStack, zones = m.rdxZones, region = m.rdxRegion,
                    spot = m.rdxShineSpot, scale = m.rdxScale });
            }
            return l;
        }
        void Snapshot(List<Part> parts)
        {
            // A new action clears the redo list, so redo only ever replays states undone since the
            // last paint.
            undoStack.Add(Capture(parts));
            while (undoStack.Count > UndoCap) undoStack.RemoveAt(0);
            redoStack.Clear();
        }
        static List<Part> PartsOf(List<UndoEntry> set)
        {
            List<Part> ps = new List<Part>(set.Count);
            for (int i = 0; i < set.Count; i++) if (set[i].part != null) ps.Add(set[i].part);
            return ps;
        }
        int RestoreSet(List<UndoEntry> set)
        {
            // Parts destroyed since the capture compare equal to null in Unity and are skipped, as
            // are parts without the module. The returned count is the number the message reports.
            int n = 0;
            for (int i = 0; i < set.Count; i++)
            {
                UndoEntry e = set[i];
                if (e.part == null) continue;
                ModuleReforged m = e.part.Modules.GetModule<ModuleReforged>();
                if (m == null) continue;
                m.RestoreState(e.fin, e.m, e.s, e.col, e.r, e.g, e.b, e.stack, e.zones, e.region, e.spot, e.scale);
                n++;
            }
            return n;
        }
        void UndoLast()
        {
            if (undoStack.Count == 0)
            {
                ScreenMessages.PostScreenMessage("Nothing to undo", 2.5f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            // Before restoring, the current state of the same parts is captured onto the redo
            // stack, so redo returns to exactly the state being undone.
            List<UndoEntry> cur = undoStack[undoStack.Count - 1];
            undoStack.RemoveAt(undoStack.Count - 1);
            redoStack.Add(Capture(PartsOf(cur)));
            ScreenMessages.PostScreenMessage("Undo (" + RestoreSet(cur) + " parts)",
                2.5f, ScreenMessageStyle.UPPER_CENTER);
        }
        void RedoLast()
        {
            if (redoStack.Count == 0)
            {
                ScreenMessages.PostScreenMessage("Nothing to redo", 2.5f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            // Mirror of UndoLast: the present state goes back onto the undo stack, trimmed to
            // UndoCap, before the redo state is restored.
            List<UndoEntry> nxt = redoStack[redoStack.Count - 1];
            redoStack.RemoveAt(redoStack.Count - 1);
            undoStack.Add(Capture(PartsOf(nxt)));
            while (undoStack.Count > UndoCap) undoStack.RemoveAt(0);
            ScreenMessages.PostScreenMessage("Redo (" + RestoreSet(nxt) + " parts)",
                2.5f, ScreenMessageStyle.UPPER_CENTER);
        }

        void ManageInputLock()
        {
            // The window lock is wanted while the window is shown and either the eyedropper is
            // active or the cursor is over the window. Input.mousePosition counts y from the
            // bottom while GUI rectangles count from the top, hence Screen.height minus y. The
            // lock is set again when eyedrop changes, because the eyedropper, editor and flight
            // cases use different control masks.
            bool want = show && (eyedrop ||
                win.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)));
            if (want && (!inputLocked || lockedEyedrop != eyedrop))
            {
                if (eyedrop)
                    InputLockManager.SetControlLock((ControlTypes)1152921504606846975L, LockId);
                else if (HighLogic.LoadedSceneIsEditor)
                    InputLockManager.SetControlLock((ControlTypes)688805380096L, LockId);
                else
                    InputLockManager.SetControlLock((ControlTypes)1024L, LockId);
                inputLocked = true;
                lockedEyedrop = eyedrop;
            }
            else if (!want && inputLocked)
            {
                InputLockManager.RemoveControlLock(LockId);
                inputLocked = false;
                lockedEyedrop = false;
            }
            // A second lock is held while region mode has its preview on and a part is hovered,
            // with one mask for the editor and another for flight.
            bool regWant = show && !regWhole && showOverlay &&
                Mouse.HoveredPart != null;
            if (regWant && !regLocked)
            {
                InputLockManager.SetControlLock(HighLogic.LoadedSceneIsEditor
                    ? (ControlTypes)68302864908288L : (ControlTypes)1152921504606845951L, RegLockId);
                regLocked = true;
            }
            else if (!regWant && regLocked)
            {
                InputLockManager.RemoveControlLock(RegLockId);
                regLocked = false;
            }
        }

        void OnGUI()
        {
            // When the window is hidden, both locks are released and nothing is drawn.
            if (!show)
            {
                if (inputLocked)
                {
                    InputLockManager.RemoveControlLock(LockId);
                    inputLocked = false;
                }
                if (regLocked)
                {
                    InputLockManager.RemoveControlLock(RegLockId);
                    regLocked = false;
                }
                return;
            }
            GUI.skin = HighLogic.Skin;
            // The styles are copied from the skin the first time the window draws, because GUI
            // state can only be read inside OnGUI. A null headerStyle marks that they have not
            // been built yet.
            if (headerStyle == null)
            {
                headerStyle = new GUIStyle(GUI.skin.label);
                headerStyle.fontStyle = FontStyle.Bold;
                headerStyle.normal.textColor = Color.white;
                hintStyle = new GUIStyle(GUI.skin.label);
                hintStyle.fontSize = 13;
                hintStyle.richText = true;
                builderLabel = new GUIStyle(GUI.skin.label);
                builderLabel.fontSize = 13;
                builderLabel.richText = true;
                brushStyle = new GUIStyle(GUI.skin.label);
                brushStyle.fontSize = 19;
                brushStyle.fontStyle = FontStyle.Bold;
                brushStyle.richText = true;
                brushStyle.wordWrap = true;
                brushStyle.normal.textColor = Color.white;
                pressStyle = new GUIStyle(GUI.skin.label);
                pressStyle.fontSize = 15;
                pressStyle.fontStyle = FontStyle.Bold;
                pressStyle.richText = true;
                toggleBold = new GUIStyle(GUI.skin.toggle);
                toggleBold.richText = true;
            }
            // switching tabs changes the content height; restart the window's
            // height so it re-fits instead of inheriting overall content size
            if (tab != lastWinTab && Event.current.type == EventType.Layout)
            {
                // Done only on the Layout event, so the layout and repaint passes of the same
                // frame see the same height.
                win.height = 0;
                lastWinTab = tab;
            }
            // The instance id serves as the window id, keeping it unique per painter.
            // ManageInputLock runs afterward, so it tests the rectangle that was just laid out.
            win = GUILayout.Window(GetInstanceID(), win, DrawWindow, "Reforged Redux v1.0.1",
                                   GUILayout.Width(360));
            ManageInputLock();
        }

        GUIStyle headerStyle, hintStyle, builderLabel, toggleBold, brushStyle, pressStyle;
        Texture2D brIcon;

        void Header(string t) { GUILayout.Space(3); GUILayout.Label(t, headerStyle); }

        static void Swatch(Color c)
        {
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                                              GUILayout.Width(28f), GUILayout.Height(28f));
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        float SliderNum(string label, float val, float min, float max, ref string buf)
        {
            // The text buffer survives between frames so partial typing is kept; it is rebuilt
            // only when null or when the slider moves. Typed text is parsed and clamped, and text
            // that won't parse falls back to the slider value. Typing "1.5" on a 0..1 slider
            // returns 1 while the field still reads "1.5".
            if (buf == null) buf = val.ToString("0.00");
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, builderLabel, GUILayout.Width(76f));
            float v = GUILayout.HorizontalSlider(val, min, max, GUILayout.Width(118f), GUILayout.Height(20f));
            if (v != val) buf = v.ToString("0.00");
            buf = GUILayout.TextField(buf, GUILayout.Width(48f));
            float n; float o = (float.TryParse(buf, out n)) ? Mathf.Clamp(n, min, max) : v;
            GUILayout.EndHorizontal();
            return o;
        }

        /// <summary>
        /// overlayApplied is set by P and cleared when the target changes. ovApplied is its value
        /// when the overlay was last built, so a change causes one rebuild from fill to outline.
        /// </summary>
        bool overlayApplied;
        bool ovApplied;
        bool buildingFinish, buildingColor;
        float bMetal = 0f, bSmooth = 0f;
        float pH, pS;
        /// <summary>
        /// Text buffers for the builder fields; null means the field is rebuilt from the current
        /// value.
        /// </summary>
        string bufMetal, bufShine, bufR, bufG, bufB, bufBright, hexBuf;
        Texture2D svTex, hueTex, markTex;
        bool eyedrop;
        /// <summary>
        /// meshPick is true while waiting for a middle-click. pickId and pickPart hold the result
        /// and latch both painting and the overlay to that piece.
        /// </summary>
        bool meshPick;
        string pickId;
        Part pickPart;

        // "Show text" on/off; the on-screen hints use the dimmed style
        void Hint(string s) { if (showHints) GUILayout.Label(s, hintStyle); }

        // ---- window ------------------------------------------------------
        void DrawWindow(int id)
        {
            // Draws, from top to bottom: the tabs, undo and redo, the tab body, the P hint with
            // the spot options, the armed-brush chip, the Show Text toggle and the mode buttons.
            // Only the top 24 pixels drag the window.
            GUILayout.BeginVertical();

            tab = GUILayout.Toolbar(tab, new string[] { "Finish", "Colour", "Metals", "Dirt", "Combo" });

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<---", GUILayout.Height(22f))) UndoLast();
            if (GUILayout.Button("--->", GUILayout.Height(22f))) RedoLast();
            GUILayout.EndHorizontal();
            GUILayout.Space(4);

            if (tab == 0) DrawFinishTab();
            else if (tab == 1) DrawColourTab();
            else if (tab == 2) DrawMetalsTab();
            else if (tab == 3) DrawDirtTab();
            else DrawComboTab();

            GUILayout.Space(6);
            if (mode == 0)
                GUILayout.Label("Press P to paint the WHOLE vessel.", pressStyle);
            else
            {
                GUILayout.Label("Press P to paint the hovered part.", pressStyle);
                includeChildren = GUILayout.Toggle(includeChildren, "<b>Include attached parts</b>", toggleBold);
                // Offered only in spot mode, since ApplyBrush adds symmetry counterparts only for
                // spot paints.
                paintSym = GUILayout.Toggle(paintSym, "<b>Symmetry paint</b>", toggleBold);
            }

            // armed chip: colour + brush name, always visible even on resized tabs
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            if (brIcon != null)
            {
                Rect r = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                    GUILayout.Width(40f), GUILayout.Height(40f));
                Color prev = GUI.color;
                GUI.color = brIconTint;
                GUI.DrawTexture(r, brIcon, ScaleMode.StretchToFill, true);
                GUI.color = prev;
            }
            GUILayout.Label(brushLabel, brushStyle);
            GUILayout.EndHorizontal();
            // the row under it changes with the tab
            if (tab == 0)
            {
                if (brushKind == 1 && brMetal >= 0f)
                    GUILayout.Label("Metal: " + brMetal.ToString("0.00") + "    Shine: " + brSmooth.ToString("0.00"), hintStyle);
            }
            else if (tab != 1)
                GUILayout.Label("Strength: " + regStrength.ToString("0.00"), hintStyle);
            GUILayout.Space(2);
            bool ht = GUILayout.Toggle(showHints, "Show Text");
            // The hint setting is stored in the presets file, so a change is saved at once.
            if (ht != showHints) { showHints = ht; SavePresets(); }
            GUILayout.Space(8);

            Color prevBg = GUI.backgroundColor;
            GUILayout.BeginHorizontal();
            // The active mode's button is tinted, and the previous background colour is restored
            // afterward so later controls keep the skin colour.
            GUI.backgroundColor = (mode == 0) ? new Color(0.9f, 0.25f, 0.25f) : prevBg;
            if (GUILayout.Button(mode == 0 ? "Whole vessel (ON)" : "Whole vessel", GUILayout.Height(22f)))
                mode = 0;
            GUI.backgroundColor = (mode == 1) ? new Color(0.25f, 0.7f, 0.35f) : prevBg;
            if (GUILayout.Button(mode == 1 ? "Spot brush (ON)" : "Spot brush", GUILayout.Height(22f)))
                mode = 1;
            GUI.backgroundColor = prevBg;
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            GUI.DragWindow(new Rect(0, 0, 10000, 24));
        }

        void DrawResetRow()
        {
            // Reset All snapshots first so a single undo restores every part it resets. Reset
            // brush clears lastArm, so region changes can't re-arm an earlier brush over it.
            GUILayout.Space(4);
            if (GUILayout.Button("Reset All to stock", GUILayout.Height(24f)))
            {
                Snapshot(GetParts());  // one undo press restores everything
                List<Part> parts = GetParts();
                int n = 0;
                for (int i = 0; i < parts.Count; i++)
                {
                    ModuleReforged m = parts[i].Modules.GetModule<ModuleReforged>();
                    if (m != null) { m.ClearAll(); n++; }
                }
                ScreenMessages.PostScreenMessage("Reset " + n + " parts to stock", 3f, ScreenMessageStyle.UPPER_CENTER);
            }
            if (GUILayout.Button("Reset brush to stock", GUILayout.Height(22f)))
            {
                brushKind = 6;
                brushLabel = "Reset to stock";
                lastArm = null;
            }
        }

        // ---- finishes + colours -------------------------------------------
        static readonly string[] FinNames = {
            "Matte", "SemiGloss", "Satin", "MetallicPaint", "BrushedMetal", "Chrome", "LightChrome" };
        static readonly string[] FinLabels = {
            "Matte", "Semi-Gloss", "Satin", "Metallic Paint", "Brushed Metal", "Chrome (Mirror)", "Light Chrome" };
        /// <summary>
        /// Pairs of metal and smoothness, in the same order as FinNames and FinLabels.
        /// </summary>
        static readonly float[][] FinVals = {
            new float[]{0.10f, 0f}, new float[]{0.15f, 0.55f},
            new float[]{0.40f, 0.72f}, new float[]{0.55f, HeatSmooth}, new float[]{0.85f, 0.65f},
            new float[]{0.9f, 1f}, new float[]{0.45f, 1f} };

        // cached by metal/shine
        static readonly Dictionary<int, Texture2D> shineIcons = new Dictionary<int, Texture2D>();
        static Texture2D ShineIcon(float metal, float smooth)
        {
            // The key packs the truncated hundredths of both values: metal 0.5 and shine 1 give 50
            // * 1000 + 100 = 50100. Values that agree to two decimals share one icon.
            int key = ((int)(metal * 100f)) * 1000 + (int)(smooth * 100f);
            Texture2D t;
            if (shineIcons.TryGetValue(key, out t)) return t;
            const int SZ = 26;
            t = new Texture2D(SZ, SZ, TextureFormat.RGBA32, false);
            Color[] px = new Color[SZ * SZ];
            // mirror the bake: metal adds in the body, smoothness sharpens the
            // highlight hard until a mirror bulb sits in the centre
            float body = Mathf.Lerp(0.62f, 0.38f, metal);
            float sharp = Mathf.Lerp(2f, 24f, smooth);
            float spec = Mathf.Lerp(0.15f, 1.0f, smooth);
            for (int y = 0; y < SZ; y++)
                for (int x = 0; x < SZ; x++)
                {
                    float nx = (x + 0.5f) / SZ * 2f - 1f;
                    float ny = (y + 0.5f) / SZ * 2f - 1f;
                    float d2 = nx * nx + ny * ny;
                    if (d2 > 1f) { px[y * SZ + x] = Color.clear; continue; }
                    float nz = Mathf.Sqrt(1f - d2);
                    float l = Mathf.Clamp01(nx * -0.4f + ny * 0.55f + nz * 0.73f); // fake env-map light
                    float sp = Mathf.Pow(l, sharp) * spec;
                    float v = body * (0.25f + 0.75f * l) + sp;
                    px[y * SZ + x] = new Color(Mathf.Clamp01(v), Mathf.Clamp01(v), Mathf.Clamp01(v), 1f);
                }
            t.SetPixels(px);
            t.Apply();
            shineIcons[key] = t;
            return t;
        }
        static void ShineSwatch(float metal, float smooth)
        {
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                GUILayout.Width(28f), GUILayout.Height(28f));
            GUI.DrawTexture(r, ShineIcon(metal, smooth), ScaleMode.StretchToFill, true);
        }

        static readonly string[] MetalNames = { "Gold", "Silver", "Steel", "Bronze", "Brass", "Platinum" };

        static readonly string[] HeatFiles = { "heatd1","heatd2","heatd3","heatd4","heatd5","heatd6","heatd7","heatd8" };
        static readonly string[] HeatNames = {
            "Temper", "Oxide Green", "Rose Heat", "Copper Fire",
            "Rainbow", "Overheated Blue", "Heat Mottle", "Ember" };
        /// <summary>
        /// Colours in 0..255, in the same order as MetalNames.
        /// </summary>
        static readonly float[][] MetalRGB = {
            new float[]{212,175,55}, new float[]{183,183,183}, new float[]{128,128,128},
            new float[]{191,149,99}, new float[]{250,230,150}, new float[]{213,208,200} };

        // metals + heat discolour - one spot-on-vessel control, 2 columns
        static void MetalSwatch(int i)
        {
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                GUILayout.Width(28f), GUILayout.Height(28f));
            GUI.DrawTexture(r, MetalIcon(new Color(MetalRGB[i][0] / 255f, MetalRGB[i][1] / 255f, MetalRGB[i][2] / 255f)), ScaleMode.StretchToFill, true);
        }
        static readonly Dictionary<int, Texture2D> metalIcons = new Dictionary<int, Texture2D>();
        static Texture2D MetalIcon(Color c)
        {
            // Packs the three 8-bit channels into one int, so each distinct colour builds its icon
            // only once.
            int key = ((int)(c.r * 255f)) << 16 | ((int)(c.g * 255f)) << 8 | ((int)(c.b * 255f));
            Texture2D t;
            if (metalIcons.TryGetValue(key, out t)) return t;
            const int SZ = 28;
            t = new Texture2D(SZ, SZ, TextureFormat.RGBA32, false);
            Color[] px = new Color[SZ * SZ];
            for (int y = 0; y < SZ; y++)
                for (int x = 0; x < SZ; x++)
                {
                    float fx = (x + 0.5f) / SZ * 2f - 1f;
                    float fy = (y + 0.5f) / SZ * 2f - 1f;
                    float d2 = fx * fx + fy * fy;
                    if (d2 > 1f) { px[y * SZ + x] = Color.clear; continue; }
                    float fz = Mathf.Sqrt(1f - d2);
                    float l = Mathf.Clamp01(fx * -0.4f + fy * 0.55f + fz * 0.73f);
                    float band = 0.55f + 0.6f * (fy * 0.5f + 0.5f);   // bright top, dim bottom
                    float spec = Mathf.Pow(l, 24f) * 0.95f;            // hot spot highlight
                    float k = (0.22f + 0.72f * l) * band;              // metal factor
                    px[y * SZ + x] = new Color(
                        Mathf.Clamp01(c.r * k + spec),
                        Mathf.Clamp01(c.g * k + spec),
                        Mathf.Clamp01(c.b * k + spec), 1f);
                }
            t.SetPixels(px); t.Apply();
            metalIcons[key] = t;
            return t;
        }
        static readonly Dictionary<int, Texture2D> heatIcons = new Dictionary<int, Texture2D>();
        static Color[] HeatPalette(int variant)
        {
            // Cases follow the order of HeatNames. Index 0, index 6 and any other value fall back
            // to TemperStops.
            switch (variant)
            {   // 0 TemperStops 1 GreenStops 2 RoseStops ... per HeatNames
                case 1: return GreenStops;
                case 2: return RoseStops;
                case 3: return CopperStops;
                case 4: return RainbowStops;   // temperature wheel
                case 5: return OverblueStops;  // red through to blue
                case 7: return WarmStops;
                default: return TemperStops;
            }
        }
        static Color Temper(float t, Color[] stops)
        {
            // Spreads t over the gaps between stops and blends the two stops on either side. With
            // 5 stops, t 0.6 becomes 2.4, blending stops 2 and 3 at 0.4. A t of 1 or more returns
            // the last stop.
            t = Mathf.Clamp01(t) * (stops.Length - 1);
            int i = (int)t;
            if (i >= stops.Length - 1) return stops[stops.Length - 1];
            return Color.Lerp(stops[i], stops[i + 1], t - i);
        }
        // same shape as mirror icon, heat colours + chrome gloss
        static Texture2D HeatIcon(int variant, bool linear)
        {
            // The key is variant * 2, plus 1 for linear, so each variant caches two icons.
            int key = variant * 2 + (linear ? 1 : 0);
            Texture2D cached;
            if (heatIcons.TryGetValue(key, out cached)) return cached;
            const int SZ = 28;
            Texture2D tex = new Texture2D(SZ, SZ, TextureFormat.RGBA32, false);
            // sphere mottle: a wave pattern across the sphere, shifted per variant
            Color[] px = new Color[SZ * SZ];
            float phase = variant * 0.9f;
            Color[] pal = HeatPalette(variant);
            for (int y = 0; y < SZ; y++)
                for (int x = 0; x < SZ; x++)
                {
                    float fx = (x + 0.5f) / SZ * 2f - 1f;
                    float fy = (y + 0.5f) / SZ * 2f - 1f;
                    float d2 = fx * fx + fy * fy;
                    if (d2 > 1f) { px[y * SZ + x] = Color.clear; continue; }
                    float fz = Mathf.Sqrt(1f-d2);
                    float l = Mathf.Clamp01(fx * -0.4f + fy * 0.55f + fz * 0.73f);
                    float t;
                    // In Linear, t runs from 1 at the bottom to 0 at the top. In Mixed, a sine of
                    // combined coordinates gives a mottled t, shifted per variant by phase.
                    if (linear) t = Mathf.Clamp01(1f - (fy * 0.5f + 0.5f));   // horizontal bands
                    else
                    {
                        t = 0.5f + 0.5f * Mathf.Sin((fx + phase) * 3.1f
                            + Mathf.Cos(fy * 2.6f + phase) * 1.7f + fz * 1.9f);
                        t = Mathf.Clamp01(t * 0.9f + fy * 0.08f + 0.05f);
                    }
                    Color c = Temper(t, pal) * (0.3f + 0.75f * l);   // shadowed belly
                    float spec = Mathf.Pow(l, 22f) * 0.85f;           // glossy bulb
                    px[y * SZ + x] = new Color(Mathf.Clamp01(c.r + spec), Mathf.Clamp01(c.g + spec), Mathf.Clamp01(c.b + spec), 1f);
                }
            tex.SetPixels(px);
            tex.Apply();
            heatIcons[key] = tex;
            return tex;
        }
        static void HeatSwatch(int i, bool linear)
        {
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                GUILayout.Width(28f), GUILayout.Height(28f));
            GUI.DrawTexture(r, HeatIcon(i, linear), ScaleMode.StretchToFill, true);
        }

        // ---- Finish tab -------------------------------------------------
        void DrawFinishTab()
        {
            // The Stock button arms a metal of -1. The region controls come after the builder, and
            // a region change re-arms the current brush.
            Header("Finishes");
            if (GUILayout.Button("Stock", GUILayout.Height(26f)))
                ArmFinish("Stock", -1f, 0f);
            for (int i = 0; i < FinNames.Length; i++)
            {
                GUILayout.BeginHorizontal();
                ShineSwatch(FinVals[i][0], FinVals[i][1]);
                if (GUILayout.Button(FinLabels[i], GUILayout.Height(28f))) ArmFinish(FinLabels[i], FinVals[i][0], FinVals[i][1]);
                GUILayout.EndHorizontal();
            }

            Header("My finishes");
            DrawUserPresets(userFinish, false);
            if (GUILayout.Button(buildingFinish ? "Close builder" : "Create finish preset +", GUILayout.Height(26f)))
                buildingFinish = !buildingFinish;
            if (buildingFinish) DrawFinishBuilder();
            if (DrawRegion()) ReArm();
            DrawRegionTarget();
            DrawResetRow();
        }

        void DrawFinishBuilder()
        {
            float m = SliderNum("Metal", bMetal, 0f, 1f, ref bufMetal);
            float s = SliderNum("Shine", bSmooth, 0f, 1f, ref bufShine);
            // Slider moves preview at once through SetFinish, on the hovered part or on every part
            // in whole-vessel mode.
            if (m != bMetal || s != bSmooth) { bMetal = m; bSmooth = s; PreviewFinishLive(); }
            newName = GUILayout.TextField(newName);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Apply")) ArmFinish("Custom finish", bMetal, bSmooth);
            if (GUILayout.Button("Save"))
            {
                Preset pr = new Preset(); pr.name = string.IsNullOrEmpty(newName) ? "My preset" : newName;
                pr.isColor = false; pr.metal = bMetal; pr.smooth = bSmooth;
                // Saving under an existing name replaces that preset.
                for (int i = userFinish.Count - 1; i >= 0; i--) if (userFinish[i].name == pr.name) userFinish.RemoveAt(i);
                userFinish.Add(pr); SavePresets();
            }
            if (GUILayout.Button("Reset"))
            { bMetal = 0f; bSmooth = 0f; bufMetal = bufShine = null; PreviewFinishLive(); }
            GUILayout.EndHorizontal();
            Hint(mode == 0 ? "Drag to preview on the whole vessel." : "Point at a part, drag to preview.");
        }
        void PreviewFinishLive()
        {
            List<Part> parts = (mode == 0) ? GetParts() : (lastHovered != null ? new List<Part>(new[] { lastHovered })
                : new List<Part>());
            for (int i = 0; i < parts.Count; i++)
            {
                ModuleReforged m = parts[i].Modules.GetModule<ModuleReforged>(0);
                if (m != null) m.SetFinish(bMetal, bSmooth);
            }
        }
        void DrawUserPresets(List<Preset> list, bool isColor)
        {
            // Deleting breaks out of the loop right after closing the row. This keeps the layout
            // groups balanced and avoids walking the shifted indices after the removal.
            for (int i = 0; i < list.Count; i++)
            {
                Preset pr = list[i];
                GUILayout.BeginHorizontal();
                if (isColor) Swatch(new Color(pr.r, pr.g, pr.b));
                if (GUILayout.Button(pr.name, GUILayout.Height(26f)))
                {
                    if (isColor) ArmColour(new Color(pr.r, pr.g, pr.b), pr.name);
                    else ArmFinish(pr.name, pr.metal, pr.smooth);
                }
                if (GUILayout.Button("X", GUILayout.Width(26f), GUILayout.Height(26f)))
                { list.RemoveAt(i); SavePresets(); GUILayout.EndHorizontal(); break; }
                GUILayout.EndHorizontal();
            }
        }

        void DrawKeepShiny()
        {
            // ApplyBrush copies this value onto each module's rdxKeepShiny at paint time, so the
            // toggle affects only later paints.
            uiKeepShiny = GUILayout.Toggle(uiKeepShiny, "<b>Keep shiny areas original</b>", toggleBold);
            if (uiKeepShiny) Hint("Shiny spots (windows/chrome) stay unpainted;\ncolour & dirt fill around them.");
        }
        // ---- Colour tab -----------------------------------------------------
        bool filtersOpen = false;     // the New/Original/Whole row is tucked away
        void DrawColourTab()
        {
            if (DrawRegion()) ReArm();
            DrawRegionTarget();
            DrawKeepShiny();
            Header("Colours");
            if (GUILayout.Button("Original (reset colour)", GUILayout.Height(24f)))
            {
                // In whole-vessel mode the reset happens at once, with its own snapshot. In spot
                // mode it arms brush 7 and clears lastArm.
                if (mode == 0)
                {
                    Snapshot(GetParts());
                    List<Part> parts = GetParts();
                    for (int i = 0; i < parts.Count; i++)
                    {
                        ModuleReforged m = parts[i].Modules.GetModule<ModuleReforged>(0);
                        if (m != null) m.ClearColourAndTints();
                    }
                }
                else
                {
                    brIcon = null;
                    brIconTint = Color.white;
                    Arm(7, "Original colour");
                    lastArm = null;
                }
            }
            colScroll = GUILayout.BeginScrollView(colScroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar,
                                            GUILayout.Height(200f));
            // Two colours per row; when the count is odd, the last row gets a spacer so it keeps
            // its width.
            for (int i = 0; i < palNames.Count; i += 2)
            {
                GUILayout.BeginHorizontal();
                for (int c = 0; c < 2; c++)
                {
                    int idx = i + c;
                    if (idx >= palNames.Count) { GUILayout.Space(ColWs); continue; }
                    GUILayout.BeginHorizontal(GUILayout.Width(ColWs));
                    Swatch(palCols[idx]);
                    if (GUILayout.Button(palNames[idx], GUILayout.Height(28f))) ArmColour(palCols[idx], palNames[idx]);
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            Header("My colours");
            DrawUserPresets(userColor, true);
            if (GUILayout.Button(buildingColor ? "Close builder" : "Create colour preset +", GUILayout.Height(26f)))
                buildingColor = !buildingColor;
            if (buildingColor) DrawColorBuilder();
            DrawResetRow();
        }
        Color BuilderColor()
        {
            // Multiplies the HSV colour by pBright and caps each channel at 3: pure red with
            // brightness 2 gives (2, 0, 0).
            Color c = Color.HSVToRGB(pH, pS, pV);
            return new Color(Mathf.Min(c.r * pBright, 3f), Mathf.Min(c.g * pBright, 3f), Mathf.Min(c.b * pBright, 3f));
        }
        void LoadPickerColour(Color c)
        {
            // Channels are clamped before the HSV split, and any channel above 1 sets the
            // brightness: (2, 1, 0.5) loads as the HSV of (1, 1, 0.5) with pBright 2. Clearing the
            // buffers and svHueKey makes every field and the square redraw.
            Color.RGBToHSV(new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)), out pH, out pS, out pV);
            pBright = Mathf.Max(1f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
            bufR = bufG = bufB = bufBright = hexBuf = null;
            svHueKey = -1;   // rebuild background at this hue
        }
        static string RgbToHex(Color c)
        {
            return string.Format("{0:X2}{1:X2}{2:X2}",
                (int)(Mathf.Clamp01(c.r) * 255f), (int)(Mathf.Clamp01(c.g) * 255f), (int)(Mathf.Clamp01(c.b) * 255f));
        }
        static bool TryHex(string s, out Color c)
        {
            // Accepts six hex digits with an optional leading '#'; "#FF8000" gives (1, 0.502, 0).
            // Invalid digits make Convert throw, and the method returns false with c left white.
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            s = s.TrimStart('#');
            if (s.Length != 6) return false;
            try
            {
                int r = Convert.ToInt32(s.Substring(0, 2), 16);
                int g = Convert.ToInt32(s.Substring(2, 2), 16);
                int b = Convert.ToInt32(s.Substring(4, 2), 16);
                c = new Color(r / 255f, g / 255f, b / 255f);
                return true;
            }
            catch { return false; }
        }
        void EnsurePickerTex()
        {
            // The hue strip is built once. The saturation/value square is redrawn only when the
            // hue, rounded to whole degrees, changes. Row 0 of a texture is drawn at the bottom,
            // so value rises upward, matching the marker in DrawColorBuilder.
            if (hueTex == null)
            {   // static rainbow strip, 120 x 12 colour ROWS
                const int W = 120, H = 12;
                hueTex = new Texture2D(W, H);
                Color[] c = new Color[W * H];
                for (int x = 0; x < W; x++)
                {
                    Color col = Color.HSVToRGB(x / (float)(W - 1), 1f, 1f);
                    for (int y = 0; y < H; y++) c[y * W + x] = col;
                }
                hueTex.SetPixels(c); hueTex.Apply();
            }
            if (markTex == null)
            { markTex = new Texture2D(1, 1); markTex.SetPixel(0, 0, Color.white); markTex.Apply(); }
            // saturation/brightness square for the current hue, 190 x 130
            int hk = Mathf.RoundToInt(pH * 360f);
            if (svTex == null || hk != svHueKey)
            {
                svHueKey = hk;
                const int W = 190, H = 130;
                if (svTex == null) svTex = new Texture2D(W, H);
                Color[] c = new Color[W * H];
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                        c[y * W + x] = Color.HSVToRGB(pH, x / (float)(W - 1), y / (float)(H - 1));
                svTex.SetPixels(c); svTex.Apply();
            }
        }
        /// <summary>
        /// Pushes the builder colour, including brightness above 1, straight onto the last hovered
        /// part or, in whole-vessel mode, onto every part.
        /// </summary>
        void PreviewColourLive()
        {
            List<Part> parts = (mode == 0) ? GetParts() : (lastHovered != null ? new List<Part>(new[] { lastHovered })
                : new List<Part>());
            Color c = BuilderColor();
            for (int i = 0; i < parts.Count; i++)
            {
                ModuleReforged m = parts[i].Modules.GetModule<ModuleReforged>(0);
                if (m != null) m.SetColour(c);
            }
        }
        void DrawColorBuilder()
        {
            // dirty collects changes from the square, the hue strip, the hex box, RGB and
            // brightness, and a single PreviewColourLive at the end pushes them. The hex box shows
            // the HSV colour without brightness. hexBuf keeps partial typing until the text
            // matches the live colour again.
            bool dirty = false;
            EnsurePickerTex();
            GUILayout.BeginHorizontal();
            Swatch(BuilderColor());
            if (GUILayout.Button(eyedrop ? "click!" : "pick", GUILayout.Width(48f)))
            { eyedrop = true; ScreenMessages.PostScreenMessage("Eyedropper: click anything on screen", 3f, ScreenMessageStyle.UPPER_CENTER); }
            GUILayout.Label("#", builderLabel, GUILayout.Width(14f));
            string liveHex = RgbToHex(Color.HSVToRGB(pH, pS, pV));
            string curHex = (hexBuf != null) ? hexBuf : liveHex;
            string newHex = GUILayout.TextField(curHex, GUILayout.Width(84f));
            if (newHex != curHex) { hexBuf = newHex; Color hc; if (TryHex(newHex, out hc)) { Color.RGBToHSV(hc, out pH, out pS, out pV); svHueKey = -1; dirty = true; } }
            else if (hexBuf != null && curHex == liveHex) hexBuf = null;
            GUILayout.EndHorizontal();

            const float PW = 330f, PH = 200f;
            Rect pr = GUILayoutUtility.GetRect(PW, PH, GUILayout.Width(PW), GUILayout.Height(PH));
            GUI.DrawTexture(pr, svTex);
            // The marker is centred at S across and at 1 - V down, because GUI y grows downward.
            Rect pm = new Rect(pr.x + pS * pr.width - 3, pr.y + (1f - pV) * pr.height - 3, 6, 6);
            GUI.DrawTexture(pm, markTex);
            // Use() consumes the event so the press doesn't also drag the window or reach other
            // controls.
            if ((Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag) && pr.Contains(Event.current.mousePosition))
            {
                pS = Mathf.Clamp01((Event.current.mousePosition.x - pr.x) / pr.width);
                pV = Mathf.Clamp01(1f - (Event.current.mousePosition.y - pr.y) / pr.height);
                bufR = bufG = bufB = hexBuf = null;
                dirty = true; Event.current.Use();
            }
            GUILayout.Space(4);
            const float HW = 330f, HH = 18f;
            Rect hr = GUILayoutUtility.GetRect(HW, HH, GUILayout.Width(HW), GUILayout.Height(HH));
            GUI.DrawTexture(hr, hueTex);
            Rect hm = new Rect(hr.x + pH * hr.width - 1, hr.y, 3, hr.height);
            GUI.DrawTexture(hm, markTex);
            if ((Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag) && hr.Contains(Event.current.mousePosition))
            { pH = Mathf.Clamp01((Event.current.mousePosition.x - hr.x) / hr.width); svHueKey = -1; bufR = bufG = bufB = hexBuf = null; dirty = true; Event.current.Use(); }

            Color cur = Color.HSVToRGB(pH, pS, pV);
            float r = SliderNum("R", cur.r * 255f, 0f, 255f, ref bufR);
            float g = SliderNum("G", cur.g * 255f, 0f, 255f, ref bufG);
            float b = SliderNum("B", cur.b * 255f, 0f, 255f, ref bufB);
            // The rounded comparison keeps float round-off in the HSV-to-RGB round trip from
            // counting as an edit every frame.
            if (Mathf.RoundToInt(r) != Mathf.RoundToInt(cur.r * 255f) || Mathf.RoundToInt(g) != Mathf.RoundToInt(cur.g * 255f) || Mathf.RoundToInt(b) != Mathf.RoundToInt(cur.b * 255f))
            { Color.RGBToHSV(new Color(r / 255f, g / 255f, b / 255f), out pH, out pS, out pV); hexBuf = null; svHueKey = -1; dirty = true; }
            float br = SliderNum("Brightness", pBright, 0f, 3f, ref bufBright);
            if (br != pBright) { pBright = br; dirty = true; }
            if (dirty) PreviewColourLive();
            newName = GUILayout.TextField(newName);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Apply")) ArmColour(BuilderColor(), "Custom colour");
            if (GUILayout.Button("Save"))
            {
                Preset preset = new Preset(); preset.name = string.IsNullOrEmpty(newName) ? "My preset" : newName;
                preset.isColor = true; Color c = BuilderColor(); preset.r = c.r; preset.g = c.g; preset.b = c.b;
                for (int i = userColor.Count - 1; i >= 0; i--) if (userColor[i].name == preset.name) userColor.RemoveAt(i);
                userColor.Add(preset); SavePresets();
            }
            if (GUILayout.Button("Reset"))
            {
                pH = 0f; pS = 0f; pV = 1f; pBright = 1f;
                bufR = bufG = bufB = bufBright = hexBuf = null;
                svHueKey = -1;
                PreviewColourLive();
            }
            GUILayout.EndHorizontal();
            Hint("Brightness above 1 pushes past the texture.");
        }

        System.Collections.IEnumerator SamplePixel(Vector3 mousePos)
        {
            // Waits for the end of the frame so ReadPixels reads the finished screen. Screen
            // pixels count from the bottom-left, like Input.mousePosition, so no flip is needed.
            yield return new WaitForEndOfFrame();
            try
            {
                Texture2D t = new Texture2D(1, 1, TextureFormat.RGB24, false);
                t.ReadPixels(new Rect(mousePos.x, mousePos.y, 1, 1), 0, 0);
                t.Apply(false, false);
                // y of the click counts from the bottom
                Color c = t.GetPixel(0, 0);
                UnityEngine.Object.Destroy(t);
                LoadPickerColour(c);
                ScreenMessages.PostScreenMessage("Picked #" + RgbToHex(c), 3f, ScreenMessageStyle.UPPER_CENTER);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ReforgedRedux] eyedropper failed: " + e.Message);
            }
        }

        // ---- Metals tab -----------------------------------------------
        void DrawMetalsTab()
        {
            // Metal buttons arm through ArmMetal. Changes to the heat variant, strength or pattern
            // size re-arm, so an armed heat layer picks them up. This pattern size is the same
            // regPatScale used on the Dirt and Combo tabs.
            Header("Metals");
            Hint("Full metal finish + colour in one click.");
            if (DrawRegion()) ReArm();
            DrawKeepShiny();
            for (int i = 0; i < MetalNames.Length; i += 2)
            {
                GUILayout.BeginHorizontal();
                for (int c = 0; c < 2; c++)
                {
                    int idx = i + c;
                    if (idx >= MetalNames.Length) { GUILayout.Space(ColW); continue; }
                    GUILayout.BeginHorizontal(GUILayout.Width(ColW));
                    MetalSwatch(idx);
                    if (GUILayout.Button(MetalNames[idx], GUILayout.Height(28f))) ArmMetal(idx);
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndHorizontal();
            }

            Header("Heat Discoloration");
            Hint("Real temper colours plus a polished finish.");
            int hv = GUILayout.Toolbar(heatVariant, new string[] { "Mixed", "Linear" });
            if (hv != heatVariant) { heatVariant = hv; ReArm(); }
            if (DrawStrength()) ReArm();
            float hs = SliderNum("Pattern size", regPatScale, 0.25f, 3f, ref regScaleBuf);
            if (hs != regPatScale) { regPatScale = hs; ReArm(); }
            for (int i = 0; i < HeatNames.Length; i += 2)
            {
                GUILayout.BeginHorizontal();
                for (int c = 0; c < 2; c++)
                {
                    int idx = i + c;
                    if (idx >= HeatNames.Length) { GUILayout.Space(ColW); continue; }
                    GUILayout.BeginHorizontal(GUILayout.Width(ColW));
                    HeatSwatch(idx, heatVariant == 1);
                    if (GUILayout.Button(HeatNames[idx], GUILayout.Height(28f)))
                        ArmHeatDiscolor(idx);
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndHorizontal();
            }

            DrawResetRow();
        }

        /// <summary>
        /// Tint colours in the order of DirtNames; ArmDirtTint turns them into tint codes.
        /// </summary>
        static string[] DirtNames = { "Dusty", "Dirty", "Muddy", "Rusty",
                                      "Oily", "Scorched", "Burned", "Worn Metal" };
        static float[][] DirtRGB = {
            new float[]{209,199,179}, new float[]{148,128,102}, new float[]{115,94,71},
            new float[]{148,84,51}, new float[]{89,87,82}, new float[]{77,66,59},
            new float[]{41,38,36}, new float[]{158,158,153} };

        // ---- Dirt tab ----------------------------------------------------
        // weathering pool: texture files and their labels
        static readonly List<string> WeatherFiles = new List<string>(new[] {
            "soot","burn","scorch","grime","peel","scratch","grunge","mli",
            "grain","tiles","tilesw","diamond","brushed","fabric","paving1","paving2",
            "tiles138","metal3","plates6","plates14","ornament","tactile1","tactile2",
            "walkway1","walkway2","chip","chipc","concrete3","leather","carpet",
            "net","styro","paving3","paving4","ornament2","roadlines",
            "roadlines2","roadlines3","leak","blockwall","facade","cladding",
            "intiles","planksb","msheet","carbon",
            "heatd1","heatd2","heatd3","heatd4","heatd5","heatd6","heatd7","heatd8",
            "camo1","camo10","camo13","camo26","camo54","camo22","camo44","camo55",
            "ventsteel","hessian","wornsteel","metalgrid","grimymetal" });
        /// <summary>
        /// Must stay index-aligned with WeatherFiles. ArmWeather and DrawDirtTab index both lists
        /// with the same i, and EnsureCustomScan appends to both together.
        /// </summary>
        static readonly List<string> WeatherLabels = new List<string>(new[] {
            "Soot smudge", "Burn", "Scorch", "Grime", "Rust", "Scratches", "Grunge",
            "MLI foil", "Grainy metal", "Heat tiles", "Heat tiles W", "Diamond plate",
            "Brushed steel", "Blanket", "Paving A", "Paving B",
            "Panel tiles", "Cast metal", "Plates B", "Thermal Foil",
            "Ornament", "Tactile A", "Tactile B", "Walkway A", "Walkway B",
            "Motherboard", "Motherboard (colour)", "Concrete C", "Leather",
            "Carpet", "Net", "Styrofoam", "Paving C", "Paving D", "Ornament B", "Yellow Lines", "Yellow Lines B",
            "Yellow Lines C", "Paint Peel", "Block Wall", "Tile Facade", "Cladding",
            "Interior Tiles", "Planks B", "Foil Sheet", "Carbon Fiber",
            "Temper", "Oxide Green", "Rose Heat", "Copper Fire",
            "Rainbow", "Overheated Blue", "Heat Mottle", "Ember",
            "Camo Tiger Olive", "Camo Naval Green", "Camo Forest Fleck",
            "Camo Urban Red", "Camo Tiger Grey", "Camo Winter Blue",
            "Camo Desert Digital", "Camo Woodland DPM",
            "Vented Steel", "Hessian", "Worn Steel", "Metal Grid", "Grimy Metal" });

        /// <summary>
        /// Static, so all painters share them; LoadPresets fills them.
        /// </summary>
        static readonly List<Preset> userFinish = new List<Preset>();
        static readonly List<Preset> userColor = new List<Preset>();
        static readonly List<Combo> userCombo = new List<Combo>();

        /// <summary>
        /// Pins are stored by texture file name. They start as the defaults until LoadPresets
        /// replaces them.
        /// </summary>
        static readonly List<string> pinned = new List<string>(DefaultPins);
        static bool presetsLoaded;

        void DrawDirtTab()
        {
            // Custom textures are scanned the first time this tab draws.
            EnsureCustomScan();
            Header("Weathering");
            if (DrawStrength()) ReArm();
            if (DrawPatternSize()) ReArm();
            if (DrawRegion()) ReArm();
            DrawKeepShiny();
            if (pinned.Count > 0)
            {
                GUILayout.Label("<b>Favorites</b>", builderLabel);
                for (int i = 0; i < pinned.Count; i += 2)
                {
                    GUILayout.BeginHorizontal();
                    for (int c = 0; c < 2; c++)
                    {
                        int k = i + c;
                        if (k >= pinned.Count) { GUILayout.Space(ColW); continue; }
                        // A pin whose file is not in WeatherFiles leaves an empty cell instead of
                        // shifting the grid.
                        int idx = WeatherFiles.IndexOf(pinned[k]);
                        if (idx < 0) { GUILayout.Space(ColW); continue; }
                        if (GUILayout.Button(WeatherLabels[idx], GUILayout.Width(ColW), GUILayout.Height(26f)))
                            ArmWeather(idx);
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(4);
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search:", hintStyle, GUILayout.Width(48f));
            dirtSearch = GUILayout.TextField(dirtSearch, GUILayout.Height(20f));
            if (dirtSearch.Length > 0 && GUILayout.Button("x", GUILayout.Width(22f), GUILayout.Height(20f))) dirtSearch = "";
            GUILayout.EndHorizontal();
            GUILayout.Label("All patterns (tick = pin a favorite):", hintStyle);

            dirtScroll = GUILayout.BeginScrollView(dirtScroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(210f));
            string filt = dirtSearch.ToLowerInvariant();
            for (int i = 0; i < WeatherLabels.Count; i++)
            {
                // Case-insensitive substring match on the label, not on the file name.
                if (filt.Length > 0 && WeatherLabels[i].ToLowerInvariant().IndexOf(filt) < 0) continue;
                GUILayout.BeginHorizontal();
                bool wasPinned = pinned.Contains(WeatherFiles[i]);
                bool isPinned = GUILayout.Toggle(wasPinned, "", GUILayout.Width(20f));
                if (isPinned != wasPinned)
                {
                    if (isPinned) pinned.Add(WeatherFiles[i]); else pinned.Remove(WeatherFiles[i]);
                    SavePresets();
                }
                if (GUILayout.Button(WeatherLabels[i], GUILayout.Height(26f))) ArmWeather(i);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            if (GUILayout.Button("Clean weathering off", GUILayout.Height(24f))) ArmWeather(-1);
            Hint("Effects stack. Colourless textures take any\ntint below or a colour from the Colour tab.");

            // tinted worn looks
            GUILayout.Space(4);
            Header("Tinted worn looks");
            for (int i = 0; i < DirtNames.Length; i += 2)
            {
                GUILayout.BeginHorizontal();
                for (int c = 0; c < 2; c++)
                {
                    int idx = i + c;
                    if (idx >= DirtNames.Length) { GUILayout.Space(ColW); continue; }
                    GUILayout.BeginHorizontal(GUILayout.Width(ColW));
                    Swatch(new Color(DirtRGB[idx][0] / 255f, DirtRGB[idx][1] / 255f, DirtRGB[idx][2] / 255f));
                    if (GUILayout.Button(DirtNames[idx], GUILayout.Height(28f))) ArmDirtTint(idx);
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndHorizontal();
            }

            DrawResetRow();
        }

        void DrawComboTab()
        {
            // Region, strength and size controls re-arm the current combo so its layers follow
            // them. Arming from the list passes snapScale true, which moves the size slider to the
            // combo's saved size.
            Header("Saved combos");
            Hint("Set a part up on the other tabs, then save it here.");

            if (DrawRegion()) ReArm();
            DrawRegionTarget();
            DrawKeepShiny();
            if (DrawStrength()) ReArm();
            if (DrawPatternSize()) ReArm();

            if (userCombo.Count == 0) GUILayout.Label("No saved combos yet.", hintStyle);
            for (int i = 0; i < userCombo.Count; i++)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(userCombo[i].name, GUILayout.Height(26f))) ArmCombo(userCombo[i], true);
                if (GUILayout.Button("X", GUILayout.Width(26f), GUILayout.Height(26f)))
                { userCombo.RemoveAt(i); SavePresets(); GUILayout.EndHorizontal(); break; }
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(6);
            Header("Save a new combo");
            comboName = GUILayout.TextField(comboName);
            if (GUILayout.Button("Save hovered part's combo +", GUILayout.Height(26f))) SaveComboFromHovered();
            Hint("Point at a painted part first, then click.");
            DrawResetRow();
        }

        // recipe only: drop every "tex:place:lvl" down to "tex"
        static string StripToRecipe(string stack)
        {
            // Keeps only the texture name of each layer: "soot:whole:90;burn:g1_40_00_100:51"
            // gives "soot;burn". Empty names are dropped.
            if (string.IsNullOrEmpty(stack)) return "";
            string[] layers = stack.Split(';');
            List<string> names = new List<string>();
            for (int i = 0; i < layers.Length; i++)
            {
                int colon = layers[i].IndexOf(':');
                string n = colon > 0 ? layers[i].Substring(0, colon) : layers[i];
                if (!string.IsNullOrEmpty(n)) names.Add(n);
            }
            return string.Join(";", names.ToArray());
        }

        void SaveComboFromHovered()
        {
            // Reads lastHovered, because by the time the button is clicked the cursor is over the
            // window. The combo records the module's recipe, finish, colour and scale, and a combo
            // with the same name is replaced.
            ModuleReforged m = lastHovered != null ? lastHovered.Modules.GetModule<ModuleReforged>(0) : null;
            if (m == null || !m.Active)
            {
                ScreenMessages.PostScreenMessage("Point at a painted part first", 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            Combo c = new Combo();
            c.name = string.IsNullOrEmpty(comboName) ? "My combo" : comboName;
            c.recipe = m.ComboRecipe();
            float cm, cs; c.hasFinish = m.ComboFinish(out cm, out cs); c.metal = cm; c.smooth = cs;
            float cr, cg, cb; c.hasColor = m.ComboColor(out cr, out cg, out cb); c.r = cr; c.g = cg; c.b = cb;
            c.scale = m.rdxScale;
            for (int i = userCombo.Count - 1; i >= 0; i--) if (userCombo[i].name == c.name) userCombo.RemoveAt(i);
            userCombo.Add(c);
            SavePresets();
            comboName = "";
            GUIUtility.keyboardControl = 0;   // stop the name box re-typing on the saved part
            ScreenMessages.PostScreenMessage("Saved combo: " + c.name, 3f, ScreenMessageStyle.UPPER_CENTER);
        }

        static string PresetsPath()
        {
            return KSPUtil.ApplicationRootPath + "GameData/ReforgedRedux/PluginData/Presets.cfg";
        }

        // if the user's file has none, offer recipe-only examples
        static void AddDefaultFinish()
        {
            // Adds one example finish only when there are no finish presets.
            if (userFinish.Count > 0) return;
            Preset f = new Preset();
            f.name = "VALVILOR's most used";
            f.isColor = false;
            f.metal = 0.75f;
            f.smooth = 0.82f;
            userFinish.Add(f);
        }

        static void AddDefaultCombos()
        {
            AddDefaultFinish();
            // The example combos are recipe-only, with no finish or colour, and are added only
            // when the combo list is empty.
            if (userCombo.Count > 0) return;
            userCombo.Add(new Combo { name = "VALVILOR's Soot Marks", recipe = "grunge;soot;leak" });
            userCombo.Add(new Combo { name = "VALVILOR's Reentry Burn", recipe = "grimymetal;burn;scorch;leak;soot" });
        }

        /// <summary>
        /// A missing or unreadable file gives the examples. A readable file replaces the lists
        /// wholesale, default pins included. Combos from older files without a "recipe" value are
        /// rebuilt from their "stack" through StripToRecipe. A combo is kept only if it has a name
        /// and a recipe, finish or colour; a preset needs a name. An exception is logged and leaves
        /// whatever had been read so far.
        /// </summary>
        static void LoadPresets()
        {
            try
            {
                string path = PresetsPath();
                if (!System.IO.File.Exists(path)) { AddDefaultCombos(); return; }
                ConfigNode root = ConfigNode.Load(path);
                if (root == null) { AddDefaultCombos(); return; }
                string st = root.GetValue("showText");
                // Any value other than "False" turns hints on; SavePresets writes the bool as True
                // or False.
                if (st != null) showHints = (st != "False");
                userFinish.Clear(); userColor.Clear(); userCombo.Clear(); pinned.Clear();
                ConfigNode[] cn = root.GetNodes("REDUX_COMBO");
                for (int i = 0; i < cn.Length; i++)
                {
                    Combo c = new Combo();
                    c.name = cn[i].GetValue("name");
                    c.recipe = cn[i].GetValue("recipe");
                    if (string.IsNullOrEmpty(c.recipe)) c.recipe = StripToRecipe(cn[i].GetValue("stack"));  // old files
                    c.scale = 1f;
                    float cs;
                    // A missing, unparsable or non-positive scale keeps 1.
                    if (float.TryParse(cn[i].GetValue("scale"), out cs) && cs > 0f) c.scale = cs;
                    c.hasFinish = (cn[i].GetValue("hasFinish") == "True");
                    float.TryParse(cn[i].GetValue("metal"), out c.metal);
                    float.TryParse(cn[i].GetValue("smooth"), out c.smooth);
                    c.hasColor = (cn[i].GetValue("hasColor") == "True");
                    float.TryParse(cn[i].GetValue("r"), out c.r);
                    float.TryParse(cn[i].GetValue("g"), out c.g);
                    float.TryParse(cn[i].GetValue("b"), out c.b);
                    if (!string.IsNullOrEmpty(c.name) &&
                        (!string.IsNullOrEmpty(c.recipe) || c.hasFinish || c.hasColor)) userCombo.Add(c);
                }
                ConfigNode[] presetNodes = root.GetNodes("REDUX_PRESET");
                for (int i = 0; i < presetNodes.Length; i++)
                {
                    Preset pr = new Preset();
                    pr.name = presetNodes[i].GetValue("name");
                    pr.isColor = (presetNodes[i].GetValue("type") == "color");
                    float.TryParse(presetNodes[i].GetValue("metal"), out pr.metal);
                    float.TryParse(presetNodes[i].GetValue("smooth"), out pr.smooth);
                    float.TryParse(presetNodes[i].GetValue("r"), out pr.r);
                    float.TryParse(presetNodes[i].GetValue("g"), out pr.g);
                    float.TryParse(presetNodes[i].GetValue("b"), out pr.b);
                    if (string.IsNullOrEmpty(pr.name)) continue;
                    if (pr.isColor) userColor.Add(pr); else userFinish.Add(pr);
                }
                // A file without combo nodes gets the example combos, after the saved presets, so
                // the example finish is added only when no finish was loaded.
                if (cn.Length == 0) AddDefaultCombos();
                AddDefaultFinish();
                ConfigNode[] pn = root.GetNodes("REDUX_PIN");
                for (int i = 0; i < pn.Length; i++)
                {
                    string n = pn[i].GetValue("name");
                    if (!string.IsNullOrEmpty(n) && !pinned.Contains(n)) pinned.Add(n);
                }
                // A file with no pins falls back to the defaults, so unpinning everything brings
                // the defaults back on the next load.
                if (pn.Length == 0) pinned.AddRange(DefaultPins);
            }
            catch (Exception e) { Debug.LogError("[ReforgedRedux] load presets failed: " + e.Message); }
        }

        static void SavePresets()
        {
            // Writes the whole file from the in-memory lists on every call and creates the folder
            // if it is missing. The finish and colour flags are written only when true, and
            // LoadPresets reads an absent flag as false.
            try
            {
                ConfigNode root = new ConfigNode();
                for (int i = 0; i < userFinish.Count; i++) AddPresetNode(root, userFinish[i]);
                for (int i = 0; i < userColor.Count; i++) AddPresetNode(root, userColor[i]);
                for (int i = 0; i < userCombo.Count; i++)
                {
                    ConfigNode n = root.AddNode("REDUX_COMBO");
                    n.AddValue("name", userCombo[i].name);
                    n.AddValue("recipe", userCombo[i].recipe);
                    n.AddValue("scale", userCombo[i].scale);
                    if (userCombo[i].hasFinish)
                    {
                        n.AddValue("hasFinish", "True");
                        n.AddValue("metal", userCombo[i].metal);
                        n.AddValue("smooth", userCombo[i].smooth);
                    }
                    if (userCombo[i].hasColor)
                    {
                        n.AddValue("hasColor", "True");
                        n.AddValue("r", userCombo[i].r);
                        n.AddValue("g", userCombo[i].g);
                        n.AddValue("b", userCombo[i].b);
                    }
                }
                for (int i = 0; i < pinned.Count; i++) root.AddNode("REDUX_PIN").AddValue("name", pinned[i]);
                root.AddValue("showText", showHints);
                string path = PresetsPath();
                string dir = System.IO.Path.GetDirectoryName(path);
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                root.Save(path);
            }
            catch (Exception e) { Debug.LogError("[ReforgedRedux] save presets failed: " + e.Message); }
        }

        static void AddPresetNode(ConfigNode root, Preset pr)
        {
            ConfigNode n = root.AddNode("REDUX_PRESET");
            n.AddValue("name", pr.name);
            n.AddValue("type", pr.isColor ? "color" : "finish");
            n.AddValue("metal", pr.metal);
            n.AddValue("smooth", pr.smooth);
            n.AddValue("r", pr.r);
            n.AddValue("g", pr.g);
            n.AddValue("b", pr.b);
        }

        /// <summary>
        /// One saved finish or colour. isColor decides which values matter and which list the
        /// preset loads into.
        /// </summary>
        class Preset
        {
            public string name;
            public bool isColor;
            public float metal, smooth;
            public float r, g, b;
        }

        /// <summary>
        /// recipe holds bare texture names that ApplyComboLayers lays down at paint time. stack
        /// holds placed "tex:place:lvl" layers and is used when recipe is empty.
        /// </summary>
        class Combo
        {
            public string name;
            public bool hasFinish;
            public float metal, smooth;
            public bool hasColor;
            public float r, g, b;
            public string stack = "";
            public string recipe = "";
            public float scale = 1f;
        }

        /// <summary>
        /// One part's paint fields, filled by Capture and passed back to RestoreState in the same
        /// order.
        /// </summary>
        class UndoEntry
        {
            public Part part;
            public bool fin;
            public float m, s;
            public bool col;
            public float r, g, b;
            public string stack, zones, region;
            public int spot;
            public float scale;
        }
    }
}
