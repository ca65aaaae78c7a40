using System;
using System.Collections.Generic;
using KSP.Localization;
using KSP.UI.Screens;
using UnityEngine;

namespace ReforgedRedux
{
	public partial class ReforgedPainter : MonoBehaviour
	{
		// Memoised per (token + frame): every descendant's paint asks for the craft cut at the same
		// position, and the extent walk is a full mesh-vertex pass per part.
		bool CraftCut(string tok)
		{
			// Memo hit only when both token and frame match. ccOk is cleared before any early
			// return below, so a cut that fails is also remembered as false for the rest of this
			// frame.
			if (tok == craftCutTok && Time.frameCount == craftCutFrame) return ccOk;
			craftCutTok = tok; craftCutFrame = Time.frameCount; ccOk = false;
			Vector3 dir; float cut, fade, height;
			// The first character of the token is swapped for 'g' to form the cache key, so tok
			// must hold at least one character.
			if (!WeatherCache.RegionAxisDir("g" + tok.Substring(1), out dir, out cut, out fade, out height)) return false;
			List<Part> parts = GetParts();
			if (parts.Count == 0) return false;
			// In the editor the axis is already in world space and up is world up. In flight it is
			// taken as local to the anchor part and turned into world space with that part.
			if (HighLogic.LoadedSceneIsEditor) { ccW = dir.normalized; ccU = Vector3.up; }
			else
			{
				Part anchor = CraftAnchor();
				if (anchor == null) return false;
				ccW = anchor.transform.TransformDirection(dir).normalized;
				ccU = anchor.transform.up;
			}
			// Sentinels. If no part adds a vertex, hMax stays below hMin and the check below
			// rejects the cut.
			float hMin = float.MaxValue, hMax = float.MinValue, vMin = float.MaxValue, vMax = float.MinValue;
			for (int i = 0; i < parts.Count; i++)
				if (parts[i] != null) CraftExtentPart(parts[i], ref hMin, ref hMax, ref vMin, ref vMax);
			if (hMax - hMin < 0.0001f) return false;
			// The cut sits at the fraction cut of the horizontal extent, and the fade band is the
			// fraction fade of the span beyond it. Example: hMin -2, hMax 3, cut 0.4 gives ccCw 0
			// and ccFw = fade*3. The 0.0001 floor keeps the band non-zero when the cut is at the far
			// end.
			ccCw = hMin + cut * (hMax - hMin); ccFw = fade * Mathf.Max(0.0001f, hMax - ccCw);
			// A height limit is applied only when height is below full and the craft has real
			// vertical extent.
			ccUseH = height < 0.999f && vMax - vMin > 0.0001f;
			// Example: vMin 0, vMax 10, height 0.5 gives ccH 5 and ccFh = fade*5.
			ccH = vMin + height * (vMax - vMin);
			ccFh = fade * Mathf.Max(0.0001f, ccH - vMin);
			ccOk = true; return true;
		}

