/*
 * Draws the painter's IMGUI window and the small sphere icons that preview temper palettes, finish
 * shine and metal colours. Each icon texture is built once per key and kept in a static
 * dictionary, so later frames reuse it. DrawWindow draws the whole window: tabs, undo/redo, one
 * tab body chosen by the tab index, the reset row, the mode strip, the brush readout and the scope
 * buttons. Corner controls change the UI scale, open settings or resize the window. In
 * whole-vessel mode, actions take a Snapshot and then change each part's ModuleReforged directly;
 * in spot mode they arm a brush for the hovered part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ReforgedRedux
{
    public partial class ReforgedPainter : MonoBehaviour
    {
        /// <summary>
        /// Maps a palette index to its colour stops; 0, 6 and any unlisted value fall back to
        /// TemperStops.
        /// </summary>
        static Color[] HeatPalette(int variant)
        {
            switch (variant)
            {
                case 1: return GreenStops;
                case 2: return RoseStops;
                case 3: return CopperStops;
                case 4: return RainbowStops;
                case 5: return OverblueStops;
                case 7: return WarmStops;
                default: return TemperStops;
            }
        }

        // multi-stop ramp at t in [0,1]
        static Color Temper(float t, Color[] stops)
        {
            // Scales t onto the stop indices, e.g. 5 stops and t 0.6 give 2.4, so i is 2 and the
            // result is 40% of the way from stops[2] to stops[3]; the array needs at least one
            // stop.
            t = Mathf.Clamp01(t) * (stops.Length - 1);
            int i = (int)t;
            // When t is 1, i lands on the last index, where there is no i+1 to blend with, so the
            // last stop is returned as is; a single stop always lands here.
            if (i >= stops.Length - 1) return stops[stops.Length - 1];
            return Color.Lerp(stops[i], stops[i + 1], t - i);
        }

        // one temper sphere per (palette, base/linear) combo
        static Texture2D HeatIcon(int variant, bool linear)
        {
            Texture2D tex;
            // Packs the palette and the ramp kind into one cache key, e.g. variant 3 with linear
            // gives 7 and without it gives 6.
            int key = variant * 2 + (linear ? 1 : 0);
            if (heatIcons.TryGetValue(key, out tex)) return tex;
            const int S = 28;
            // Each variant gets its own offset, so the swirl pattern differs between palettes even
            // at the same pixel.
            float phase = variant * 0.9f;
            Color[] stops = HeatPalette(variant);
            tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            Color[] px = new Color[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // Maps pixel centres to the range -1..1 on both axes, so the disc of radius 1
                    // fills the texture; r2 is the squared distance from the centre.
                    float nx = (x + 0.5f) / S * 2f - 1f, ny = (y + 0.5f) / S * 2f - 1f, r2 = nx * nx + ny * ny;
                    if (r2 > 1f) { px[y * S + x] = Color.clear; continue; }
                    // nz lifts each pixel onto a unit hemisphere, so (nx, ny, nz) is a surface
                    // normal; diff is its clamped dot with one fixed light direction.
                    float nz = Mathf.Sqrt(1f - r2);
                    float diff = Mathf.Clamp01(nx * -0.4f + ny * 0.55f + nz * 0.73f);
                    float t;
                    // The linear ramp runs from t 1 at the bottom edge to 0 at the top.
                    if (linear)
                        t = Mathf.Clamp01(1f - (ny * 0.5f + 0.5f));
                    else
                    {
                        // The non-linear ramp is a sine of mixed position terms, mapped from -1..1
                        // into 0..1 before the next line squeezes and biases it.
                        t = 0.5f + 0.5f * Mathf.Sin((nx + phase) * 3.1f
                            + Mathf.Cos(ny * 2.6f + phase) * 1.7f + nz * 1.9f);
                        t = Mathf.Clamp01(t * 0.9f + ny * 0.08f + 0.05f);
                    }
                    // Shading scales the ramp colour by 0.30 to 1.05, e.g. at the centre diff is
                    // about 0.73, giving a factor near 0.85.
                    Color c = Temper(t, stops) * (0.30f + 0.75f * diff);
                    // The high power keeps the highlight to a tight spot where diff is near 1; it
                    // is added to each channel and clamped so no channel passes 1.
                    float spec = Mathf.Pow(diff, 22f) * 0.85f;
                    px[y * S + x] = new Color(Mathf.Clamp01(c.r + spec), Mathf.Clamp01(c.g + spec), Mathf.Clamp01(c.b + spec), 1f);
                }
            }
            tex.SetPixels(px); tex.Apply();
            heatIcons[key] = tex;
            return tex;
        }

        // small row-icon showing that temper
        static void HeatSwatch(int i, bool linear)
        {
            // Reserves a fixed 28 by 28 layout slot beside the row's button and stretches the
            // cached icon into it with alpha blending on.
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.Width(28f), GUILayout.Height(28f));
            GUI.DrawTexture(r, HeatIcon(i, linear), ScaleMode.StretchToFill, true);
        }

        // one shine/spec sphere per (metal, smoothness) pair, cached as a tiny texture
        static Texture2D ShineIcon(float metal, float smooth)
        {
            // Key is metal and smoothness in hundredths, e.g. 0.5 and 0.8 give 50 * 1000 + 80 =
            // 50080.
            int key = (int)(metal * 100f) * 1000 + (int)(smooth * 100f);
            Texture2D tex;
            if (shineIcons.TryGetValue(key, out tex)) return tex;
            const int S = 26;
            tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            Color[] px = new Color[S * S];
            // Higher metal darkens the base grey from 0.62 down to 0.38.
            float baseL = Mathf.Lerp(0.62f, 0.38f, metal);
            // Smoothness raises the highlight exponent from 2 to 24, shrinking the highlight, and
            // its strength from 0.15 to 1.
            float g = Mathf.Lerp(2f, 24f, smooth);
            float spec = Mathf.Lerp(0.15f, 1f, smooth);
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float nx = (x + 0.5f) / S * 2f - 1f, ny = (y + 0.5f) / S * 2f - 1f, r2 = nx * nx + ny * ny;
                    if (r2 > 1f) { px[y * S + x] = Color.clear; continue; }
                    float nz = Mathf.Sqrt(1f - r2);
                    float diff = Mathf.Clamp01(nx * -0.4f + ny * 0.55f + nz * 0.73f);
                    float sp = Mathf.Pow(diff, g) * spec;
                    // Each pixel is a grey: the diffuse term runs from 25% to 100% of the base,
                    // and the highlight is added on top.
                    float v = baseL * (0.25f + 0.75f * diff) + sp;
                    px[y * S + x] = new Color(Mathf.Clamp01(v), Mathf.Clamp01(v), Mathf.Clamp01(v), 1f);
                }
            }
            tex.SetPixels(px); tex.Apply();
            shineIcons[key] = tex;
            return tex;
        }

        // small row-icon showing that finish's shine
        static void ShineSwatch(float metal, float smooth)
        {
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.Width(28f), GUILayout.Height(28f));
            GUI.DrawTexture(r, ShineIcon(metal, smooth), ScaleMode.StretchToFill, true);
        }

        // one swatch sphere per colour, cached as a tiny texture
        static Texture2D MetalIcon(Color c)
        {
            // Packs the colour into 8 bits per channel, e.g. (1, 0.5, 0) gives 255 << 16 | 127 <<
            // 8 | 0.
            int key = ((int)(c.r * 255) << 16) | ((int)(c.g * 255) << 8) | (int)(c.b * 255);
            Texture2D tex;
            if (metalIcons.TryGetValue(key, out tex)) return tex;
            const int S = 28;
            tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            Color[] px = new Color[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float nx = (x + 0.5f) / S * 2f - 1f, ny = (y + 0.5f) / S * 2f - 1f, r2 = nx * nx + ny * ny;
                    if (r2 > 1f) { px[y * S + x] = Color.clear; continue; }
                    float nz = Mathf.Sqrt(1f - r2);
                    float diff = Mathf.Clamp01(nx * -0.4f + ny * 0.55f + nz * 0.73f);
                    // Adds a vertical gradient from 0.55 at ny -1 to 1.15 at ny 1, on top of the
                    // diffuse term.
                    float light = 0.55f + 0.6f * (ny * 0.5f + 0.5f);
                    float spec = Mathf.Pow(diff, 24f) * 0.95f;
                    float l = (0.22f + 0.72f * diff) * light;
                    px[y * S + x] = new Color(Mathf.Clamp01(c.r * l + spec), Mathf.Clamp01(c.g * l + spec),
                                              Mathf.Clamp01(c.b * l + spec), 1f);
                }
            }
            tex.SetPixels(px); tex.Apply();
            metalIcons[key] = tex;
            return tex;
        }

        // small row-icon showing metal entry i
        static void MetalSwatch(int i)
        {
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.Width(28f), GUILayout.Height(28f));
            // Each MetalRGB entry is read as r, g, b at indices 0 to 2 and must hold at least
            // three values.
            GUI.DrawTexture(r, MetalIcon(new Color(MetalRGB[i][0], MetalRGB[i][1], MetalRGB[i][2])),
                ScaleMode.StretchToFill, true);
        }

        private void DrawWindow(int id)
        {
            // gridW is taken only in the Layout pass, so it stays the same for the Repaint pass of
            // that frame, as IMGUI needs the same layout in both.
            if (Event.current.type == EventType.Layout) gridW = win.width; // preview matches the window
            GUILayout.BeginVertical();
            // ---- category tabs
            tab = GUILayout.Toolbar(tab, new[] { Loc.T("#RDX_TabFinish", "Finish"), Loc.T("#RDX_TabColour", "Colour"), Loc.T("#RDX_TabMetals", "Metals"), Loc.T("#RDX_TabDirt", "Dirt"), Loc.T("#RDX_TabCombo", "Combo") });
            GUILayout.BeginHorizontal();
            // The arrow buttons run UndoLast and RedoLast.
            if (GUILayout.Button("<---", GUILayout.Height(22f))) UndoLast();
            if (GUILayout.Button("--->", GUILayout.Height(22f))) RedoLast();
            GUILayout.EndHorizontal();

            // ---- content (scrolls so any UI scale fits)
            GUILayout.Space(4f);
            tabScroll = GUILayout.BeginScrollView(tabScroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.ExpandHeight(true));
            // Any tab index from 4 up draws the Combo tab.
            if (tab == 0) DrawFinishTab();
            else if (tab == 1) DrawColourTab();
            else if (tab == 2) DrawMetalsTab();
            else if (tab == 3) DrawDirtTab();
            else DrawComboTab();
            GUILayout.EndScrollView();

            // ---- reset buttons (pinned at the bottom, sold by each tab)
            DrawResetRow();

            // ---- mode strip
            GUILayout.Space(6f);
            // Mode 0 is whole vessel and 1 is spot brush; the attached-parts and symmetry options
            // show only in spot mode.
            if (mode == 0)
                GUILayout.Label(Loc.T("#RDX_PressWhole", "Press P to paint the WHOLE vessel."), pressStyle);
            else
            {
                GUILayout.Label(Loc.T("#RDX_PressHovered", "Press P to paint the hovered part."), pressStyle);
                includeChildren = GUILayout.Toggle(includeChildren, "<b>" + Loc.T("#RDX_IncludeAttached", "Include attached parts") + "</b>", toggleBold);
                Hint(Loc.T("#RDX_HintAttached", "Also paints the parts attached onto the hovered part."));
                bool nextSym = GUILayout.Toggle(paintSym, "<b>" + Loc.T("#RDX_SymmetryPaint", "Symmetry paint") + "</b>", toggleBold);
                // Presets are written only when the symmetry toggle changes, not on every repaint.
                if (nextSym != paintSym) { paintSym = nextSym; SavePresets(); }
                Hint(Loc.T("#RDX_HintSym", "Also paints the part's symmetry copies."));
            }
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            if (brIcon != null)
            {
                Rect rc = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none,
                    GUILayout.Width(40f), GUILayout.Height(40f));
                // The tint applies only to the brush icon; GUI.color is put back so later controls
                // draw untinted.
                Color prev = GUI.color;
                GUI.color = brIconTint;
                GUI.DrawTexture(rc, brIcon, ScaleMode.StretchToFill, true);
                GUI.color = prev;
            }
            GUILayout.Label(brushLabel, brushStyle);
            GUILayout.EndHorizontal();
            if (tab == 0)
            {
                // A negative brMetal hides the metal/shine readout, and the Stock button arms with
                // metal -1. Tab 1 shows no strength line; tabs 2 and up show regStrength.
                if (brushKind == 1 && brMetal >= 0f)
                    GUILayout.Label(Loc.T("#RDX_LblMetalShine", "Metal: <<1>>    Shine: <<2>>", brMetal.ToString("0.00"), brSmooth.ToString("0.00")), hintStyle);
            }
            else if (tab != 1)
                GUILayout.Label(Loc.T("#RDX_LblStrengthVal", "Strength: <<1>>", regStrength.ToString("0.00")), hintStyle);
            // toggle help under the brush display
            GUILayout.Space(2f);
            bool h = GUILayout.Toggle(showHints, Loc.T("#RDX_ShowHelp", "Show Help"));
            // As with symmetry, presets are saved only when the help toggle actually flips.
            if (h != showHints) { showHints = h; SavePresets(); }

            // ---- scope: whole vessel or spot brush
            GUILayout.Space(8f);
            Color defBg = GUI.backgroundColor;
            GUILayout.BeginHorizontal(); // side-by-side
            // Only the active scope button gets a red or green background, and defBg is restored
            // so later controls keep the skin colour.
            GUI.backgroundColor = mode == 0 ? new Color(0.9f, 0.25f, 0.25f) : defBg;
            if (GUILayout.Button(Loc.T("#RDX_WholeVessel", "Whole vessel") + (mode == 0 ? " (" + Loc.T("#RDX_On", "ON") + ")" : ""), GUILayout.Height(22f))) mode = 0;
            GUI.backgroundColor = mode == 1 ? new Color(0.25f, 0.70f, 0.35f) : defBg;
            if (GUILayout.Button(Loc.T("#RDX_SpotBrush", "Spot brush") + (mode == 1 ? " (" + Loc.T("#RDX_On", "ON") + ")" : ""), GUILayout.Height(22f))) mode = 1;
            GUI.backgroundColor = defBg;
            GUILayout.EndHorizontal();
            Hint(Loc.T("#RDX_HintBrushMode", "Whole vessel paints every part. Spot brush paints\nonly the part under the cursor."));
            GUILayout.Space(16f); // bottom padding, below the mode picker
            GUILayout.EndVertical();

            // ---- corner grip, ± UI scale, Settings

            if (resizing && !Input.GetMouseButton(0)) resizing = false;
            // The scale buttons only set a ±0.1 request in scaleReq; they do not rescale inside
            // this window function.
            if (GUI.Button(new Rect(4f, win.height - 20f, 18f, 18f), "-", tinyBtn)) scaleReq = -0.1f;
            if (GUI.Button(new Rect(24f, win.height - 20f, 18f, 18f), "+", tinyBtn)) scaleReq = 0.1f;
            // Settings button, centred along the bottom edge
            string sLabel = Loc.T("#RDX_Settings", "Settings");
            float setBtnW = Mathf.Max(70f, tinyBtn.CalcSize(new GUIContent(sLabel)).x + 12f);
            if (GUI.Button(new Rect((win.width - setBtnW) * 0.5f, win.height - 20f, setBtnW, 18f),
                sLabel, tinyBtn))
            {
                settingsOpen = !settingsOpen;
                // Opening or closing settings resets capturing to -1.
                capturing = -1;
                if (settingsOpen) { OpenSettingsDraft(); // fresh draft from the committed choices
                    // open by the main window, not stacked on top of it
                    setWin.x = win.xMax + 6f; setWin.y = win.y;
                    // Settings goes 6 units right of the main window, or to its left if its 326
                    // width would pass the scaled screen edge, e.g. 1920 pixels at scale 1.2 gives
                    // a limit of 1600.
                    if (setWin.x + 326f > Screen.width / uiScale) setWin.x = win.x - 326f; }
            }
            // resize grip
            Rect grip = new Rect(win.width - 20f, win.height - 20f, 18f, 18f);
            GUI.Box(grip, "::");
            Event ge = Event.current;
            if (ge.type == EventType.MouseDown)
            {
                // Resizing starts only on a press inside the grip, and that press is consumed so
                // nothing under the grip reacts to it.
                resizing = grip.Contains(ge.mousePosition);
                if (resizing) ge.Use();
            }
            else if (ge.type == EventType.MouseUp)
            {
                if (resizing) ge.Use();
                resizing = false;
            }
            if (resizing)
            {
                // mousePosition is local to the window, so the corner tracks the cursor plus 10.
                // Width stays within 300 to 700, and height within 220 to the screen height in
                // scaled units.
                win.width = Mathf.Clamp(ge.mousePosition.x + 10f, 300f, 700f);
                win.height = Mathf.Clamp(ge.mousePosition.y + 10f, 220f, Screen.height / uiScale);
                savedWinW = win.width;
                savedWinH = win.height;
                settingsDirty = true;   // persisted in OnGUI (never write files mid-drag)
                // other windows z-sort above this one during the drag: swallow
                // raw events too so the click can't fire a lower window's button
                if (ge.type == EventType.MouseDrag) ge.Use();
            }
            // Window dragging is skipped while resizing, so a grip drag does not also move the
            // window.
            if (!resizing) GUI.DragWindow();
        }

        // ---- whole-UI scale (the window's position is rescaled so its
        //      top-left corner stays at the same place on screen)
        void ApplyScale(float delta)
        {
            // Rounds to one decimal so repeated ±0.1 steps cannot drift, then clamps to 0.6..1.6;
            // at a limit the change is zero and the method returns without marking settings dirty.
            float ns = Mathf.Clamp(Mathf.Round((uiScale + delta) * 10f) / 10f, 0.6f, 1.6f);
            if (Mathf.Abs(ns - uiScale) < 0.001f) return;
            // top-left scales with the ratio
            win.x = win.x * uiScale / ns;
            win.y = win.y * uiScale / ns;
            uiScale = ns;
            // The height limit depends on the scale, so it is clamped again after the scale
            // changes.
            win.height = Mathf.Clamp(win.height, 220f, Screen.height / uiScale);
            settingsDirty = true;   // persisted in OnGUI (debounced; never write while the mouse is down)
        }

        void ResetColourNow()
        {
            if (mode == 0)
            {
                // Snapshot runs before any module changes, so undo restores the colours as they
                // were. Parts without ModuleReforged are skipped.
                Snapshot(GetParts());
                List<Part> list = GetParts();
                for (int i = 0; i < list.Count; i++)
                {
                    ModuleReforged m = list[i].Modules.GetModule<ModuleReforged>();
                    if (m != null) m.ClearColourAndTints();
                }
            }
            else
            {
                // In spot mode nothing is painted yet: the brush icon is cleared and brush kind 7
                // is armed, to be applied to a hovered part.
                brIcon = null; brIconTint = Color.white; lastArm = null;
                Arm(7, Loc.T("#RDX_LblOriginalColour", "Original colour"));
            }
        }

        void RemoveMetalNow()
        {
            if (mode == 0)
            {
                // Same pattern as the colour reset: Snapshot first, then strip metal from each
                // part that has the module.
                Snapshot(GetParts());
                List<Part> list = GetParts();
                for (int i = 0; i < list.Count; i++)
                {
                    ModuleReforged m = list[i].Modules.GetModule<ModuleReforged>();
                    if (m != null) m.RemoveMetal();
                }
            }
            else
            {
                // Spot mode arms brush kind 8 with no swatch icon instead of changing any part
                // now.
                brIcon = null; brIconTint = Color.white; lastArm = null;
                Arm(8, Loc.T("#RDX_RemoveMetal", "Remove metal"));
            }
        }

        /// <summary>
        /// End-of-content row: reset buttons shown only on the tab that needs
        /// them (Colours: Original, Metals: Remove metal, Dirt: clean off), then the global
        /// "Reset All to stock" and brush-reset rows under them.
        /// </summary>
        void DrawResetRow()
        {
            GUILayout.Space(4f);
            // Each tab-specific button is drawn only on its tab: 1 for colour, 2 for metal, 3 for
            // dirt. The dirt one arms weathering -1.
            if (tab == 1 && GUILayout.Button(Loc.T("#RDX_OriginalReset", "Original (reset colour)"), GUILayout.Height(24f))) ResetColourNow();
            if (tab == 2 && GUILayout.Button(Loc.T("#RDX_RemoveMetal", "Remove metal"), GUILayout.Height(24f))) RemoveMetalNow();
            if (tab == 3 && GUILayout.Button(Loc.T("#RDX_CleanOff", "Clean weathering off"), GUILayout.Height(24f))) ArmWeather(-1);
            // - - - - global reset (always visible, all tabs)
            if (GUILayout.Button(Loc.T("#RDX_ResetAll", "Reset All to stock"), GUILayout.Height(24f)))
            {
                Snapshot(GetParts());
                List<Part> parts = GetParts();
                int n = 0;
                for (int i = 0; i < parts.Count; i++)
                {
                    ModuleReforged m = parts[i].Modules.GetModule<ModuleReforged>();
                    // n counts only parts that carry the module, so the message reports how many
                    // were actually cleared; it shows for 3 seconds.
                    if (m != null) { m.ClearAll(); n++; }
                }
                ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgResetN", "Reset <<1>> parts to stock", n), 3f, ScreenMessageStyle.UPPER_LEFT);
            }
            if (GUILayout.Button(Loc.T("#RDX_ResetBrush", "Reset brush to stock"), GUILayout.Height(22f)))
            {
                // Sets brush kind 6 and its label directly instead of going through Arm, and
                // clears the icon so the readout shows no swatch.
                brushKind = 6; brushLabel = Loc.T("#RDX_LblResetStock", "Reset to stock");
                brIcon = null; brIconTint = Color.white; lastArm = null;
            }
        }

        // ---- tab bodies ---------------------------------------------------

        void DrawFinishTab()
        {
            Header(Loc.T("#RDX_HdrFinishes", "Finishes"));
            // Stock arms metal -1 with shine 0.
            if (GUILayout.Button(Loc.T("#RDX_Stock", "Stock"), GUILayout.Height(26f))) ArmFinish(Loc.T("#RDX_Stock", "Stock"), -1f, 0f);
            // FinLabels and FinVals are parallel arrays, and each FinVals entry holds metal at 0
            // and shine at 1, so FinVals must have at least as many entries as FinLabels.
            for (int i = 0; i < FinLabels.Length; i++)
            {
                GUILayout.BeginHorizontal();
                ShineSwatch(FinVals[i][0], FinVals[i][1]);
                if (GUILayout.Button(Loc.N(FinLabels[i]), GUILayout.Height(28f)))
                    ArmFinish(Loc.N(FinLabels[i]), FinVals[i][0], FinVals[i][1]);
                GUILayout.EndHorizontal();
            }
            Header(Loc.T("#RDX_HdrMyFinishes", "My finishes"));
            DrawUserPresets(userFinish, false);
            if (GUILayout.Button((buildingFinish ? Loc.T("#RDX_CloseBuilder", "Close builder") : Loc.T("#RDX_CreateFinishPreset", "Create finish preset +")), GUILayout.Height(26f)))
                buildingFinish = !buildingFinish;
            if (buildingFinish) DrawFinishBuilder();
            if (DrawRegion()) ReArm();
            DrawRegionTarget();
            DrawKeepShiny();
        }

        // layout: Metal/Shine sliders -> name -> Apply/Save/Reset inline
        void DrawFinishBuilder()
        {
            float nm = SliderNum(Loc.T("#RDX_Metal", "Metal"), bMetal, 0f, 1f, ref bufMetal);
            float ns = SliderNum(Loc.T("#RDX_Shine", "Shine"), bSmooth, 0f, 1f, ref bufShine);
            // The live preview runs only on a frame where a slider value changed, not on every
            // repaint.
            if (nm != bMetal || ns != bSmooth) { bMetal = nm; bSmooth = ns; PreviewFinishLive(); }
            newName = GUILayout.TextField(newName);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Loc.T("#RDX_Apply", "Apply"))) ArmFinish(Loc.T("#RDX_LblCustomFinish", "Custom finish"), bMetal, bSmooth);
            if (GUILayout.Button(Loc.T("#RDX_Save", "Save")))
            {
                Preset p = new Preset();
                // An empty name falls back to the default preset name.
                p.name = string.IsNullOrEmpty(newName) ? Loc.T("#RDX_DefPreset", "My preset") : newName;
                p.isColor = false; p.metal = bMetal; p.smooth = bSmooth;
                // Walks backwards so RemoveAt does not skip entries; any existing preset with the
                // same name is replaced, so names stay unique.
                for (int i = userFinish.Count - 1; i >= 0; i--) if (userFinish[i].name == p.name) userFinish.RemoveAt(i);
                userFinish.Add(p);
                SavePresets();
            }
            // Clears both typed buffers along with the values, then previews metal 0 and shine 0
            // straight away.
            if (GUILayout.Button(Loc.T("#RDX_Reset", "Reset"))) { bMetal = 0f; bSmooth = 0f; bufMetal = bufShine = null; PreviewFinishLive(); }
            GUILayout.EndHorizontal();
            Hint(mode == 0 ? Loc.T("#RDX_HintDragVessel", "Drag to preview on the whole vessel.") : Loc.T("#RDX_HintDragPart", "Point at a part, drag to preview."));
        }

        // Spec-level preview of the raw Metal/Shine sliders (scope-aware)
        void PreviewFinishLive()
        {
            // In spot mode with no hovered part the list is empty and nothing changes.
            List<Part> list = mode == 0 ? GetParts() : (lastHovered != null ? new List<Part> { lastHovered } : new List<Part>());
            for (int i = 0; i < list.Count; i++)
            {
                ModuleReforged m = list[i].Modules.GetModule<ModuleReforged>();
                if (m != null) m.SetFinish(bMetal, bSmooth);
            }
        }

        // user colour/finish presets (saved in the config)
        void DrawUserPresets(List<Preset> list, bool isColor)
        {
            for (int i = 0; i < list.Count; i++)
            {
                Preset p = list[i];
                GUILayout.BeginHorizontal();
                // Only colour presets get a swatch; finish presets show just their name.
                if (isColor) Swatch(new Color(p.r, p.g, p.b));
                if (GUILayout.Button(p.name, GUILayout.Height(26f)))
                { if (isColor) ArmColour(new Color(p.r, p.g, p.b), p.name); else ArmFinish(p.name, p.metal, p.smooth); }
                if (GUILayout.Button("X", GUILayout.Width(26f), GUILayout.Height(26f)))
                { list.RemoveAt(i); SavePresets(); GUILayout.EndHorizontal(); return; }
                GUILayout.EndHorizontal();
            }
        }

        // keep-shiny toggle
        void DrawKeepShiny()
        {
            // The bold label relies on rich text in the toggleBold style.
            uiKeepShiny = GUILayout.Toggle(uiKeepShiny, "<b>" + Loc.T("#RDX_KeepShiny", "Keep shiny areas original") + "</b>", toggleBold);
            Hint(Loc.T("#RDX_HintKeepShiny", "Shiny spots (windows/chrome) stay unpainted;\ncolour & dirt fill around them."));
        }
    }
}
