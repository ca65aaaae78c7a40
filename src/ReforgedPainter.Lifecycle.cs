/*
 * Draws the settings window, runs the per-frame input handling, manages the launcher button and
 * palette, and builds the red region preview meshes. Settings edits go into draft fields, and
 * nothing is stored until Save is pressed. Update checks bind presses each frame in a fixed
 * priority order, so at most one action fires per frame. BuildOverlay always calls ClearOverlay
 * first, then fills the paired ovMeshes and ovTrs lists that ClearOverlay later destroys.
 */
using UnityEngine;
using KSP.IO;
using System.Collections.Generic;
using KSP.UI.Screens;

namespace ReforgedRedux
{
	public partial class ReforgedPainter : MonoBehaviour
	{
		/// <summary>
		/// Window callback for the settings panel. It creates the drafts on first use, edits only
		/// the draft fields, and lets SettingsChanged decide whether Save is enabled. Cancel or
		/// Close hands off to CloseSettings.
		/// </summary>
		void DrawSettings(int id)
		{
			if (draftBinds == null) OpenSettingsDraft();
			GUILayout.BeginVertical();
			// Visible height in GUI units, leaving 140 for the title and bottom buttons, with a
			// floor of 240. For example, a 1080 screen at uiScale 1.5 gives 720 - 140 = 580.
			float viewH = Mathf.Max(240f, Screen.height / uiScale - 140f);
			// setContentH is measured on the previous Repaint, so the scroll view appears one pass
			// after the content outgrows the view. The same scroll flag pairs BeginScrollView with
			// EndScrollView further down.
			bool scroll = setContentH > viewH;
			if (scroll)
				setScroll = GUILayout.BeginScrollView(setScroll,
					GUILayout.Height(viewH));

			GUILayout.BeginVertical();
			Header(Loc.T("#RDX_HdrKeybinds", "Keybinds"));
			for (int i = 0; i < draftBinds.Length; i++)
			{
				GUILayout.BeginHorizontal();
				GUILayout.Label(BindLabel(draftBinds[i].id), builderLabel,
					GUILayout.Width(150f));
				// capturing holds the index of the bind waiting for input, or -1 when none is
				// waiting. Clicking the waiting bind again cancels the capture.
				string text = capturing == i
					? Loc.T("#RDX_KeyPress", "Press a key or mouse button...")
					: BindText(draftBinds[i]);
				if (GUILayout.Button(text, GUILayout.Height(22f)))
					capturing = capturing == i ? -1 : i;
				GUILayout.EndHorizontal();
			}
			Hint(Loc.T("#RDX_HintKeybinds",
				"Click a bind, then press a key or mouse button.\n" +
				"Esc cancels, Backspace clears it."));

			GUILayout.Space(4f);
			Header(Loc.T("#RDX_HdrPaint", "Paint"));
			draftEven = GUILayout.Toggle(draftEven,
				Loc.T("#RDX_EvenShine", "Even paint shine"));
			Hint(Loc.T("#RDX_HintEvenShine",
				"On: painted parts get one stock-like finish, so they all match.\n" +
				"Off: each part keeps its own stock shine."));

			GUILayout.Space(4f);
			Header(Loc.T("#RDX_HdrGameplay", "Gameplay"));
			// With Realism Overhaul, both toggles are drawn disabled and fixed at false, and
			// draftWeight and draftHeat are left as they were.
			if (ModuleReforged.RealismOverhaul)
			{
				GUI.enabled = false;
				GUILayout.Toggle(false,
					Loc.T("#RDX_TileWeight", "Heat tiles add weight"));
				GUILayout.Toggle(false,
					Loc.T("#RDX_TileHeat", "Heat tiles add heat tolerance"));
				// GUI.enabled must be switched back on, or every control drawn after this would
				// stay greyed out.
				GUI.enabled = true;
				GUILayout.Label(Loc.T("#RDX_HintRO",
					"Realism Overhaul found: heat tiles are looks only.\n" +
					"They don't change heat tolerance or weight."), hintStyle);
			}
			else
			{
				draftWeight = GUILayout.Toggle(draftWeight,
					Loc.T("#RDX_TileWeight", "Heat tiles add weight"));
				draftHeat = GUILayout.Toggle(draftHeat,
					Loc.T("#RDX_TileHeat", "Heat tiles add heat tolerance"));
				Hint(Loc.T("#RDX_HintTileWeight",
					"Weight: about 8 kg per square metre of tiles.\n" +
					"Heat tolerance: the part can take 2.5x more heat."));
			}

			GUILayout.Space(4f);
			Header(Loc.T("#RDX_HdrPerformance", "Performance"));
			draftGradual = GUILayout.Toggle(draftGradual,
				Loc.T("#RDX_GradualLoad", "Load painted crafts gradually"));
			Hint(Loc.T("#RDX_HintGradualLoad",
				"Off: a short pause, then the craft appears fully painted.\n" +
				"On: the craft appears right away and the paint fills in."));
			draftLowVram = GUILayout.Toggle(draftLowVram,
				Loc.T("#RDX_LowVram", "Low VRAM mode"));
			Hint(Loc.T("#RDX_HintLowVram",
				"Paint uses about 75% less graphics memory and\n" +
				"paints faster, but looks softer up close."));

			GUILayout.Space(4f);
			Header(Loc.T("#RDX_HdrTrouble", "Troubleshooting"));
			if (GUILayout.Button(diagPick
				? Loc.T("#RDX_MsgClickPart", "Point at the part to report and press <<1>>.", BindName("pick"))
				: Loc.T("#RDX_ReportPart", "Report a part"),
				GUILayout.Height(22f)))
			{
				// Report and ignore picking are exclusive: turning one on turns the other off.
				// Update consumes the active mode on the next pick bind press.
				diagPick = !diagPick;
				ignorePick = false;
				if (diagPick) ScreenMessages.PostScreenMessage(
					Loc.T("#RDX_MsgClickPart", "Point at the part to report and press <<1>>.", BindName("pick")), 3f,
					ScreenMessageStyle.UPPER_CENTER);
			}
			Hint(Loc.T("#RDX_HintTrouble",
				"For a part that paints wrongly. A report is\n" +
				"written to KSP.log for support.", BindName("pick")));
			if (GUILayout.Button(ignorePick
				? Loc.T("#RDX_MsgIgnorePick", "Point at the part to ignore and press <<1>>.", BindName("pick"))
				: Loc.T("#RDX_IgnorePart", "Ignore a part"), GUILayout.Height(22f)))
			{
				ignorePick = !ignorePick;
				diagPick = false;
				if (ignorePick) ScreenMessages.PostScreenMessage(
					Loc.T("#RDX_MsgIgnorePick", "Point at the part to ignore and press <<1>>.", BindName("pick")), 3f,
					ScreenMessageStyle.UPPER_CENTER);
			}
			Hint(Loc.T("#RDX_HintIgnore",
				"Reforged stops painting that part type completely.\n" +
				"Handy if a part from another mod looks wrong."));
			if (ModuleReforged.IgnoredParts.Count > 0)
			{
				GUILayout.Label(Loc.T("#RDX_IgnoredParts", "Ignored parts:"), builderLabel);
				// The set is copied and sorted so the rows have a stable alphabetical order. A
				// click only records the name, and the removal runs after every row is drawn.
				List<string> sorted = new List<string>(ModuleReforged.IgnoredParts);
				sorted.Sort();
				string unignore = null;
				for (int i = 0; i < sorted.Count; i++)
				{
					GUILayout.BeginHorizontal();
					GUILayout.Label(PartTitle(sorted[i]), builderLabel);
					if (GUILayout.Button("x", GUILayout.Width(24f),
						GUILayout.Height(20f))) unignore = sorted[i];
					GUILayout.EndHorizontal();
				}
				Hint(Loc.T("#RDX_HintIgnoredList", "Press x to let that part be painted again."));
				if (unignore != null)
				{
					// The shrunken set is saved before RefreshIgnored is called for the freed part
					// name.
					ModuleReforged.IgnoredParts.Remove(unignore);
					SavePresets();
					ModuleReforged.RefreshIgnored(unignore);
					ScreenMessages.PostScreenMessage(
						Loc.T("#RDX_MsgUnignored", "<<1>> can be painted again.", PartTitle(unignore)),
						3f, ScreenMessageStyle.UPPER_CENTER);
				}
			}
			// cacheBytes below zero means the size is unknown. Otherwise the disk size is re-read
			// at most once every 5 seconds of real time, because this callback runs several times
			// per frame.
			if (cacheBytes < 0 || Time.realtimeSinceStartup >= cacheBytesAt)
			{
				cacheBytes = WeatherCache.DiskCacheBytes();
				cacheBytesAt = Time.realtimeSinceStartup + 5f;
			}
			GUILayout.Label(Loc.T("#RDX_CacheSize", "Paint cache: <<1>>", SizeText(cacheBytes)),
				builderLabel);
			if (GUILayout.Button(Loc.T("#RDX_ClearCache", "Clear paint cache"),
				GUILayout.Height(22f)))
			{
				WeatherCache.ClearDiskCache();
				// Setting -1 forces a fresh size read on the next pass.
				cacheBytes = -1;
				ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgCacheCleared", "Paint cache cleared."), 2f,
					ScreenMessageStyle.UPPER_CENTER);
			}
			Hint(Loc.T("#RDX_HintCache",
				"Paint is saved so crafts load faster next time.\n" +
				"Clear it if a painted part ever looks wrong."));
			if (GUILayout.Button(Loc.T("#RDX_CacheLimit", "Cache limit: <<1>>", LimitText(draftCacheLimit)),
				GUILayout.Height(22f)))
			{
				// Steps to the next entry in CacheLimits and wraps at the end. If the draft value
				// is not in the array, IndexOf gives -1, so the first entry is chosen. With four
				// entries, index 3 wraps to 0.
				int at = System.Array.IndexOf(CacheLimits, draftCacheLimit);
				draftCacheLimit = CacheLimits[(at + 1) % CacheLimits.Length];
			}
			Hint(Loc.T("#RDX_HintCacheLimit",
				"When the cache gets bigger than this, the oldest\n" +
				"paint is removed. It is rebuilt when needed."));

