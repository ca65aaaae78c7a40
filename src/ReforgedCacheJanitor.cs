/*
 * Keeps one object alive across scenes to run housekeeping: each scene load request clears queued
 * loads and baked weather and trims the disk cache, while every frame flushes mass changes, sweeps
 * decals and orphans at most twice a second, and pumps the load queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ReforgedRedux
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class ReforgedCacheJanitor : MonoBehaviour
    {
        private float nextDecalCheck;
        private void Awake()
        {
            UnityEngine.Object.DontDestroyOnLoad(this.gameObject);
            GameEvents.onGameSceneLoadRequested.Add(OnScene);
        }
        private void OnDestroy()
        {
            GameEvents.onGameSceneLoadRequested.Remove(OnScene);
        }
        private void OnScene(GameScenes s)
        {
            ModuleReforged.ClearLoadQueue();
            WeatherCache.ClearAllBakes();
            WeatherCache.TrimDiskCache();
        }
        private void Update()
        {
            ModuleReforged.FlushMassChange();
            if (Time.realtimeSinceStartup >= nextDecalCheck)
            {
                nextDecalCheck = Time.realtimeSinceStartup + 0.5f;
                ModuleReforged.FixAllDecals();
                ModuleReforged.SweepOrphans();
            }
            Stopwatch w = Stopwatch.StartNew();
            // Pumps until PumpLoadQueue returns false or 8 ms pass; one call always runs first.
            do { if (!ModuleReforged.PumpLoadQueue()) break; } while (w.ElapsedMilliseconds < 8L);
        }
    }
}