		// True if any corner of any of this part's own renderers lies inside the craft cut.
		bool PartInCraftCut(Part p)
		{
			// The "model" child is preferred so only the part's mesh renderers are tested. Parts
			// without one fall back to their whole transform.
			Transform root = p.transform.Find("model");
			Renderer[] rs = (root != null ? root : p.transform).GetComponentsInChildren<Renderer>(false);
			for (int i = 0; i < rs.Length; i++)
			{
				Renderer r = rs[i];
				if (r == null || !r.enabled || ModuleReforged.SkipRenderer(r)) continue;
				Part owner = r.GetComponentInParent<Part>();
				if (owner != null && owner != p) continue; // a nested part's own pass covers it
				Mesh m = ModuleReforged.MeshOf(r); bool hasMesh = m != null;
				// Mesh bounds are in the renderer's local space, while r.bounds is already in
				// world space. That is why only the mesh case is transformed below.
				Bounds b = hasMesh ? m.bounds : r.bounds;
				for (int k = 0; k < 8; k++)
				{
					// Bits 0, 1 and 2 of k pick the sign on x, y and z, so the eight values of k
					// visit every corner. For example, k = 5 gives (+, -, +).
					Vector3 lv = b.center +
						Vector3.Scale(b.extents, new Vector3((k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f, (k & 4) == 0 ? -1f : 1f));
					Vector3 wp = hasMesh ? r.transform.TransformPoint(lv) : lv;
					// Inside means at or past the cut along ccW and, when the height limit is on,
					// at or below ccH along ccU.
					if (Vector3.Dot(wp, ccW) >= ccCw && (!ccUseH || Vector3.Dot(wp, ccU) <= ccH))
						return true;
				}
			}
			return false;
		}

		// A craft-frame token resolves to this part's own plane token; any other token passes
		// through unchanged, and a craft cut that can't be measured is "whole".
		string PartPlace(Part p, string tok)
		{
			if (p == null || !IsCraftTok(tok)) return tok;
			if (!CraftCut(tok)) return "whole";
			return ModuleReforged.PlaneToken(p.transform, ccW, ccCw, ccFw, ccUseH, ccU, ccH, ccFh);
		}

		// The surface choice (whole part / region / pick) and the settings of each.
		bool DrawRegion()
		{
			bool changed = false;

			// One question - which surface? - for every mode.
			const int kWhole = 0, kRegion = 1, kPick = 2;
			// The surface is derived from state rather than stored. An active pick wins over
			// Whole, since Pick also keeps regWhole true.
			int surf = !regWhole ? kRegion : (pickId != null || meshPick) ? kPick : kWhole;
			int nextSurf = GUILayout.Toolbar(surf, new string[] {
				Loc.T("#RDX_ModeWhole", "Whole part"),
				Loc.T("#RDX_ModeRegion", "Region"),
				Loc.T("#RDX_ModePick", "Pick") }, new GUILayoutOption[0]);
			Hint(Loc.T("#RDX_HintModes", "Whole part: paints all of it. Region: a slice by side\nand height. Pick: one separate piece of the part."));
			if (nextSurf != surf)
			{
				pickId = null; pickPart = null; meshPick = false;
				// Index 2 of the filter names is "Whole".
				regShineSpot = nextSurf == kWhole ? 2 : 0; // landing on Whole shows the whole part
				// Both Whole and Pick count as regWhole. Only Region slices.
				regWhole = nextSurf != kRegion;
				if (nextSurf == kRegion)
				{
					regCut = 0.4f; regHeight = 1f; regFade = 0f;
					regCutBuf = regHeightBuf = regFadeBuf = null;
					if (mode == 0) mode = 1; // no edge band to cut
				}
				else if (nextSurf == kPick) meshPick = true;
				changed = true;
			}
			// Clearing a pick can't hinge on nextSurf != pick - locking a new pick IS that change,
			// and it would clear the lock it was about to make. Clear whenever not on Pick.
			if (nextSurf != kPick && (pickId != null || meshPick))
			{
				pickId = null; pickPart = null; meshPick = false;
				changed = true;
			}
			if (nextSurf == kRegion)
			{
				int scope = regCraft ? 1 : 0;
				int newScope = GUILayout.Toolbar(scope, new string[] { Loc.T("#RDX_RegEachPart", "Each part"), Loc.T("#RDX_RegWholeCraft", "Whole craft") }, new GUILayoutOption[0]);
				if (newScope != scope) { regCraft = newScope == 1; changed = true; }
				if (regCraft) Hint(Loc.T("#RDX_HintRegCraft", "One slice across the whole craft, like the top half\nof a rocket or one side of a plane."));
				int nr = GUILayout.Toolbar(regAxis, new string[] { Loc.T("#RDX_AxTop", "Top"), Loc.T("#RDX_AxBtm", "Btm"), Loc.T("#RDX_AxFront", "Front"), Loc.T("#RDX_AxBack", "Back"), Loc.T("#RDX_AxLeft", "Left"), Loc.T("#RDX_AxRight", "Right") }, new GUILayoutOption[0]);
				if (nr != regAxis) { regAxis = nr; changed = true; }
				float nc = SliderNum(Loc.T("#RDX_Cutoff", "Cutoff"), regCut, 0f, 1f, ref regCutBuf);
				if (nc != regCut) { regCut = nc; changed = true; }
				float nh = SliderNum(Loc.T("#RDX_Height", "Height"), regHeight, 0f, 1f, ref regHeightBuf);
				if (nh != regHeight) { regHeight = nh; changed = true; }
				// Fade turns the hard boundary of the region into a band - 0 is the sharp cut,
				// 1 feathers to nothing.
				float nf = SliderNum(Loc.T("#RDX_Fade", "Fade"), regFade, 0f, 1f, ref regFadeBuf);
				if (nf != regFade) { regFade = nf; changed = true; }
			}
			else if (nextSurf == kPick)
			{
				if (pickId == null) Hint(Loc.T("#RDX_HintPick", "Point at a coloured piece and press <<1>> to select it, then paint it.\nEach separate piece has its own colour. A part drawn as one piece can't be split.", BindName("pick")));
				else if (GUILayout.Button(Loc.T("#RDX_PickAgain", "Pick a different piece"), new GUILayoutOption[] { GUILayout.Height(20f) }))
				{ pickId = null; pickPart = null; meshPick = true; changed = true; }
			}

			// Preview only matters once you're targeting something - there's nothing to preview
			// for a whole-part 100% paint.
			if (nextSurf != kWhole)
			{
				showOverlay = GUILayout.Toggle(showOverlay, "<b>" + Loc.T("#RDX_ShowPreview", "Show preview") + "</b>", toggleBold, new GUILayoutOption[0]);
				string pin = (showOverlay && ovLocked != null) ? Loc.T("#RDX_PreviewPinned", "Preview PINNED.") + " " : "";
				Hint(pin + Loc.T("#RDX_HintPreview", "Highlights where the paint will land.\nPoint at a part and press <<1>> to pin/unpin the preview.", BindName("pin")));
			}
			return changed;
		}

		// Is there paint on whatever we'd filter - the pinned part, the last one painted, or the
		// hovered one?
		bool TargetPainted()
		{
			Part p = ovLocked;
			if (p == null) p = lastPaintedPart;
			if (p == null) p = Mouse.HoveredPart;
			if (p == null) return false;
			ModuleReforged m = p.Modules.GetModule<ModuleReforged>();
			return m != null && m.Active;
		}

		// Whole-part mode on a painted part: the New/Original/Whole filters, tucked behind an
		// "Extra filters" button so they're off the main panel when you don't need them.
		void DrawRegionTarget()
		{
			// Not offered mid-Pick - picking the one mesh already chooses what gets painted.
			if (pickId != null || meshPick) { regShineSpot = 0; return; }
			if (!regWhole) { regShineSpot = 0; return; }
			// No paint on the target part means there's nothing for the filter to narrow to:
			// force it back to Whole.
			if (!TargetPainted()) { regShineSpot = 2; return; }
			string[] names = { Loc.T("#RDX_FilterNew", "New"), Loc.T("#RDX_FilterOriginal", "Original"), Loc.T("#RDX_FilterWhole", "Whole") };
			// regShineSpot indexes names directly, so it must stay in 0..2.
			if (GUILayout.Button(Loc.T("#RDX_ExtraFilters", "Extra filters  (<<1>>)", names[regShineSpot].ToLowerInvariant()),
					new GUILayoutOption[] { GUILayout.Height(20f) }))
				filtersOpen = !filtersOpen;
			if (!filtersOpen) Hint(Loc.T("#RDX_HintFiltersShort", "Limits paint to your new textures, or only the original one."));
			if (filtersOpen)
			{
				regShineSpot = GUILayout.Toolbar(regShineSpot, names, new GUILayoutOption[0]);
				Hint(Loc.T("#RDX_HintFilters", "New = only paints over the new textures you've applied.  Original = only paints over the original texture, not the new ones.  Whole = the whole part."));
			}
		}

		// Strength slider with Low/Med/Max presets.
		bool DrawStrength()
		{
			bool changed = false;

			float ns = SliderNum(Loc.T("#RDX_Strength", "Strength"), regStrength, 0.1f, 1f, ref regStrBuf);
		if (ns != regStrength) { regStrength = ns; changed = true; }
			GUILayout.BeginHorizontal();
			if (GUILayout.Button(Loc.T("#RDX_Low", "Low"), new GUILayoutOption[] { GUILayout.Height(20f) })) { regStrength = 0.25f; regStrBuf = null; changed = true; }
			if (GUILayout.Button(Loc.T("#RDX_Med", "Med"), new GUILayoutOption[] { GUILayout.Height(20f) })) { regStrength = 0.55f; regStrBuf = null; changed = true; }
			if (GUILayout.Button(Loc.T("#RDX_Max", "Max"), new GUILayoutOption[] { GUILayout.Height(20f) })) { regStrength = 1f; regStrBuf = null; changed = true; }
			GUILayout.EndHorizontal();


			return changed;
		}

		// Texture/pattern scale multiplier.
		bool DrawPatternSize()
		{
			bool changed = false;
			// Always offered: every choice paints a pattern texture, and the multiplier just changes
			// how big it appears.
			float scale = SliderNum(Loc.T("#RDX_PatternSize", "Pattern size"), regPatScale, 0.25f, 3f, ref regScaleBuf);
			if (scale != regPatScale) { regPatScale = scale; changed = true; }
			if (regPatScale != 1f && GUILayout.Button(Loc.T("#RDX_ResetPatternSize", "Reset pattern size"), new GUILayoutOption[] { GUILayout.Height(18f) }))
			{ regPatScale = 1f; regScaleBuf = null; changed = true; }
			return changed;
		}

		int StrengthCode()
		{
			// Maps strength 0.1..1 onto 12..90. Examples: 0.1 gives 12, 0.25 gives 25, 0.55 gives
			// 51, 1 gives 90. The clamp also covers a strength set outside the slider range.
			return Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(12f, 90f, (regStrength - 0.1f) / 0.9f)), 12, 90);
		}

