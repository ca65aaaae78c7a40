using System.IO;
using System.Linq;
using System.Reflection;
using ReforgedRedux.Example;
using UnityEngine;
using Xunit;
using static System.FormattableString;
using static ReforgedRedux.Tests.TestRoot;

namespace ReforgedRedux.Tests
{
    // The painter's tools, driven from the example host as a user would, then the rules they rest on.
    public class PainterToolsTests
    {
        private static bool Shows(string text) { return GuiHost.Controls.Any(c => c.Text.Contains(text)); }
        private static GuiHost.Control Ctl(string text) { return GuiHost.Controls.First(c => c.Text == text || c.Text == "<b>" + text + "</b>"); }
        private static string Posted() { return string.Join("\n", ScreenMessages.Posted); }

        private static void Open() { TestRoot.Start(); Run("toolbar"); }

        // The control that follows a settings row's label (its bind button).
        private static int Row(string label)
        {
            return GuiHost.Controls.First(c => c.Window == "Reforged Settings" && c.Kind == "Label" && c.Text == label).Index + 1;
        }

        // Captures a new bind for the row: click its button, then press the key or mouse button.
        private static void Rebind(string label, string press)
        {
            Run("click #" + Row(label), press);
        }

        // Puts every setting back to its default through the window, for the tests that follow.
        private static void Defaults()
        {
            if (!Shows("Reforged Settings")) Run("click Settings");
            Run("click Reset to defaults");
            if (Ctl("Save changes").Enabled) Run("click Save changes");
        }

        // The main texture's pixel of the part's first renderer.
        private static Color Px(int part, int x, int y)
        {
            var t = (Texture2D)Host.Parts[part].GetComponentInChildren<Renderer>().sharedMaterial.GetTexture("_MainTex");
            return t.GetPixel(x, y);
        }

        // A painted part's combo is saved by name, arms onto another part, and is deleted.
        [Fact]
        public void ComboTabSavesArmsAndDeletesHoveredCombo()
        {
            Open();
            Run("click Dirt", "click Soot", "hover 1", "key P", "click Combo");
            Run("type #" + Ctl("My combo").Index + " Sooty", "click Save hovered part's combo +");
            Assert.Contains("Saved combo: Sooty", Posted());
            Assert.Contains("name = Sooty", Presets());
            Assert.Contains("recipe = soot", Presets());
            Assert.DoesNotContain("soot", Part(2));
            Run("hover 2", "click Sooty", "key P");
            Assert.Contains("soot:", Part(2));
            Run("click #" + (Ctl("Sooty").Index + 1));
            Assert.DoesNotContain(GuiHost.Controls, c => c.Text == "Sooty");
            Assert.DoesNotContain("Sooty", Presets());
        }

        // A region cut splits the part into a painted and a stock piece; a whole-craft cut paints
        // only the parts on its side of the craft.
        [Fact]
        public void RegionCutsPaintPartOfPartAndSideOfCraft()
        {
            Open();
            Run("click Region", "click Top", "click Colour", "click Red", "hover 1", "key P");
            string tank = Part(1);
            Assert.Contains("rdxRegion=g0_40_00_100", tank);
            Assert.Contains("centre #CD2323", tank);
            Assert.Contains("centre #8C6673", tank);
            Run("click Whole craft", "click Right", "click Blue", "key P");
            Assert.Contains("paint#2D69D2", Part(0));
            Assert.Contains("paint#2D69D2", Part(2));
            Assert.DoesNotContain("2D69D2", Part(1));
            Assert.Contains("Vessel: 'Blue / region' -> 2 parts", Posted());
        }