			GUILayout.Space(6f);
			if (GUILayout.Button(Loc.T("#RDX_ResetDefaults", "Reset to defaults"), GUILayout.Height(22f)))
			{
				// Reset changes only the drafts. Nothing is stored until Save, and Cancel still
				// discards it.
				for (int i = 0; i < draftBinds.Length; i++)
				{
					draftBinds[i].key = draftBinds[i].defKey;
					draftBinds[i].ctrl = draftBinds[i].alt = draftBinds[i].shift = false;
				}
				draftGradual = false;
				draftEven = true;
				draftWeight = true;
				draftHeat = true;
				draftLowVram = false;
				draftCacheLimit = 0;
				capturing = -1;
			}

			GUILayout.EndVertical();
			// GetLastRect holds valid sizes only during Repaint. This records the height of the
			// inner vertical group, which drives the scroll decision on the next pass.
			if (Event.current.type == EventType.Repaint)
				setContentH = GUILayoutUtility.GetLastRect().height;
			if (scroll) GUILayout.EndScrollView();

			bool changed = SettingsChanged();
			GUILayout.BeginHorizontal();
			// Save is clickable only while some draft differs from the stored settings.
			GUI.enabled = changed;
			if (GUILayout.Button(Loc.T("#RDX_SaveChanges", "Save changes"), GUILayout.Height(22f))) SaveSettings();
			GUI.enabled = true;
			if (GUILayout.Button(changed ? Loc.T("#RDX_Cancel", "Cancel") : Loc.T("#RDX_Close", "Close"), GUILayout.Height(22f)))
				CloseSettings();
			GUILayout.EndHorizontal();
			GUILayout.EndVertical();
			// DragWindow comes last so the controls above get clicks first.
			GUI.DragWindow();
		}

