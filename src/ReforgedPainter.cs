/*
 * Holds the painter window's static catalogues: finish, metal, heat-tile and dirt tables, tint
 * colour ramps, user preset lists and key binds. It also holds the per-instance UI state and the
 * helpers the rest of the class leans on. The custom weather list is built lazily from the game's
 * texture database the first time it is needed. Key binds round-trip through a
 * "Ctrl+Shift+Alt+Key" text form and are tested each frame with BindDown. Part picking tries the
 * hovered part first and falls back to a camera raycast. Settings use a draft copy:
 * OpenSettingsDraft must run before SettingsChanged or SaveSettings, which then compare or commit
 * the draft index by index against the static binds and module settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.Rendering;

namespace ReforgedRedux
{
    public partial class ReforgedPainter : MonoBehaviour
    {
        public const string Version = "1.1.2";

        private const float HeatSmooth = 0.90f;

        private const float MetalSmooth = 0.6901961f;

        /// <summary>
        /// Id passed to InputLockManager by SyncCaptureLock. It is a different string from LockId,
        /// so the key-capture lock and the window lock can be set and removed independently.
        /// </summary>
        private const string CapLockId = "ReforgedReduxKeyCapture";
        private const int UndoCap = 12;

        private const string LockId = "ReforgedReduxWindow";

        private const float ColW = 166f;
        private const float ColWs = 156f;

        private static readonly string[] FinLabels =
        {
            "Very fine", "Fine", "Medium", "Coarse", "Very coarse"
        };

        // [metal, smoothness] per finish.
        private static readonly float[][] FinVals =
        {
            new[] { 0.12f, 0.95f },
            new[] { 0.55f, 0.95f },
            new[] { 0.45f, 0.95f },
            new[] { 0.35f, 0.95f },
            new[] { 0.68f, 0.93f },
            new[] { 0.04f, 0.97f },
            new[] { 0.80f, 0.94f },
            new[] { 0.76f, 0.95f }
        };

        /// <summary>
        /// Index-aligned with MetalRGB: both hold 16 entries, so name i is drawn with colour row i.
        /// </summary>
        private static readonly string[] MetalNames =
        {
            "Brushed", "Chromish", "Cadmium", "Ammo",
            "Chrome", "Gold", "Aluminium", "Steel",
            "Titanium", "Platinum", "Iron", "Galvanised Steel",
            "Copper", "Magnesium", "Lead", "Beryllium"
        };

        /// <summary>
        /// Texture database names, paired by index with HeatNames; both arrays hold eight entries.
        /// </summary>
        private static readonly string[] HeatFiles =
        {
            "Reforged/FtPrimedSmooth", "Reforged/FtPrimedC", "Reforged/FtPrimedD", "Reforged/FtGlossC",
            "Reforged/FtGlossA",       "Reforged/FtGlossD",  "Reforged/FtGlossE", "Reforged/FtPrimedCF"
        };
        private static readonly string[] HeatNames =
        {
            "Primed smooth", "Supercool", "Aux tank", "Heat scoop",
            "Wing sample", "Match tank", "Match fountain", "Over-volter"
        };

        /// <summary>
        /// Each row is three 0-255 channel values divided by 255 to give Unity's 0..1 floats. For
        /// example, 186/255 is about 0.729.
        /// </summary>
        private static readonly float[][] MetalRGB =
        {
            new[] {186/255f, 186/255f, 186/255f},
            new[] {171/255f, 178/255f, 186/255f},
            new[] {240/255f, 212/255f, 114/255f},
            new[] { 85/255f,  85/255f,  85/255f},
            new[] {255/255f, 255/255f, 255/255f},
            new[] {204/255f, 157/255f,  49/255f},
            new[] {255/255f, 255/255f, 255/255f},
            new[] {118/255f, 118/255f, 132/255f},
            new[] {205/255f, 205/255f, 213/255f},
            new[] {231/255f, 213/255f, 167/255f},
            new[] { 75/255f,  75/255f,  80/255f},
            new[] {180/255f, 190/255f, 218/255f},
            new[] {163/255f, 121/255f,  65/255f},
            new[] {245/255f, 246/255f, 251/255f},
            new[] {224/255f, 227/255f, 235/255f},
            new[] {220/255f, 223/255f, 240/255f}
        };

        /// <summary>
        /// DirtNames and DirtRGB both have two entries and pair by index. The multiply column works
        /// out to about 0.502 for Mud and exactly 1.0 for Sand.
        /// </summary>
        private static readonly string[] DirtNames = { "Mud", "Sand" };
        // [dark R, G, B, light R, G, B, multiply]
        private static readonly float[][] DirtRGB =
        {
            new[] { 76/255f, 38/255f, 19/255f,   117/255f, 82/255f, 49/255f,   128/255f },
            new[] { 86/255f, 71/255f, 47/255f,   157/255f,137/255f, 87/255f,   255/255f }
        };

        // Custom weathers, scanned from the install rather than hardcoded: any pooled
        // texture sitting directly under ReforgedRedux/Weather shows up in the list.
        // Resolved once - anything added after that needs a restart.
        private static readonly List<string> WeatherFiles = new List<string>();
        /// <summary>
        /// Kept in step with WeatherFiles: EnsureCustomScan appends to both lists together, so
        /// label i always belongs to file i.
        /// </summary>
        private static readonly List<string> WeatherLabels = new List<string>();
        /// <summary>
        /// Static, so the scan happens at most once for every painter instance in the session. It
        /// is set before scanning, so a scan that throws is not retried.
        /// </summary>
        private static bool customScanned;

        private static readonly List<string> palNames = new List<string>();
        private static readonly List<Color> palCols = new List<Color>();
        private static bool palLoaded;
        private static readonly List<Preset> userFinish = new List<Preset>();
        private static readonly List<Preset> userColor = new List<Preset>();
        private static readonly List<Combo> userCombo = new List<Combo>();
        private static readonly string[] DefaultPins =
        {
            "camo1", "leak", "msheet", "carbon", "grimymetal", "tiles", "grain", "metalgrid"
        };
        private static readonly List<string> pinned = new List<string>();
        /// <summary>
        /// Set by EnsureSettings only after LoadPresets returns. If LoadPresets throws, the flag
        /// stays false and the next call tries again.
        /// </summary>
        private static bool presetsLoaded;

        private int brushKind;
        private float brMetal;
        private float brSmooth;
        private bool brAlsoColor;
        private Combo brCombo;
        private string brComboStack;
        private bool brForceNew;
        private ApplicationLauncherButton button;
        private bool show;
        private int tab;
        private bool includeChildren;
        private static bool paintSym;
        private Part lastPaintedPart;
        private bool resizing;
        private bool svDrag;
        private bool hueDrag;
        private string detailBuf;
        private Vector2 dirtScroll;
        private Vector2 colScroll;
        private Vector2 tabScroll;
        private float colContentH;
        private float dirtContentH;
        private bool filtersOpen;
        private bool regCraft;
        private string regCutBuf;
        private string regHeightBuf;
        private string regFadeBuf;
        private string regStrBuf;
        private string regScaleBuf;
        private int heatVariant;
        /// <summary>
        /// These four are static, so window size, scale and the hints toggle outlive any single
        /// painter instance.
        /// </summary>
        private static bool showHints = true;
        private static float savedWinW = 360f;
        private static float savedWinH = 520f;
        /// <summary>
        /// Divides screen pixels into GUI units in MouseOverMenus and TypingInMenu, because the
        /// window rects are kept in scaled GUI coordinates.
        /// </summary>
        private static float uiScale = 1f;
        private float scaleReq;
        private GUIStyle tinyBtn;
        private bool settingsOpen;
        private bool diagPick;
        private KeyBind[] draftBinds;
        private bool draftGradual;
        private bool draftEven;
        private bool draftWeight;
        private bool draftHeat;
        private bool draftLowVram;
        private int draftCacheLimit;
        private Vector2 setScroll;
        private float setContentH;
        private float cacheBytesAt;
        /// <summary>
        /// Choices for WeatherCache.CacheLimitMB, in megabytes. LimitText shows 0 as "No limit" and
        /// 1024 and above in whole GB, so 2048 becomes "2 GB".
        /// </summary>
        private static readonly int[] CacheLimits = { 0, 512, 1024, 2048, 4096 };
        private bool capLocked;
        /// <summary>
        /// Order matters. OpenSettingsDraft copies this array by position, and SettingsChanged and
        /// SaveSettings compare and write back by the same index. Default keys are P for paint,
        /// middle mouse for pick and right mouse for pin; the rest start unbound.
        /// </summary>
        private static readonly KeyBind[] binds =
        {
            new KeyBind("paint", KeyCode.P), new KeyBind("undo", KeyCode.None), new KeyBind("redo", KeyCode.None),
            new KeyBind("resetBrush", KeyCode.None), new KeyBind("pick", KeyCode.Mouse2), new KeyBind("pin", KeyCode.Mouse1),
            new KeyBind("toggleMenu", KeyCode.None)
        };
        private static bool settingsDirty;
        private Texture2D brIcon;
        private bool buildingFinish;
        private bool buildingColor;
        private float bMetal;
        private float bSmooth;
        private float pH;
        private float pS;
        private string bufMetal;
        private string bufShine;
        private string bufR;
        private string bufG;
        private string bufB;
        private string bufBright;
        private string hexBuf;
        private Texture2D svTex;
        private Texture2D hueTex;
        private Texture2D markTex;
        private bool eyedrop;
        private bool ignorePick;
        private bool meshPick;
        private string pickId;
        private Part pickPart;
        private bool overlayApplied;
        private bool ovApplied;
        private Part lastHovered;
        private GUIStyle headerStyle;
        private GUIStyle hintStyle;
        private GUIStyle builderLabel;
        private GUIStyle toggleBold;
        private GUIStyle brushStyle;
        private GUIStyle pressStyle;
        private static bool versionLogged;
        private static Material regOverlayMat;
        private Part ovPart;
        private Part ovLocked;
        private float ovBuiltAt;
        private Action lastArm;
        private string craftCutTok;
        private bool ccOk;
        private Vector3 ccW;
        private Vector3 ccU;
        private float ccCw;
        private float ccFw;
        private float ccH;
        private float ccFh;
        private bool ccUseH;
        private bool inputLocked;
        private bool lockedAll;
        private static readonly Dictionary<int, Texture2D> shineIcons = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<int, Texture2D> metalIcons = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Colour stops of the tint ramps as 0..1 floats. Temper, Rainbow and Overblue hold nine
        /// stops each; Green, Rose, Copper and Warm hold seven.
        /// </summary>
        private static readonly Color[] TemperStops =
        {
            new Color(0.807843137254902f, 0.807843137254902f, 0.8235294117647058f),
            new Color(0.9254901960784314f, 0.8470588235294118f, 0.6196078431372549f),
            new Color(0.8862745098039215f, 0.7137254901960784f, 0.37647058823529417f),
            new Color(0.7137254901960784f, 0.47843137254901963f, 0.2823529411764706f),
            new Color(0.596078431372549f, 0.3764705882352941f, 0.5568627450980392f),
            new Color(0.2823529411764706f, 0.3607843137254902f, 0.6901960784313725f),
            new Color(0.33725490196078434f, 0.5176470588235295f, 0.7921568627450981f),
            new Color(0.4392156862745098f, 0.6901960784313725f, 0.7294117647058823f),
            new Color(0.6588235294117647f, 0.7529411764705882f, 0.7137254901960784f)
        };
        // lighter, brighter variants: real alloys don't stop at straw yellow
        private static readonly Color[] GreenStops =
        {
            new Color(0.8235294117647058f, 0.807843137254902f, 0.5882352941176471f),
            new Color(0.7450980392156863f, 0.7843137254901961f, 0.4549019607843137f),
            new Color(0.5882352941176471f, 0.7450980392156863f, 0.42352941176470593f),
            new Color(0.4235294117647059f, 0.6666666666666666f, 0.46274509803921571f),
            new Color(0.3607843137254902f, 0.5882352941176471f, 0.5490196078431373f),
            new Color(0.5019607843137255f, 0.7215686274509804f, 0.5882352941176471f),
            new Color(0.6588235294117647f, 0.7843137254901961f, 0.5882352941176471f)
        };
        private static readonly Color[] RoseStops =
        {
            new Color(0.8705882352941177f, 0.7450980392156863f, 0.7137254901960784f),
            new Color(0.8470588235294118f, 0.5882352941176471f, 0.6745098039215687f),
            new Color(0.8f, 0.43137254901960786f, 0.596078431372549f),
            new Color(0.6901960784313725f, 0.3607843137254902f, 0.59607843137254902f),
            new Color(0.5882352941176471f, 0.3607843137254902f, 0.6745098039215687f),
            new Color(0.7372549019607844f, 0.47843137254901963f, 0.7137254901960784f),
            new Color(0.8392156862745098f, 0.611764705882353f, 0.7529411764705882f)
        };
        private static readonly Color[] CopperStops =
        {
            new Color(0.47058823529411764f, 0.3058823529411765f, 0.22745098039215686f),
            new Color(0.6588235294117647f, 0.40784313725490196f, 0.25882352941176473f),
            new Color(0.8392156862745098f, 0.5176470588235295f, 0.27450980392156865f),
            new Color(0.9098039215686275f, 0.5882352941176471f, 0.3372549019607843f),
            new Color(0.807843137254902f, 0.40784313725490196f, 0.3058823529411765f),
            new Color(0.6588235294117647f, 0.2901960784313726f, 0.36078431372549024f),
            new Color(0.5019607843137255f, 0.2901960784313726f, 0.47058823529411764f)
        };
        private static readonly Color[] RainbowStops =
        {
            new Color(0.7686274509803921f, 0.6901960784313725f, 0.8235294117647058f),
            new Color(0.5882352941176471f, 0.4627450980392157f, 0.8156862745098039f),
            new Color(0.3607843137254902f, 0.43137254901960786f, 0.8627450980392157f),
            new Color(0.2901960784313726f, 0.6588235294117647f, 0.8235294117647058f),
            new Color(0.3764705882352941f, 0.7843137254901961f, 0.5882352941176471f),
            new Color(0.8470588235294118f, 0.7843137254901961f, 0.43137254901960786f),
            new Color(0.8862745098039215f, 0.5411764705882353f, 0.3764705882352941f),
            new Color(0.807843137254902f, 0.3764705882352941f, 0.5882352941176471f),
            new Color(0.5882352941176471f, 0.3607843137254902f, 0.7843137254901961f)
        };
        private static readonly Color[] OverblueStops =
        {
            new Color(0.5882352941176471f, 0.6666666666666666f, 0.803921568627451f),
            new Color(0.3607843137254902f, 0.5098039215686274f, 0.792156862745098f),
            new Color(0.26666666666666666f, 0.3607843137254902f, 0.7372549019607844f),
            new Color(0.4392156862745098f, 0.33725490196078434f, 0.7137254901960784f),
            new Color(0.6352941176470588f, 0.3607843137254902f, 0.6823529411764706f),
            new Color(0.7764705882352941f, 0.4392156862745098f, 0.6352941176470588f),
            new Color(0.5019607843137255f, 0.4235294117647059f, 0.7843137254901961f),
            new Color(0.2901960784313726f, 0.5490196078431373f, 0.7686274509803922f),
            new Color(0.3843137254901961f, 0.6980392156862745f, 0.7450980392156863f)
        };
        // warm ramp only: 7 hues, no blues (rainbow keeps those)
        private static readonly Color[] WarmStops =
        {
            new Color(0.9333333333333333f, 0.8784313725490196f, 0.6901960784313725f),
            new Color(0.9098039215686275f, 0.7843137254901961f, 0.5098039215686274f),
            new Color(0.8823529411764706f, 0.6588235294117647f, 0.3372549019607843f),
            new Color(0.8470588235294118f, 0.5019607843137255f, 0.2196078431372549f),
            new Color(0.7764705882352941f, 0.3607843137254902f, 0.17254901960784313f),
            new Color(0.6588235294117647f, 0.23529411764705882f, 0.1568627450980392f),
            new Color(0.5176470588235295f, 0.17254901960784313f, 0.14901960784313725f)
        };
        private static readonly Dictionary<int, Texture2D> heatIcons = new Dictionary<int, Texture2D>();
        private float colPrevTime;
        private bool colPrevPending;
        private bool colPrevWasDrag;

        // The texture database is filled once at load, so the scan is deferred to
        // first use rather than running in Awake.
        private void EnsureCustomScan()
        {
            // A missing GameDatabase returns without setting the flag, so a later call retries.
            // Once the flag is set, the list is never rebuilt, even if nothing was found.
            if (customScanned || GameDatabase.Instance == null) return;
            customScanned = true;
            try
            {
                var tex = GameDatabase.Instance.databaseTexture;
                for (int i = 0; i < tex.Count; i++)
                {
                    string name = tex[i].name;
                    // The prefix test ignores case, and textures with no name are skipped.
                    if (name == null || !name.StartsWith("ReforgedRedux/Weather/", StringComparison.OrdinalIgnoreCase)) continue;
                    // Strips the folder prefix: "ReforgedRedux/Weather/legacy_world" leaves
                    // "legacy_world".
                    string rel = name.Substring("ReforgedRedux/Weather/".Length);
                    // Top-level files only: add a weather by dropping its texture
                    // straight in the folder, not inside a subfolder.
                    if (rel.Length == 0 || rel.IndexOf('/') >= 0) continue;
                    // Normal and bump maps are their own pool entries in a folder that's
                    // scanned wholesale, so they'd otherwise show up as selectable
                    // weathers instead of riding along with the paintable.
                    string low = rel.ToLowerInvariant();
                    // The test runs on the lower-cased name, so "Rust_N" and "rust_b" are both
                    // dropped. Any weather whose own name ends in _n or _b is dropped the same
                    // way.
                    if (low.EndsWith("_n") || low.EndsWith("_b")) continue;
                    // Case-insensitive linear dedupe. If "Rust" and "rust" both exist, the first
                    // spelling met is the one kept.
                    bool dup = false;
                    for (int d = 0; d < WeatherFiles.Count; d++)
                        if (string.Equals(WeatherFiles[d], rel, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                    if (dup) continue;
                    WeatherFiles.Add(rel);
                    WeatherLabels.Add(PrettyLabel(rel));
                }
            }
            catch (Exception ex) { Debug.LogWarning("[ReforgedRedux] custom weather scan failed: " + ex.Message); }
        }
        // "legacy_world" -> "Legacy World", for a weather that's never seen a label.
        private static string PrettyLabel(string fn)
        {
            // Uppercases the first non-space character and every character after a space. Nothing
            // is lowercased and runs of spaces are kept, so "ABC_old__v2" becomes "ABC Old  V2".
            char[] ch = fn.Replace('_', ' ').ToCharArray();
            bool cap = true;
            for (int i = 0; i < ch.Length; i++) { if (cap && ch[i] != ' ') ch[i] = char.ToUpperInvariant(ch[i]); cap = ch[i] == ' '; }
            return new string(ch);
        }
        // Binary megabytes / gigabytes, switching to GB from 1024 MB.
        private static string SizeText(long bytes)
        {
            // 1048576 is 1024 × 1024. The GB test runs before rounding: 1536 MB of bytes gives
            // "1.5 GB", while 1023.6 MB prints as "1024 MB". InvariantCulture keeps "." as the
            // decimal point in every locale.
            double mb = bytes / 1048576.0;
            if (mb >= 1024.0) return (mb / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            return mb.ToString("0", CultureInfo.InvariantCulture) + " MB";
        }
        /// <summary>
        /// Uses integer division, so 1536 shows as "1 GB". Zero or negative shows the localised "No
        /// limit".
        /// </summary>
        private static string LimitText(int mb) { return mb > 0 ? (mb >= 1024 ? (mb / 1024) + " GB" : mb + " MB") : Loc.T("#RDX_NoLimit", "No limit"); }
        /// <summary>
        /// Loads user presets the first time any caller asks, then becomes a no-op.
        /// </summary>
        internal static void EnsureSettings()
        {
            if (!presetsLoaded) { LoadPresets(); presetsLoaded = true; }
        }

        private static KeyBind Bind(string id)
        {
            // Linear search that returns the first bind with a matching id, or null for an unknown
            // id. BindName then yields "" and BindDown yields false.
            for (int i = 0; i < binds.Length; i++) if (binds[i].id == id) return binds[i];
            return null;
        }
        private static string BindLabel(string id)
        {
            // The default branch labels "toggleMenu" and any id not listed above.
            switch (id)
            {
                case "paint": return Loc.T("#RDX_KeyPaint", "Paint");
                case "undo": return Loc.T("#RDX_KeyUndo", "Undo");
                case "redo": return Loc.T("#RDX_KeyRedo", "Redo");
                case "resetBrush": return Loc.T("#RDX_KeyResetBrush", "Reset brush to stock");
                case "pick": return Loc.T("#RDX_KeyPick", "Pick piece");
                case "pin": return Loc.T("#RDX_KeyPin", "Pin preview");
                default: return Loc.T("#RDX_KeyToggleMenu", "Show / hide menu");
            }
        }
        private static string KeyName(KeyCode k)
        {
            if (k == KeyCode.Mouse1) return Loc.T("#RDX_MouseRight", "Right mouse");
            if (k == KeyCode.Mouse2) return Loc.T("#RDX_MouseMiddle", "Middle mouse");
            // Relies on Mouse0 to Mouse6 being consecutive KeyCode values, so Mouse3 shows as
            // "Mouse 4". Mouse0 falls through to the raw enum name.
            if (k >= KeyCode.Mouse3 && k <= KeyCode.Mouse6)
                return Loc.T("#RDX_MouseN", "Mouse <<1>>", new object[] { (k - KeyCode.Mouse0 + 1).ToString() });
            return k.ToString();
        }
        private static string BindName(string id)
        {
            var b = Bind(id);
            return b != null ? BindText(b) : "";
        }
        private static string BindText(KeyBind b)
        {
            // An unbound key reads "None" whatever its modifier flags say.
            if (b.key == KeyCode.None) return Loc.T("#RDX_KeyNone", "None");
            string s = KeyName(b.key);
            // Prepending in reverse order gives "Ctrl+Shift+Alt+Key", the same order BindSave
            // writes.
            if (b.alt) s = "Alt+" + s;
            if (b.shift) s = "Shift+" + s;
            if (b.ctrl) s = "Ctrl+" + s;
            return s;
        }
        private static string BindSave(KeyBind b)
        {
            // Writes the raw enum name even for an unbound key, giving "None", so BindLoad can
            // parse it back. A bind with Ctrl, Shift and P saves as "Ctrl+Shift+P".
            return (b.ctrl ? "Ctrl+" : "") + (b.shift ? "Shift+" : "") + (b.alt ? "Alt+" : "") + b.key.ToString();
        }
        private static void BindLoad(KeyBind b, string v)
        {
            // Null or empty text leaves the bind as it was.
            if (string.IsNullOrEmpty(v)) return;
            string[] parts = v.Split('+');
            bool ctrl = false, shift = false, alt = false;
            // Every token but the last is a modifier, and unknown tokens are ignored. The last
            // token is the key name.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i] == "Ctrl") ctrl = true;
                else if (parts[i] == "Shift") shift = true;
                else if (parts[i] == "Alt") alt = true;
            }
            try
            {
                // Enum.Parse is case-sensitive here. A bad key name throws before any field is
                // written, so the catch leaves the key and all three modifier flags unchanged.
                b.key = (KeyCode)Enum.Parse(typeof(KeyCode), parts[parts.Length - 1]);
                b.ctrl = ctrl;
                b.shift = shift;
                b.alt = alt;
            }
            catch { }
        }
        // A bind without modifiers still fires with Shift held, but not with Ctrl or Alt.
        private static bool BindDown(string id)
        {
            var b = Bind(id);
            // GetKeyDown is true only on the frame the key goes down, so holding it fires once.
            if (b == null || b.key == KeyCode.None || !Input.GetKeyDown(b.key)) return false;
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Any bind that has a modifier needs an exact match, with either left or right variant
            // accepted. A Ctrl+P bind does not fire while Ctrl+Shift+P is held. Command keys are
            // never checked.
            if (b.ctrl || b.shift || b.alt) return ctrl == b.ctrl && shift == b.shift && alt == b.alt;
            return !ctrl && !alt;
        }
        private static bool IsModifierKey(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                case KeyCode.LeftCommand:
                case KeyCode.RightCommand:
                case KeyCode.AltGr:
                    return true;
            }
            // KeyCode.None is grouped with the modifiers, so it is treated like them and not as a
            // main key.
            return k == KeyCode.None;
        }
        private void SyncCaptureLock()
        {
            // Acts on transitions only, through capLocked, so the lock is set once and removed
            // once. It must be called repeatedly to notice when capture ends or the menu hides.
            // Locking ControlTypes.All stops the key being captured from also driving the game.
            bool want = show && capturing >= 0;
            if (want && !capLocked)
            {
                InputLockManager.SetControlLock(ControlTypes.All, CapLockId);
                capLocked = true;
            }
            else if (!want && capLocked)
            {
                InputLockManager.RemoveControlLock(CapLockId);
                capLocked = false;
            }
        }
        private bool MouseOverMenus()
        {
            // Input.mousePosition counts from the bottom-left and GUI from the top-left, so y is
            // flipped, then divided by uiScale. With a 1080-pixel screen, a mouse y of 100 and a
            // scale of 1.5, the GUI y is 980 / 1.5 ≈ 653.3.
            Vector2 mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) / uiScale;
            return win.Contains(mp) || (settingsOpen && setWin.Contains(mp));
        }
        private static Part PartUnderMouse()
        {
            // The hovered part comes first. Otherwise a 10000-unit ray from the main camera is
            // used, and GetComponentInParent finds the Part even when the hit collider sits on a
            // child transform.
            Part p = Mouse.HoveredPart;
            if (p == null)
            {
                Camera cam = Camera.main;
                RaycastHit hit;
                if (cam != null && Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out hit, 10000f))
                    p = hit.collider.GetComponentInParent<Part>();
            }
            return p;
        }
        private static string PartTitle(string partName)
        {
            AvailablePart ap = PartLoader.getPartInfoByName(partName);
            // Falls back to the internal name when the part is unknown or its title is empty.
            return ap != null && !string.IsNullOrEmpty(ap.title) ? ap.title : partName;
        }
        private void IgnorePartUnderMouse()
        {
            Part p = PartUnderMouse();
            // Needs partInfo because the ignore list is keyed by the part's internal name.
            if (p == null || p.partInfo == null)
            {
                ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgNoPartHit", "No part there. Try again."), 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            string name = p.partInfo.name;
            // Adds the name, persists, then refreshes parts of that name, in that order.
            ModuleReforged.IgnoredParts.Add(name);
            SavePresets();
            ModuleReforged.RefreshIgnored(name);
            ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgIgnored", "Ignored: <<1>>. Reforged won't paint this part type.", new object[] { PartTitle(name) }), 4f, ScreenMessageStyle.UPPER_CENTER);
        }
        private void ReportPartUnderMouse()
        {
            Part p = Mouse.HoveredPart;
            if (p == null)
            {
                Camera cam = Camera.main;
                RaycastHit hit;
                if (cam != null && Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out hit, 10000f))
                    p = hit.collider.GetComponentInParent<Part>();
            }
            if (p == null)
            {
                ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgNoPartHit", "No part there. Try again."), 3f, ScreenMessageStyle.UPPER_CENTER);
                return;
            }
            // partInfo may be missing here, so both the title and the logged name fall back to the
            // GameObject name.
            string title = p.partInfo != null ? p.partInfo.title : p.name;
            var mod = p.Modules.GetModule<ModuleReforged>();
            // Parts with the module write their own diagnostics. Others get a single log line
            // saying they have no module.
            if (mod != null) mod.LogDiag();
            else Debug.Log("[ReforgedRedux] part report: " + (p.partInfo != null ? p.partInfo.name : p.name) + " (" + title + ") has no Reforged module");
            ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgReported", "Part report written to KSP.log: <<1>>", new object[] { title }), 4f, ScreenMessageStyle.UPPER_CENTER);
        }
        private void SetMenuShown(bool v)
        {
            show = v;
            // Hiding clears settings, capture, pick modes and the draft, so reopening starts
            // clean. Setting capturing to -1 lets SyncCaptureLock release its lock.
            if (!v)
            {
                settingsOpen = false;
                capturing = -1;
                diagPick = false;
                ignorePick = false;
                draftBinds = null;
            }
            if (button != null)
            {
                // The false argument changes the launcher button's state without running its
                // callbacks.
                if (v) button.SetTrue(false);
                else button.SetFalse(false);
            }
        }
        private bool TypingInMenu()
        {
            // Zero means no IMGUI control has keyboard focus. Focus alone is not enough: the mouse
            // must also be over one of the windows.
            if (GUIUtility.keyboardControl == 0) return false;
            Vector2 mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) / uiScale;
            return win.Contains(mp) || (settingsOpen && setWin.Contains(mp));
        }
        private void OpenSettingsDraft()
        {
            // Copies the binds so edits in the settings window leave the live binds alone until
            // SaveSettings. Building each copy with defKey keeps the default reachable from the
            // draft.
            draftBinds = new KeyBind[binds.Length];
            for (int i = 0; i < binds.Length; i++)
            {
                var copy = new KeyBind(binds[i].id, binds[i].defKey);
                copy.key = binds[i].key;
                copy.ctrl = binds[i].ctrl;
                copy.shift = binds[i].shift;
                copy.alt = binds[i].alt;
                draftBinds[i] = copy;
            }
            draftGradual = ModuleReforged.DeferLoadBakes;
            draftEven = ModuleReforged.EvenShine;
            draftWeight = ModuleReforged.HeatTileWeight;
            draftHeat = ModuleReforged.HeatTileHeat;
            draftLowVram = WeatherCache.LowVram;
            draftCacheLimit = WeatherCache.CacheLimitMB;
            // Resetting to -1 here, and again after a trim, discards any cache size shown before.
            cacheBytes = -1L;
        }
        private bool SettingsChanged()
        {
            // With no draft open, nothing counts as changed.
            if (draftBinds == null) return false;
            for (int i = 0; i < binds.Length; i++)
            {
                var cur = binds[i];
                var d = draftBinds[i];
                // Any difference in key or any modifier flag is a change. This relies on
                // draftBinds having been built from binds in the same order and length.
                if (cur.key != d.key || cur.ctrl != d.ctrl || cur.shift != d.shift || cur.alt != d.alt) return true;
            }
            return draftGradual != ModuleReforged.DeferLoadBakes
                || draftEven != ModuleReforged.EvenShine
                || draftWeight != ModuleReforged.HeatTileWeight
                || draftHeat != ModuleReforged.HeatTileHeat
                || draftLowVram != WeatherCache.LowVram
                || draftCacheLimit != WeatherCache.CacheLimitMB;
        }
        private void SaveSettings()
        {
            // Needs a draft from OpenSettingsDraft; draftBinds is indexed without a null check.
            for (int i = 0; i < binds.Length; i++)
            {
                binds[i].key = draftBinds[i].key;
                binds[i].ctrl = draftBinds[i].ctrl;
                binds[i].shift = draftBinds[i].shift;
                binds[i].alt = draftBinds[i].alt;
            }
            ModuleReforged.DeferLoadBakes = draftGradual;
            // Each change flag is computed before the live value is overwritten; afterwards the
            // comparison would always be equal.
            bool evenChanged = draftEven != ModuleReforged.EvenShine;
            ModuleReforged.EvenShine = draftEven;
            bool heatChanged = draftWeight != ModuleReforged.HeatTileWeight || draftHeat != ModuleReforged.HeatTileHeat;
            ModuleReforged.HeatTileWeight = draftWeight;
            ModuleReforged.HeatTileHeat = draftHeat;
            bool vramChanged = draftLowVram != WeatherCache.LowVram;
            WeatherCache.LowVram = draftLowVram;
            bool limitChanged = draftCacheLimit != WeatherCache.CacheLimitMB;
            WeatherCache.CacheLimitMB = draftCacheLimit;
            capturing = -1;
            SavePresets();
            // Shine or VRAM changes rebuild painted parts, while heat-tile changes only update
            // heat. Bind and DeferLoadBakes changes trigger no refresh.
            if (evenChanged || vramChanged) ModuleReforged.RebuildAllPainted();
            if (heatChanged) ModuleReforged.UpdateAllHeat();
            if (limitChanged)
            {
                // A new limit trims the disk cache at once, and cacheBytes is reset so the shown
                // size is re-measured.
                WeatherCache.TrimDiskCache();
                cacheBytes = -1L;
            }
            ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgSettingsSaved", "Settings saved."), 2f, ScreenMessageStyle.UPPER_CENTER);
        }
        private void CloseSettings()
        {
            // Clears the same state as hiding the menu but leaves the main window open. The draft
            // is dropped, so unsaved edits are lost and SettingsChanged returns false afterwards.
            settingsOpen = false;
            capturing = -1;
            diagPick = false;
            ignorePick = false;
            draftBinds = null;
        }
    }
}
