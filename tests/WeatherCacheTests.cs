/*
 * Exercises WeatherCache and ModuleReforged through the painting helpers brought in from
 * ModuleTests by the static using, such as Paint, Body, MainTex, Centre, Mod and Host. Each test
 * starts from TestRoot.Start(), which returns the root the disk cache folder is built under.
 * Static settings a test changes (CacheLimitMB, DeferLoadBakes, PaintDetailCur, TexDetailCur,
 * LowVram) are saved first and put back in a finally block, so a failed assertion cannot leave
 * them altered for the next test. Old cache files are made by hand with known sizes and ages, so
 * the trimming order can be checked by name.
 */
using System;
using System.IO;
using ReforgedRedux.Example;
using UnityEngine;
using Xunit;
using static ReforgedRedux.Tests.ModuleTests;

namespace ReforgedRedux.Tests
{
    // The bake caches (the janitor and the disk cache) and the rules the bakes rest on.
    public class WeatherCacheTests
    {
        /// <summary>
        /// The same folder both disk-cache tests list and fill, so each test's asserted file counts
        /// are taken from it.
        /// </summary>
        static string CacheDir(string root) { return Path.Combine(root, "GameData/ReforgedRedux/PluginData/BakeCache"); }

        /// <summary>
        /// Writes kb KiB of zeros and backdates the write time by hoursAgo hours. For example, 400
        /// gives 409,600 bytes aged 3 hours, so trimming has a known size and age to work with.
        /// </summary>
        static string OldFile(string dir, string name, int kb, int hoursAgo)
        {
            string f = Path.Combine(dir, name);
            File.WriteAllBytes(f, new byte[kb * 1024]);
            File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddHours(-hoursAgo));
            return f;
        }

        // The scene-change request destroys the bakes, empties the load queue and trims the disk cache.
        [Fact]
        public void SceneChangeClearsBakesQueueAndTrimsDisk()
        {
            string root = TestRoot.Start();
            ModuleReforged m = Paint(1, x => x.SetColour(new Color(1f, 0f, 0f)));
            Texture2D baked = MainTex(Body(1));
            // 1200 KiB is 1,228,800 bytes, which alone exceeds the 1 MB limit set below (1,048,576
            // bytes), so the trim has to delete it.
            string old = OldFile(CacheDir(root), "old.png", 1200, 5);
            int limit = WeatherCache.CacheLimitMB;
            bool gradual = ModuleReforged.DeferLoadBakes;
            try
            {
                WeatherCache.CacheLimitMB = 1;
                ModuleReforged.DeferLoadBakes = true;
                m.OnStartFinished(PartModule.StartState.Editor);   // queued, as a painted part loading
                GameEvents.onGameSceneLoadRequested.Fire(GameScenes.FLIGHT);
                // This uses Unity's overloaded ==, which holds once the texture is destroyed even
                // though the test still keeps the reference.
                Assert.True(baked == null);
                // A false result from pumping is taken to mean the scene request left nothing
                // queued.
                Assert.False(ModuleReforged.PumpLoadQueue());
                Assert.False(File.Exists(old));
                // Only the file written by the Paint bake above should survive, since dropping the
                // old file brings the folder under the limit.
                Assert.Single(Directory.GetFiles(CacheDir(root), "*.png"));
            }
            finally
            {
                WeatherCache.CacheLimitMB = limit;
                ModuleReforged.DeferLoadBakes = gradual;
            }
        }