		void Start()
		{
			// Both the event and the direct call can reach AddButton, which ignores the second
			// call once a button exists.
			GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
			if (ApplicationLauncher.Ready) AddButton();
			// Each load is guarded by its own flag, so it runs only while that flag is still
			// unset.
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
				// Short log: just name the mod and its version.
				Debug.Log("[ReforgedRedux] Reforged Materials Redux v" + Version + " loaded");
			}
			// Restores the saved size. Width is clamped to 300–700, and height runs from 220 up to
			// the screen height in GUI units.
			win.width = Mathf.Clamp(savedWinW, 300f, 700f);
			win.height = Mathf.Clamp(savedWinH, 220f, Screen.height / uiScale);
			brushLabel = Loc.T("#RDX_LblNone", "(none yet)");
			newName = Loc.T("#RDX_DefPreset", "My preset");
			comboName = Loc.T("#RDX_DefCombo", "My combo");
		}

		void OnDestroy()
		{
			// Undoes Start and the session: removes the launcher handler and button, both input
			// locks, and any preview meshes.
			GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
			if (button != null && ApplicationLauncher.Instance != null)
				ApplicationLauncher.Instance.RemoveModApplication(button);
			InputLockManager.RemoveControlLock(LockId);
			InputLockManager.RemoveControlLock(CapLockId);
			ClearOverlay();
		}

		void AddButton()
		{
			// Returns early when a button already exists or the launcher is not up yet, so no
			// second button is ever added.
			if (button != null || ApplicationLauncher.Instance == null) return;
			Texture2D icon = GameDatabase.Instance != null
				? GameDatabase.Instance.GetTexture("ReforgedRedux/icon", false)
				: null;
			if (icon == null)
			{
				// Blank fallback icon.
				icon = new Texture2D(38, 38);
			}
			// The off callback closes settings and stops capture and picking. It also nulls
			// draftBinds so the next DrawSettings opens fresh drafts.
			button = ApplicationLauncher.Instance.AddModApplication(
				delegate() { show = true; },
				delegate() { show = false; settingsOpen = false; capturing = -1; diagPick = false; ignorePick = false; draftBinds = null; },
				null, null, null, null,
				ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH | ApplicationLauncher.AppScenes.FLIGHT,
				icon);
		}

		// Colours come from REDUX_COLOR nodes in GameData; a built-in set
		// is used when none are found.
		static void LoadPalette()
		{
			// Clearing first makes a reload replace the palette instead of adding to it. palNames
			// and palCols are parallel, so index i in one matches index i in the other.
			palNames.Clear();
			palCols.Clear();
			ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("REDUX_COLOR");
			for (int i = 0; i < nodes.Length; i++)
			{
				string n = nodes[i].GetValue("name");
				string c = nodes[i].GetValue("color");
				if (string.IsNullOrEmpty(n) || string.IsNullOrEmpty(c)) continue;
				// The color value is read as comma-separated 0–255 components, and any fourth part
				// is ignored. For example, "205,35,35" becomes about (0.804, 0.137, 0.137).
				string[] p = c.Split(',');
				if (p.Length < 3) continue;
				float r, g, b;
				if (!float.TryParse(p[0], out r) || !float.TryParse(p[1], out g) ||
					!float.TryParse(p[2], out b)) continue;
				palNames.Add(n);
				palCols.Add(new Color(r / 255f, g / 255f, b / 255f));
			}
			// The built-in colours are used only when no node gave a valid name and colour.
			if (palNames.Count == 0)
			{
				string[] pn = { "White", "Grey", "Black", "Red", "Orange", "Yellow", "Green", "Blue" };
				float[][] pc = {
					new float[]{245,245,245}, new float[]{140,140,140}, new float[]{25,25,25},
					new float[]{205,35,35}, new float[]{235,130,30}, new float[]{240,205,50},
					new float[]{55,150,65}, new float[]{45,105,210} };
				for (int i = 0; i < pn.Length; i++)
				{
					palNames.Add(pn[i]);
					palCols.Add(new Color(pc[i][0] / 255f, pc[i][1] / 255f, pc[i][2] / 255f));
				}
			}
			Debug.Log("[ReforgedRedux] palette: " + palNames.Count + " colours");
		}
		void Update()
		{
			// While a bind is being captured, a press of mouse buttons 1–6 is stored together with
			// the Ctrl, Shift and Alt state. The early return keeps that press from also firing a
			// bind this frame.
			if (capturing >= 0 && draftBinds != null && capturing < draftBinds.Length)
			{
				for (int k = 1; k <= 6; k++)
				{
					// k 1..6 checks Mouse1 through Mouse6. The left button is never captured
					// here.
					KeyCode mb = KeyCode.Mouse0 + k;
					if (!Input.GetKeyDown(mb)) continue;
					{
						KeyBind b = draftBinds[capturing];
						b.key = mb;
						b.ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
						b.shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
						b.alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
						capturing = -1;
						return;
					}
				}
			}
			Part hov = Mouse.HoveredPart;
			// lastHovered keeps the last part that was under the mouse, even after the pointer
			// leaves it.
			if (hov != null) lastHovered = hov;
			if (colPrevPending || colPrevWasDrag) FlushColourPreview();
			// Saving waits until the left button is released, so dragging a control does not write
			// presets every frame.
			if (settingsDirty && !Input.GetMouseButton(0))
			{
				settingsDirty = false;
				SavePresets();
			}
			// The pin bind toggles a lock on the hovered part. The whole-craft region view ignores
			// it and releases any lock every frame.
			if (show && !regWhole && capturing < 0 && BindDown("pin") && !MouseOverMenus())
			{
				Part at = Mouse.HoveredPart;
				// Press the key again on the same part to let it go.
				if (at != null) ovLocked = ovLocked == at ? null : at;
			}
			if (regWhole) ovLocked = null;
			DrawRegionOverlay();
			// From here on only the first matching branch runs each frame. Both pick flags are
			// cleared before acting, so one press does exactly one report or ignore.
			if ((diagPick || ignorePick) && capturing < 0 && BindDown("pick") && !MouseOverMenus())
			{
				bool ignore = ignorePick;
				diagPick = false;
				ignorePick = false;
				if (ignore) IgnorePartUnderMouse(); else ReportPartUnderMouse();
			}
			else if (eyedrop && Input.GetMouseButtonDown(0))
			{
				eyedrop = false;
				// The pixel is read in a coroutine, at the position where the button went down.
				StartCoroutine(SamplePixel(Input.mousePosition));
			}
			else if (meshPick && capturing < 0 && BindDown("pick") && !MouseOverMenus())
			{
				meshPick = false;
				DoMeshPick(Input.mousePosition);
			}
			else if (capturing < 0 && !TypingInMenu() && BindDown("toggleMenu"))
			{
				SetMenuShown(!show);
			}
			else if (show && capturing < 0 && BindDown("undo") && !TypingInMenu()) UndoLast();
			else if (show && capturing < 0 && BindDown("redo") && !TypingInMenu()) RedoLast();
			else if (show && capturing < 0 && BindDown("resetBrush") && !TypingInMenu())
			{
				brushKind = 6;
				brushLabel = Loc.T("#RDX_LblResetStock", "Reset to stock");
				brIcon = null; brIconTint = Color.white; lastArm = null;
			}
			else if (show && capturing < 0 && !TypingInMenu() && BindDown("paint") && brushKind != 0)
			{
				overlayApplied = true;   // preview mesh hands over to the real paint
				// Mode 0, or a craft region that is not whole with nothing picked, paints every
				// part. Otherwise the picked part is used when both pickPart and pickId are set,
				// and the hovered part is used if not.
				if (mode == 0 || (regCraft && !regWhole && pickId == null
					&& !meshPick))
				{
					ApplyBrush(GetParts(), false);      // whole craft (unless Region picks single)
				}
				else
				{
					Part target = pickPart != null && pickId != null
						? pickPart : Mouse.HoveredPart;
					if (target != null)
					{
						List<Part> one = new List<Part>();
						one.Add(target);
						// includeChildren adds every descendant of the target, so the brush covers
						// the whole subtree.
						if (includeChildren) CollectChildren(target, one);
						ApplyBrush(one, true);
					}
				}
			}
		}

		/// <summary>
		/// Depth-first: each child is appended before its own children, and the starting part is
		/// not added. There is no duplicate check, so into should not already hold descendants.
		/// </summary>
		static void CollectChildren(Part p, List<Part> into)
		{
			for (int i = 0; i < p.children.Count; i++)
			{
				into.Add(p.children[i]);
				CollectChildren(p.children[i], into);
			}
		}

		static Material RegOverlayMat()
		{
			// The material is created once and then reused. The shader chain keeps trying names
			// until one is found.
			if (regOverlayMat != null) return regOverlayMat;
			// Find a shader first so the material never ends up with a
			// null shader.
			Shader sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
			if (sh == null) sh = Shader.Find("Particles/Alpha Blended");
			if (sh == null) sh = Shader.Find("Sprites/Default");
			if (sh == null) sh = Shader.Find("Unlit/Transparent");
			regOverlayMat = new Material(sh);
			// A white main texture and white tint let the vertex colours,
			// alpha included, decide the look.
			regOverlayMat.mainTexture = Texture2D.whiteTexture;
			if (regOverlayMat.HasProperty("_TintColor"))
				regOverlayMat.SetColor("_TintColor", Color.white);
			if (regOverlayMat.HasProperty("_Color"))
				regOverlayMat.SetColor("_Color", Color.white);
			// Queue 4000 is Unity's overlay range, so the preview draws after ordinary geometry.
			regOverlayMat.renderQueue = 4000;
			return regOverlayMat;
		}

		void ClearOverlay()
		{
			// ovMeshes and ovTrs are cleared together, because index i of one belongs to index i
			// of the other.
			for (int i = 0; i < ovMeshes.Count; i++)
				if (ovMeshes[i] != null) Destroy(ovMeshes[i]);
			ovMeshes.Clear();
			ovTrs.Clear();
			ovPart = null;
			ovToken = "~";
			ovStr = -1f;
		}
		static void EdgeInc(Dictionary<long, int> d, int a, int b)
		{
			// Builds an order-free key for an edge: the smaller index is shifted left 22 bits and
			// the larger one is ORed in. For example, (5,3) and (3,5) both become (3<<22)|5. This
			// works for vertex indices below 2^22.
			long key = a < b ? ((long)a << 22) | (uint)b : ((long)b << 22) | (uint)a;
			int c;
			d[key] = d.TryGetValue(key, out c) ? c + 1 : 1;
		}

		// Builds the region preview from the same clip the paint step uses,
		// so what is shown is what will be painted. The outline follows the
		// clipped edges, so sloped cuts look right too.
		void BuildOverlay(Part part, string token)
		{
			// The part, token and strength are stored even when the method returns without
			// building anything.
			ClearOverlay();
			ovPart = part;
			ovToken = token;
			ovStr = regStrength;
			if (part == null || token == "whole") return;
			if (token == "pickscan")
			{
				BuildPickPreview(part, null);
				return;
			}
			if (token.StartsWith("pick|"))
			{
				BuildPickPreview(part, token.Substring(5));
				return;
			}
			if (IsCraftTok(token))
			{
				// Craft tokens preview every part, each with the place token that PartPlace gives
				// it.
				List<Part> cparts = GetParts();
				for (int i = 0; i < cparts.Count; i++)
					if (cparts[i] != null)
						OverlayPart(cparts[i], PartPlace(cparts[i], token));
				return;
			}

			OverlayPart(part, token);
		}

		void OverlayPart(Part part, string token)
		{
			Transform vt = part.transform.Find("model");
			// Renderers are searched under the model child if there is one, otherwise under the
			// whole part. Inactive ones are included here and filtered out in the loops below.
			Renderer[] rends = (vt != null ? vt : part.transform).GetComponentsInChildren<Renderer>(true);
			Vector3 dir, up;
			float t0, t1, thick;
			bool dual;

			// Plane tokens get the cut geometry from PlaneWorld. Other tokens give a local axis
			// and fractions, which are turned into world distances by measuring the part's meshes.
			if (ModuleReforged.IsPlaneTok(token))
			{
				float spare;
				if (!ModuleReforged.PlaneWorld(part.transform, token,
					out dir, out t0, out thick, out up, out t1, out dual, out spare)) return;
			}
			else
			{
				Vector3 axL;
				float cutFrac, fadeFrac, heightFrac;
				if (!WeatherCache.RegionAxisDir(token, out axL, out cutFrac, out fadeFrac, out heightFrac)) return;
				dir = part.transform.TransformDirection(axL).normalized;
				up = part.transform.up;
				// Measure the part's own meshes along the axis and along up,
				// so the overlay spans the same range the paint uses.
				float tMin = float.MaxValue, tMax = float.MinValue;
				float uMin = float.MaxValue, uMax = float.MinValue;
				for (int r = 0; r < rends.Length; r++)
				{
					if (rends[r] == null || ModuleReforged.SkipRenderer(rends[r])
						|| !rends[r].enabled
						|| !rends[r].gameObject.activeInHierarchy) continue;
					Part op = rends[r].GetComponentInParent<Part>();
					// Renderers that belong to a nested child Part are skipped, so only this
					// part's own span is measured.
					if (op != null && op != part) continue;
					Mesh m0 = ModuleReforged.MeshOf(rends[r]);
					if (m0 == null || !m0.isReadable) continue;
					Vector3[] vv = m0.vertices;
					Transform lt = rends[r].transform;
					for (int i = 0; i < vv.Length; i++)
					{
						Vector3 wp = lt.TransformPoint(vv[i]);
						float proj = Vector3.Dot(wp, dir);
						if (proj < tMin) tMin = proj;
						if (proj > tMax) tMax = proj;
						float pu = Vector3.Dot(wp, up);
						if (pu < uMin) uMin = pu;
						if (pu > uMax) uMax = pu;
					}
				}
				// A part with no measurable span along the axis gets no overlay.
				if (tMax - tMin < 1e-5f) return;
				// cutFrac is a fraction of the measured span. For example, tMin 0, tMax 4 and
				// cutFrac 0.25 put the cut at 1.
				t0 = tMin + cutFrac * (tMax - tMin);
				// The second cut is used only when heightFrac is below 0.999 and the part has
				// height along up.
				dual = heightFrac < 0.999f && uMax - uMin > 1e-5f;
				// For example, uMin 0, uMax 2 and heightFrac 0.5 put the second cut at 1.
				t1 = uMin + heightFrac * (uMax - uMin);
				// For example, fadeFrac 0.2, cutFrac 0.25 and span 4 give 0.2 × 0.75 × 4 = 0.6.
				// The 0.05 floor keeps some blend width when cutFrac nears 1.
				thick = fadeFrac * Mathf.Max(0.05f, 1f - cutFrac) * (tMax - tMin);
			}

			// Fill opacity rises from 0.05 at zero strength to 0.14 at full strength.
			float fillAlpha = 0.05f + 0.09f * Mathf.Clamp01(regStrength);
			for (int r = 0; r < rends.Length; r++)
			{
				if (rends[r] == null || ModuleReforged.SkipRenderer(rends[r])
					|| !rends[r].enabled
					|| !rends[r].gameObject.activeInHierarchy) continue;
				Part rp = rends[r].GetComponentInParent<Part>();
				if (rp != null && rp != part) continue;   // child parts get their own
				Mesh sm = ModuleReforged.MeshOf(rends[r]);
				if (sm == null || !sm.isReadable) continue;
				List<Vector3> sverts; List<Vector3> snormals; List<Vector4> stangents; List<Vector2> suvs; List<int> stris;
				ModuleReforged.MeshToLists(sm, out sverts, out snormals, out stangents, out suvs, out stris);
				List<int> tris = new List<int>();
				List<int> dropTris = new List<int>();
				List<int> tris2 = null;
				// The first clip cuts the triangles at t0 along dir into kept and dropped lists.
				// In dual mode, the kept triangles are cut again along -up at -t1, and that second
				// result is what gets filled.
				ModuleReforged.ClipSoup(sverts, snormals, stangents, suvs, rends[r].transform,
					dir, t0, stris, tris, dropTris);
				List<int> fillTris = tris;
				if (dual)
				{
					tris2 = new List<int>();
					List<int> dropTris2 = new List<int>();
					ModuleReforged.ClipSoup(sverts, snormals, stangents, suvs, rends[r].transform,
						-up, -t1, tris, tris2, dropTris2);
					fillTris = tris2;
				}
				if (fillTris.Count == 0) continue;

				// Vertex alpha ramps up from the cut across the blend width.
				Color[] vcols = new Color[sverts.Count];
				for (int i = 0; i < vcols.Length; i++)
				{
					float a = fillAlpha;
					if (thick > 1e-4f)
					{
						float d = Vector3.Dot(rends[r].transform.TransformPoint(sverts[i]), dir) - t0;
						// Alpha is 15% of fillAlpha at the cut and reaches full fillAlpha at one
						// blend width past it.
						a = fillAlpha * (0.15f + 0.85f * Mathf.Clamp01(d / thick));
					}
					vcols[i] = new Color(1f, 0.12f, 0.12f, a);
				}

				Vector3[] olocs = new Vector3[sverts.Count];
				bool hn = snormals != null && snormals.Count == sverts.Count;
				for (int i = 0; i < sverts.Count; i++)
					olocs[i] = hn ? sverts[i] + snormals[i] * 0.004f : sverts[i];
				// Once paint has been applied, the fill mesh is skipped but the outline is still
				// built.
				if (!overlayApplied)
				{
					Mesh om = new Mesh();
					// Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit
					// indices stop at 65535.
					if (sverts.Count > 65000) om.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
					om.vertices = olocs;
					om.triangles = fillTris.ToArray();
					om.colors = vcols;
					ovMeshes.Add(om);
					ovTrs.Add(rends[r].transform);
				}

				// Boundary loop = triangle edges used once.
				Dictionary<long, int> edges = new Dictionary<long, int>();
				// Each triangle edge is counted. Edges shared by two triangles reach 2, while
				// edges used once lie on the border of the filled area.
				for (int tI = 0; tI + 2 < fillTris.Count; tI += 3)
				{
					EdgeInc(edges, fillTris[tI], fillTris[tI + 1]);
					EdgeInc(edges, fillTris[tI + 1], fillTris[tI + 2]);
					EdgeInc(edges, fillTris[tI + 2], fillTris[tI]);
				}
				List<int> lines = new List<int>();
				foreach (KeyValuePair<long, int> e in edges)
					if (e.Value == 1) { lines.Add((int)(e.Key >> 22)); lines.Add((int)(e.Key & 0x3FFFFF)); }
				if (lines.Count > 0)
				{
					Color[] lcol = new Color[sverts.Count];
					Color lineCol = new Color(1f, 0.2f, 0.2f, 0.85f);
					for (int i = 0; i < lcol.Length; i++) lcol[i] = lineCol;
					Mesh lm = new Mesh();
					if (sverts.Count > 65000) lm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
					lm.vertices = olocs;
					lm.colors = lcol;
					lm.SetIndices(lines.ToArray(), MeshTopology.Lines, 0);
					ovMeshes.Add(lm);
					ovTrs.Add(rends[r].transform);
				}
			}
		}
	}
}
