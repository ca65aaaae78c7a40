using System;
using System.IO;
using ReforgedRedux.Example;

namespace ReforgedRedux.Tests
{
    // Starts the example host on a fresh copy of the mod's GameData in a temporary folder, so that the presets
    // and the bake cache that a test writes stay out of the repo.
    internal static class TestRoot
    {
        // Host commands, one a line, as the start reads them.
        internal static void Run(params string[] lines) { foreach (string l in lines) Program.Run(l); }
        internal static string Part(int i) { return Host.Describe(Host.Parts[i]); }
        internal static string Presets() { return File.ReadAllText(KSPUtil.ApplicationRootPath + "GameData/ReforgedRedux/PluginData/Presets.cfg"); }

        internal static string Repo()
        {
            string repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "GameData"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            return repo;
        }

        internal static string Start()
        {
            string repo = Repo();
            string root = Path.Combine(Path.GetTempPath(), "rdx-" + Guid.NewGuid().ToString("N"));
            foreach (string f in Directory.GetFiles(Path.Combine(repo, "GameData"), "*", SearchOption.AllDirectories))
            {
                if (f.Contains("PluginData")) continue;
                string to = Path.Combine(root, Path.GetRelativePath(repo, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            Host.Start(root);
            return root;
        }
    }
}
