// Stand-in for the game's UI services: the toolbar (ApplicationLauncher), screen messages and input locks.
// Each keeps what it was told so a host can show it.
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void Callback();

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public static class ScreenMessages
{
    public static List<string> Posted = new List<string>();
    /// <summary>
    /// Duration and style are ignored and the text is only recorded, while the game shows it on
    /// screen for that time and returns a ScreenMessage.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style) { Posted.Add(message); }
}

[Flags]
public enum ControlTypes : ulong { None = 0, GROUP_GEAR = 1, EDITOR_SOFT_LOCK = 2, All = ulong.MaxValue }

public static class InputLockManager
{
    public static Dictionary<string, ControlTypes> Locks = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes types, string lockID) { Locks[lockID] = types; return types; }
    public static void RemoveControlLock(string lockID) { Locks.Remove(lockID); }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }
        public static ApplicationLauncher Instance;
        public static bool Ready;
        public List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            // onHover, onHoverOut, onEnable and onDisable are dropped, unlike the game's toolbar,
            // which calls them.
            ApplicationLauncherButton b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, scenes = visibleInScenes, texture = texture };
            Buttons.Add(b);
            return b;
        }
        public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
    }

    public class ApplicationLauncherButton
    {
        public Callback onTrue, onFalse;
        public ApplicationLauncher.AppScenes scenes;
        public Texture texture;
        public bool IsOn;
        public void SetTrue(bool makeCall = true) { IsOn = true; if (makeCall && onTrue != null) onTrue(); }
        public void SetFalse(bool makeCall = true) { IsOn = false; if (makeCall && onFalse != null) onFalse(); }
        // host side: a click toggles the button
        public void Click() { if (IsOn) SetFalse(); else SetTrue(); }
    }
}