        // A bake lands on disk, comes back from the file once memory is cleared (no new file), and
        // the scene change trims the oldest files until the cache is under the limit.
        [Fact]
        public void BakeIsWrittenReusedFromDiskAndTrimmed()
        {
            string root = TestRoot.Start(), dir = CacheDir(root);
            Paint(1, x => x.SetColour(new Color(0.2f, 0.6f, 1f)));
            // Assert.Single both proves the bake wrote exactly one file and hands back its path.
            string file = Assert.Single(Directory.GetFiles(dir, "*.png"));
            var png = new Texture2D(2, 2);
            Assert.True(png.LoadImage(File.ReadAllBytes(file)));
            AssertRgb(0.2f, 0.6f, 1f, Centre(png));
            // The file is swapped for another colour: the next bake must read it, not paint anew.
            var mark = new Texture2D(64, 64);
            var px = new Color[64 * 64];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(1f, 0f, 1f);
            mark.SetPixels(px);
            File.WriteAllBytes(file, mark.EncodeToPNG());
            WeatherCache.ClearAllBakes();
            Mod(1).Rebuild();
            AssertRgb(1f, 0f, 1f, Centre(MainTex(Body(1))));
            // Still one file, so reading the bake back from disk wrote no new copy.
            Assert.Single(Directory.GetFiles(dir, "*.png"));

            // Three 400 KiB files (1,228,800 bytes together) plus the bake file exceed 1 MiB.
            // Dropping only a, the oldest at 3 hours, leaves b, c and the bake, which the last
            // assertion requires to total at most 1,048,576 bytes.
            string a = OldFile(dir, "a.png", 400, 3), b = OldFile(dir, "b.png", 400, 2), c = OldFile(dir, "c.png", 400, 1);
            int limit = WeatherCache.CacheLimitMB;
            try
            {
                WeatherCache.CacheLimitMB = 1;
                // Here the scene change comes through Host.Scene instead of firing the event
                // directly as the first test does.
                Host.Scene(GameScenes.EDITOR, null);
            }
            finally { WeatherCache.CacheLimitMB = limit; }
            Assert.False(File.Exists(a));
            Assert.True(File.Exists(b) && File.Exists(c) && File.Exists(file));
            Assert.True(WeatherCache.DiskCacheBytes() <= 1024 * 1024);
        }

        [Fact]
        public void RegionAxisDirParsesSixAxesAndRejectsOthers()
        {
            // Index matches the axis digit in the region name: 0 +Y, 1 -Y, 2 +Z, 3 -Z, 4 -X, 5 +X.
            var dirs = new[] { new Vector3(0, 1, 0), new Vector3(0, -1, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1),
                new Vector3(-1, 0, 0), new Vector3(1, 0, 0) };
            Vector3 d;
            float cut, fade, height;
            for (int axis = 0; axis < 6; axis++)
            {
                // For example, "g2_40_15_80" must give +Z with cut 0.4, fade 0.15 and height 0.8,
                // each number read as a percent over 100.
                Assert.True(WeatherCache.RegionAxisDir("g" + axis + "_40_15_80", out d, out cut, out fade, out height));
                Assert.Equal(dirs[axis], d);
                Assert.Equal(0.4f, cut, 4);
                Assert.Equal(0.15f, fade, 4);
                Assert.Equal(0.8f, height, 4);
            }
            // Rejects other region kinds, axis 6, a missing third number, a non-digit axis, a
            // non-number cut, empty and null; bad is passed as the message so a failure names the
            // input.
            foreach (string bad in new[] { "whole", "base", "pick|model/body#0", "pl|0,1,0|0|0", "g6_40_0_100", "g0_40_0", "gx_40_0_100", "g0_a_0_100", "", null })
                Assert.False(WeatherCache.RegionAxisDir(bad, out d, out cut, out fade, out height), bad);
        }