        // Brush rules: keep shiny spares the bright block, the Original filter paints the base, detail through
        // textures is saved and stamped on new weathering, and the preview follows the hovered part unless
        // pinned with the pin button (right mouse).
        [Fact]
        public void KeepShinyFiltersDetailAndPinnedPreview()
        {
            Open();
            Run("click Colour", "click Red", "hover 1", "key P");
            Assert.True(Px(1, 48, 46).r > 0.9f && Px(1, 48, 46).g > 0.9f);
            Run("click Keep shiny areas original", "hover 2", "key P", "click Keep shiny areas original");
            Assert.Contains("rdxKeepShiny=False", Part(2));
            Assert.True(Px(2, 48, 46).g < 0.3f);

            Run("click Finish", "click Extra filters  (whole)", "click Original", "click Colour", "click Blue", "key P");
            Assert.Contains("rdxRegion=base", Part(2));
            Run("click Finish", "click Whole", "key P");
            Assert.Contains("rdxRegion=whole", Part(2));

            try
            {
                Run("click Dirt", "click Detail through textures", "click Soot", "key P");
                Assert.Contains("detailThroughTex = True", Presets());
                Assert.Contains("rdxTexDetail=True", Part(2));
            }
            finally { Run("click Detail through textures"); }

            Run("click Region", "hover 1");
            Assert.NotEmpty(Graphics.Drawn);
            Assert.All(Graphics.Drawn, d => Assert.Equal(-1f, d.matrix.MultiplyPoint3x4(Vector3.zero).x, 3));
            Run("mouse 100 900 1", "hover 2");
            Assert.True(Shows("Preview PINNED."));
            Assert.All(Graphics.Drawn, d => Assert.Equal(-1f, d.matrix.MultiplyPoint3x4(Vector3.zero).x, 3));
            Run("click Show preview", "frame");
            Assert.Empty(Graphics.Drawn);
        }

        // Undo and redo from the arrow buttons and from keys bound in Settings.
        [Fact]
        public void UndoRedoFromButtonsAndBoundKeys()
        {
            Open();
            try
            {
                Run("click Settings");
                Rebind("Undo", "key Z");
                Rebind("Redo", "key Y");
                Run("click Save changes", "click Close");
                Run("click Colour", "click Red", "hover 1", "key P");
                Assert.Contains("centre #CD2323", Part(1));
                Run("click <---");
                Assert.Contains("KSP/Bumped _MainTex 64x64 centre #8C6673", Part(1));
                Run("click --->");
                Assert.Contains("centre #CD2323", Part(1));
                Run("key Z");
                Assert.Contains("rdxColored=False", Part(1));
                Run("key Y");
                Assert.Contains("rdxColored=True", Part(1));
                Assert.Contains("Redo (1 parts)", Posted());
            }
            finally { Defaults(); }
        }

        // Each button of the reset row undoes its own kind of paint; a reset brush stays armed.
        [Fact]
        public void ResetRowRemovesEachKindOfPaint()
        {
            Open();
            Run("click Colour", "click Red", "hover 1", "key P", "click Original (reset colour)", "key P");
            Assert.Contains("rdxColored=False", Part(1));
            Assert.Contains("centre #8C6673", Part(1));
            Run("click Metals", "click Gold", "key P");
            Assert.Contains("rdxFinish=True", Part(1));
            Run("click Remove metal", "key P");
            Assert.Contains("rdxFinish=False", Part(1));
            Run("click Dirt", "click Soot", "key P");
            Assert.Contains("rdxStack=soot", Part(1));
            Run("click Clean weathering off", "key P");
            Assert.Contains("rdxStack= ", Part(1));
            Run("click Soot", "key P", "click Reset brush to stock", "key P");
            Assert.Contains("rdxStack= ", Part(1));
            Run("click Soot", "hover 2", "key P", "click Reset All to stock");
            Assert.Contains("Reset 3 parts to stock", Posted());
            Assert.Contains("rdxStack= ", Part(2));
            // A reset brush stays armed when the surface changes.
            Run("click Colour", "click Red", "click Reset brush to stock", "click Region", "key P");
            Assert.Contains("rdxStack= ", Part(2));
        }

