/*
 * The port's shared state: settings, folders, the race-state probe, the log, the native library
 * and the table of registered shaders that the port's renderer looks shaders up in.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.PcPort;

public static class Pc
{
    public static Config Config { get; set; } = new();
    public static string GameDirectory { get; set; } = "";
    public static string SaveDirectory { get; set; } = "";
    /// <summary>The name of the game's top app state, as the probe last saw it.</summary>
    public static string CurrentState { get; set; } = "";
    /// <summary>The game window; zero, as nothing here opens one, so message boxes have no parent.</summary>
    public static IntPtr Window { get; set; }
    /// <summary>Set by the launcher's state probe; null until it is installed.</summary>
    public static Func<bool>? InRace { get; set; }

    static readonly object logLock = new();
    // Shaders are keyed by their bits' content, as the renderer looks them up by those bytes.
    static readonly Dictionary<string, (string Source, bool Fragment)> shaders = new();
    static readonly Dictionary<string, uint[]> blends = new();

    /// <summary>Appends a line to pgr.log in the launcher folder; the game's threads log too.</summary>
    public static void Log(string line)
    {
        lock (logLock) File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "pgr.log"), line + Environment.NewLine);
    }

    /// <summary>Loads the native library zdk from the launcher folder; throws when it is missing.</summary>
    public static void LoadZdk() => NativeLibrary.Load("zdk", typeof(Pc).Assembly, DllImportSearchPath.AssemblyDirectory);

    public static void RegisterShaderSource(byte[] bits, string source, bool fragment)
    {
        lock (shaders) shaders[Convert.ToHexString(bits)] = (source, fragment);
        Log($"shader registered: {bits.Length} bytes, {(fragment ? "fragment" : "vertex")}");
    }

    public static void RegisterShaderBlend(byte[] bits, uint modeRgb, uint srcRgb, uint dstRgb, uint modeAlpha, uint srcAlpha, uint dstAlpha)
    {
        uint[] blend = { modeRgb, srcRgb, dstRgb, modeAlpha, srcAlpha, dstAlpha };
        lock (blends) blends[Convert.ToHexString(bits)] = blend;
        Log($"shader blend: {bits.Length} bytes, {string.Join(" ", blend.Select(v => $"0x{v:X}"))}");
    }
}
