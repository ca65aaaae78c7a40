using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReforgedRedux
{
	public partial class ReforgedPainter : MonoBehaviour
	{
		// Paint a BIT of the part under the cursor: pick the rendered piece the pointer is on (any submesh of any renderer),
		// then the next paints that bit alone. The ray is tested against the triangles themselves, so it works on parts
		// with no colliders at all.
		void DoMeshPick(Vector3 mousePos)
		{
			Part part = Mouse.HoveredPart;
			if (part == null) { ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgPointPart", "Point at a part first, then press <<1>>.", BindName("pick")), 3f, ScreenMessageStyle.UPPER_LEFT); return; }
			Camera cam = Camera.main;
			if (cam == null) return;
			Ray ray = cam.ScreenPointToRay(mousePos);
			Transform root = part.transform.Find("model");
			// Inactive renderers are gathered too, then dropped in the loop by the enabled and
			// activeInHierarchy test.
			Renderer[] rs = (root ?? part.transform).GetComponentsInChildren<Renderer>(true);
			float best = float.MaxValue; Renderer bestR = null; int bestSub = -1;
			for (int ri = 0; ri < rs.Length; ri++)
			{
				Renderer r = rs[ri];
				if (r == null || ModuleReforged.SkipRenderer(r) || !r.enabled || !r.gameObject.activeInHierarchy) continue;
				Part owner = r.GetComponentInParent<Part>();
				if (owner != null && owner != part) continue;                 // a geometry-part's decorative mesh belongs to ANOTHER part
				Mesh m = ModuleReforged.MeshOf(r);
				// Reading vertices and triangles needs a readable mesh, so unreadable meshes are
				// skipped.
				if (m == null || !m.isReadable) continue;
				var vs = m.vertices; Transform rt = r.transform;
				for (int sub = 0; sub < m.subMeshCount; sub++) { var tri = m.GetTriangles(sub);
					for (int i = 0; i + 2 < tri.Length; i += 3) {
						// The nearest hit over all renderers and submeshes wins. Because the
						// comparison is strict, an equal distance keeps the first one found.
						float d; if (RayTri(ray, rt.TransformPoint(vs[tri[i]]), rt.TransformPoint(vs[tri[i + 1]]), rt.TransformPoint(vs[tri[i + 2]]), out d) && d < best) { best = d; bestR = r; bestSub = sub; } } }
			}
			if (bestR == null) { ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgNoMesh", "No mesh under the cursor - this part may not be splittable."), 4f, ScreenMessageStyle.UPPER_LEFT); return; }
			// The key is the renderer's relative path, "#", then the submesh. BuildPickPreview
			// rebuilds the same string to find the piece, so both must stay in step.
			pickId = ModuleReforged.RelPath(bestR.transform, part.transform) + "#" + bestSub;
			pickPart = part;
			ovLocked = part;          // show the wire on the picked part, locked here
			ReArm();                  // the region label + what's highlighted follow the pick at once (region/overlay poll pickId)
			ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgPickedPiece", "Picked piece: <<1>>", bestR.name), 3f, ScreenMessageStyle.UPPER_LEFT);
		}

		// Moller-Trumbore ray/triangle: hit distance t along the ray, true on a hit.
		static bool RayTri(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float t)
		{
			t = 0f;
			Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(ray.direction, e2);
			float det = Vector3.Dot(e1, p);
			// A determinant near zero means the ray runs parallel to the triangle. Both signs are
			// accepted, so back faces are hit too.
			if (det > -1e-7f && det < 1e-7f) return false;
			float f = 1f / det;
			Vector3 s = ray.origin - a;
			float u = Vector3.Dot(s, p) * f;
			if (u < 0f || u > 1f) return false;
			Vector3 q = Vector3.Cross(s, e1);
			float v = Vector3.Dot(ray.direction, q) * f;
			if (v < 0f || u + v > 1f) return false;
			t = Vector3.Dot(e2, q) * f;
			// Hits at or behind the ray origin, with t up to 1e-4, don't count.
			return t > 1e-4f;
		}

		// a stable translucent colour for a picked piece (HSV golden ratio over the hue)
		static Color PieceColor(int i)
		{
			// Stepping the hue by the golden ratio keeps neighbouring pieces apart: pieces 1, 2
			// and 3 get hues 0.618, 0.236 and 0.854.
			Color c = Color.HSVToRGB((i * 0.61803f) % 1f, 0.7f, 1f);
			c.a = 0.34f;
			return c;
		}

		// the OUTLINE of one meshed piece (its boundary loops only - interior triangle edges are shared twice
		// and skipped, so the lines ride the part's own surface), in red.
		void AddPieceOutline(Renderer r, Mesh msh, int sub)
		{
			int[] tri = msh.GetTriangles(sub);
			if (tri.Length == 0) return;
			Vector3[] v = msh.vertices, nrm = msh.normals, vs = new Vector3[v.Length];
			bool hn = nrm != null && nrm.Length == v.Length;
			// Lifting each vertex 0.006 along its normal keeps the overlay from depth-fighting the
			// part's own surface. Without a matching normal array the overlay sits right on the
			// surface.
			for (int i = 0; i < v.Length; i++) vs[i] = hn ? v[i] + nrm[i] * 0.006f : v[i];
			var edgeN = new Dictionary<long, int>();
			for (int i = 0; i + 2 < tri.Length; i += 3) { EdgeInc(edgeN, tri[i], tri[i + 1]); EdgeInc(edgeN, tri[i + 1], tri[i + 2]); EdgeInc(edgeN, tri[i + 2], tri[i]); }
			var idx = new List<int>();
			// Only edges counted once are boundary edges. Each key is unpacked as its high bits
			// and its low 22 bits, so this must mirror the packing in EdgeInc, and vertex indices
			// wider than 22 bits would not round-trip.
			foreach (var kv in edgeN) if (kv.Value == 1) { idx.Add((int)(kv.Key >> 22)); idx.Add((int)(kv.Key & 0x3FFFFF)); }
			if (idx.Count == 0) return;
			var cs = new Color[v.Length]; var hot = new Color(1f, 0.25f, 0.25f, 0.9f); for (int i = 0; i < cs.Length; i++) cs[i] = hot;
			// Above 65000 vertices the 16-bit index format can't address every vertex, so 32-bit
			// indices are used.
			var mo = new Mesh(); if (v.Length > 65000) mo.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			mo.vertices = vs; mo.colors = cs;
			mo.SetIndices(idx.ToArray(), MeshTopology.Lines, 0);
			ovMeshes.Add(mo); ovTrs.Add(r.transform);
		}

		// a TRANSLUCENT FILL of one meshed piece (its own surface, slightly lifted), in the given colour.
		void AddPieceFill(Renderer r, Mesh msh, int sub, Color col)
		{
			int[] tri = msh.GetTriangles(sub);
			if (tri.Length == 0) return;
			Vector3[] v = msh.vertices, nrm = msh.normals, vs = new Vector3[v.Length];
			bool hn = nrm != null && nrm.Length == v.Length;
			for (int i = 0; i < v.Length; i++) vs[i] = hn ? v[i] + nrm[i] * 0.006f : v[i];
			var cs = new Color[v.Length]; for (int i = 0; i < cs.Length; i++) cs[i] = col;
			var mo = new Mesh(); if (v.Length > 65000) mo.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			mo.vertices = vs; mo.triangles = tri; mo.colors = cs;
			ovMeshes.Add(mo); ovTrs.Add(r.transform);
		}

		// the pick preview of a part: with no target every piece gets its own tint; with a target the picked piece
		// (or the rest of the part, or all of it, by the shine spot) is filled, or outlined once applied
		void BuildPickPreview(Part part, string pickTarget)
		{
			Transform root = part.transform.Find("model");
			Renderer[] rs = (root ?? part.transform).GetComponentsInChildren<Renderer>(true);
			int piece = 0;
			for (int ri = 0; ri < rs.Length; ri++)
			{
				Renderer r = rs[ri];
				if (r == null || ModuleReforged.SkipRenderer(r) || !r.enabled || !r.gameObject.activeInHierarchy) continue;
				Part owner = r.GetComponentInParent<Part>();
				if (owner != null && owner != part) continue;
				Mesh m = ModuleReforged.MeshOf(r);
				if (m == null || !m.isReadable) continue;
				// The piece count runs across every renderer, so tints stay distinct over the
				// whole part rather than restarting per renderer.
				for (int sub = 0; sub < m.subMeshCount; sub++, piece++)
				{
					if (pickTarget == null) { AddPieceFill(r, m, sub, PieceColor(piece)); continue; }
					// This must match the key built in DoMeshPick exactly, or no piece is
					// recognised as the pick.
					bool isPick = ModuleReforged.RelPath(r.transform, part.transform) + "#" + sub == pickTarget;
					// regShineSpot 2 shows every piece, 1 shows every piece but the pick, and 0
					// shows only the pick.
					bool shown = regShineSpot == 2 || (regShineSpot == 1 ? !isPick : isPick);
					if (!shown) continue;
					if (overlayApplied) AddPieceOutline(r, m, sub); else AddPieceFill(r, m, sub, new Color(1f, 0.15f, 0.15f, 0.34f));
				}
			}
		}

		// draws the region overlay on the anchored part, for a mesh pick or a region (not for a whole-vessel paint);
		// it is rebuilt when the part, the region, the strength or the applied state changes.
		void DrawRegionOverlay()
		{
			Part anchor; string ovl;
			if (pickId != null && pickPart != null) { anchor = pickPart; ovl = "pick|" + pickId; }
			else if (meshPick) { anchor = ovLocked != null ? ovLocked : lastHovered; ovl = "pickscan"; }
			else { anchor = ovLocked != null ? ovLocked : lastHovered; ovl = CurRegion(); }
            bool ovlCraft = IsCraftTok(ovl);
            if (ovlCraft && pickId == null && !meshPick) anchor = CraftAnchor();   // craft cut follows the vessel, not the painted part
			// A whole-vessel paint with no pick and no scan has no region to show.
			bool want = show && showOverlay && anchor != null && (pickId != null || meshPick || !regWhole);
			if (!want) { if (ovPart != null) ClearOverlay(); return; }             // off → no overhead at all
			if (anchor != ovPart || ovl != ovToken) overlayApplied = false;        // a new part or region: the simulation doesn't carry over
			// Rebuild only when something it depends on changes; the throttle below caps the rate of a craft cut.
			bool changed = (anchor != ovPart) || (ovl != ovToken) ||
				(regStrength != ovStr) || (overlayApplied != ovApplied);
            // ovCount is only updated on a build, so a count change held back by the throttle is
            // retried on later frames.
            if (ovlCraft && !changed && CraftPartCount() != ovCount) changed = true;   // a part added/removed: rebuild, else it's a one-frame flicker
			if (changed && ovlCraft && ovPart != null &&
				(Time.realtimeSinceStartup - ovBuiltAt) < 0.25f) changed = false;      // ...but never more than ~4×/sec, to stay cheap
			if (changed) { BuildOverlay(anchor, ovl); ovApplied = overlayApplied; ovBuiltAt = Time.realtimeSinceStartup; ovCount = CraftPartCount(); }

			Material mat = RegOverlayMat();
			// A transform destroyed since the last build compares as null, and its mesh is skipped
			// until the next rebuild.
			for (int i = 0; i < ovMeshes.Count; i++)
				if (ovTrs[i] != null && ovMeshes[i] != null)
                    Graphics.DrawMesh(ovMeshes[i], ovTrs[i].localToWorldMatrix, mat, ovTrs[i].gameObject.layer);
		}

		List<Part> GetParts()
		{
			// A copy is returned because ApplyBrush appends symmetry counterparts to the list it
			// is given.
			if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.ship != null) return new List<Part>(EditorLogic.fetch.ship.parts);
			if (FlightGlobals.ActiveVessel != null) return new List<Part>(FlightGlobals.ActiveVessel.parts);
			return new List<Part>();
		}

		void ApplyBrush(List<Part> parts, bool spot)
		{
			// This is taken before symmetry expansion, so it is the first part passed in and never
			// a counterpart.
			if (parts.Count > 0) lastPaintedPart = parts[0];
			// a spot paint with symmetry on also covers the parts' symmetry counterparts
			if (spot && paintSym)
			{
				List<Part> extra = new List<Part>();
				for (int i = 0; i < parts.Count; i++)
				{
					Part p = parts[i]; if (p == null || p.symmetryCounterparts == null) continue;
					for (int j = 0; j < p.symmetryCounterparts.Count; j++) { Part c = p.symmetryCounterparts[j]; if (c != null && !parts.Contains(c) && !extra.Contains(c)) extra.Add(c); }
				}
				parts.AddRange(extra);
			}
			// The snapshot is taken after symmetry expansion, so an undo also restores the
			// counterparts.
			Snapshot(parts);   // before-state for CTRL+Z (if enabled)
            // tint vs replace only matters for paints that tint
            bool paintTintApplies = brushKind == 2 || (brushKind == 1 && brAlsoColor)
                || (brushKind == 3 && IsColorTok(brTex))
                || (brushKind == 5 && ((brCombo != null && brCombo.hasColor) || StackHasColorTok(brComboStack)));
            // the texture detail setting applies to paints that lay a texture
            bool texDetailApplies = (brushKind == 3 && !IsColorTok(brTex))
                || (brushKind == 5 && ((brCombo != null && !string.IsNullOrEmpty(brCombo.recipe)) || StackHasTexLayer(brComboStack)));
            // the region of a cut; none for a whole-vessel paint or a mesh pick
            string region = regWhole || pickId != null ? null : CurRegion();
            bool craftReg = IsCraftTok(region) && CraftCut(region);   // the vessel-axis cut is on
			int applied = 0;
			for (int i = 0; i < parts.Count; i++)
			{
				ModuleReforged mr = parts[i].Modules.GetModule<ModuleReforged>();
				if (mr == null || mr.Excluded) continue;                                // excluded parts are left alone
				if (craftReg && !PartInCraftCut(parts[i])) continue;   // the axis region cuts by part position
				// The pick key is a path inside one model, so it only means something on parts of
				// the same type.
				if (pickId != null && pickPart != null && parts[i].partInfo != pickPart.partInfo) continue;   // mesh pick: only parts of the picked part's type
				mr.rdxKeepShiny = uiKeepShiny;
				if (paintTintApplies) mr.rdxPaintDetail = WeatherCache.PaintDetail;   // new paints honour the "Colour detail" setting
				if (texDetailApplies) mr.rdxTexDetail = WeatherCache.TexDetail;   // new weathering honours the "Texture detail" setting
				bool onWhole = regWhole && pickId == null && !meshPick && mr.Active;
				// undivided whole-vessel paints fill the drawn mesh wholesale
				if (onWhole && regShineSpot == 0)
				{
					bool done = true;
					switch (brushKind)
					{
						case 1: mr.PaintedFinish(brMetal, brSmooth, brAlsoColor, brColor); break;
						case 2: mr.PaintedColour(brColor); break;
						case 3: mr.PaintedWeather(brLevel, brTex, brScale); break;
						case 7: mr.PaintedClearColour(); break;
						default: done = false; break;
					}
					// A wholesale paint skips the region setting and the layered path below. Other
					// brush kinds fall through to that path.
					if (done) { applied++; continue; }
				}
				// Brushes 4, 6 and 8 only clear, so they leave the part's region as it is.
				if (brushKind != 4 && brushKind != 6 && brushKind != 8) mr.SetRegion(onWhole ? (regShineSpot == 1 ? "base" : "whole") : PartPlace(parts[i], CurRegion()));
				mr.rdxShineSpot = (pickId != null && !brForceNew) ? regShineSpot : 0;   // the shine spot carries over with a mesh pick; a fresh paint resets to "all"
				switch (brushKind)
				{
					case 1:
						// A negative metal is the "no shine" brush, which ArmFinish arms without
						// an icon.
						if (brMetal < 0f) mr.ClearFinish();                                  // "no shine": drop the part's shading, keep its colours
						else if (brAlsoColor) mr.SetBoth(brMetal, brSmooth, brColor); else mr.SetFinish(brMetal, brSmooth); applied++; break;
					case 2: mr.SetColour(brColor); applied++; break;
					case 3: mr.AddWeather(brLevel, brTex, PartPlace(parts[i], brPlace), brScale); applied++; break;
					case 4: mr.ClearWeatherAll(); applied++; break;
					case 5:
						if (brCombo != null && !string.IsNullOrEmpty(brCombo.recipe))
							mr.ApplyComboLayers(PartPlace(parts[i], CurRegion()), StrengthCode(), brCombo.recipe.Split(new char[]{';'}),
								brCombo.hasColor, new Color(brCombo.r, brCombo.g, brCombo.b), brCombo.hasFinish, brCombo.metal, brCombo.smooth, regPatScale);
						else
						{
							// A craft-cut stack is re-placed for each part, since each part sits
							// at a different spot along the vessel axis.
							mr.AppendStack(IsCraftTok(CurRegion()) ? ModuleReforged.PlaceStack(brComboStack, PartPlace(parts[i], CurRegion())) : brComboStack);
							if (brCombo != null)   // the combo's paint + shading, applied over this part
							{
								if (brCombo.hasFinish && brCombo.hasColor) mr.SetBoth(brCombo.metal, brCombo.smooth, new Color(brCombo.r, brCombo.g, brCombo.b));
								else if (brCombo.hasFinish) mr.SetFinish(brCombo.metal, brCombo.smooth);
								else if (brCombo.hasColor) mr.SetColour(new Color(brCombo.r, brCombo.g, brCombo.b));
							}
						}
						applied++; break;
					case 6: mr.ClearAll(); applied++; break;
					case 7: mr.ClearColourAndTints(); applied++; break;
					case 8: mr.RemoveMetal(); applied++; break;
				}
			}
			ScreenMessages.PostScreenMessage(!spot ? Loc.T("#RDX_MsgVesselApplied", "Vessel: '<<1>>' -> <<2>> parts", brushLabel, applied) : Loc.T("#RDX_MsgSpotApplied", "Spot: '<<1>>' -> <<2>> parts", brushLabel, applied), 3f, ScreenMessageStyle.UPPER_LEFT);
		}

		// arm a brush. Each arm records a restart closure (lastArm), so ReArm restores the CHOSEN shading/pattern/swatch/stack
		// when the region or the pick changes.
		void Arm(int kind, string label) { brushKind = kind; brushLabel = label; brForceNew = false; }
		/// <summary>
		/// This does nothing until some brush has been armed.
		/// </summary>
		void ReArm() { if (lastArm != null) lastArm(); }

		// arm a pure shading (no paint), or the colour-paint of a metal, at its chosen settings
		void ArmFinish(string label, float metal, float smooth)
		{
			lastArm = () => ArmFinish(label, metal, smooth);
			brMetal = metal; brSmooth = smooth; brAlsoColor = false; brIcon = metal >= 0f ? ShineIcon(metal, smooth) : null; brIconTint = Color.white;
			// A negative metal, the "no shine" choice, leaves the mixer untouched.
			if (buildingFinish && metal >= 0f)    // the Shading Mixer is open: tweak the shading under construction, don't open a fresh one
			{ bMetal = Mathf.Clamp01(metal); bSmooth = Mathf.Clamp01(smooth); bufMetal = bufShine = null; }
			Arm(1, label);
		}
		void ArmMetal(int i)
		{
			lastArm = () => ArmMetal(i);
			Color c = new Color(MetalRGB[i][0], MetalRGB[i][1], MetalRGB[i][2]);
			brIcon = MetalIcon(c); brIconTint = Color.white;
			if (regWhole)
			{
				brMetal = 1f; brSmooth = MetalSmooth; brAlsoColor = true; brColor = c;
				Arm(1, Loc.N(MetalNames[i]));
			}
			else
			{
				// a region: the swatch colour as a paint layer over the region, combined with the metal shading
				Combo c2 = new Combo();
				c2.name = MetalNames[i];
				c2.hasFinish = true; c2.metal = 1f; c2.smooth = MetalSmooth;
				// The layer uses a fixed level 2, as ArmColour does, instead of the current
				// strength code.
				c2.stack = (WeatherCache.ColorReplace ? "paint#" : "omul#") + ModuleReforged.HexRGB(c) + ":" + CurRegion() + ":2";   // repaint-safe paint when 'replace' is on
				brCombo = c2; brComboStack = c2.stack;
				Arm(5, Loc.N(MetalNames[i]) + " / " + Loc.T("#RDX_LblRegion", "region"));
				// Forcing a new paint makes ApplyBrush reset the shine spot to all rather than
				// carry over the pick's.
				brForceNew = true;
			}
		}

		// arm one of the heat-discolouration swatches: its file as a layer over the current region, with that file's shading
		void ArmHeatDiscolor(int i)
		{
			lastArm = () => ArmHeatDiscolor(i);
			Combo c = new Combo(); c.name = HeatNames[i];
			// Heat variant 1 selects the file with the "b" suffix.
			c.stack = HeatFiles[i] + (heatVariant == 1 ? "b" : "") + ":" + CurRegion() + ":" + StrengthCode() + ModuleReforged.ScaleSuffix(HeatFiles[i], regPatScale);
			brIcon = HeatIcon(i, heatVariant == 1); brIconTint = Color.white;   // the swatch that was picked
			c.hasFinish = true; c.metal = 1f; c.smooth = HeatSmooth;
			brCombo = c; brComboStack = c.stack;
			Arm(5, Loc.T("#RDX_LblHeat", "Heat: <<1>>", Loc.N(HeatNames[i])) + (regWhole ? "" : " / " + Loc.T("#RDX_LblRegion", "region")));
			brForceNew = true;
		}

		// arm a solid colour: whole-vessel = every part one colour; a region or a mesh pick = that colour as a layer over it
		void ArmColour(Color c, string label)
		{
			lastArm = () => ArmColour(c, label);
			LoadPickerColour(c);   // the Colour Mixer reopens showing the picked colour
			brIcon = Texture2D.whiteTexture; brIconTint = c;   // a solid colour swatch: the button + arrow read as this colour, not the stale brush icon
			// A mesh pick counts as a region here even when whole-vessel is on.
			if (regWhole && pickId == null)
			{
				brColor = c;
				Arm(2, label);
			}
			else
			{
				brLevel = 2; brTex = (WeatherCache.ColorReplace ? "paint#" : "omul#") + ModuleReforged.HexRGB(c); brPlace = CurRegion();   // repaint-safe paint when 'replace' is on
				Arm(3, label + " / " + Loc.T("#RDX_LblRegion", "region"));
			}
		}

		// arm a weathering pattern over the current region (a negative index arms the clean-weathering brush);
		// a pattern with its own shading arms as a combo of pattern + shading.
		void ArmWeather(int idx)
		{
			lastArm = () => ArmWeather(idx);
			brIcon = null; brIconTint = Color.white;
			if (idx < 0)
			{
				Arm(4, Loc.T("#RDX_LblCleanWeather", "Clean weathering"));
				return;
			}
			float dm, ds;
			if (DefaultShine(WeatherFiles[idx], out dm, out ds))
			{
				// this pattern has its own shading: paint + shading as one combo (selecting the button applies both)
				Combo c = new Combo();
				c.name = WeatherLabels[idx];
				c.stack = WeatherFiles[idx] + ":" + CurRegion() + ":" + StrengthCode() + ModuleReforged.ScaleSuffix(WeatherFiles[idx], regPatScale);
				c.hasFinish = true; c.metal = dm; c.smooth = ds;
				brCombo = c; brComboStack = c.stack;
				Arm(5, Loc.N(WeatherLabels[idx]) + (regWhole ? "" : " / " + Loc.T("#RDX_LblRegion", "region")));
				brForceNew = true;   // pattern + default shading is a complete specification: it should STACK, not retint the inherited one
			}
			else
			{
				brLevel = StrengthCode(); brScale = regPatScale; brTex = WeatherFiles[idx]; brPlace = CurRegion();
				Arm(3, Loc.N(WeatherLabels[idx]) + (regWhole ? "" : " / " + Loc.T("#RDX_LblRegion", "region")));
				brForceNew = true;
			}
		}

		// the patterns that carry their own metal+smooth, with those values - so a pattern chooses its shading
		static bool DefaultShine(string name, out float metal, out float smooth)
		{
			metal = 0f; smooth = 0f;
			switch (name)
			{
				case "carbon": metal = 0.75f; smooth = 0.82f; return true;
				case "brushed": case "diamond": case "metal3": case "plates14": case "mli": case "metalgrid":
					metal = 0.75f; smooth = 0.82f; return true;
				case "tiles138": metal = 0.4f; smooth = 0.72f; return true;
				case "tiles": case "tilesw": metal = 0.4f; smooth = 0.72f; return true;
				case "plates6": metal = 0.85f; smooth = 0.65f; return true;
				case "msheet": case "tactile1": case "tactile2": case "chip":
					metal = 0.55f; smooth = HeatSmooth; return true;          // hull-sheet base: semi-metallic
				case "heatd1": case "heatd2": case "heatd3": case "heatd4": case "heatd5": case "heatd6": case "heatd7": case "heatd8":
					metal = 1f; smooth = HeatSmooth; return true;
				default: return false;
			}
		}

		// arm a clean solid dirt/pigment tint over the current region
		void ArmDirtTint(int i)
		{
			lastArm = () => ArmDirtTint(i);
			// Channels are 0-1, scaled to 0-255, and each becomes two hex digits: 1, 128/255, 0 gives
			// "tint#FF8000".
			brLevel = StrengthCode(); brTex = "tint#" + string.Format("{0:X2}{1:X2}{2:X2}", Mathf.RoundToInt(DirtRGB[i][0] * 255f), Mathf.RoundToInt(DirtRGB[i][1] * 255f), Mathf.RoundToInt(DirtRGB[i][2] * 255f)); brPlace = CurRegion();   // clean tint, not a weathering pattern
			Arm(3, Loc.T("#RDX_LblTint", "<<1>> tint", Loc.N(DirtNames[i])) + (regWhole ? "" : " / " + Loc.T("#RDX_LblRegion", "region")));
		}

		// arm a combo (a wear recipe or a starter colour/paint+wear): build the stack once
		void ArmCombo(Combo c) { ArmCombo(c, false); }
		void ArmCombo(Combo c, bool snapScale)
		{
			lastArm = () => ArmCombo(c, snapScale);
			brIcon = null; brIconTint = Color.white;   // combos show their own look on armed - never the stale brush icon
			brCombo = c;
			if (snapScale && c.scale > 0f) { regPatScale = c.scale; regScaleBuf = null; }   // a recipe brings back the scale it was built for
			// a stack without a recipe is placed at the editor's current region, strength and scale
			brComboStack = string.IsNullOrEmpty(c.recipe) ? RemapPlace(c.stack, CurRegion(), StrengthCode(), regPatScale) : "";
			Arm(5, Loc.T("#RDX_LblCombo", "Combo: <<1>>", c.name) + (regWhole ? "" : " / " + Loc.T("#RDX_LblRegion", "region")));
		}

		// the region from the style + placement tools
		string CurRegion()
		{
			if (pickId != null) return "pick|" + pickId;                        // a single mesh piece wins over every scope
			if (regWhole)
			{
				// Shine spot 2 and 0 both give the whole part; only 1 gives its base.
				if (regShineSpot == 2) return "whole";
				if (regShineSpot == 1) return "base";
				return "whole";
			}
			// the axis cut, encoded from the region fields
			int cut = Mathf.Clamp(Mathf.RoundToInt(regCut * 100f), 0, 100);
			int fade = Mathf.Clamp(Mathf.RoundToInt(regFade * 100f), 0, 100);
			int height = Mathf.Clamp(Mathf.RoundToInt(regHeight * 100f), 0, 100);
			// With the craft cut on, axis 1, cut 0.5, fade 0.1 and height 1.0, this gives
			// "c1_50_10_100". IsCraftTok only recognises the token when regAxis prints as a digit.
			return (regCraft ? "c" : "g") + regAxis + "_" + cut.ToString("00") + "_" + fade.ToString("00") + "_" + height.ToString("00");
		}
		static bool IsCraftTok(string t)   // a cN craft-cut region token
			{ return t != null && t.Length > 1 && t[0] == 'c' && char.IsDigit(t[1]); }
		Part CraftAnchor()   // the part the craft-cut overlay/badge is pinned to: the editor root (it stays put as parts are added)
			{ return HighLogic.LoadedSceneIsEditor ? EditorLogic.RootPart : (FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.rootPart : null); }
		int CraftPartCount()   // the part count of the current craft (editor ship or flight vessel)
			{ return HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.ship != null ? EditorLogic.fetch.ship.parts.Count
				: (FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.parts.Count : 0); }
		// the extent of one part along / across the cut axis: its model renderers' world AABB corners, skipping disabled
		// and skipped renderers and meshes that belong to another part.
		void CraftExtentPart(Part p, ref float lo, ref float hi, ref float vlo, ref float vhi)
		{
			Transform root = p.transform.Find("model");
			// Only active renderers are measured here, unlike the pick, which gathers inactive
			// ones too and filters them itself.
			Renderer[] rs = (root ?? p.transform).GetComponentsInChildren<Renderer>(false);
			// lo, hi, vlo and vhi are only ever widened, so the caller must seed them before the
			// first part.
			for (int k = 0; k < rs.Length; k++)
			{
				Renderer r = rs[k];
				if (r == null || !r.enabled || ModuleReforged.SkipRenderer(r)) continue;
				Part owner = r.GetComponentInParent<Part>();
				if (owner != null && owner != p) continue;
				Mesh m = ModuleReforged.MeshOf(r);
				bool local = (m != null);
				// Mesh bounds are in the renderer's local space and are transformed corner by
				// corner. A renderer without a mesh falls back to its bounds in world space, used
				// as they are.
				Bounds b = local ? m.bounds : r.bounds;
				for (int ci = 0; ci < 8; ci++)
				{
					// Bits 0, 1 and 2 of ci pick the minus or plus side on x, y and z, giving all
					// eight corners.
					Vector3 g = b.center + Vector3.Scale(b.extents, new Vector3((ci & 1) == 0 ? -1 : 1, (ci & 2) == 0 ? -1 : 1, (ci & 4) == 0 ? -1 : 1));
					Vector3 w = local ? r.transform.TransformPoint(g) : g;
					float a = Vector3.Dot(w, ccW); if (a < lo) lo = a; if (a > hi) hi = a;
					float u = Vector3.Dot(w, ccU); if (u < vlo) vlo = u; if (u > vhi) vhi = u;
				}
			}
		}
	}
}