        // Settings are drafted, saved to Presets.cfg and take effect (a rebound paint key).
        [Fact]
        public void SettingsWindowSavesRebindsAndToggles()
        {
            Open();
            try
            {
                Run("click Settings");
                Rebind("Paint", "key K");
                Run("click Even paint shine", "click Load painted crafts gradually", "click Cache limit: No limit");
                Assert.True(Shows("Cache limit: 512 MB"));
                Run("click Save changes");
                string cfg = Presets();
                Assert.Contains("key_paint = K", cfg);
                Assert.Contains("evenShine = False", cfg);
                Assert.Contains("gradualLoad = True", cfg);
                Assert.Contains("cacheLimitMB = 512", cfg);
                Assert.Contains("Settings saved.", Posted());
                Run("click Colour", "click Red", "hover 1", "key P");
                Assert.Contains("rdxColored=False", Part(1));
                Run("key K");
                Assert.Contains("rdxColored=True", Part(1));
                Defaults();
                Assert.Contains("key_paint = P", Presets());
                Assert.Contains("cacheLimitMB = 0", Presets());
            }
            finally { Defaults(); }
        }

        // The +/- buttons scale the drawn window, the corner grip resizes it, a drag moves it, and the help
        // toggle hides the hints; the size and scale go to Presets.cfg.
        [Fact]
        public void UiScaleResizeDragAndHelpToggle()
        {
            Open();
            try
            {
                Rect w0 = Ctl("Reforged Redux v1.1.2").Rect;
                Run("click +", "frame");
                Assert.Equal(w0.width * 1.1f, Ctl("Reforged Redux v1.1.2").Rect.width, 1);
                Assert.Contains("uiScale = 1.1", Presets());
                Run("click -", "frame");
                Assert.Equal(w0.width, Ctl("Reforged Redux v1.1.2").Rect.width, 1);

                Vector2 g = Ctl("::").Rect.center;
                Run(Invariant($"drag {g.x} {g.y} {g.x + 100f} {g.y + 40f}"));
                Rect w1 = Ctl("Reforged Redux v1.1.2").Rect;
                Assert.InRange(w1.width, w0.width + 98f, w0.width + 101f);
                Assert.InRange(w1.height, w0.height + 38f, w0.height + 41f);
                Assert.Contains("winW = " + w1.width.ToString(System.Globalization.CultureInfo.InvariantCulture), Presets());

                Run(Invariant($"drag {w1.x + 100f} {w1.y + 8f} {w1.x + 50f} {w1.y + 38f}"));
                Rect w2 = Ctl("Reforged Redux v1.1.2").Rect;
                Assert.Equal(w1.x - 50f, w2.x, 1);
                Assert.Equal(w1.y + 30f, w2.y, 1);
                Assert.True(InputLockManager.Locks.ContainsKey("ReforgedReduxWindow"));
                Run(Invariant($"mouse {w1.xMax - 10f} {w1.y + 10f}"));
                Assert.False(InputLockManager.Locks.ContainsKey("ReforgedReduxWindow"));

                Assert.True(Shows("Whole vessel paints every part."));
                Run("click Show Help");
                Assert.False(Shows("Whole vessel paints every part."));
                Assert.Contains("showText = False", Presets());
            }
            finally
            {
                if (Ctl("Show Help").Value != "True") Run("click Show Help");
                Rect w = Ctl("Reforged Redux v1.1.2").Rect;
                Vector2 c = Ctl("::").Rect.center;
                Run(Invariant($"drag {c.x} {c.y} {c.x + 361f - w.width} {c.y + 521f - w.height}"));
            }
        }