        // Levels up to 5 are tiers (1 = 60 %, 2..5 full), above 5 a percent: level 1 weathers as
        // much as level 60, level 5 fully, level 6 by only 6 %.
        [Fact]
        public void LevelsUpToFiveAreTiersAboveArePercent()
        {
            TestRoot.Start();
            // Taken before any weather is added: the plain body centre and the soot pattern's
            // centre, the two ends the blend runs between.
            Color body = Centre(MainTex(Body(1))), pat = Centre(WeatherTex("soot"));
            Func<int, Color> weathered = level =>
            {
                // ClearAll on every call, so each level is measured alone rather than stacked on
                // the previous one.
                ModuleReforged m = Paint(1, x => x.ClearAll());
                m.AddWeather(level, "soot", "whole", 1f);
                return Centre(MainTex(Body(1)));
            };
            // Expected result: move from body toward pattern by pattern alpha times strength,
            // clamped to 0..1. For example, with alpha 0.5 a strength of 0.6 goes 0.3 of the way.
            Func<float, Color> expect = s => Color.Lerp(body, pat, Mathf.Clamp01(pat.a * s));
            Color t1 = weathered(1), p60 = weathered(60);
            AssertRgb(expect(0.6f).r, expect(0.6f).g, expect(0.6f).b, t1);
            AssertRgb(t1.r, t1.g, t1.b, p60);
            AssertRgb(pat.r, pat.g, pat.b, weathered(5));
            Color p6 = weathered(6);
            AssertRgb(expect(0.06f).r, expect(0.06f).g, expect(0.06f).b, p6);
            // Checked to two decimals so that level 6 cannot have been treated as a full-strength
            // tier.
            Assert.NotEqual(pat.r, p6.r, 2);
        }

        // Every input is in the key: the same inputs give the same texture, a change of stack, colour
        // detail, texture detail or low VRAM a new bake.
        [Fact]
        public void CacheKeyCoversEveryInput()
        {
            TestRoot.Start();
            var src = new Texture2D(256, 256) { name = "keySrc" };
            var px = new Color[256 * 256];
            // i % 256 is the column, since the pixel array is filled row by row, so columns 0, 32,
            // 64 and so on are dark 0.1 panel lines on 0.5 grey; GetPixel(0, 10) below sits on
            // one.
            for (int i = 0; i < px.Length; i++) px[i] = i % 256 % 32 == 0 ? new Color(0.1f, 0.1f, 0.1f) : new Color(0.5f, 0.5f, 0.5f);
            src.SetPixels(px);
            src.Apply();
            float detail = WeatherCache.PaintDetailCur;
            bool texDetail = WeatherCache.TexDetailCur, low = WeatherCache.LowVram;
            Texture nb;
            // Only the spec string varies; every other argument is fixed and the second texture
            // returned through nb is ignored.
            Func<string, Texture2D> bake = s => (Texture2D)WeatherCache.Baked(src, null, s, null, 1f, out nb);
            try
            {
                WeatherCache.PaintDetailCur = 1f;
                WeatherCache.TexDetailCur = false;
                WeatherCache.LowVram = false;
                Texture2D a = bake("paint#FF0000:whole:2");
                Assert.Same(a, bake("paint#FF0000:whole:2"));
                Assert.NotSame(a, bake("paint#00FF00:whole:2"));
                WeatherCache.PaintDetailCur = 0f;
                Texture2D flat = bake("paint#FF0000:whole:2");
                Assert.NotSame(a, flat);
                // on a panel line: darkened with detail, solid without
                Assert.True(a.GetPixel(0, 10).r < 0.7f);
                // With paint detail at zero, red is laid flat, so the panel line reads full red.
                Assert.Equal(1f, flat.GetPixel(0, 10).r, 2);
                WeatherCache.PaintDetailCur = 1f;
                WeatherCache.TexDetailCur = true;
                Assert.NotSame(a, bake("paint#FF0000:whole:2"));
                WeatherCache.TexDetailCur = false;
                WeatherCache.LowVram = true;
                Texture2D lo = bake("paint#FF0000:whole:2");
                Assert.NotSame(a, lo);
                // The 256-pixel source bakes at 64 pixels wide with LowVram on.
                Assert.Equal(64, lo.width);
                WeatherCache.LowVram = false;
                // Switching back returns the very first texture, so the earlier bake stayed cached
                // while the other variants were made.
                Assert.Same(a, bake("paint#FF0000:whole:2"));
            }
            finally
            {
                WeatherCache.PaintDetailCur = detail;
                WeatherCache.TexDetailCur = texDetail;
                WeatherCache.LowVram = low;
            }
        }
    }
}
