/*
 * Holds the painter window's brush, region and overlay state and its undo and redo stacks, and
 * keeps user presets, combos, pins, settings, ignored parts and key binds in one config file.
 * LoadPresets reads that file into static lists and settings, clamps numeric values into ranges
 * and seeds defaults when the file or a section is missing. SavePresets writes the same keys back,
 * so a key added to one side needs the same key on the other. SaveComboFromHovered turns the
 * hovered painted part into a combo and saves it at once. Load and save errors are logged and go
 * no further.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ReforgedRedux
{
    // In-game finish & colour painter
    public partial class ReforgedPainter : MonoBehaviour
    {
        private string brushLabel = "(none yet)";
        private Color brColor = Color.white;
        private int brLevel = 1;
        private string brTex = "soot";
        private string brPlace = "whole";
        private float brScale = 1f;

        private int mode = 1;

        private Rect win = new Rect(300f, 100f, 360f, 520f);
        private bool regWhole = true;   // true = paint whole part
        private int regAxis = 1;
        private int regShineSpot = 0;
        private float regCut = 0.4f;
        private float regHeight = 1f;
        private float regFade = 0f;
        private float regStrength = 1f;
        private float regPatScale = 1f;
        private string dirtSearch = "";            // filter box for the weathering list
        private bool showOverlay = true;
        private Rect setWin = new Rect(0f, 0f, 320f, 10f); // the Redux Settings window
        private int capturing = -1;                // which bind is waiting for a key
        private long cacheBytes = -1;              // on disk cache size for the UI readout
        private Color brIconTint = Color.white;
        private string comboName = "My combo";
        private string newName = "My preset";
        private float pV = 1f;
        private float pBright = 1f;
        private int svHueKey = -1;

        /// <summary>
        /// Each undo step is a list of entries, so a single undo can restore several parts
        /// together.
        /// </summary>
        private readonly List<List<UndoEntry>> undoStack = new List<List<UndoEntry>>();
        private readonly List<List<UndoEntry>> redoStack = new List<List<UndoEntry>>();
        private readonly List<Mesh> ovMeshes = new List<Mesh>();
        private readonly List<Transform> ovTrs = new List<Transform>();
        private string ovToken = "~";
        private float ovStr = -1f;
        private int ovCount = -1;
        private int craftCutFrame = -1;
        private float gridW = 360f;
        private bool uiKeepShiny = true;
        private Color colPrevCol = Color.white;

        /// <summary>
        /// One class serves both preset kinds: isColor decides whether metal and smooth or r, g and
        /// b matter. AddPresetNode still writes all five numbers, and LoadPresets uses the "type"
        /// value to sort each preset into userColor or userFinish.
        /// </summary>
        private class Preset
        {
            public string name;
            public bool isColor;
            public float metal, smooth;
            public float r, g, b;
        }

        /// <summary>
        /// The hasFinish and hasColor flags decide whether SavePresets writes metal and smooth or
        /// r, g and b. When a value is left out, loading reads it back as 0.
        /// </summary>
        [Serializable]
        private class Combo
        {
            public string name;
            public bool hasFinish;
            public float metal, smooth;
            public bool hasColor;
            public float r, g, b;
            public string stack = ""; // old format, still readable
            public string recipe = ""; // the saved zones, joined by ;
            public float scale = 1f;
        }

        /// <summary>
        /// The constructor sets both key and defKey to the default, so the default stays available
        /// after the player rebinds. Binds are stored under "key_" plus id through BindSave and
        /// BindLoad.
        /// </summary>
        private class KeyBind
        {
            public string id;
            public KeyCode key;
            public KeyCode defKey;
            public bool ctrl, shift, alt;
            public KeyBind(string id, KeyCode def) { this.id = id; key = def; defKey = def; }
        }

        /// <summary>
        /// Stores one part's paint fields, including finish, colour, zones, region, scale and
        /// detail settings, as one item in an undo or redo step.
        /// </summary>
        private class UndoEntry
        {
            public Part part;
            public bool fin;
            public float m, s;
            public bool col;
            public float r, g, b;
            public string stack;
            public string zones;
            public string region;
            public int spot;
            public float scale;
            public bool keepShiny;
            public int cmode;
            public float pdet;
            public bool tdet;
        }

        /// <summary>
        /// SavePresets creates the folder of this path when it is missing. LoadPresets treats a
        /// missing file as a first run.
        /// </summary>
        private static string PresetsPath()
        {
            return KSPUtil.ApplicationRootPath + "GameData/ReforgedRedux/PluginData/Presets.cfg";
        }

        /// <summary>
        /// Adds the single default finish, metal 0.75 and smoothness 0.82, only when no finish
        /// exists, so calling it again does nothing.
        /// </summary>
        private static void AddDefaultFinish()
        {
            if (userFinish.Count > 0) return;
            Preset d = new Preset();
            d.name = "VALVILOR's most used";
            d.isColor = false;
            d.metal = 0.75f;
            d.smooth = 0.82f;
            userFinish.Add(d);
        }

        /// <summary>
        /// The default finish is checked separately from the two default combos, so each is added
        /// only to an empty list.
        /// </summary>
        private static void AddDefaultCombos()
        {
            AddDefaultFinish();
            if (userCombo.Count == 0)
            {
                userCombo.Add(new Combo { name = "VALVILOR's Soot Marks", recipe = "grunge;soot;leak" });
                userCombo.Add(new Combo { name = "VALVILOR's Reentry Burn", recipe = "grimymetal;burn;scorch;leak;soot" });
            }
        }

        // Loads the settings user presets and favs
        private static void LoadPresets()
        {
            try
            {
                string path = PresetsPath();
                // A missing or unreadable file changes no setting; it only seeds the default
                // combos, finish and pins into the existing lists.
                if (!File.Exists(path)) { AddDefaultCombos(); pinned.AddRange(DefaultPins); return; }
                ConfigNode config = ConfigNode.Load(path);
                if (config == null) { AddDefaultCombos(); pinned.AddRange(DefaultPins); return; }
                // An absent key keeps the current value. Any text other than exactly "False" turns
                // the setting on, while keys compared with "True" turn off for any other text.
                string st = config.GetValue("showText");
                if (st != null) showHints = (st != "False");
                float pd;
                // A negative or unparsable value is ignored, and larger ones are capped: 2.0
                // becomes 1.5.
                if (float.TryParse(config.GetValue("paintDetail"), out pd) && pd >= 0f)
                    WeatherCache.PaintDetail = Mathf.Clamp(pd, 0f, 1.5f);
                string cr = config.GetValue("colorReplace");
                if (cr != null) WeatherCache.ColorReplace = (cr != "False");
                string td = config.GetValue("detailThroughTex");
                if (td != null) WeatherCache.TexDetail = (td == "True");
                float winW;
                // Width is kept between 300 and 700 (800 becomes 700, 250 becomes 300), while
                // height only has a floor of 220.
                if (float.TryParse(config.GetValue("winW"), out winW) && winW > 0f)
                    savedWinW = Mathf.Clamp(winW, 300f, 700f);
                float winH;
                if (float.TryParse(config.GetValue("winH"), out winH) && winH > 0f)
                    savedWinH = Mathf.Max(220f, winH);
                float scale;
                // For example, 2.0 becomes 1.6 and 0.5 becomes 0.6.
                if (float.TryParse(config.GetValue("uiScale"), out scale) && scale > 0f)
                    uiScale = Mathf.Clamp(scale, 0.6f, 1.6f);
                string gl = config.GetValue("gradualLoad");
                if (gl != null) ModuleReforged.DeferLoadBakes = (gl == "True");
                string es = config.GetValue("evenShine");
                if (es != null) ModuleReforged.EvenShine = (es != "False");
                string hw = config.GetValue("heatTileWeight");
                if (hw != null) ModuleReforged.HeatTileWeight = (hw != "False");
                string ht = config.GetValue("heatTileHeat");
                if (ht != null) ModuleReforged.HeatTileHeat = (ht != "False");
                string lv = config.GetValue("lowVram");
                if (lv != null) WeatherCache.LowVram = (lv == "True");
                int cl;
                // Only a value that exactly matches an entry of CacheLimits is accepted, so for
                // example 300 is ignored unless 300 is one of the allowed sizes.
                if (int.TryParse(config.GetValue("cacheLimitMB"), out cl) && Array.IndexOf(CacheLimits, cl) >= 0)
                    WeatherCache.CacheLimitMB = cl;
                string sp = config.GetValue("symPaint");
                if (sp != null) paintSym = (sp != "False");
                // Reset before load bc presets from an older session might stick
                ModuleReforged.IgnoredParts.Clear();
                ConfigNode[] igNodes = config.GetNodes("REDUX_IGNORE");
                int iIdx = 0;
                for (; iIdx < igNodes.Length; iIdx++)
                {
                    string igName = igNodes[iIdx].GetValue("name");
                    if (!string.IsNullOrEmpty(igName)) ModuleReforged.IgnoredParts.Add(igName);
                }
                // Keys these values are saved by BindSave and read back by BindLoad
                int kIdx = 0;
                for (; kIdx < binds.Length; kIdx++)
                    BindLoad(binds[kIdx], config.GetValue("key_" + binds[kIdx].id));
                // The lists are emptied only once the file has parsed, so they are rebuilt from
                // the file rather than added to.
                userFinish.Clear();
                userColor.Clear();
                userCombo.Clear();
                pinned.Clear();
                ConfigNode[] cbNodes = config.GetNodes("REDUX_COMBO");
                {
                    int ci = 0;
                    for (; ci < cbNodes.Length; ci++)
                    {
                        Combo cb = new Combo();
                        cb.name = cbNodes[ci].GetValue("name");
                        cb.recipe = cbNodes[ci].GetValue("recipe");
                        // old stack format is reduced to a recipe
                        if (string.IsNullOrEmpty(cb.recipe)) cb.recipe = StripToRecipe(cbNodes[ci].GetValue("stack"));
                        cb.scale = 1f;
                        float cbs;
                        if (float.TryParse(cbNodes[ci].GetValue("scale"), out cbs) && cbs > 0f) cb.scale = cbs;
                        cb.hasFinish = (cbNodes[ci].GetValue("hasFinish") == "True");
                        // A value that fails to parse leaves the field at 0, because TryParse sets
                        // its out value to 0 on failure.
                        float.TryParse(cbNodes[ci].GetValue("metal"), out cb.metal);
                        float.TryParse(cbNodes[ci].GetValue("smooth"), out cb.smooth);
                        cb.hasColor = (cbNodes[ci].GetValue("hasColor") == "True");
                        float.TryParse(cbNodes[ci].GetValue("r"), out cb.r);
                        float.TryParse(cbNodes[ci].GetValue("g"), out cb.g);
                        float.TryParse(cbNodes[ci].GetValue("b"), out cb.b);
                        // An entry is dropped only after all its fields are read; an unnamed entry
                        // is skipped whatever else it holds.
                        if (string.IsNullOrEmpty(cb.name)) continue;
                        if (string.IsNullOrEmpty(cb.recipe) && !cb.hasFinish && !cb.hasColor) continue; // dead entry dropped
                        userCombo.Add(cb);
                    }
                }
                ConfigNode[] pn = config.GetNodes("REDUX_PRESET");
                int i = 0;
                while (i < pn.Length)
                {
                    Preset pr = new Preset();
                    pr.name = pn[i].GetValue("name");
                    // Any type other than "color", including a missing one, loads as a finish
                    // preset.
                    pr.isColor = (pn[i].GetValue("type") == "color");
                    float.TryParse(pn[i].GetValue("metal"), out pr.metal);
                    float.TryParse(pn[i].GetValue("smooth"), out pr.smooth);
                    float.TryParse(pn[i].GetValue("r"), out pr.r);
                    float.TryParse(pn[i].GetValue("g"), out pr.g);
                    float.TryParse(pn[i].GetValue("b"), out pr.b);
                    if (string.IsNullOrEmpty(pr.name)) { i++; continue; }
                    if (pr.isColor) userColor.Add(pr); else userFinish.Add(pr);
                    i++;
                }
                // Defaults are seeded only when the file has no REDUX_COMBO node at all; a file
                // whose combo nodes were all dropped as unnamed or dead keeps an empty combo list.
                // They come after the saved presets, so the default finish is added only when no
                // finish was loaded.
                if (cbNodes.Length == 0) AddDefaultCombos();
                AddDefaultFinish();
                {
                    // Blank and repeated pin names are skipped, so each name appears in pinned at
                    // most once.
                    ConfigNode[] pinNodes = config.GetNodes("REDUX_PIN");
                    int pinIdx = 0;
                    for (; pinIdx < pinNodes.Length; pinIdx++)
                    {
                        string pinName = pinNodes[pinIdx].GetValue("name");
                        if (!string.IsNullOrEmpty(pinName) && !pinned.Contains(pinName)) pinned.Add(pinName);
                    }
                }
                // Default pins are added only when the file has no REDUX_PIN node. When nodes
                // exist but every name is blank, pinned stays empty.
                if (config.GetNodes("REDUX_PIN").Length == 0) pinned.AddRange(DefaultPins);
            }
            catch (Exception e) { Debug.LogError("[ReforgedRedux] load presets failed: " + e.Message); }
        }
        /// <summary>
        /// Writes a new node tree from the in-memory lists and static settings. Bool settings are
        /// stored as text, which LoadPresets compares with "True" or "False", so the keys here must
        /// match the ones LoadPresets reads.
        /// </summary>
        private static void SavePresets()
        {
            try
            {
                ConfigNode cfg = new ConfigNode();
                int i = 0;
                for (; i < userFinish.Count; i++) AddPresetNode(cfg, userFinish[i]);
                i = 0;
                for (; i < userColor.Count; i++) AddPresetNode(cfg, userColor[i]);
                i = 0;
                for (; i < userCombo.Count; i++)
                {
                    ConfigNode cn = cfg.AddNode("REDUX_COMBO");
                    cn.AddValue("name", userCombo[i].name);
                    cn.AddValue("recipe", userCombo[i].recipe);
                    // Scale is always written, while the finish and colour values are written only
                    // when their flag is set.
                    cn.AddValue("scale", userCombo[i].scale);
                    if (userCombo[i].hasFinish)
                    {
                        cn.AddValue("hasFinish", "True");
                        cn.AddValue("metal", userCombo[i].metal);
                        cn.AddValue("smooth", userCombo[i].smooth);
                    }
                    if (userCombo[i].hasColor)
                    {
                        cn.AddValue("hasColor", "True");
                        cn.AddValue("r", userCombo[i].r);
                        cn.AddValue("g", userCombo[i].g);
                        cn.AddValue("b", userCombo[i].b);
                    }
                }
                i = 0;
                for (; i < pinned.Count; i++) cfg.AddNode("REDUX_PIN").AddValue("name", pinned[i]);
                cfg.AddValue("showText", showHints);
                cfg.AddValue("paintDetail", WeatherCache.PaintDetail);
                cfg.AddValue("colorReplace", WeatherCache.ColorReplace);
                cfg.AddValue("detailThroughTex", WeatherCache.TexDetail);
                cfg.AddValue("winW", savedWinW);
                cfg.AddValue("winH", savedWinH);
                cfg.AddValue("uiScale", uiScale);
                cfg.AddValue("gradualLoad", ModuleReforged.DeferLoadBakes);
                cfg.AddValue("evenShine", ModuleReforged.EvenShine);
                cfg.AddValue("heatTileWeight", ModuleReforged.HeatTileWeight);
                cfg.AddValue("heatTileHeat", ModuleReforged.HeatTileHeat);
                cfg.AddValue("lowVram", WeatherCache.LowVram);
                cfg.AddValue("cacheLimitMB", WeatherCache.CacheLimitMB);
                cfg.AddValue("symPaint", paintSym);
                foreach (string ig in ModuleReforged.IgnoredParts)
                    cfg.AddNode("REDUX_IGNORE").AddValue("name", ig);
                int b = 0;
                // Each bind is written under "key_" plus its id, the same key that LoadPresets
                // passes to BindLoad.
                for (; b < binds.Length; b++) cfg.AddValue("key_" + binds[b].id, BindSave(binds[b]));
                string p = PresetsPath();
                string dir = Path.GetDirectoryName(p);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The whole file is written from this tree, so any entry that is not in memory is
                // lost from disk.
                cfg.Save(p);
            }
            catch (Exception e) { Debug.LogError("[ReforgedRedux] save presets failed: " + e.Message); }
        }
        /// <summary>
        /// All numbers are written whatever the type; the "type" value alone decides which list the
        /// entry loads into.
        /// </summary>
        private static void AddPresetNode(ConfigNode root, Preset pr)
        {
            ConfigNode pn = root.AddNode("REDUX_PRESET");
            pn.AddValue("name", pr.name);
            pn.AddValue("type", pr.isColor ? "color" : "finish");
            pn.AddValue("metal", pr.metal);
            pn.AddValue("smooth", pr.smooth);
            pn.AddValue("r", pr.r);
            pn.AddValue("g", pr.g);
            pn.AddValue("b", pr.b);
        }

        /// <summary>
        /// Needs a hovered part with an active ModuleReforged; otherwise it shows a message and
        /// changes nothing.
        /// </summary>
        private void SaveComboFromHovered()
        {
            ModuleReforged mr = lastHovered != null ? lastHovered.Modules.GetModule<ModuleReforged>() : null;
            if (mr == null || !mr.Active)
            {
                ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgPointPainted", "Point at a painted part first"), 3f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            Combo c = new Combo();
            // A blank name box falls back to the localized default combo name.
            c.name = string.IsNullOrEmpty(comboName) ? Loc.T("#RDX_DefCombo", "My combo") : comboName;
            c.recipe = mr.ComboRecipe();
            // The two flags come from the module's return values, and SavePresets writes the
            // matching numbers only when a flag is true.
            c.hasFinish = mr.ComboFinish(out c.metal, out c.smooth);
            c.hasColor = mr.ComboColor(out c.r, out c.g, out c.b);
            // scale goes on the part with the combo so it comes back to size
            c.scale = mr.rdxScale;
            // Same name again updates the old one instead of piling up duplicates
            for (int i = userCombo.Count - 1; i >= 0; i--) if (userCombo[i].name == c.name) userCombo.RemoveAt(i);
            userCombo.Add(c);
            // The file is saved at once, so the combo is kept even if the game closes before
            // another save.
            SavePresets();
            comboName = "";
            // Setting keyboardControl to 0 takes focus away from the text field, so the cleared
            // name shows instead of the field's old edit text.
            GUIUtility.keyboardControl = 0;
            ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgSavedCombo", "Saved combo: <<1>>", c.name), 3f, ScreenMessageStyle.UPPER_LEFT);
        }
    }
}
