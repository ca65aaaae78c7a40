// Stand-in for the game's scene and event machinery: GameEvents, GameScenes, the [KSPAddon] loader, HighLogic,
// EditorLogic, FlightGlobals, Mouse, and Game.Reset (host side) for test isolation.
using System;
using System.Collections.Generic;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, PSYSTEM }

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire() { foreach (OnEvent h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public static class GameEvents
{
    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>();
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    /// <summary>
    /// Only three of the game's Startup values are declared here, while the game also has others
    /// such as MainMenu, SpaceCentre, TrackingStation and EveryScene.
    /// </summary>
    public enum Startup { Instantly = -2, EditorAny = 6, Flight = 7 }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

// host side: a scene change as the game does it
public static class AddonLoader
{
    static bool started;
    static readonly HashSet<Type> created = new HashSet<Type>();

    public static void StartScene(GameScenes scene, params Assembly[] assemblies)
    {
        ApplicationLauncher.Ready = false;
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        Engine.UnloadScene();
        HighLogic.LoadedScene = scene;
        foreach (Assembly a in assemblies)
            foreach (Type t in a.GetTypes())
            {
                KSPAddon k = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon), false);
                if (k == null || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                if (k.startup == KSPAddon.Startup.Instantly ? started : (int)k.startup != (int)scene) continue;
                if (k.once && created.Contains(t)) continue;
                created.Add(t);
                new GameObject(t.Name).AddComponent(t);
            }
        started = true;
        if (ApplicationLauncher.Instance == null) ApplicationLauncher.Instance = new ApplicationLauncher();
        ApplicationLauncher.Ready = true;
        GameEvents.onGUIApplicationLauncherReady.Fire();
    }

    internal static void Reset() { started = false; created.Clear(); }
}

public static class HighLogic
{
    public static GameScenes LoadedScene;
    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
    public static GUISkin Skin = new GUISkin();
}

public class ShipConstruct { public List<Part> parts = new List<Part>(); }

public class EditorLogic
{
    public static EditorLogic fetch;
    public ShipConstruct ship = new ShipConstruct();
    // the ship's first part is its root
    public static Part RootPart { get { return fetch != null && fetch.ship.parts.Count > 0 ? fetch.ship.parts[0] : null; } }
}

public class Vessel
{
    public List<Part> parts = new List<Part>();
    public Part rootPart;
}

public static class FlightGlobals { public static Vessel ActiveVessel; }

public static class Mouse { public static Part HoveredPart; }

public static class Game
{
    // puts every game static back to its start state (Engine.Reset does the engine's)
    public static void Reset()
    {
        GameEvents.onGameSceneLoadRequested = new EventData<GameScenes>();
        GameEvents.onGUIApplicationLauncherReady = new EventVoid();
        GameEvents.onEditorShipModified = new EventData<ShipConstruct>();
        AddonLoader.Reset();
        PartLoader.LoadedPartsList.Clear();
        AssemblyLoader.loadedAssemblies.Clear();
        GameDatabase.Instance = new GameDatabase();
        KSP.Localization.Localizer.Tags.Clear();
        HighLogic.LoadedScene = GameScenes.LOADING;
        HighLogic.Skin = new GUISkin();
        EditorLogic.fetch = null;
        FlightGlobals.ActiveVessel = null;
        Mouse.HoveredPart = null;
        ScreenMessages.Posted.Clear();
        InputLockManager.Locks.Clear();
        ApplicationLauncher.Instance = null;
        ApplicationLauncher.Ready = false;
    }
}