        // Presets.cfg is read when the painter starts (once per process) and written back whole; a first
        // start without it shows the default pins, and a file without combos gets the default combos but keeps
        // the default finish out beside a saved one.
        [Fact]
        public void PresetsFileIsReadAtStartAndWrittenBack()
        {
            Open();
            Run("click Show Help", "click Show Help");
            string path = KSPUtil.ApplicationRootPath + "GameData/ReforgedRedux/PluginData/Presets.cfg", before = File.ReadAllText(path);
            try
            {
                File.Delete(path);
                Reload();
                Run("toolbar", "click Dirt");
                Assert.True(Shows("Favorites"));

                File.WriteAllText(path, "key_undo = Ctrl+Shift+F5\nuiScale = 2\ncacheLimitMB = 300\nsymPaint = True\n" +
                    "REDUX_PRESET\n{\nname = Shiny\ntype = finish\nmetal = 0.5\nsmooth = 0.9\n}\n" +
                    "REDUX_PRESET\n{\nname = Teal\ntype = color\nr = 0\ng = 0.5\nb = 0.5\n}\n" +
                    "REDUX_PRESET\n{\ntype = color\n}\n" +
                    "REDUX_COMBO\n{\nname = Old\nstack = grime:whole:40;tint#FF0000:whole:2\n}\n" +
                    "REDUX_COMBO\n{\nname = Dead\n}\n");
                Reload();
                Run("toolbar");
                Assert.Equal(360f * 1.6f, Ctl("Reforged Redux v1.1.2").Rect.width, 1);
                Assert.True(Shows("Shiny"));
                Assert.False(Shows("VALVILOR's most used"));
                Assert.Equal("True", Ctl("Symmetry paint").Value);
                Run("click Colour");
                Assert.True(Shows("Teal"));
                Run("click Combo");
                Assert.True(Shows("Old"));
                Assert.False(Shows("Dead"));
                Assert.False(Shows("VALVILOR's Soot Marks"));
                Run("click Settings");
                Assert.Equal("Ctrl+Shift+F5", GuiHost.Controls[Row("Undo")].Text);
                Assert.True(Shows("Cache limit: No limit"));
                Run("click Show Help", "click Show Help");
                string cfg = Presets();
                Assert.Contains("key_undo = Ctrl+Shift+F5", cfg);
                Assert.Contains("uiScale = 1.6", cfg);
                Assert.Contains("recipe = grime;tint#FF0000", cfg);
                Assert.Contains("name = Teal\n\ttype = color", cfg);
                Assert.DoesNotContain("Dead", cfg);

                File.WriteAllText(path, "REDUX_PRESET\n{\nname = Shiny\ntype = finish\n}\n");
                Reload();
                Run("toolbar");
                Assert.False(Shows("VALVILOR's most used"));
                Run("click Combo");
                Assert.True(Shows("VALVILOR's Soot Marks"));
            }
            finally { File.WriteAllText(path, before); Reload(); }
        }

