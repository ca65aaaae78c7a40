// Stand-in for the game's loaded data: GameDatabase (textures and config nodes under GameData/), AssemblyLoader,
// KSPUtil, the Localizer tag table and the KSP.IO namespace.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public class GameDatabase
{
    public class TextureInfo { public string name; public Texture2D texture; }
    public class UrlConfig { public string type, url; public ConfigNode config; }

    public static GameDatabase Instance = new GameDatabase();
    public List<TextureInfo> databaseTexture = new List<TextureInfo>();
    public List<UrlConfig> configs = new List<UrlConfig>();

    // host side: loads every PNG and .cfg under GameData/ (PluginData folders are skipped, as the game does)
    public void Load()
    {
        databaseTexture.Clear();
        configs.Clear();
        string root = Path.GetFullPath(KSPUtil.ApplicationRootPath + "GameData/");
        if (!Directory.Exists(root)) return;
        string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string f in files)
        {
            string rel = f.Substring(root.Length).Replace('\\', '/');
            if (("/" + rel).Contains("/PluginData/")) continue;
            string url = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
            string ext = Path.GetExtension(f).ToLowerInvariant();
            // Only PNG files become textures here, while the game also loads other image formats
            // such as DDS, TGA and JPG.
            if (ext == ".png")
            {
                Texture2D t = new Texture2D(2, 2);
                if (!t.LoadImage(File.ReadAllBytes(f))) continue;
                t.name = url;
                databaseTexture.Add(new TextureInfo { name = url, texture = t });
            }
            else if (ext == ".cfg")
                foreach (ConfigNode n in ConfigNode.Load(f).nodes)
                    configs.Add(new UrlConfig { type = n.name, url = url + "/" + n.name, config = n });
        }
    }

    /// <summary>
    /// asNormalMap is ignored here, while the game hands back a normal-map version of the texture
    /// when it is true.
    /// </summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        TextureInfo t = databaseTexture.Find(x => x.name == url);
        return t != null ? t.texture : null;
    }

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        return configs.FindAll(c => c.type == typeName).ConvertAll(c => c.config).ToArray();
    }
}

public class LoadedAssembly
{
    public Assembly assembly;
    public string name;
    public LoadedAssembly(Assembly a) { assembly = a; name = a.GetName().Name; }
}

public static class AssemblyLoader
{
    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public static class KSPUtil
{
    public static string ApplicationRootPath = AppDomain.CurrentDomain.BaseDirectory;
}

namespace KSP.Localization
{
    public static class Localizer
    {
        public static Dictionary<string, string> Tags = new Dictionary<string, string>();
        public static bool TryGetStringByTag(string tag, out string value) { return Tags.TryGetValue(tag, out value); }
    }
}

// the game's KSP.IO holds file helpers; the mod only imports the namespace
namespace KSP.IO { internal static class IOUtils { } }
