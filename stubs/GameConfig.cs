// Stand-in for the game's ConfigNode: values and nested nodes, read from and written to the game's plain text format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public class ConfigNode
{
    public class Value { public string name, value; }
    public string name;
    public List<Value> values = new List<Value>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public bool HasValue(string key) { return values.Exists(v => v.name == key); }
    public string GetValue(string key) { Value v = values.Find(x => x.name == key); return v != null ? v.value : null; }
    public string[] GetValues(string key) { return values.FindAll(v => v.name == key).ConvertAll(v => v.value).ToArray(); }
    // bools as True/False, numbers in the invariant culture
    public void AddValue(string key, object value)
    {
        values.Add(new Value { name = key, value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" });
    }
    public ConfigNode GetNode(string key) { return nodes.Find(n => n.name == key); }
    public ConfigNode[] GetNodes(string key) { return nodes.FindAll(n => n.name == key).ToArray(); }
    public ConfigNode AddNode(string key) { return AddNode(new ConfigNode(key)); }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }

    // the root node holds the file's top-level values and nodes; null when the file is missing
    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path)) return null;
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw;
            int c = line.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0) line = line.Substring(0, c);
            int i = 0;
            while (i <= line.Length)
            {
                int b = line.IndexOfAny(new[] { '{', '}' }, i);
                string seg = (b < 0 ? line.Substring(i) : line.Substring(i, b - i)).Trim();
                if (seg.Length > 0)
                {
                    int eq = seg.IndexOf('=');
                    if (eq >= 0) open.Peek().AddValue(seg.Substring(0, eq).Trim(), seg.Substring(eq + 1).Trim());
                    else pending = seg;
                }
                if (b < 0) break;
                if (line[b] == '{') { open.Push(open.Peek().AddNode(pending ?? "")); pending = null; }
                else if (open.Count > 1) open.Pop();
                i = b + 1;
            }
        }
        return root;
    }

    public void Save(string path) { File.WriteAllText(path, ToString()); }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        Write(sb, "");
        return sb.ToString();
    }

    void Write(StringBuilder sb, string ind)
    {
        foreach (Value v in values) sb.Append(ind).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            sb.Append(ind).Append(n.name).Append('\n').Append(ind).Append("{\n");
            n.Write(sb, ind + "\t");
            sb.Append(ind).Append("}\n");
        }
    }
}
