/*
 * The launcher's settings from pgr.ini: one key=value a line, with blank lines and lines that
 * start with ';' or '#' skipped.
 */
namespace Microsoft.Xna.Framework.PcPort;

public sealed class Config
{
    readonly Dictionary<string, string> values = new();

    /// <summary>The UI culture the game runs under; empty keeps the system's.</summary>
    public string Language => Get("language");

    /// <summary>A key that is not there gives "".</summary>
    public string Get(string key) => values.TryGetValue(key, out var v) ? v : "";

    // A missing file gives an empty config, so the launcher starts on its defaults.
    public static Config Load(string path)
    {
        var config = new Config();
        if (!File.Exists(path)) return config;
        foreach (var raw in File.ReadLines(path))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.Length == 0 || line[0] is ';' or '#' || eq < 0) continue;
            config.values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return config;
    }
}
