using System.Collections.Generic;
using ReforgedRedux.Example;
using UnityEngine;
using Xunit;

namespace ReforgedRedux.Tests
{
    // Painting through ModuleReforged as the painter calls it (SetRegion, then the brush's command),
    // checked on the part's renderers.
    public class ModuleTests
    {
        internal static ModuleReforged Mod(int i) { return Host.Parts[i].FindModuleImplementing<ModuleReforged>(); }
        internal static Renderer Body(int i) { return Host.Parts[i].GetComponentInChildren<Renderer>(); }
        internal static Texture2D MainTex(Renderer r, int slot = 0) { return r.sharedMaterials[slot].GetTexture("_MainTex") as Texture2D; }
        internal static Color Centre(Texture2D t) { return t.GetPixel(t.width / 2, t.height / 2); }

        internal static void AssertRgb(float r, float g, float b, Color c)
        {
            Assert.Equal(r, c.r, 2);
            Assert.Equal(g, c.g, 2);
            Assert.Equal(b, c.b, 2);
        }

        // Paints a part as the painter's spot paint does: region first, then the brush.
        internal static ModuleReforged Paint(int part, System.Action<ModuleReforged> brush, string region = "whole")
        {
            ModuleReforged m = Mod(part);
            m.SetRegion(region);
            brush(m);
            return m;
        }

        // Replace recolours the tank (body 8C6673) to the colour itself, Overlay multiplies, a weather
        // layer bakes its pattern over the colour; the stock texture stays as it was.
        [Fact]
        public void ColourReplaceOverlayAndWeatherBakeMainTex()
        {
            TestRoot.Start();
            Texture2D stock = MainTex(Body(1));
            bool was = WeatherCache.ColorReplace;
            try
            {
                WeatherCache.ColorReplace = true;
                Paint(1, m => m.SetColour(new Color(1f, 0f, 0f)));
                AssertRgb(1f, 0f, 0f, Centre(MainTex(Body(1))));
                WeatherCache.ColorReplace = false;
                Paint(1, m => m.SetColour(new Color(1f, 0.5f, 0f)));
                AssertRgb(0.55f, 0.2f, 0f, Centre(MainTex(Body(1))));
                Color pat = Centre(WeatherTex("soot"));
                Paint(1, m => m.AddWeather(2, "soot", "whole", 1f));
                AssertRgb(pat.r, pat.g, pat.b, Centre(MainTex(Body(1))));
            }
            finally { WeatherCache.ColorReplace = was; }
            AssertRgb(0.55f, 0.4f, 0.45f, Centre(stock));
            Assert.True(WeatherCache.IsBaked(MainTex(Body(1))));
        }

        internal static Texture2D WeatherTex(string name) { return GameDatabase.Instance.GetTexture("ReforgedRedux/Weather/" + name, false); }

        [Fact]
        public void FinishSetsTuMetallicLevels()
        {
            TestRoot.Start();
            Paint(1, m => m.SetFinish(0.9f, 0.7f));
            Material mt = Body(1).sharedMaterial;
            Assert.Equal("TU/Metallic", mt.shader.name);
            Assert.Equal(0.9f, mt.GetFloat("_Metal"), 3);
            Assert.Equal(0.7f, mt.GetFloat("_Smoothness"), 3);
            Assert.Equal("KSP/Bumped", Body(2).sharedMaterial.shader.name);
        }

        // A top-half region cuts the cylinder at its middle: the top submesh takes the paint, the bottom stays stock.
        [Fact]
        public void RegionTokenSplitsMeshIntoSubmeshes()
        {
            TestRoot.Start();
            Paint(1, m => m.SetColour(new Color(0f, 0f, 1f)), "g0_50_0_100");
            Renderer r = Body(1);
            Mesh mesh = r.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(2, mesh.subMeshCount);
            Assert.Equal(2, r.sharedMaterials.Length);
            foreach (int v in mesh.GetTriangles(0)) Assert.True(mesh.vertices[v].y >= -0.001f);
            foreach (int v in mesh.GetTriangles(1)) Assert.True(mesh.vertices[v].y <= 0.001f);
            AssertRgb(0f, 0f, 1f, Centre(MainTex(r, 0)));
            AssertRgb(0.55f, 0.4f, 0.45f, Centre(MainTex(r, 1)));
        }

