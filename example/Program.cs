using System;
using System.Globalization;
using System.IO;
using KSP.UI.Screens;
using UnityEngine;

namespace ReforgedRedux.Example
{
    // The start: runs the mod in the example host and reads commands, one a line, from the file named as
    // the argument or from stdin (README lists them).
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = AppContext.BaseDirectory;
            while (root != null && !Directory.Exists(Path.Combine(root, "GameData"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            Host.Start(root ?? Directory.GetCurrentDirectory());
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") break;
                try { Run(line); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            }
            return 0;
        }

        public static void Run(string line)
        {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            switch (w[0])
            {
                case "frame": Host.Frames(w.Length > 1 ? int.Parse(w[1]) : 1); break;
                case "scene": Host.Scene(w[1] == "flight" ? GameScenes.FLIGHT : GameScenes.EDITOR, null); break;
                case "toolbar": ApplicationLauncher.Instance.Buttons[0].Click(); Host.Frames(1); break;
                case "dump": Dump(); break;
                case "click":
                    if (rest.StartsWith("#")) GuiHost.Click(int.Parse(rest.Substring(1))); else GuiHost.Click(rest);
                    Host.Frames(1);
                    break;
                case "type": GuiHost.Type(int.Parse(w[1].Substring(1)), rest.Substring(w[1].Length).Trim()); Host.Frames(1); break;
                case "slide": GuiHost.Slide(int.Parse(w[1].Substring(1)), F(w[2])); Host.Frames(1); break;
                case "key": Key(w); break;
                case "mouse": Mouse(w); break;
                case "drag": Host.Drag(new Vector2(F(w[1]), F(w[2])), new Vector2(F(w[3]), F(w[4]))); break;
                case "hover": global::Mouse.HoveredPart = Host.Parts[int.Parse(w[1])]; Host.Frames(1); break;
                case "parts": foreach (Part p in Host.Parts) Console.WriteLine(Host.Describe(p)); break;
                case "png":
                    var t = Host.Parts[int.Parse(w[1])].GetComponentInChildren<Renderer>().sharedMaterial.GetTexture("_MainTex") as Texture2D;
                    File.WriteAllBytes(w[2], t.EncodeToPNG());
                    break;
                case "screen":
                    var s = new Texture2D(2, 2);
                    s.LoadImage(File.ReadAllBytes(rest));
                    Engine.ScreenPixels = s;
                    break;
                case "save": Host.SaveCraft().Save(rest); break;
                case "load": Host.Scene(HighLogic.LoadedScene, ConfigNode.Load(rest)); break;
                default: Console.WriteLine("unknown command: " + w[0]); break;
            }
        }

        // Holds the key (with its modifiers) for one frame, with its GUI event, then lets go.
        private static void Key(string[] w)
        {
            var k = (KeyCode)Enum.Parse(typeof(KeyCode), w[1], true);
            bool ctrl = Array.IndexOf(w, "ctrl") > 0, shift = Array.IndexOf(w, "shift") > 0, alt = Array.IndexOf(w, "alt") > 0;
            Input.SetKey(k, true);
            Input.SetKey(KeyCode.LeftControl, ctrl);
            Input.SetKey(KeyCode.LeftShift, shift);
            Input.SetKey(KeyCode.LeftAlt, alt);
            GuiHost.QueueEvent(new Event { type = EventType.KeyDown, keyCode = k, control = ctrl, shift = shift, alt = alt });
            Host.Frames(1);
            Input.SetKey(k, false);
            Input.SetKey(KeyCode.LeftControl, false);
            Input.SetKey(KeyCode.LeftShift, false);
            Input.SetKey(KeyCode.LeftAlt, false);
            Host.Frames(1);
        }

        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        // Moves the mouse to X Y (from the top-left, as the windows are laid out); with a button, clicks it there.
        private static void Mouse(string[] w)
        {
            float x = F(w[1]), y = F(w[2]);
            Input.mousePosition = new Vector3(x, Screen.height - y, 0f);
            if (w.Length > 3)
            {
                int b = int.Parse(w[3]);
                Input.SetMouseButton(b, true);
                GuiHost.QueueEvent(new Event { type = EventType.MouseDown, mousePosition = new Vector2(x, y) });
                Host.Frames(1);
                Input.SetMouseButton(b, false);
                GuiHost.QueueEvent(new Event { type = EventType.MouseUp, mousePosition = new Vector2(x, y) });
            }
            Host.Frames(1);
        }

        private static void Dump()
        {
            foreach (var c in GuiHost.Controls)
                Console.WriteLine("#" + c.Index + " [" + c.Window + "] " + c.Kind + " '" + c.Text + "'" + (c.Value != null ? " = " + c.Value : ""));
            foreach (string m in ScreenMessages.Posted) Console.WriteLine("message: " + m);
            foreach (var l in InputLockManager.Locks) Console.WriteLine("lock: " + l.Key + " " + l.Value);
        }
    }
}