		// Re-stamp every role token in a zone stack with the given place and level, keeping each
		// role's scale suffix.
		static string RemapPlace(string stack, string place, int lvl, float scale)
		{
			// A null or empty stack is returned unchanged.
			if (string.IsNullOrEmpty(stack)) return stack;
			string[] toks = stack.Split(';');
			for (int i = 0; i < toks.Length; i++)
			{
				string[] q = toks[i].Split(':');
				// Tokens with fewer than three ':' fields are kept as they are. For the rest only
				// the role field survives, and place, level and scale are rewritten.
				if (q.Length < 3) continue;
				toks[i] = q[0] + ":" + place + ":" + lvl + ModuleReforged.ScaleSuffix(q[0], scale);
			}
			return string.Join(";", toks);
		}

		// Snapshot of the given parts' full paint state - the single unit undo works on, so a key
		// press/stroke across many parts undoes as one. Must include Box+Scale, or undoing back to
		// a box stroke leaves the mask stale (one arrow offset).
		List<UndoEntry> Capture(List<Part> parts)
		{
			List<UndoEntry> set = new List<UndoEntry>(parts.Count);
			for (int i = 0; i < parts.Count; i++)
			{
				ModuleReforged m = parts[i] != null ? parts[i].Modules.GetModule<ModuleReforged>() : null;
				// Parts without the module are skipped, so the set can be shorter than the list or
				// even empty. An empty set is still pushed as a step.
				if (m == null) continue;
				UndoEntry u = new UndoEntry();
				u.part = parts[i];
				u.fin = m.rdxFinish; u.m = m.rdxMetal; u.s = m.rdxSmooth; u.col = m.rdxColored;
				u.r = m.rdxR; u.g = m.rdxG; u.b = m.rdxB;
				u.stack = m.rdxStack; u.zones = m.rdxZones; u.region = m.rdxRegion; u.spot = m.rdxShineSpot; u.scale = m.rdxScale;
				u.keepShiny = m.rdxKeepShiny; u.cmode = m.rdxColorMode; u.pdet = m.rdxPaintDetail;
				u.tdet = m.rdxTexDetail;
				set.Add(u);
			}
			return set;
		}

