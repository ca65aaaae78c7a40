// Stand-in for UnityEngine's IMGUI (GUI, GUILayout, GUILayoutUtility, GUIUtility, Event, GUIStyle, GUISkin,
// GUIContent), written from how the mod calls it. Nothing is drawn: controls are laid out by a plain stacked
// layout, act on queued input events, and the Repaint pass is recorded for a host (GuiHost).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12, ExecuteCommand = 14 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Event
    {
        public EventType type;
        public KeyCode keyCode;
        public bool shift, alt, control;
        public string commandName = "";
        public Vector2 delta;
        // Set by a host in screen GUI coordinates (origin top-left); read back in the current
        // control space (GUI.matrix undone, window and scroll offsets taken off), as in the engine.
        internal Vector2 screen;
        internal int target = -1;   // a GuiHost click: the control with this index is hit wherever it lies
        public Vector2 mousePosition
        {
            get { Vector3 p = GUI.matrix.inverse.MultiplyPoint3x4(screen); return new Vector2(p.x, p.y) - GuiHost.Offset; }
            set { Vector2 v = value + GuiHost.Offset; Vector3 p = GUI.matrix.MultiplyPoint3x4(v); screen = new Vector2(p.x, p.y); }
        }
        public static Event current { get; internal set; }
        public void Use() { type = EventType.Used; }
        internal bool IsMouse { get { return type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag; } }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }

    public class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }

    public class GUIContent
    {
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text ?? ""; }
        public static GUIContent none { get { return new GUIContent(); } }
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset(4, 4, 2, 2), margin = new RectOffset(4, 4, 4, 4);
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize;
        public bool richText, wordWrap;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap;
        }
        public static GUIStyle none { get { return new GUIStyle { name = "none", padding = new RectOffset(), margin = new RectOffset() }; } }
        // Estimated text size: a fixed advance per character, a line height per line.
        public Vector2 CalcSize(GUIContent content)
        {
            int fs = fontSize > 0 ? fontSize : 13;
            string[] lines = GuiHost.Plain(content.text).Split('\n');
            int longest = 0; foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fs * 0.55f + padding.horizontal, lines.Length * (fs + 5) + padding.vertical);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { name = "label" }, button = new GUIStyle { name = "button" }, toggle = new GUIStyle { name = "toggle" },
            box = new GUIStyle { name = "box" }, textField = new GUIStyle { name = "textfield" }, window = new GUIStyle { name = "window" },
            horizontalSlider = new GUIStyle { name = "horizontalslider" }, verticalScrollbar = new GUIStyle { name = "verticalscrollbar" };
    }

    public sealed class GUILayoutOption
    {
        internal readonly int kind; internal readonly float value;   // 0 width, 1 height, 2 expand width, 3 expand height
        internal GUILayoutOption(int kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUIUtility
    {
        public static int keyboardControl;
        public static int hotControl;
    }

    public static class GUI
    {
        static GUISkin skin_, defaultSkin = new GUISkin();
        public static GUISkin skin { get { return skin_ ?? defaultSkin; } set { skin_ = value; } }
        public static Color color = Color.white, backgroundColor = Color.white;
        public static bool enabled = true;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public delegate void WindowFunction(int id);

        public static bool Button(Rect position, string text) { return GuiHost.ButtonAt(position, "Button", text, false) != 0; }
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, text); }
        public static void Box(Rect position, string text) { GuiHost.Record("Box", text, "", position); }
        public static void DrawTexture(Rect position, Texture image) { DrawTexture(position, image, ScaleMode.StretchToFill, true); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { DrawTexture(position, image, scaleMode, true); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            // scaleMode and alphaBlend are ignored and the recorded rect is always the whole
            // position, while Unity fits or crops the image inside that rect by scaleMode.
            GuiHost.Record("Texture", image != null ? image.name : "", HexRgba(color), position, image);
        }
        static string HexRgba(Color c) { Color32 k = c; return k.r.ToString("X2") + k.g.ToString("X2") + k.b.ToString("X2") + k.a.ToString("X2"); }

        // Makes the whole current window draggable: MouseDown inside it starts a drag, MouseDrag moves it.
        public static void DragWindow()
        {
            var w = GuiHost.CurWin; Event e = Event.current;
            if (w == null || e == null) return;
            if (e.type == EventType.MouseDown && new Rect(0, 0, w.rect.width, w.rect.height).Contains(e.mousePosition))
            { GuiHost.DragId = w.id; e.Use(); }
            else if (e.type == EventType.MouseDrag && GuiHost.DragId == w.id)
            {
                Vector3 d = GUI.matrix.inverse.MultiplyVector(e.delta);
                w.rect.x += d.x; w.rect.y += d.y; w.drag += new Vector2(d.x, d.y); e.Use();
            }
            else if (e.type == EventType.MouseUp && GuiHost.DragId == w.id) { GuiHost.DragId = 0; e.Use(); }
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) { return new GUILayoutOption(0, w); }
        public static GUILayoutOption Height(float h) { return new GUILayoutOption(1, h); }
        public static GUILayoutOption ExpandWidth(bool e) { return new GUILayoutOption(2, e ? 1 : 0); }
        public static GUILayoutOption ExpandHeight(bool e) { return new GUILayoutOption(3, e ? 1 : 0); }

        static GUIStyle S(GUIStyle s, GUIStyle def) { return s ?? def; }

        public static void Space(float pixels) { GuiHost.Space(pixels); }
        public static void BeginHorizontal(params GUILayoutOption[] options) { GuiHost.Begin(GuiHost.Horizontal, options); }
        public static void EndHorizontal() { GuiHost.End(); }
        public static void BeginVertical(params GUILayoutOption[] options) { GuiHost.Begin(GuiHost.Vertical, options); }
        public static void EndVertical() { GuiHost.End(); }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return GuiHost.BeginScroll(scrollPosition, options); }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) { return GuiHost.BeginScroll(scrollPosition, options); }
        public static void EndScrollView() { GuiHost.End(); }

        public static void Label(string text, params GUILayoutOption[] options) { Label(text, GUI.skin.label, options); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = GuiHost.Leaf(S(style, GUI.skin.label).CalcSize(new GUIContent(text)), true, options);
            GuiHost.Record("Label", text, "", r);
        }
        public static bool Button(string text, params GUILayoutOption[] options) { return Button(text, GUI.skin.button, options); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Vector2 sz = S(style, GUI.skin.button).CalcSize(new GUIContent(text)) + new Vector2(8, 0);
            sz.y = Math.Max(sz.y, 22f);
            return GuiHost.ButtonAt(GuiHost.Leaf(sz, true, options), "Button", text, false) != 0;
        }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return Toggle(value, text, GUI.skin.toggle, options); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Vector2 sz = S(style, GUI.skin.toggle).CalcSize(new GUIContent(text)) + new Vector2(20, 0);
            sz.y = Math.Max(sz.y, 20f);
            int hit = GuiHost.ButtonAt(GuiHost.Leaf(sz, false, options), "Toggle", text, value);
            return hit != 0 ? !value : value;
        }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            float w = 0; foreach (var t in texts) w += GUI.skin.button.CalcSize(new GUIContent(t)).x + 8;
            Rect r = GuiHost.Leaf(new Vector2(w, 22f), true, options);
            float sw = texts.Length > 0 ? r.width / texts.Length : 0;
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
                if (GuiHost.ButtonAt(new Rect(r.x + i * sw, r.y, sw, r.height), "Toolbar", texts[i], i == selected) != 0) result = i;
            return result;
        }
        public static string TextField(string text, params GUILayoutOption[] options)
        {
            text = text ?? "";
            Vector2 sz = GUI.skin.textField.CalcSize(new GUIContent(text)); sz.x = Math.Max(sz.x, 40f); sz.y = Math.Max(sz.y, 20f);
            return GuiHost.TextFieldAt(GuiHost.Leaf(sz, true, options), text);
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GuiHost.SliderAt(GuiHost.Leaf(new Vector2(60f, 16f), true, options), value, leftValue, rightValue);
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            return GuiHost.Window(id, screenRect, func, text, options);
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return GuiHost.Leaf((style ?? GUIStyle.none).CalcSize(content ?? GUIContent.none), false, options);
        }
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return GuiHost.Leaf(new Vector2(width, height), false, options); }
        public static Rect GetLastRect() { return GuiHost.Last; }
    }

    // Host side of IMGUI (not the engine's API): the controls of the last Repaint pass and queued input.
    public static class GuiHost
    {
        public class Control
        {
            public int Index;
            public string Window, Kind, Text, Value;
            public bool Enabled;
            public Texture Image;   // what a Texture control draws
            public Rect Rect;   // on screen, GUI coordinates (origin top-left, GUI.matrix applied)
            public override string ToString() { return Index + " [" + Window + "] " + Kind + " \"" + Text + "\" = " + Value + (Enabled ? "" : " (disabled)"); }
        }
        public static readonly List<Control> Controls = new List<Control>();
        static List<Control> building = new List<Control>();
        static readonly List<Event> queue = new List<Event>();
        static readonly Dictionary<int, string> typed = new Dictionary<int, string>();
        static readonly Dictionary<int, float> slid = new Dictionary<int, float>();
        static Vector2 lastMouse;

        // Queues a raw event (KeyDown, MouseDown/MouseDrag/MouseUp with mousePosition in screen GUI coordinates).
        public static void QueueEvent(Event e) { queue.Add(e); }
        // A click (MouseDown then MouseUp) at the centre of a control of the last Repaint pass.
        public static void Click(int index) { Press(Find(index)); }
        public static void Click(string text)
        {
            string want = Plain(text);
            foreach (var c in Controls) if (c.Text == text) { Press(c); return; }
            foreach (var c in Controls) if (Plain(c.Text) == want) { Press(c); return; }
            throw new ArgumentException("no control with text \"" + text + "\"");
        }
        public static void Type(int index, string text) { Find(index); typed[index] = text; QueueCommand(); }
        public static void Slide(int index, float value) { Find(index); slid[index] = value; QueueCommand(); }

        static Control Find(int index)
        {
            foreach (var c in Controls) if (c.Index == index) return c;
            throw new ArgumentException("no control " + index);
        }
        static void Press(Control c)
        {
            Vector2 at = c.Rect.center; int idx = c.Index;
            queue.Add(new Event { type = EventType.MouseDown, screen = at, target = idx });
            queue.Add(new Event { type = EventType.MouseUp, screen = at, target = idx });
        }
        static void QueueCommand() { queue.Add(new Event { type = EventType.ExecuteCommand, commandName = "GuiHost" }); }
        internal static string Plain(string s) { return Regex.Replace(s ?? "", "<[^>]*>", ""); }

        internal static void Clear()
        {
            Controls.Clear(); building.Clear(); queue.Clear(); typed.Clear(); slid.Clear(); wins.Clear();
            GUIUtility.keyboardControl = GUIUtility.hotControl = 0; DragId = 0; lastMouse = Vector2.zero;
            GUI.skin = null; GUI.color = GUI.backgroundColor = Color.white; GUI.enabled = true; GUI.matrix = Matrix4x4.identity;
            Event.current = null;
        }

        // ---- the passes of one frame: each queued event (after a Layout), then Layout and Repaint.
        internal static void RunPasses(List<MonoBehaviour> gui)
        {
            var events = new List<Event>(queue); queue.Clear();
            foreach (var e in events)
            {
                if (e.IsMouse)
                {
                    if (e.type == EventType.MouseDrag && e.delta == Vector2.zero) e.delta = e.screen - lastMouse;
                    lastMouse = e.screen;
                    Input.mousePosition = new Vector3(e.screen.x, Screen.height - e.screen.y, 0);
                }
                Pass(gui, new Event { type = EventType.Layout });
                Pass(gui, e);
            }
            typed.Clear(); slid.Clear();
            Pass(gui, new Event { type = EventType.Layout });
            Pass(gui, new Event { type = EventType.Repaint });
        }

        static bool repaint, layout;
        static int index, ids;
        static void Pass(List<MonoBehaviour> gui, Event e)
        {
            layout = e.type == EventType.Layout; repaint = e.type == EventType.Repaint;
            if (!e.IsMouse) e.screen = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);   // every event carries the mouse
            if (repaint) building = new List<Control>();
            index = 0; ids = 0; CurWin = null; offsets.Clear(); clips.Clear(); stack.Clear();
            if (layout) { screenRoot = new Node { kind = Vertical }; stack.Add(new Cursor { node = screenRoot }); }
            else { Measure(screenRoot); Place(screenRoot, new Rect(0, 0, Screen.width, Screen.height)); stack.Add(new Cursor { node = screenRoot }); }
            foreach (var mb in gui)
            {
                if (mb == null) continue;
                Event.current = e;
                GUI.matrix = Matrix4x4.identity;
                Engine.Call(mb, "OnGUI");
                // The engine runs window functions after the behaviour's OnGUI returns.
                var run = new List<Action>(deferred); deferred.Clear();
                foreach (var a in run) a();
            }
            Event.current = null; GUI.matrix = Matrix4x4.identity; offsets.Clear(); CurWin = null;
            if (repaint) { Controls.Clear(); Controls.AddRange(building); }
        }

        // ---- records and input handling for single controls
        static readonly List<Rect> clips = new List<Rect>();   // visible scroll views, on screen
        // A mouse event hits a control inside its rect and inside every enclosing scroll view's view.
        static bool Hit(Rect r, Event e, int i)
        {
            if (e.target >= 0) return e.target == i;
            foreach (var c in clips) if (!c.Contains(e.screen)) return false;
            return r.Contains(e.mousePosition);
        }
        static Rect ToScreen(Rect r)
        {
            Vector2 o = Offset;
            Vector3 a = GUI.matrix.MultiplyPoint3x4(new Vector3(r.x + o.x, r.y + o.y, 0)), b = GUI.matrix.MultiplyPoint3x4(new Vector3(r.xMax + o.x, r.yMax + o.y, 0));
            return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        }
        internal static Vector2 Offset { get { Vector2 o = Vector2.zero; foreach (var v in offsets) o += v; return o; } }
        static readonly List<Vector2> offsets = new List<Vector2>();

        internal static int Record(string kind, string text, string value, Rect r, Texture image = null)
        {
            int i = index++;
            if (repaint)
            {
                building.Add(new Control { Index = i, Window = CurWin != null ? CurWin.title : "", Kind = kind, Text = text ?? "", Value = value, Enabled = GUI.enabled, Rect = ToScreen(r), Image = image });
            }
            return i;
        }

        // Button-like control: 1 when clicked (MouseDown then MouseUp on it), else 0.
        internal static int ButtonAt(Rect r, string kind, string text, bool on)
        {
            int i = Record(kind, text, kind == "Button" ? "" : on.ToString(), r);
            int id = ++ids;
            Event e = Event.current;
            if (e == null || !GUI.enabled) return 0;
            if (e.type == EventType.MouseDown && Hit(r, e, i)) { GUIUtility.hotControl = id; GUIUtility.keyboardControl = 0; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0; e.Use();
                if (Hit(r, e, i)) return 1;
            }
            return 0;
        }

        internal static string TextFieldAt(Rect r, string text)
        {
            int i = Record("TextField", text, text, r);
            int id = ++ids;
            Event e = Event.current;
            if (e == null || !GUI.enabled) return text;
            string t;
            // The text changes only through a GuiHost.Type command, and a MouseDown only gives the
            // field focus. KeyDown events never edit it, unlike Unity, where a focused text field
            // takes typed keys.
            if (e.type == EventType.ExecuteCommand && typed.TryGetValue(i, out t)) { typed.Remove(i); GUIUtility.keyboardControl = id; return t; }
            if (e.type == EventType.MouseDown && Hit(r, e, i)) { GUIUtility.keyboardControl = id; e.Use(); }
            return text;
        }

        internal static float SliderAt(Rect r, float value, float left, float right)
        {
            int i = Record("Slider", "", value.ToString("0.###", CultureInfo.InvariantCulture), r);
            int id = ++ids;
            Event e = Event.current;
            if (e == null || !GUI.enabled) return value;
            float v;
            if (e.type == EventType.ExecuteCommand && slid.TryGetValue(i, out v)) { slid.Remove(i); return Mathf.Clamp(v, Math.Min(left, right), Math.Max(left, right)); }
            bool down = e.type == EventType.MouseDown && Hit(r, e, i);
            if (down) GUIUtility.hotControl = id;
            if (down || (e.type == EventType.MouseDrag && GUIUtility.hotControl == id))
            {
                e.Use();
                float f = r.width > 0 ? Mathf.Clamp01((e.mousePosition.x - r.x) / r.width) : 0;
                return left + (right - left) * f;
            }
            if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            return value;
        }

        // ---- windows
        internal class Win { public int id; public string title; public Rect rect; public Node root; public Vector2 drag; }
        static readonly Dictionary<int, Win> wins = new Dictionary<int, Win>();
        static readonly List<Action> deferred = new List<Action>();
        internal static Win CurWin;
        internal static int DragId;
        const float PadL = 6, PadR = 6, PadT = 20, PadB = 6;

        // Returns the window's rect (moved by a drag since the last call, sized by the last Layout) at once;
        // the window function runs after the caller's OnGUI, as in the engine, so what it sets on the
        // caller's rect field is not overwritten by this return value.
        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title, GUILayoutOption[] options)
        {
            Win w;
            if (!wins.TryGetValue(id, out w)) wins[id] = w = new Win { id = id, rect = rect };
            rect.x += w.drag.x; rect.y += w.drag.y; w.drag = Vector2.zero;
            float fw = Opt(options, 0), fh = Opt(options, 1);
            bool lay = layout;
            if (lay) { rect.width = fw >= 0 ? fw : w.root != null ? w.rect.width : rect.width; rect.height = fh >= 0 ? fh : w.root != null ? w.rect.height : rect.height; }
            else if (w.root != null) { rect.width = w.rect.width; rect.height = w.rect.height; }
            Matrix4x4 m = GUI.matrix;
            Rect at = rect;
            deferred.Add(() =>
            {
                GUI.matrix = m;
                w.title = title ?? "";
                if (lay || w.root == null) w.root = new Node { kind = Vertical };
                w.rect = at;
                if (!lay) Place(w.root, new Rect(PadL, PadT, at.width - PadL - PadR, at.height - PadT - PadB));
                Win outer = CurWin; var outerStack = new List<Cursor>(stack);
                CurWin = w; stack.Clear(); stack.Add(new Cursor { node = w.root });
                Record("Window", w.title, "", at);
                var outerClips = new List<Rect>(clips);
                clips.Add(ToScreen(at));
                offsets.Add(new Vector2(at.x, at.y));
                try { func(id); }
                finally
                {
                    offsets.RemoveAt(offsets.Count - 1); clips.Clear(); clips.AddRange(outerClips);
                    CurWin = outer; stack.Clear(); stack.AddRange(outerStack);
                }
                if (lay)
                {
                    Measure(w.root);
                    w.rect.width = fw >= 0 ? fw : w.root.minW + PadL + PadR;
                    w.rect.height = fh >= 0 ? fh : w.root.minH + PadT + PadB;
                }
            });
            return rect;
        }

        // ---- layout: the Layout pass builds a tree; later passes walk it and read placed rects
        internal const int LeafKind = 0, Horizontal = 1, Vertical = 2, Scroll = 3;
        internal class Node
        {
            public int kind; public float fw = -1, fh = -1, minW, minH; public bool sw, sh;
            public List<Node> kids = new List<Node>(); public Rect rect; public float contentH;
        }
        class Cursor { public Node node; public int next; }
        static readonly List<Cursor> stack = new List<Cursor>();
        static Node screenRoot = new Node { kind = Vertical };
        internal static Rect Last = new Rect(0, 0, 1, 1);

        static float Opt(GUILayoutOption[] o, int kind)
        {
            float v = -1; if (o != null) foreach (var x in o) if (x.kind == kind) v = x.value; return v;
        }
        static Node Make(int kind, Vector2 size, bool stretchW, GUILayoutOption[] o)
        {
            var n = new Node { kind = kind, minW = size.x, minH = size.y, sw = stretchW, fw = Opt(o, 0), fh = Opt(o, 1) };
            float ew = Opt(o, 2), eh = Opt(o, 3);
            if (ew >= 0) n.sw = ew > 0;
            if (eh >= 0) n.sh = eh > 0;
            return n;
        }
        // The next node in the current group: added in Layout, read back (if it matches) in later passes.
        static Node Next(Node fresh)
        {
            Cursor c = stack[stack.Count - 1];
            if (layout) { c.node.kids.Add(fresh); return fresh; }
            if (c.next < c.node.kids.Count && c.node.kids[c.next].kind == fresh.kind) return c.node.kids[c.next++];
            c.next++;
            return fresh;   // the pass drew more than its layout: a zero rect
        }

        internal static Rect Leaf(Vector2 size, bool stretchW, GUILayoutOption[] options)
        {
            Node n = Next(Make(LeafKind, size, stretchW, options));
            Last = layout ? new Rect(0, 0, 1, 1) : n.rect;
            return Last;
        }
        internal static void Space(float px)
        {
            bool h = stack[stack.Count - 1].node.kind == Horizontal;
            Leaf(h ? new Vector2(px, 0) : new Vector2(0, px), false, null);
        }
        internal static void Begin(int kind, GUILayoutOption[] options)
        {
            Node n = Next(Make(kind, Vector2.zero, true, options));
            stack.Add(new Cursor { node = n });
        }
        internal static Vector2 BeginScroll(Vector2 pos, GUILayoutOption[] options)
        {
            Node n = Next(Make(Scroll, Vector2.zero, true, options));
            stack.Add(new Cursor { node = n });
            // Only the vertical position is clamped, and nothing in this stub ever moves it. No
            // scrollbars are laid out and there is no wheel event, while in Unity dragging a bar
            // or turning the wheel changes the scroll position the call returns.
            if (!layout) pos.y = Mathf.Clamp(pos.y, 0, Math.Max(0, n.contentH - n.rect.height));
            clips.Add(ToScreen(n.rect));
            offsets.Add(new Vector2(n.rect.x, n.rect.y - pos.y));
            return pos;
        }
        internal static void End()
        {
            if (stack.Count <= 1) { Debug.LogError("GUILayout: End without Begin"); return; }
            Node n = stack[stack.Count - 1].node;
            stack.RemoveAt(stack.Count - 1);
            if (n.kind == Scroll) { offsets.RemoveAt(offsets.Count - 1); clips.RemoveAt(clips.Count - 1); }
            Last = layout ? new Rect(0, 0, 1, 1) : n.rect;
        }

        /// <summary>
        /// A fixed gap between siblings replaces the style margins that Unity's layout uses, so
        /// margin values never affect placement here. Padding counts only through CalcSize.
        /// </summary>
        const float Gap = 4;
        static void Measure(Node n)
        {
            if (n.kind == LeafKind) { if (n.fw >= 0) n.minW = n.fw; if (n.fh >= 0) n.minH = n.fh; return; }
            float sum = 0, max = 0;
            foreach (var k in n.kids)
            {
                Measure(k);
                float along = n.kind == Horizontal ? k.minW : k.minH, across = n.kind == Horizontal ? k.minH : k.minW;
                sum += along; max = Math.Max(max, across);
            }
            if (n.kids.Count > 1) sum += Gap * (n.kids.Count - 1);
            // A group grows with an expanding child, as in the engine.
            foreach (var k in n.kids) { if (k.sh && n.fh < 0 && n.kind != Scroll) n.sh = true; if (k.sw && n.fw < 0) n.sw = true; }
            n.minW = n.kind == Horizontal ? sum : max;
            n.minH = n.kind == Horizontal ? max : sum;
            if (n.kind == Scroll) { n.contentH = sum; n.minH = n.sh ? 0 : sum; }
            if (n.fw >= 0) n.minW = n.fw;
            if (n.fh >= 0) n.minH = n.fh;
        }
        static void Place(Node n, Rect r)
        {
            n.rect = r;
            if (n.kind == LeafKind) return;
            bool h = n.kind == Horizontal;
            Rect inner = n.kind == Scroll ? new Rect(0, 0, r.width, Math.Max(n.contentH, r.height)) : r;
            float avail = (h ? inner.width : inner.height) - Gap * Math.Max(0, n.kids.Count - 1), fixedSum = 0; int stretch = 0;
            foreach (var k in n.kids)
            {
                bool st = h ? (k.sw && k.fw < 0) : (k.sh && k.fh < 0);
                if (st) stretch++; else fixedSum += h ? k.minW : k.minH;
            }
            float share = stretch > 0 ? Math.Max(0, (avail - fixedSum) / stretch) : 0, pos = h ? inner.x : inner.y;
            foreach (var k in n.kids)
            {
                bool st = h ? (k.sw && k.fw < 0) : (k.sh && k.fh < 0);
                float along = st ? Math.Max(h ? k.minW : k.minH, share) : (h ? k.minW : k.minH);
                float across = h ? (k.fh >= 0 ? k.fh : k.sh ? inner.height : k.minH) : (k.fw >= 0 ? k.fw : k.sw ? inner.width : Math.Min(k.minW, inner.width));
                Place(k, h ? new Rect(pos, inner.y, along, across) : new Rect(inner.x, pos, across, along));
                pos += along + Gap;
            }
        }
    }
}