        // A tiles layer over the whole tank adds 8 kg per m2 of its surface and raises its heat limits x2.5.
        [Fact]
        public void HeatTilesAddMassAndHeatTolerance()
        {
            TestRoot.Start();
            Part p = Host.Parts[1];
            ModuleReforged m = Paint(1, x => x.AddWeather(2, "tiles", "whole", 1f));
            float area = 2f * 12f * Mathf.Sin(Mathf.PI / 12f);   // 12 flat sides, 0.5 m radius, 2 m high
            Assert.Equal(area * 0.008f, m.GetModuleMass(0f, ModifierStagingSituation.CURRENT), 4);
            p.UpdateMass();
            Assert.Equal(0.75f + area * 0.008f, p.mass, 4);
            Assert.Equal(3000.0, p.maxTemp, 3);
            Assert.Equal(3000.0, p.skinMaxTemp, 3);
            Assert.True(m.Fields["rdxTileMass"].guiActiveEditor);
            Assert.Equal("Heat tiles", m.Fields["rdxTileMass"].guiName);
            m.ClearWeatherAll();
            m.UpdateHeatBuff();
            Assert.Equal(0f, m.GetModuleMass(0f, ModifierStagingSituation.CURRENT));
            Assert.Equal(1200.0, p.maxTemp, 3);
        }

        // A saved painted craft comes back painted from its rdx* fields, at once and through the gradual queue.
        [Fact]
        public void SavedPaintRepaintsOnLoad()
        {
            TestRoot.Start();
            Paint(1, m => m.SetColour(new Color(0f, 1f, 0f)));
            Paint(1, m => m.AddWeather(60, "soot", "whole", 1f));
            Color want = Centre(MainTex(Body(1)));
            ConfigNode craft = Host.SaveCraft();
            bool was = ModuleReforged.DeferLoadBakes;
            try
            {
                foreach (bool gradual in new[] { false, true })
                {
                    ModuleReforged.DeferLoadBakes = gradual;
                    Host.Scene(GameScenes.EDITOR, craft);
                    Texture2D t = MainTex(Body(1));
                    Assert.True(WeatherCache.IsBaked(t));
                    AssertRgb(want.r, want.g, want.b, Centre(t));
                    Assert.Equal("TU/Metallic", Body(1).sharedMaterial.shader.name);
                    Assert.False(WeatherCache.IsBaked(MainTex(Body(2))));
                }
            }
            finally { ModuleReforged.DeferLoadBakes = was; }
        }

        // A new mesh in the model is painted 0.3 s after the model change, not before.
        [Fact]
        public void ModelChangeRebakesAfterSettling()
        {
            TestRoot.Start();
            ModuleReforged m = Paint(1, x => x.SetColour(new Color(1f, 0f, 0f)));
            var extra = new GameObject("extra");
            extra.transform.SetParent(Host.Parts[1].transform.Find("model"));
            extra.AddComponent<MeshFilter>().sharedMesh = Body(1).GetComponent<MeshFilter>().sharedMesh;
            var mat = new Material(Shader.Find("KSP/Bumped"));
            mat.SetTexture("_MainTex", MainTex(Body(2)));
            MeshRenderer er = extra.AddComponent<MeshRenderer>();
            er.sharedMaterial = mat;
            m.OnPartModelChanged(null);
            Engine.Frame(0.1f);
            Engine.Frame(0.15f);
            Assert.Same(mat, er.sharedMaterial);
            Engine.Frame(0.1f);
            Assert.True(WeatherCache.IsBaked(MainTex(er)));
            AssertRgb(1f, 0f, 0f, Centre(MainTex(er)));
        }
    }
}