		void Snapshot(List<Part> parts)
		{
			undoStack.Add(Capture(parts));
			while (undoStack.Count > UndoCap) undoStack.RemoveAt(0);
			// A new action makes any redo history meaningless.
			redoStack.Clear();
		}

		static List<Part> PartsOf(List<UndoEntry> set)
		{
			List<Part> ps = new List<Part>(set.Count);
			// Parts destroyed since the capture compare equal to null under Unity and are dropped.
			for (int i = 0; i < set.Count; i++) if (set[i].part != null) ps.Add(set[i].part);
			return ps;
		}

		// Restore a set onto its parts; returns how many parts were restored.
		int RestoreSet(List<UndoEntry> set)
		{
			int n = 0;
			for (int i = 0; i < set.Count; i++)
			{
				UndoEntry u = set[i];
				if (u.part == null) continue;
				ModuleReforged m = u.part.Modules.GetModule<ModuleReforged>();
				if (m == null) continue;
				m.RestoreState(u.fin, u.m, u.s, u.col, u.r, u.g, u.b, u.stack, u.zones, u.region, u.spot, u.scale, u.keepShiny, u.cmode, u.pdet, u.tdet);
				n++;
			}
			return n;
		}

		void UndoLast()
		{
			if (undoStack.Count == 0) { ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgNothingUndo", "Nothing to undo"), 2.5f, ScreenMessageStyle.UPPER_LEFT); return; }
			List<UndoEntry> top = undoStack[undoStack.Count - 1];
			undoStack.RemoveAt(undoStack.Count - 1);
			// The current state must be captured before RestoreSet overwrites it. Capturing
			// afterwards would store the restored state and make redo a no-op.
			redoStack.Add(Capture(PartsOf(top))); // current state back onto the redo
			// n counts only parts still alive and still carrying the module, so it can be less
			// than the captured count.
			int n = RestoreSet(top);
			ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgUndo", "Undo (<<1>> parts)", n), 2.5f, ScreenMessageStyle.UPPER_LEFT);
		}

		void RedoLast()
		{
			if (redoStack.Count == 0) { ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgNothingRedo", "Nothing to redo"), 2.5f, ScreenMessageStyle.UPPER_LEFT); return; }
			List<UndoEntry> top = redoStack[redoStack.Count - 1];
			redoStack.RemoveAt(redoStack.Count - 1);
			// Same ordering as in undo. Capture first, then restore.
			undoStack.Add(Capture(PartsOf(top))); // current state back onto undo
			while (undoStack.Count > UndoCap) undoStack.RemoveAt(0);
			int n = RestoreSet(top);
			ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgRedo", "Redo (<<1>> parts)", n), 2.5f, ScreenMessageStyle.UPPER_LEFT);
		}

		// Lock game input while the pointer is over our windows - or while a pick/eyedrop mode
		// waits for its click - so a stray click doesn't fire through to the parts behind. Window
		// rects are in unscaled window space, so the mouse is divided by uiScale.
		void ManageInputLock()
		{
			// Input.mousePosition has y growing upward and IMGUI rects have it growing downward,
			// so y is flipped before dividing by the scale.
			Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) / uiScale;
			bool lockAll = eyedrop || diagPick || ignorePick;
			bool hot = show && (lockAll || win.Contains(m) || (settingsOpen && setWin.Contains(m)));
			// The lock is re-issued when its kind changes, switching between pick and hover, not
			// only when it is first taken.
			if (hot && (!inputLocked || lockedAll != lockAll))
			{
				// Pick and eyedrop modes lock every control so the next click reaches only the
				// tool. Plain hovering uses a lighter lock.
				if (lockAll) InputLockManager.SetControlLock(ControlTypes.All, LockId);
				else if (HighLogic.LoadedSceneIsEditor) InputLockManager.SetControlLock(ControlTypes.EDITOR_SOFT_LOCK, LockId);
				else InputLockManager.SetControlLock(ControlTypes.GROUP_GEAR, LockId);
				inputLocked = true; lockedAll = lockAll;
			}
			else if (!hot && inputLocked)
			{
				InputLockManager.RemoveControlLock(LockId); inputLocked = false; lockedAll = false;
			}
		}

		void OnGUI()
		{
			if (!show)
			{
				// Panel just closed - nothing should still be capturing or holding input.
				capturing = -1;
				SyncCaptureLock();
				if (inputLocked) { InputLockManager.RemoveControlLock(LockId); inputLocked = false; }
				return;
			}

			// Rebinding: a non-modifier keydown becomes the new bind; Backspace/Delete clear it and
			// Esc cancels. Consume the event so the same chord isn't also fired as a brush hotkey this frame.
			if (capturing >= 0 && Event.current.type == EventType.KeyDown && !IsModifierKey(Event.current.keyCode))
			{
				// A rebind writes into the settings draft, which is opened here if capture started
				// without it.
				if (draftBinds == null) OpenSettingsDraft();
				KeyBind b = draftBinds[capturing];
				KeyCode k = Event.current.keyCode;
				if (k == KeyCode.Backspace || k == KeyCode.Delete) { b.key = KeyCode.None; b.ctrl = b.shift = b.alt = false; }
				else if (k == KeyCode.Escape) { }
				else { b.key = k; b.ctrl = Event.current.control; b.shift = Event.current.shift; b.alt = Event.current.alt; }
				// Every handled key ends capture, including Esc, which leaves the bind untouched.
				capturing = -1;
				Event.current.Use();
			}

			GUI.skin = HighLogic.Skin;
			// Styles are built here because GUI.skin is only usable from inside OnGUI.
			if (headerStyle == null)
			{
				headerStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
				headerStyle.normal.textColor = Color.white;
				hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true };
				builderLabel = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true }; // section/label rows (filters, shape)
				brushStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, richText = true, wordWrap = true };
				brushStyle.normal.textColor = Color.white;
				pressStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, richText = true };
				toggleBold = new GUIStyle(GUI.skin.toggle) { richText = true };
			}
			if (tinyBtn == null)
			{
				tinyBtn = new GUIStyle(GUI.skin.button);
				tinyBtn.padding = new RectOffset(0, 0, 0, 0);
				tinyBtn.margin = new RectOffset(0, 0, 0, 0);
				tinyBtn.alignment = TextAnchor.MiddleCenter;
				tinyBtn.fontSize = 13;
				tinyBtn.fontStyle = FontStyle.Bold;
			}

			win.width  = Mathf.Clamp(win.width, 300f, 700f);
			win.height = Mathf.Clamp(win.height, 220f, Screen.height / uiScale);

			// UI scale: the windows are drawn inside a uiScale matrix; the height clamp above is
			// relative to the SCALED viewport so the window stays on-screen.
			Matrix4x4 prev = GUI.matrix;
			GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(uiScale, uiScale, 1f));

			win = GUILayout.Window(GetInstanceID(), win, DrawWindow,
				"Reforged Redux v" + Version,
				GUILayout.Width(win.width), GUILayout.Height(win.height));
			if (settingsOpen)
				setWin = GUILayout.Window(GetInstanceID() + 1, setWin, DrawSettings, Loc.T("#RDX_SettingsTitle", "Reforged Settings"), GUILayout.Width(320f));
			// The previous matrix is restored so the scale does not leak into other OnGUI drawing.
			GUI.matrix = prev;

			// UI scale change can't be applied mid-layout (it shifts the panel width between
			// BeginHorizontal and EndHorizontal of the button row - Unity throws).
			if (scaleReq != 0f) { ApplyScale(scaleReq); scaleReq = 0f; }
			// The lock runs after the windows so it tests this frame's rects.
			ManageInputLock();
			SyncCaptureLock();
		}

		void Header(string t)
		{
			GUILayout.Space(3f);
			GUILayout.Label(t, headerStyle);
		}

		// Paint-card grid geometry from the CURRENT window width - NOT its GUILayout rect, which
		// was measured during the window's layout pass and is one frame stale the instant you
		// widen the panel.
		int GridCols(float colW, out float cellW)
		{
			// Example: gridW 452 leaves 400. With colW 130 that gives 3 columns of about 133 each.
			// Below two columns' worth, 2 are forced and cells become narrower than colW.
			float avail = gridW - 52f; // window content + the two panel scrollbars
			int cols = Mathf.FloorToInt(avail / colW);
			if (cols < 2) cols = 2;
			cellW = avail / cols;
			return cols; // columns actually fitted (<2 -> 2)
		}

		static void Swatch(Color c)
		{
			Rect r = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.Width(28f), GUILayout.Height(28f));
			Color prev = GUI.color;
			GUI.color = c;
			GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill);
			GUI.color = prev;
		}

		// Fixed-width slider with a matching numeric entry; returns the (clamped) current value.
		// The typed text is buffered so partial input like "1." isn't thrown away.
		float SliderNum(string label, float val, float min, float max, ref string buf)
		{
			bool rb; return SliderNum(label, val, min, max, ref buf, null, out rb);
		}

		// Same slider, followed by a small Reset button on the same row - for sliders where
		// the user wants a one-click return to the default (built-in textures).
		float SliderNum(string label, float val, float min, float max, ref string buf, string resetLabel, out bool resetPressed)
		{
			resetPressed = false;
			// The buffer is seeded from the value on first use, or after a caller resets it to
			// null.
			if (buf == null) buf = val.ToString("0.00");
			GUILayout.BeginHorizontal();
			GUILayout.Label(label, builderLabel, GUILayout.Width(76f));
			float ns = GUILayout.HorizontalSlider(val, min, max, GUILayout.Width(118f), GUILayout.Height(20f));
			// Moving the slider overwrites whatever was typed.
			if (ns != val) buf = ns.ToString("0.00");
			buf = GUILayout.TextField(buf, GUILayout.Width(48f));
			if (resetLabel != null && GUILayout.Button(resetLabel, tinyBtn, GUILayout.Width(52f), GUILayout.Height(20f)))
				resetPressed = true;
			// Text that doesn't parse falls back to the slider value. Parsed text is clamped, but
			// the buffer keeps what was typed.
			float parsed; float result = float.TryParse(buf, out parsed) ? Mathf.Clamp(parsed, min, max) : ns;
			GUILayout.EndHorizontal();
			return result;
		}

		void Hint(string s)
		{
			if (showHints) GUILayout.Label(s, hintStyle);
		}
	}
}
