using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ReforgedRedux.Example;
using UnityEngine;
using Xunit;
using static ReforgedRedux.Tests.TestRoot;

namespace ReforgedRedux.Tests
{
    // The painter driven from the example host as a user would, then the rules it rests on.
    public class PainterTests
    {
        const string MainWindow = "Reforged Redux v1.1.2";
        string root;

        static void Has(int i, string s) { string d = Part(i); Assert.True(d.Contains(s), "part " + i + " lacks " + s + ":\n" + d); }
        static GuiHost.Control Ctl(string text, string kind = "Button") { return GuiHost.Controls.FirstOrDefault(c => c.Kind == kind && Plain(c.Text) == text); }
        // The first control of a kind after the one with the text (a slider after its label, X after a preset).
        static GuiHost.Control After(string text, string kind)
        {
            int at = GuiHost.Controls.FindIndex(c => Plain(c.Text) == text);
            Assert.True(at >= 0, "no control " + text);
            return GuiHost.Controls.Skip(at + 1).First(c => c.Kind == kind);
        }
        // The control just before the last one with the text (a swatch or a pin tick before its button).
        static GuiHost.Control Before(string text)
        {
            int at = GuiHost.Controls.FindLastIndex(c => Plain(c.Text) == text);
            Assert.True(at > 0, "no control " + text);
            return GuiHost.Controls[at - 1];
        }
        static string Plain(string s) { return System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", ""); }
        static bool Shown() { return GuiHost.Controls.Any(c => c.Window == MainWindow); }
        void ClickAt(Rect r, float fx, float fy) { Run("mouse " + F(r.x + fx * r.width) + " " + F(r.y + fy * r.height) + " 0"); }
        static string F(float v) { return v.ToString(CultureInfo.InvariantCulture); }
        static void Slide(GuiHost.Control c, float v) { Program.Run("slide #" + c.Index + " " + F(v)); }
        static void Enter(GuiHost.Control c, string s) { Program.Run("type #" + c.Index + " " + s); }
        // The hex box of the colour builder, as a colour.
        static Color HexBox()
        {
            string h = After("#", "TextField").Value;
            return new Color(Convert.ToInt32(h.Substring(0, 2), 16) / 255f, Convert.ToInt32(h.Substring(2, 2), 16) / 255f, Convert.ToInt32(h.Substring(4, 2), 16) / 255f);
        }
        static void Near(Color want, Color got, float tol = 0.02f)
        {
            Assert.True(Math.Abs(want.r - got.r) <= tol && Math.Abs(want.g - got.g) <= tol && Math.Abs(want.b - got.b) <= tol, "want " + want + " got " + got);
        }

        // The toolbar button shows and hides the window; the toggle key, bound in Settings, does too.
        [Fact]
        public void ToolbarAndToggleKeyShowAndHideTheWindow()
        {
            root = TestRoot.Start();
            Assert.False(Shown());
            Run("toolbar");
            Assert.True(Shown());
            Run("toolbar");
            Assert.False(Shown());
            Run("toolbar", "click Settings");
            Run("click #" + After("Show / hide menu", "Button").Index, "key F8", "click Save changes");
            Assert.Equal("F8", After("Show / hide menu", "Button").Text);
            Assert.Contains("key_toggleMenu = F8", Presets());
            try
            {
                Run("key F8");
                Assert.False(Shown());
                Run("toolbar");   // the toolbar button followed the key: one click shows the window again
                Assert.True(Shown());
                Run("key F8");
                Assert.False(Shown());
                Run("key F8");
                Assert.True(Shown());
            }
            finally
            {
                if (!Shown()) Run("toolbar");
                if (Ctl("Save changes") == null) Run("click Settings");
                Run("click #" + After("Show / hide menu", "Button").Index, "key Backspace", "click Save changes");
            }
            Assert.Equal("None", After("Show / hide menu", "Button").Text);
        }

        // Finishes on the spot brush, with symmetry, with attached parts, Stock, and on the whole vessel.
        [Fact]
        public void FinishTabPaintsSpotSymmetryAttachedAndVessel()
        {
            root = TestRoot.Start();
            Run("toolbar", "click Fine", "hover 1", "key P");
            Has(1, "TU/Metallic _Metal=0.55 _Smoothness=0.95");
            Has(2, "KSP/Bumped");
            Run("click Symmetry paint", "click Coarse", "key P", "click Symmetry paint");
            Has(1, "TU/Metallic _Metal=0.35 _Smoothness=0.95");
            Has(2, "TU/Metallic _Metal=0.35 _Smoothness=0.95");
            Has(0, "KSP/Bumped");
            Run("click Include attached parts", "click Stock", "hover 0", "key P");
            for (int i = 0; i < 3; i++) Assert.Contains("rdxFinish=False", Part(i));
            Has(2, "KSP/Bumped");
            Run("click Whole vessel", "click Very coarse", "hover 1", "key P");
            for (int i = 0; i < 3; i++) Assert.Contains("TU/Metallic _Metal=0.68 _Smoothness=0.93", Part(i));
        }

        // The finish builder previews on the hovered part, saves to Presets.cfg, arms the brush and deletes.
        [Fact]
        public void FinishBuilderPreviewsSavesAppliesAndDeletes()
        {
            root = TestRoot.Start();
            Run("toolbar", "hover 1", "click Create finish preset +");
            Slide(After("Metal", "Slider"), 0.3f);
            Slide(After("Shine", "Slider"), 0.8f);
            Has(1, "TU/Metallic _Metal=0.3 _Smoothness=0.8");
            Enter(GuiHost.Controls.First(c => c.Kind == "TextField" && c.Value == "My preset"), "Test shine");
            Run("click Save");
            Assert.Contains("name = Test shine", Presets());
            Assert.NotNull(Ctl("Test shine"));
            Run("click Apply", "hover 2", "key P");
            Assert.NotNull(Ctl("Custom finish", "Label"));
            Has(2, "TU/Metallic _Metal=0.3 _Smoothness=0.8");
            Run("click #" + After("Test shine", "Button").Index);
            Assert.Null(Ctl("Test shine"));
            Assert.DoesNotContain("Test shine", Presets());
        }

        // Palette colours paint in Replace and in Overlay; Detail is stored on the paint and in Presets.cfg.
        [Fact]
        public void ColourTabReplaceOverlayDetailAndPalette()
        {
            root = TestRoot.Start();
            Run("toolbar", "click Colour");
            foreach (string n in new[] { "White", "Grey", "Black", "Red", "Orange", "Yellow", "Green", "Blue" }) Assert.NotNull(Ctl(n));
            Assert.Equal("CD2323FF", Before("Red").Value);
            Run("click Red", "hover 1", "key P");
            Has(1, "rdxColorMode=0");
            Has(1, "centre #CD2323");
            Run("click Overlay");
            try
            {
                Assert.Null(Ctl("Detail", "Label"));
                Run("click Blue", "hover 2", "key P");
                Has(2, "rdxColorMode=1");
                Has(2, "centre #222A5F");   // the livery #BF6673 times the blue #2D69D2
            }
            finally { Run("click Replace"); }
            Slide(After("Detail", "Slider"), 0f);
            try
            {
                Run("click Green", "hover 0", "key P");
                Has(0, "rdxPaintDetail=0");
                Assert.Contains("paintDetail = 0", Presets());
            }
            finally { Run("click #" + After("Detail", "Button").Index); }
            Assert.Equal("100.00", After("Detail", "TextField").Value);
        }

        // The colour builder: hex, SV square, hue bar, RGB, brightness, eyedropper, save, my colours, apply, reset.
        [Fact]
        public void ColourBuilderPicksPreviewsSavesAppliesAndResets()
        {
            root = TestRoot.Start();
            Run("toolbar", "click Colour", "hover 1", "click Create colour preset +");
            Enter(After("#", "TextField"), "00FF00");
            Has(1, "centre #00FF00");
            var pics = GuiHost.Controls.Skip(GuiHost.Controls.FindIndex(c => c.Text == "#")).Where(c => c.Kind == "Texture").ToList();
            ClickAt(pics[0].Rect, 0.5f, 0.5f);                 // SV square: half saturation, half value
            Near(new Color(0.25f, 0.5f, 0.25f), HexBox());
            ClickAt(pics[2].Rect, 0.001f, 0.5f);               // hue bar: red end
            Near(new Color(0.5f, 0.25f, 0.25f), HexBox());
            Slide(After("R", "Slider"), 255f);
            Near(new Color(1f, 0.25f, 0.25f), HexBox());
            Slide(After("Brightness", "Slider"), 2f);
            Has(1, "rdxR=2 ");
            Run("click pick");
            Assert.NotNull(Ctl("click!"));
            var screen = new Texture2D(8, 8);
            screen.SetPixels(Enumerable.Repeat(new Color(0.2f, 0.4f, 0.6f), 64).ToArray());
            Engine.ScreenPixels = screen;
            Run("mouse 3 " + (Screen.height - 3) + " 0");   // the bottom-left corner of the screen, off the window
            Assert.Equal("336699", After("#", "TextField").Value);
            Enter(GuiHost.Controls.First(c => c.Kind == "TextField" && c.Value == "My preset"), "Test teal");
            Run("click Save");
            Assert.Contains("name = Test teal", Presets());
            Assert.Contains("type = color", Presets());
            Run("click Apply");
            Assert.NotNull(Ctl("Custom colour", "Label"));
            Run("click #" + After("Save", "Button").Index);   // the builder's Reset
            Assert.Equal("FFFFFF", After("#", "TextField").Value);
            Run("click Test teal", "hover 2", "key P");
            Has(2, "centre #336699");
            Run("click #" + After("Test teal", "Button").Index);
            Assert.Null(Ctl("Test teal"));
            Assert.DoesNotContain("Test teal", Presets());
        }

        // Metal swatches show their metal's colour, a metal paints colour and finish; heat mixed and linear arm their files.
        [Fact]
        public void MetalsTabPaintsMetalsAndHeatDiscoloration()
        {
            root = TestRoot.Start();
            Run("toolbar", "click Metals");
            int from = GuiHost.Controls.FindIndex(c => c.Text == "Brushed"), to = GuiHost.Controls.FindIndex(c => c.Text == "Beryllium");
            for (int i = from - 1; i < to; i += 2)
            {
                Color c = ((Texture2D)GuiHost.Controls[i].Image).GetPixel(14, 14);
                Assert.True(Mathf.Max(c.r, Mathf.Max(c.g, c.b)) > 0.15f, GuiHost.Controls[i + 1].Text + " swatch is near black: " + c);
            }
            Color gold = ((Texture2D)Before("Gold").Image).GetPixel(14, 14);
            Assert.True(gold.r > 0.4f && gold.r > gold.g && gold.g > gold.b, "gold swatch " + gold);
            Run("click Gold", "hover 1", "key P");
            Has(1, "rdxR=0.8 ");
            Has(1, "TU/Metallic _Metal=1 _Smoothness=0.69 _MainTex 64x64 centre #CC9D31");
            Run("click Linear", "click Supercool", "hover 2", "key P");
            Has(2, "rdxStack=Reforged/FtPrimedCb:whole:90");
            Has(2, "_Metal=1 _Smoothness=0.9");
            Run("click Mixed", "click Supercool", "hover 0", "key P");
            Has(0, "rdxStack=Reforged/FtPrimedC:whole:90");
        }

        // The weather list comes from the Weather folder; search, pins, strength, pattern size, a pattern and a tinted look.
        [Fact]
        public void DirtTabListsSearchesPinsAndPaints()
        {
            root = TestRoot.Start();
            Run("toolbar", "click Dirt");
            foreach (string f in Directory.GetFiles(Path.Combine(root, "GameData/ReforgedRedux/Weather"), "*.png"))
            {
                string n = Path.GetFileNameWithoutExtension(f);
                Assert.NotNull(Ctl(char.ToUpperInvariant(n[0]) + n.Substring(1)));
            }
            Assert.Null(Ctl("FtPrimedC"));
            Assert.Null(Ctl("Reforged/FtPrimedC"));
            Enter(After("Search:", "TextField"), "HEAT");
            Assert.Null(Ctl("Soot"));
            Assert.NotNull(Ctl("Heatd3"));
            Run("click x");
            Assert.NotNull(Ctl("Soot"));
            Assert.Equal("False", Before("Soot").Value);
            Run("click #" + Before("Soot").Index);
            try
            {
                Assert.NotNull(Ctl("Favorites", "Label"));
                Assert.Equal(2, GuiHost.Controls.Count(c => c.Text == "Soot"));
                Assert.Contains("name = soot", Presets());
            }
            finally { Run("click #" + Before("Soot").Index); }
            Assert.Equal(1, GuiHost.Controls.Count(c => c.Text == "Soot"));
            Assert.DoesNotContain("name = soot", Presets());
            Run("click Low");
            Slide(After("Pattern size", "Slider"), 2f);
            Assert.NotNull(Ctl("Strength: 0.25", "Label"));
            Assert.Equal("4C2613FF", Before("Mud").Value);
            Run("click Mud", "hover 1", "key P");
            Has(1, "rdxStack=tint#4C2613:whole:25 ");
            Run("click Soot", "hover 2", "key P");
            Has(2, "rdxStack=soot:whole:25:2 ");
        }

        // Rules: the hex box takes only six hex digits (with or without #) and leaves the picker and part alone otherwise.
        [Fact]
        public void HexBoxRefusesBadCodes()
        {
            root = TestRoot.Start();
            Run("toolbar", "click Colour", "hover 1", "click Create colour preset +");
            foreach (string bad in new[] { "12345", "GG0000", "1234567" })
            {
                Enter(After("#", "TextField"), bad);
                Assert.Equal(bad, After("#", "TextField").Value);
                Assert.Equal("255", After("G", "Slider").Value);
                Has(1, "KSP/Bumped");
            }
            Enter(After("#", "TextField"), "#ff8000");
            Assert.Equal("128", After("G", "Slider").Value);
            Assert.Equal("0", After("B", "Slider").Value);
            Has(1, "centre #FF8000");
        }

        // Rules: the palette comes from the valid REDUX_COLOR nodes in GameData (0-255 channels), or the built-in set when none is valid.
        [Fact]
        public void PaletteComesFromValidReduxColorNodesElseBuiltIn()
        {
            root = TestRoot.Start();
            FieldInfo loaded = typeof(ReforgedPainter).GetField("palLoaded", BindingFlags.NonPublic | BindingFlags.Static);
            string cfg = Path.Combine(root, "GameData/ReforgedRedux/Colours.cfg");
            try
            {
                File.WriteAllText(cfg, "REDUX_COLOR\n{\n name = Teal\n color = 0,128,128\n}\nREDUX_COLOR\n{\n name = Short\n color = 1,2\n}\n" +
                    "REDUX_COLOR\n{\n name = Junk\n color = a,b,c\n}\nREDUX_COLOR\n{\n name = Bare\n}\n");
                GameDatabase.Instance.Load();
                loaded.SetValue(null, false);   // the palette loads once a game session: this stands for a restart
                Run("scene editor", "toolbar", "click Colour");
                Assert.Equal("008080FF", Before("Teal").Value);
                foreach (string n in new[] { "Short", "Junk", "Bare", "Red" }) Assert.Null(Ctl(n));
                File.WriteAllText(cfg, "REDUX_COLOR\n{\n name = Short\n color = 1,2\n}\n");
                GameDatabase.Instance.Load();
                loaded.SetValue(null, false);
                Run("scene editor", "toolbar", "click Colour");
                Assert.Null(Ctl("Short"));
                Assert.NotNull(Ctl("Red"));
            }
            finally { loaded.SetValue(null, false); }
        }

        // Rules: the paint key needs an armed brush, does not fire with Ctrl or Alt held, fires with Shift,
        // and not while a text field of the window has the keyboard.
        [Fact]
        public void PaintKeyRules()
        {
            root = TestRoot.Start();
            Run("toolbar", "hover 1", "key P");
            Assert.DoesNotContain(ScreenMessages.Posted, m => m.StartsWith("Spot"));
            Run("click Fine", "key P ctrl", "key P alt");
            Has(1, "KSP/Bumped");
            Run("key P shift");
            Has(1, "TU/Metallic _Metal=0.55");
            Run("click Create finish preset +");
            Run("click #" + GuiHost.Controls.First(c => c.Kind == "TextField" && c.Value == "My preset").Index, "hover 0", "key P");
            Has(0, "KSP/Bumped");
        }
    }
}
