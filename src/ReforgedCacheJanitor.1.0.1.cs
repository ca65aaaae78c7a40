using System.Diagnostics;
using UnityEngine;

namespace ReforgedRedux
{
    /// <summary>Lifecycle for the weather bake cache and the async load queue:
    /// nulls the load queue at every scene load; drops the cross-scene bake cache outside the editor and flight.
    /// The pump in Update drip-feeds queued bake parts under a frame-time budget.</summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class ReforgedCacheJanitor : MonoBehaviour
    {
        void Awake()
        {
            // Needed so the janitor survives the scene loads it watches.
            DontDestroyOnLoad(gameObject);
            GameEvents.onGameSceneLoadRequested.Add(OnScene);
        }

        void OnDestroy() => GameEvents.onGameSceneLoadRequested.Remove(OnScene);

        void OnScene(GameScenes s)
        {
            ModuleReforged.ClearLoadQueue();     // queued parts belong to the scene being left
            // The editor and flight keep bakes across scene changes; every other scene discards
            // them.
            if (s != GameScenes.EDITOR && s != GameScenes.FLIGHT) WeatherCache.ClearAllBakes();
        }

        void Update()
        {
            Stopwatch sw = Stopwatch.StartNew();
            do
            {
                // At least one item is always pumped per frame even if the budget is spent; a
                // false return means the queue is empty and ends the loop.
                if (!ModuleReforged.PumpLoadQueue()) break;
            }
            while (sw.ElapsedMilliseconds < 8);             // ~8 ms render frame-time budget
        }
    }
}
