/*
 * Draws the contents of four painter tabs: colours, metals and heat tints, weathering patterns,
 * and saved combos. It also holds the colour builder and the helpers that read semicolon-separated
 * effect stacks. Preset buttons hand their choice to the Arm* methods, and many control changes
 * call ReArm. Changes to WeatherCache settings set settingsDirty. The colour builder keeps one
 * shared colour state in pH, pS, pV and pBright, which the picker square, hue bar, hex field and
 * RGB sliders all edit. When one control changes the colour, the other controls' text buffers are
 * nulled so they redraw from that state. Changed colours reach the parts through a throttled live
 * preview.
 */
using KSP.UI.Screens;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReforgedRedux
{
    public partial class ReforgedPainter : MonoBehaviour
    {
        /// <summary>
        /// Each control here that changes the region, the colour mode or the detail level is acted
        /// on the same frame, so an armed effect uses the new setting. The Detail slider appears
        /// only in Replace mode.
        /// </summary>
        private void DrawColourTab()
        {
            if (DrawRegion()) ReArm();
            DrawRegionTarget();
            DrawKeepShiny();
            // Toolbar index 0 means Replace (ColorReplace true) and index 1 means Overlay, so the
            // toolbar result maps straight back to the setting.
            int liveMode = WeatherCache.ColorReplace ? 0 : 1;
            int newMode = GUILayout.Toolbar(liveMode, new[] { Loc.T("#RDX_Replace", "Replace"), Loc.T("#RDX_Overlay", "Overlay") });
            if (newMode != liveMode)
            {
                WeatherCache.ColorReplace = (newMode == 0);
                settingsDirty = true;
                ReArm();
            }
            Hint(Loc.T("#RDX_HintColorModes", "Replace: full recolour, can turn a black part any colour.\nOverlay: tints the texture like the old style, cannot\nlighten or recolour dark/black parts."));

            bool detailReset;
            if (WeatherCache.ColorReplace)
            {
                // The slider works in percent (0 to 150), while PaintDetail is stored as a
                // fraction, so 0.75 shows as 75. Reset forces 100, which stores 1.0.
                float newD = SliderNum(Loc.T("#RDX_Detail", "Detail"), WeatherCache.PaintDetail * 100f, 0f, 150f, ref detailBuf, Loc.T("#RDX_ResetShort", "Reset"), out detailReset);
                if (detailReset) newD = 100f;
                // Values are compared as rounded percents, so slider jitter under half a percent
                // writes nothing. Nulling detailBuf makes the text box show the stored value
                // again.
                if (Mathf.RoundToInt(newD) != Mathf.RoundToInt(WeatherCache.PaintDetail * 100f)) { WeatherCache.PaintDetail = newD / 100f; detailBuf = null; settingsDirty = true; }
                Hint(Loc.T("#RDX_HintDetail", "0 = solid colour. Higher keeps hard details\n(panel lines, edges); flat areas stay solid."));
            }
            Header(Loc.T("#RDX_HdrColours", "Colours"));
            // colour creator stacks under the scroll, so colours start higher
            float colH = Mathf.Clamp(win.height - (buildingColor ? 560f : 310f), 150f, 1200f);
            // cap at the content height so the scrollbar hides when nothing overflows
            float colHUse = colContentH > 0f ? Mathf.Min(colContentH + 4f, colH) : colH;
            colScroll = GUILayout.BeginScrollView(colScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(colHUse));
            // GridCols gives the column count and, through colW, the width of each cell.
            int colCols = GridCols(ColWs, out float colW);

            // Each pass draws one row of colCols swatches. Index slots past the end of the palette
            // are filled with empty space of the same width so the last row stays aligned.
            for (int i = 0; i < palNames.Count; i += colCols)
            {
                GUILayout.BeginHorizontal();
                for (int x = 0; x < colCols; x++)
                {
                    int idx = i + x;
                    if (idx >= palNames.Count) { GUILayout.Space(colW); continue; }
                    GUILayout.BeginHorizontal(GUILayout.Width(colW));
                    Swatch(palCols[idx]);
                    if (GUILayout.Button(Loc.N(palNames[idx]), GUILayout.Height(28f))) ArmColour(palCols[idx], Loc.N(palNames[idx]));
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndHorizontal();
            }
            // After the loop, the last layout rect is the final row, so its yMax is the content
            // height used to size the scroll view next frame. It is read only on Repaint, when
            // layout rects hold real values. With an empty palette the old height is kept.
            if (palNames.Count > 0 && Event.current.type == EventType.Repaint) colContentH = GUILayoutUtility.GetLastRect().yMax;
            GUILayout.EndScrollView();

            Header(Loc.T("#RDX_HdrMyColours", "My colours"));
            DrawUserPresets(userColor, true);
            // Opening the builder also shrinks the colour list, because colH then subtracts 560
            // instead of 310.
            if (GUILayout.Button(buildingColor ? Loc.T("#RDX_CloseBuilder", "Close builder") : Loc.T("#RDX_CreateColourPreset", "Create colour preset +"), GUILayout.Height(26f))) buildingColor = !buildingColor;
            if (buildingColor) DrawColorBuilder();
        }
        /// <summary>
        /// Turns the HSV state into RGB, then scales each channel by pBright and caps it at 3. For
        /// example, pH 0, pS 1 and pV 1 give (1,0,0), and pBright 2 turns that into (2,0,0).
        /// </summary>
        private Color BuilderColor()
        {
            Color b = Color.HSVToRGB(pH, pS, pV);
            return new Color(Mathf.Min(b.r * pBright, 3f), Mathf.Min(b.g * pBright, 3f), Mathf.Min(b.b * pBright, 3f));
        }
        /// <summary>
        /// Loads a colour into the picker. Each channel is clamped to 0..1 before the HSV split,
        /// and pBright becomes the largest channel but never less than 1. For example, (1.5, 0.3,
        /// 0) gives the HSV of (1, 0.3, 0) with pBright 1.5. All text buffers are cleared and
        /// svHueKey is reset, so the fields and the picker square redraw from the new state.
        /// </summary>
        private void LoadPickerColour(Color c)
        {
            Color.RGBToHSV(new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)), out pH, out pS, out pV);
            pBright = Mathf.Max(1f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
            bufR = bufG = bufB = bufBright = hexBuf = null;
            svHueKey = -1;
        }
        /// <summary>
        /// Takes six hex digits, with any leading '#' characters removed. Null, empty or
        /// wrong-length text returns false and leaves c white. Non-hex digits make Convert throw,
        /// which is caught and also returns false. For example, "#FF8000" gives (1, 128/255, 0).
        /// </summary>
        private static bool TryHex(string s, out Color c)
        {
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
        /// <summary>
        /// Builds the picker textures only when they are needed. The hue bar and the 1x1 white
        /// marker are made once. The saturation/value square is rebuilt only when the hue, rounded
        /// to whole degrees, differs from svHueKey. Since the key is never negative, setting
        /// svHueKey to -1 forces a rebuild.
        /// </summary>
        private void EnsurePickerTex()
        {
            if (hueTex == null)
            {
                int tw = 120, th = 12;
                hueTex = new Texture2D(tw, th);
                Color[] cs = new Color[tw * th];
                for (int x = 0; x < tw; x++)
                {
                    // Dividing by tw-1 makes the last column hue 1, which wraps back to the same
                    // red as column 0.
                    Color rgb = Color.HSVToRGB((float)x / (tw - 1), 1f, 1f);
                    for (int y = 0; y < th; y++) cs[y * tw + x] = rgb;
                }

                hueTex.SetPixels(cs);
                hueTex.Apply();
            }
            if (markTex == null)
            {
                markTex = new Texture2D(1, 1);
                markTex.SetPixel(0, 0, Color.white);
                markTex.Apply();
            }
            int key = Mathf.RoundToInt(pH * 360f);
            if (svTex == null || key != svHueKey)
            {
                svHueKey = key;
                int sw = 190, sh = 130;
                // The square's texture is created once, and later rebuilds only rewrite its
                // pixels.
                if (svTex == null) svTex = new Texture2D(sw, sh);
                Color[] cs = new Color[sw * sh];
                for (int y = 0; y < sh; y++)
                {
                    // x maps to saturation (left to right) and y to value. Texture row 0 is drawn
                    // at the bottom, so value rises upward, which matches the marker placed at
                    // 1-pV from the top.
                    for (int x = 0; x < sw; x++) cs[y * sw + x] = Color.HSVToRGB(pH, (float)x / (sw - 1), (float)y / (sh - 1));
                }
                svTex.SetPixels(cs);
                svTex.Apply();
            }
        }
        /// <summary>
        /// Stores the builder colour as a pending preview and tries to send it at once. The
        /// throttle in FlushColourPreview decides whether it actually goes out now.
        /// </summary>
        private void PreviewColourLive()
        {
            colPrevCol = BuilderColor();
            colPrevPending = true;
            FlushColourPreview();
        }
        /// <summary>
        /// While the left mouse button is held, a pending colour is applied at most once every 0.12
        /// s, disk writes are skipped, and in mode 0 only the hovered part is updated. The finally
        /// block turns disk writes back on even if the apply throws. After a drag ends, the next
        /// call makes one full apply to the whole selection.
        /// </summary>
        private void FlushColourPreview()
        {
            bool held = Input.GetMouseButton(0);
            float now = Time.realtimeSinceStartup;
            // For example, with drag updates at 1.00, 1.05 and 1.13 s, the first is applied, the
            // second stays pending, and the third is applied because 0.13 is at least 0.12.
            if (colPrevPending && (!held || now - colPrevTime >= 0.12f))
            {
                colPrevTime = now;
                colPrevPending = false;
                colPrevWasDrag = held;
                WeatherCache.SkipDiskWrite = held;
                try { ApplyColourPreview(held && mode == 0); } // hover-only while dragging: others keep the saved look
                finally { WeatherCache.SkipDiskWrite = false; }
            }
            else if (!held && colPrevWasDrag)
            {
                colPrevWasDrag = false;
                ApplyColourPreview(false); // release = final: whole selection gets the last unthrottled colour
            }
        }
        /// <summary>
        /// Colour tokens are those starting tint#, paint# or omul#. StackHasColorTok looks only for
        /// paint# and omul#, so a stack holding only tint# tokens counts as having no colour.
        /// </summary>
        private static bool IsColorTok(string t)
        {
            return t != null && (t.StartsWith("tint#") || t.StartsWith("paint#") || t.StartsWith("omul#"));
        }
        private static bool StackHasColorTok(string st)
        {
            if (string.IsNullOrEmpty(st)) return false;
            string[] toks = st.Split(';');
            for (int i = 0; i < toks.Length; i++) if (toks[i].StartsWith("paint#") || toks[i].StartsWith("omul#")) return true;
            return false;
        }
        /// <summary>
        /// Any non-empty token that is not a colour token counts as a texture layer. For example,
        /// "rust;tint#x" returns true. Empty tokens from doubled ';' are ignored.
        /// </summary>
        private static bool StackHasTexLayer(string st)
        {
            if (string.IsNullOrEmpty(st)) return false;
            string[] toks = st.Split(';');
            for (int i = 0; i < toks.Length; i++) if (toks[i].Length > 0 && !IsColorTok(toks[i])) return true;
            return false;
        }

        /// <summary>
        /// The whole selection from GetParts is used only when hoveredOnly is false and mode is 0.
        /// Otherwise just lastHovered is used, or nothing if no part is hovered. Parts without a
        /// ModuleReforged are skipped.
        /// </summary>
        private void ApplyColourPreview(bool hoveredOnly)
        {
            List<Part> targets = (!hoveredOnly && mode == 0) ? GetParts()
                : (lastHovered != null) ? new List<Part> { lastHovered } : new List<Part>();
            for (int i = 0; i < targets.Count; i++)
            {
                Part p = targets[i];
                var m = p.Modules.GetModule<ModuleReforged>(0);
                if (m != null)
                {
                    m.rdxPaintDetail = WeatherCache.PaintDetail;       // live Detail slider
                    m.SetColour(colPrevCol);
                }
            }
        }
        /// <summary>
        /// changed collects edits from every control in this frame, so PreviewColourLive runs at
        /// most once per frame.
        /// </summary>
        private void DrawColorBuilder()
        {
            bool changed = false;
            EnsurePickerTex();

            GUILayout.BeginHorizontal();
            Swatch(BuilderColor());
            if (GUILayout.Button(eyedrop ? Loc.T("#RDX_ClickBang", "click!") : Loc.T("#RDX_PickBtn", "pick"), GUILayout.Width(48f)))
            {
                eyedrop = true;
                ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgEyedrop", "Eyedropper: click anything on screen"), 3f, ScreenMessageStyle.UPPER_LEFT);
            }
            GUILayout.Label("#", builderLabel, GUILayout.Width(14f));
            // The hex field shows the colour before pBright is applied, so Brightness never
            // changes the hex text.
            string liveHex = ModuleReforged.HexRGB(Color.HSVToRGB(pH, pS, pV));
            // hexBuf keeps text being typed that is not yet a valid colour, such as "FF80",
            // without changing the colour. Once the buffer matches the live hex again, it is
            // dropped.
            string curHex = hexBuf != null ? hexBuf : liveHex;
            string newHex = GUILayout.TextField(curHex, GUILayout.Width(84f));
            if (newHex != curHex)
            {
                hexBuf = newHex;
                if (TryHex(newHex, out Color hc))
                {
                    Color.RGBToHSV(hc, out pH, out pS, out pV);
                    svHueKey = -1;
                    // The RGB boxes' text would otherwise set the old colour back below.
                    bufR = bufG = bufB = null;
                    changed = true;
                }
            }
            else if (hexBuf != null && curHex == liveHex) hexBuf = null;

            GUILayout.EndHorizontal();

            // picking square + hue bar below it, mouse handling done by hand
            float svS = Mathf.Clamp(win.width - 34f, 180f, 660f);
            float svH = svS * 0.6f;
            Rect svR = GUILayoutUtility.GetRect(svS, svH, GUILayout.Width(svS), GUILayout.Height(svH));
            GUI.DrawTexture(svR, svTex, ScaleMode.StretchToFill);
            // The 6x6 marker is centred on saturation across and on 1-pV down, because GUI y grows
            // downward.
            Rect svMark = new Rect(svR.x + pS * svR.width - 3f, svR.y + (1f - pV) * svR.height - 3f, 6f, 6f);
            GUI.DrawTexture(svMark, markTex);

            Event e = Event.current;
            // MouseUp ends both drags wherever the mouse is. A drag starts only with a press
            // inside a rect, then keeps tracking outside it with clamping. e.Use() consumes the
            // event so no other control acts on it.
            if (e.type == EventType.MouseUp) { svDrag = false; hueDrag = false; }
            if (e.type == EventType.MouseDown && svR.Contains(e.mousePosition)) svDrag = true;
            if (svDrag && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag))
            {
                pS = Mathf.Clamp01((e.mousePosition.x - svR.x) / svR.width);
                pV = Mathf.Clamp01(1f - (e.mousePosition.y - svR.y) / svR.height);
                bufR = bufG = bufB = hexBuf = null;
                changed = true;
                e.Use();
            }

            GUILayout.Space(4f);
            float hueH = 18f;
            Rect hueR = GUILayoutUtility.GetRect(svS, hueH, GUILayout.Width(svS), GUILayout.Height(hueH));
            GUI.DrawTexture(hueR, hueTex, ScaleMode.StretchToFill);
            Rect hueMark = new Rect(hueR.x + pH * hueR.width - 1f, hueR.y, 3f, hueR.height);
            GUI.DrawTexture(hueMark, markTex);

            if (e.type == EventType.MouseDown && hueR.Contains(e.mousePosition)) hueDrag = true;
            if (hueDrag && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag))
            {
                // EnsurePickerTex has already run this frame, so after a hue change the square
                // redraws with the new hue on the next frame.
                pH = Mathf.Clamp01((e.mousePosition.x - hueR.x) / hueR.width);
                svHueKey = -1;
                bufR = bufG = bufB = hexBuf = null;
                changed = true;
                e.Use();
            }

            // The RGB sliders show the colour before pBright, on a 0..255 scale. Rounded
            // comparison ignores float drift from the HSV round trip. For example, moving R from
            // 255 to 128 with G and B at 0 gives value 0.502. The edited slider's buffer is kept
            // so typing is not interrupted.
            Color cur = Color.HSVToRGB(pH, pS, pV);
            float nr = SliderNum("R", cur.r * 255f, 0f, 255f, ref bufR);
            float ng = SliderNum("G", cur.g * 255f, 0f, 255f, ref bufG);
            float nb = SliderNum("B", cur.b * 255f, 0f, 255f, ref bufB);
            if (Mathf.RoundToInt(nr) != Mathf.RoundToInt(cur.r * 255f) || Mathf.RoundToInt(ng) != Mathf.RoundToInt(cur.g * 255f) || Mathf.RoundToInt(nb) != Mathf.RoundToInt(cur.b * 255f))
            {
                Color.RGBToHSV(new Color(nr / 255f, ng / 255f, nb / 255f), out pH, out pS, out pV);
                hexBuf = null;
                svHueKey = -1;
                changed = true;
            }
            // Brightness is compared exactly, so any slider movement counts as a change.
            float nbright = SliderNum(Loc.T("#RDX_Brightness", "Brightness"), pBright, 0f, 3f, ref bufBright);
            if (nbright != pBright) { pBright = nbright; changed = true; }
            if (changed) PreviewColourLive();

            newName = GUILayout.TextField(newName);
            GUILayout.BeginHorizontal();
            // Apply arms the brightness-scaled colour, which is the value that was shown in the
            // preview.
            if (GUILayout.Button(Loc.T("#RDX_Apply", "Apply"))) ArmColour(BuilderColor(), Loc.T("#RDX_LblCustomColour", "Custom colour"));
            // Saving stores the scaled RGB, so channels can be above 1. Any preset with the same
            // name is removed first, looping backward so RemoveAt does not skip entries. The new
            // preset is then appended and written to disk.
            if (GUILayout.Button(Loc.T("#RDX_Save", "Save")))
            {
                Preset p = new Preset();
                p.name = string.IsNullOrEmpty(newName) ? Loc.T("#RDX_DefPreset", "My preset") : newName;
                p.isColor = true;
                Color sc = BuilderColor();
                p.r = sc.r; p.g = sc.g; p.b = sc.b;
                for (int i = userColor.Count - 1; i >= 0; i--) if (userColor[i].name == p.name) userColor.RemoveAt(i);
                userColor.Add(p);
                SavePresets();
            }
            if (GUILayout.Button(Loc.T("#RDX_Reset", "Reset")))
            {
                // Zero saturation with full value gives white for any hue, at brightness 1.
                pH = 0f; pS = 0f; pV = 1f; pBright = 1f; bufR = bufG = bufB = bufBright = hexBuf = null;
                svHueKey = -1;
                PreviewColourLive();
            }
            GUILayout.EndHorizontal();
            Hint(Loc.T("#RDX_HintBrightness", "Brightness above 1 pushes past the texture."));
        }
        /// <summary>
        /// Metals and heat tints are drawn in a fixed grid of two columns of width ColW. Changes to
        /// the heat variant, strength or pattern size re-arm the effect. Variant 1 (Linear) is
        /// passed to HeatSwatch as true.
        /// </summary>
        private void DrawMetalsTab()
        {
            Header(Loc.T("#RDX_HdrMetals", "Metals"));
            Hint(Loc.T("#RDX_HintMetals", "Full metal finish + colour in one click."));
            if (DrawRegion()) ReArm();
            DrawKeepShiny();
            DrawDetailThroughTex();
            // When there is an odd number of metals, the last row is padded with empty space of
            // one column's width.
            for (int i = 0; i < MetalNames.Length; i += 2)
            {
                GUILayout.BeginHorizontal();
                for (int x = 0; x < 2; x++)
                {
                    int idx = i + x;
                    if (idx >= MetalNames.Length) { GUILayout.Space(ColW); continue; }
                    GUILayout.BeginHorizontal(GUILayout.Width(ColW));
                    MetalSwatch(idx);
                    if (GUILayout.Button(Loc.N(MetalNames[idx]), GUILayout.Height(28f))) ArmMetal(idx);
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndHorizontal();
            }

            Header(Loc.T("#RDX_HdrHeat", "Heat Discoloration"));
            Hint(Loc.T("#RDX_HintHeat", "Real temper colours plus a polished finish."));
            int newVar = GUILayout.Toolbar(heatVariant, new[] { Loc.T("#RDX_Mixed", "Mixed"), Loc.T("#RDX_Linear", "Linear") });
            if (newVar != heatVariant) { heatVariant = newVar; ReArm(); }
            if (DrawStrength()) ReArm();
            // Pattern size runs from 0.25 to 3. Exact comparison re-arms on any movement.
            float newScale = SliderNum(Loc.T("#RDX_PatternSize", "Pattern size"), regPatScale, 0.25f, 3f, ref regScaleBuf);
            if (newScale != regPatScale) { regPatScale = newScale; ReArm(); }
            for (int i = 0; i < HeatNames.Length; i += 2)
            {
                GUILayout.BeginHorizontal();
                for (int x = 0; x < 2; x++)
                {
                    int idx = i + x;
                    if (idx >= HeatNames.Length) { GUILayout.Space(ColW); continue; }
                    GUILayout.BeginHorizontal(GUILayout.Width(ColW));
                    HeatSwatch(idx, heatVariant == 1);
                    if (GUILayout.Button(Loc.N(HeatNames[idx]), GUILayout.Height(28f))) ArmHeatDiscolor(idx);
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndHorizontal();
            }
        }
        /// <summary>
        /// EnsureCustomScan runs before WeatherFiles or WeatherLabels are read. The favorites grid,
        /// the searchable list and the tinted looks are drawn in that order.
        /// </summary>
        private void DrawDirtTab()
        {
            EnsureCustomScan();
            Header(Loc.T("#RDX_HdrWeathering", "Weathering"));
            if (DrawStrength()) ReArm();
            if (DrawPatternSize()) ReArm();
            if (DrawRegion()) ReArm();
            DrawKeepShiny();
            DrawDetailThroughTex();

            if (pinned.Count > 0)
            {
                GUILayout.Label("<b>" + Loc.T("#RDX_Favorites", "Favorites") + "</b>", builderLabel);
                int wCols = GridCols(ColW, out float wW);
                for (int i = 0; i < pinned.Count; i += wCols)
                {
                    GUILayout.BeginHorizontal();
                    for (int x = 0; x < wCols; x++)
                    {
                        int pi = i + x;
                        if (pi >= pinned.Count) { GUILayout.Space(wW); continue; }
                        // pinned holds file names, which are matched back to an index in
                        // WeatherFiles. A pinned file not found in the list leaves a blank cell.
                        int w = WeatherFiles.IndexOf(pinned[pi]);
                        if (w < 0) { GUILayout.Space(wW); continue; }
                        if (GUILayout.Button(Loc.N(WeatherLabels[w]), GUILayout.Width(wW), GUILayout.Height(26f))) ArmWeather(w);
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(4f);
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("#RDX_Search", "Search:"), hintStyle, GUILayout.Width(48f));
            dirtSearch = GUILayout.TextField(dirtSearch, GUILayout.Height(20f));
            // The clear button appears only while search text is present.
            if (dirtSearch.Length > 0 && GUILayout.Button("x", GUILayout.Width(22f), GUILayout.Height(20f))) dirtSearch = "";
            GUILayout.EndHorizontal();
            GUILayout.Label(Loc.T("#RDX_AllPatterns", "All patterns (tick = pin a favorite):"), hintStyle);
            float wH = Mathf.Clamp(win.height - 330f, 150f, 1200f);
            float wUse = dirtContentH > 0f ? Mathf.Min(dirtContentH + 4f, wH) : wH;
            dirtScroll = GUILayout.BeginScrollView(dirtScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(wUse));
            string wq = dirtSearch.ToLowerInvariant();
            int shown = 0;
            for (int w = 0; w < WeatherLabels.Count; w++)
            {
                // A pattern matches if the lowercased query is found in either the raw label or
                // the localised label.
                if (wq.Length > 0 && WeatherLabels[w].ToLowerInvariant().IndexOf(wq) < 0 && Loc.N(WeatherLabels[w]).ToLowerInvariant().IndexOf(wq) < 0) continue;
                GUILayout.BeginHorizontal();
                bool pin = pinned.Contains(WeatherFiles[w]);
                bool pin2 = GUILayout.Toggle(pin, "", GUILayout.Width(20f));
                // Toggling a pin updates pinned and saves at once. The favorites grid above was
                // already drawn, so the change shows there next frame.
                if (pin2 != pin) { if (pin2) pinned.Add(WeatherFiles[w]); else pinned.Remove(WeatherFiles[w]); SavePresets(); }
                if (GUILayout.Button(Loc.N(WeatherLabels[w]), GUILayout.Height(26f))) ArmWeather(w);
                GUILayout.EndHorizontal();
                shown++;
            }
            // With no matches, nothing is drawn inside the scroll view, so GetLastRect would not
            // be a row. A fixed 24 px height is used instead.
            if (Event.current.type == EventType.Repaint) dirtContentH = shown > 0 ? GUILayoutUtility.GetLastRect().yMax : 24f;
            GUILayout.EndScrollView();
            Hint(Loc.T("#RDX_HintStack", "Effects stack. Colourless textures take any\ntint below or a colour from the Colour tab."));
            GUILayout.Space(4f);
            Header(Loc.T("#RDX_HdrTinted", "Tinted worn looks"));
            int cols = GridCols(ColW, out float tintW);
            for (int i = 0; i < DirtNames.Length; i += cols)
            {
                GUILayout.BeginHorizontal();
                for (int x = 0; x < cols; x++)
                {
                    int idx = i + x;
                    if (idx >= DirtNames.Length) { GUILayout.Space(tintW); continue; }
                    GUILayout.BeginHorizontal(GUILayout.Width(tintW));
                    // Each DirtRGB entry is read as an r, g, b triple for the swatch.
                    Swatch(new Color(DirtRGB[idx][0], DirtRGB[idx][1], DirtRGB[idx][2]));
                    if (GUILayout.Button(Loc.N(DirtNames[idx]), GUILayout.Height(28f))) ArmDirtTint(idx);
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndHorizontal();
            }
        }
        /// <summary>
        /// Unlike the colour mode toolbar, this toggle only stores the setting and marks it dirty;
        /// it does not call ReArm.
        /// </summary>
        private void DrawDetailThroughTex()
        {
            bool td = GUILayout.Toggle(WeatherCache.TexDetail, Loc.T("#RDX_DetailThroughTex", "Detail through textures"));
            if (td != WeatherCache.TexDetail) { WeatherCache.TexDetail = td; settingsDirty = true; }
            Hint(Loc.T("#RDX_HintDetailTex", "On: panel lines and edges stay visible through\nweathering. Off: textures cover everything."));
        }
        /// <summary>
        /// The combo tab shares the region, strength and pattern controls with the other tabs.
        /// Below them it lists saved combos and saves new ones from the hovered part.
        /// </summary>
        private void DrawComboTab()
        {
            Header(Loc.T("#RDX_HdrSavedCombos", "Saved combos"));
            Hint(Loc.T("#RDX_HintCombos", "Set a part up on the other tabs, then save it here."));
            if (DrawRegion()) ReArm();
            DrawRegionTarget();
            DrawKeepShiny();
            DrawDetailThroughTex();
            if (DrawStrength()) ReArm();
            if (DrawPatternSize()) ReArm();
            if (userCombo.Count == 0) GUILayout.Label(Loc.T("#RDX_NoCombos", "No saved combos yet."), hintStyle);
            for (int i = 0; i < userCombo.Count; i++)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(userCombo[i].name, GUILayout.Height(26f))) ArmCombo(userCombo[i], true);
                if (GUILayout.Button("X", GUILayout.Width(26f), GUILayout.Height(26f)))
                {
                    // After a removal, the open horizontal group is closed before the break so
                    // Begin and End stay balanced. The remaining rows are drawn next frame from
                    // the shortened list.
                    userCombo.RemoveAt(i);
                    SavePresets();
                    GUILayout.EndHorizontal();
                    break;
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(6f);
            Header(Loc.T("#RDX_HdrSaveCombo", "Save a new combo"));
            comboName = GUILayout.TextField(comboName);
            if (GUILayout.Button(Loc.T("#RDX_SaveHovered", "Save hovered part's combo +"), GUILayout.Height(26f))) SaveComboFromHovered();
            Hint(Loc.T("#RDX_HintPointPainted", "Point at a painted part first, then click."));
        }
        /// <summary>
        /// Keeps the text before the first ':' in each token and drops empty tokens. A ':' at index
        /// 0 is not treated as a separator, so that token is kept whole. For example,
        /// "rust:0.5;tint#ff0000:1;;grime" becomes "rust;tint#ff0000;grime", and null or empty
        /// input gives "".
        /// </summary>
        private static string StripToRecipe(string stack)
        {
            if (string.IsNullOrEmpty(stack)) return "";
            string[] toks = stack.Split(';');
            List<string> keep = new List<string>();
            for (int i = 0; i < toks.Length; i++)
            {
                int k = toks[i].IndexOf(':');
                string name = k > 0 ? toks[i].Substring(0, k) : toks[i];
                if (name.Length == 0) continue;
                keep.Add(name);
            }
            return string.Join(";", keep.ToArray());
        }
    }
}