        // Lets the next painter read Presets.cfg again, as a fresh start of the game would.
        private static void Reload()
        {
            typeof(ReforgedPainter).GetField("presetsLoaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            ((System.Collections.IList)typeof(ReforgedPainter).GetField("pinned", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            Host.Scene(GameScenes.EDITOR, null);
        }

        // Troubleshooting settings: report and ignore a hovered part with the pick button, un-ignore it from
        // the list; the cache readout and clear.
        [Fact]
        public void SettingsReportIgnoreAndClearCache()
        {
            Open();
            Run("click Colour", "click Red", "hover 1", "key P", "click Settings", "click Report a part", "mouse 100 900 2");
            Assert.Contains("Part report written to KSP.log: tankL", Posted());
            Run("click Ignore a part", "mouse 100 900 2");
            Assert.Contains("Ignored: tankL.", Posted());
            Assert.Contains("KSP/Bumped _MainTex 64x64 centre #8C6673", Part(1));
            Assert.True(Shows("Ignored parts:"));
            Assert.Contains("REDUX_IGNORE", Presets());
            Run("key P");
            Assert.Contains("Spot: 'Red' -> 0 parts", Posted());
            Run("click x");
            Assert.Contains("tankL can be painted again.", Posted());
            Assert.Contains("centre #CD2323", Part(1));
            Assert.DoesNotContain("REDUX_IGNORE", Presets());

            string cache = KSPUtil.ApplicationRootPath + "GameData/ReforgedRedux/PluginData/BakeCache";
            Assert.NotEmpty(Directory.GetFiles(cache, "*.png"));
            Assert.True(Shows("Paint cache: 0 MB"));
            Run("click Clear paint cache");
            Assert.Empty(Directory.GetFiles(cache, "*.png"));
            Assert.Contains("Paint cache cleared.", Posted());
        }

        // Gameplay settings: heat tiles' weight and heat tolerance follow their settings once saved.
        [Fact]
        public void HeatTileSettingsChangeMassAndHeat()
        {
            Open();
            try
            {
                Run("click Dirt", "click Tiles", "hover 1", "key P", "frame 2");
                Assert.Contains("maxTemp=3000", Part(1));
                Assert.DoesNotContain("mass=0.75 ", Part(1));
                Run("click Settings", "click Heat tiles add weight", "click Heat tiles add heat tolerance", "click Low VRAM mode", "click Save changes", "frame 2");
                Assert.Contains("mass=0.75 maxTemp=1200", Part(1));
                Assert.Contains("lowVram = True", Presets());
            }
            finally { Defaults(); }
        }

        // Undo keeps 12 steps: after 13 paints, 12 undos reach the first paint and the next has nothing.
        [Fact]
        public void UndoStopsAtTheCapOfTwelve()
        {
            Open();
            Run("click Colour", "click Red", "hover 1", "key P", "click Blue");
            for (int i = 0; i < 12; i++) Run("key P");
            for (int i = 0; i < 12; i++) Run("click <---");
            Assert.Contains("centre #CD2323", Part(1));
            Assert.DoesNotContain("Nothing to undo", Posted());
            Run("click <---");
            Assert.Contains("Nothing to undo", Posted());
            Assert.Contains("centre #CD2323", Part(1));
            for (int i = 0; i < 12; i++) Run("click --->");
            Run("click --->");
            Assert.Contains("Nothing to redo", Posted());
            Assert.Contains("centre #2D69D2", Part(1));
        }

        // Rebinding: Esc keeps the old bind, Backspace clears it, a modifier is kept, a mouse button is
        // taken (the left one never), and Cancel drops the whole draft.
        [Fact]
        public void RebindEscBackspaceModifiersMouseAndCancel()
        {
            Open();
            try
            {
                Run("click Settings");
                Rebind("Paint", "key Escape");
                Assert.Equal("P", GuiHost.Controls[Row("Paint")].Text);
                Rebind("Paint", "key Backspace");
                Assert.Equal("None", GuiHost.Controls[Row("Paint")].Text);
                Rebind("Undo", "key J ctrl");
                Assert.Equal("Ctrl+J", GuiHost.Controls[Row("Undo")].Text);
                Rebind("Redo", "mouse 100 900 0");
                Assert.Equal("Press a key or mouse button...", GuiHost.Controls[Row("Redo")].Text);
                Run("mouse 100 900 3");
                Assert.Equal("Mouse 4", GuiHost.Controls[Row("Redo")].Text);
                Run("click Cancel", "click Settings");
                Assert.Equal("P", GuiHost.Controls[Row("Paint")].Text);
                Assert.Equal("None", GuiHost.Controls[Row("Undo")].Text);
                Assert.Equal("None", GuiHost.Controls[Row("Redo")].Text);
            }
            finally { Defaults(); }
        }

        // The cache limit button steps through 512 MB, 1-4 GB and wraps to no limit; Reset to defaults
        // greys Save again when nothing differs.
        [Fact]
        public void CacheLimitCyclesAndWraps()
        {
            Open();
            Run("click Settings");
            foreach (string next in new[] { "512 MB", "1 GB", "2 GB", "4 GB", "No limit" })
            {
                Run("click #" + GuiHost.Controls.First(c => c.Text.StartsWith("Cache limit: ")).Index);
                Assert.True(Shows("Cache limit: " + next), next);
            }
            Assert.False(Ctl("Save changes").Enabled);
            Run("click Cache limit: No limit");
            Assert.True(Ctl("Save changes").Enabled);
            Run("click Reset to defaults");
            Assert.False(Ctl("Save changes").Enabled);
            Assert.True(Shows("Close"));
        }
    }
}
