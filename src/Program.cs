/*
 * Starts the game: it loads settings, finds the game folder, and sets up assembly resolution and
 * the UI culture. It then loads the native library, patches the XNA assembly and then the game
 * executable, and calls the game's entry point. The order matters: the Resolving handler is
 * attached before any patched assembly loads, and the XNA assembly is patched and loaded before
 * the game. Sprite shader sources are taken from string literals in the XNA assembly, and a
 * reflection-based probe tells whether a race is running. Failures are logged and shown in a
 * message box; the exit code is 1 when no game is found and 2 when it crashes or fails to start.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Microsoft.Xna.Framework.PcPort;
using Microsoft.Xna.Framework.PcPort.Xapi;
using Microsoft.Xna.Framework.PcPort.Xapi.Stubs;

static class Program
{
    const string GameExe = "PGRZune.exe";

    [STAThread]
    static int Main(string[] args)
    {
        string baseDir = AppContext.BaseDirectory;
        // Any error while deleting the old log, such as a missing or locked file, is ignored so
        // startup can go on.
        try { File.Delete(Path.Combine(baseDir, "pgr.log")); } catch { }
        // The config is loaded before FindGame, because FindGame reads game_dir from it.
        Pc.Config = Config.Load(Path.Combine(baseDir, "pgr.ini"));
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Pc.Log("UNHANDLED: " + e.ExceptionObject);
        string? gameDir = FindGame(args, baseDir);
        if (gameDir is null)
        {
            Fail("Game files not found",
                "Copy your Project Gotham Racing: Ferrari Edition Zune files into the 'game' folder next to PGRFerrari.\n\n" +
                "The folder must contain PGRZune.exe, Microsoft.Xna.Zune.dll and the Content folder\n" +
                "(the gametitle\\584E07D1 folder from your Zune HD).");
            return 1;
        }
        Pc.GameDirectory = gameDir;
        Pc.SaveDirectory = Path.Combine(baseDir, "saves");
        Directory.CreateDirectory(Pc.SaveDirectory);
        Pc.Log($"game folder: {gameDir}");
        Pc.Log($"runtime: {RuntimeInformation.FrameworkDescription} {RuntimeInformation.ProcessArchitecture}");
        if (!string.IsNullOrEmpty(Pc.Config.Language))
        {
            var ci = new CultureInfo(Pc.Config.Language);
            CultureInfo.DefaultThreadCurrentUICulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }
        // The handler keeps gameDir and is attached before any patched assembly is loaded, so
        // their references reach Resolve.
        AssemblyLoadContext.Default.Resolving += (ctx, name) => Resolve(ctx, name, gameDir);

        try
        {
            Pc.LoadZdk();

            string zunePath = Path.Combine(gameDir, "Microsoft.Xna.Zune.dll");
            // This is loaded ahead of the game, so the copy already in the default context is the
            // patched one.
            var zuneAsm = Patches.LoadPatched(zunePath, gameDir);
            // extract built-in shader sources from the original assembly and register them
            RegisterBuiltInShaders(zuneAsm, zunePath);
            Assembly asm = Patches.LoadPatched(PathUtilFind(Path.Combine(gameDir, GameExe)), gameDir);
            var entry = asm.EntryPoint ?? throw new Exception("PGRZune.exe has no entry point");
            InstallStateProbe(asm);
            Pc.Log($"starting {asm.FullName}");
            // A Main with one parameter gets the arguments without the launcher's own "--"
            // options, such as --game=; a Main with no parameters gets null.
            object? result = entry.Invoke(null, entry.GetParameters().Length == 1 ? new object[] { args.Where(a => !a.StartsWith("--")).ToArray() } : null);
            Pc.Log("game exited");
            // An int return becomes the exit code; a void Main returns null, which gives 0.
            return result is int c ? c : 0;
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            Fail("PGR crashed", tie.InnerException.ToString());
            return 2;
        }
        catch (Exception e)
        {
            Fail("PGR failed to start", e.ToString());
            return 2;
        }
    }

    /// <summary>
    /// Lookup order is: each --game= argument, then game_dir from the config, then the launcher's
    /// game folder, then a search below that folder. For "--game=D:\pgr", a[7..] skips the seven
    /// characters of "--game=" and leaves "D:\pgr".
    /// </summary>
    static string? FindGame(string[] args, string baseDir)
    {
        foreach (var a in args)
            if (a.StartsWith("--game="))
            {
                var p = a[7..];
                if (File.Exists(Path.Combine(p, GameExe))) return Path.GetFullPath(p);
            }
        string inCfg = Pc.Config.Get("game_dir");
        if (!string.IsNullOrEmpty(inCfg) && File.Exists(Path.Combine(inCfg, GameExe))) return Path.GetFullPath(inCfg);
        string local = Path.Combine(baseDir, "game");
        // A missing game folder is created empty for the user to fill, and the game counts as not
        // found.
        if (!Directory.Exists(local)) { Directory.CreateDirectory(local); return null; }
        if (File.Exists(Path.Combine(local, GameExe))) return local;
        // support nested folders (e.g. the zune content folder containing the game)
        var found = Directory.EnumerateFiles(local, GameExe, new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 4, MatchCasing = MatchCasing.CaseInsensitive }).FirstOrDefault();
        return found is null ? null : Path.GetDirectoryName(found);
    }

    // Framework assemblies are served by the runtime, XNA from the port's folder,
    // everything else from the game folder (culture subfolder for satellites).
    static Assembly? Resolve(AssemblyLoadContext ctx, AssemblyName name, string gameDir)
    {
        string nm = name.Name!;
        // The runtime loads these by simple name only, dropping version and key, so its own
        // versions answer old references; if that fails, the game folder is tried.
        if (nm == "mscorlib" || nm == "System" || nm == "System.Xml" || nm == "System.Core" || nm == "System.Data" || nm == "System.Drawing")
            try { return ctx.LoadFromAssemblyName(new AssemblyName(name.Name!)); } catch { }
        if (nm == "Microsoft.Xna.Framework" || nm == "Microsoft.Xna.Framework.Game")
            return ctx.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
        // For a satellite with culture "de", this looks in gameDir\de\Name.dll; a neutral name
        // gives an empty part, so the path is gameDir\Name.dll.
        string culture = string.IsNullOrEmpty(name.CultureName) || name.CultureName == "neutral" ? "" : name.CultureName;
        foreach (var ext in new[] { ".dll", ".exe" })
        {
            string p = Path.Combine(gameDir, culture, name.Name + ext);
            if (File.Exists(p)) return ctx.LoadFromAssemblyPath(p);
        }
        // Returning null leaves the load failure to the runtime.
        return null;
    }

    // The Zune assembly holds the SpriteBatch shader sources as strings; find them
    // and register them with the port for each built-in shader.
    static void RegisterBuiltInShaders(Assembly zune, string zunePath)
    {
        // Reg reads the static "bits" byte array of the named type in the patched assembly and
        // passes it along with the source. Blend values are registered only when there are exactly
        // six, so the vertex shader's empty array skips that step.
        void Reg(string type, string src, bool frag, uint[] blend)
        {
            var f = zune.GetType("Microsoft.Xna.Zune." + type)?.GetField("bits", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (f?.GetValue(null) is not byte[] bytes) { Pc.Log($"warning: built-in shader {type} not found"); return; }
            Pc.RegisterShaderSource(bytes, src, frag);
            if (blend.Length == 6) Pc.RegisterShaderBlend(bytes, blend[0], blend[1], blend[2], blend[3], blend[4], blend[5]);
        }
        string? vertSrc = null, alphaFrag = null;
        try
        {
            // Cecil reads the file on disk because string literals only appear in the IL.
            // PathUtilFind copes with a file name whose case differs.
            using var mod = Mono.Cecil.ModuleDefinition.ReadModule(PathUtilFind(zunePath));
            foreach (var type in mod.GetTypes())
                foreach (var method in type.Methods)
                    if (method.HasBody)
                        foreach (var ins in method.Body.Instructions)
                            if (ins.OpCode == Mono.Cecil.Cil.OpCodes.Ldstr && ins.Operand is string s)
                            {
                                // The first literal that contains all the listed identifiers wins
                                // in each case.
                                if (vertSrc == null && s.Contains("a_Position") && s.Contains("u_Transform") && s.Contains("gl_Position")) vertSrc = s;
                                if (alphaFrag == null && s.Contains("u_SampTex0") && s.Contains("gl_FragColor")) alphaFrag = s;
                            }
        }
        catch (Exception e) { Pc.Log("built-in shader scan failed: " + e.Message); }
        // If either source is missing, no built-in shader is registered.
        if (vertSrc == null || alphaFrag == null) { Pc.Log("warning: sprite shader source not found in Microsoft.Xna.Zune.dll"); return; }
        Reg("SpriteBatch_VertShader", vertSrc, false, Array.Empty<uint>());
        // All three fragment shaders share one source and differ only in their blend values.
        Reg("SpriteBatch_FragShader_Alpha", alphaFrag, true, new[] { Gl.FUNC_ADD, Gl.SRC_ALPHA, Gl.ONE_MINUS_SRC_ALPHA, Gl.FUNC_ADD, Gl.ONE, Gl.ONE_MINUS_SRC_ALPHA });
        // This differs from Alpha only in its third value, ONE instead of ONE_MINUS_SRC_ALPHA;
        // None uses ONE and ZERO throughout.
        Reg("SpriteBatch_FragShader_Add", alphaFrag, true, new[] { Gl.FUNC_ADD, Gl.SRC_ALPHA, Gl.ONE, Gl.FUNC_ADD, Gl.ONE, Gl.ONE_MINUS_SRC_ALPHA });
        Reg("SpriteBatch_FragShader_None", alphaFrag, true, new[] { Gl.FUNC_ADD, Gl.ONE, Gl.ZERO, Gl.FUNC_ADD, Gl.ONE, Gl.ZERO });
    }

    /// <summary>
    /// If no file in the same directory matches the name ignoring case, the path is returned
    /// unchanged.
    /// </summary>
    static string PathUtilFind(string p) => File.Exists(p) ? p : Directory.EnumerateFiles(Path.GetDirectoryName(p)!).FirstOrDefault(f => string.Equals(Path.GetFileName(f), Path.GetFileName(p), StringComparison.OrdinalIgnoreCase)) ?? p;

    static void InstallStateProbe(Assembly game)
    {
        // A missing type or member makes a later lookup throw here; the error is logged, and
        // Pc.InRace is then not assigned.
        try
        {
            var appT = game.GetType("PGR.PGRApp")!;
            var baseT = game.GetType("PGR.BaseApp")!;
            var getApp = appT.GetMethod("GetApp", BindingFlags.Static | BindingFlags.Public)!;
            var stackF = baseT.GetField("m_aStateStack", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!;
            var raceT = game.GetType("PGR.StateGame")!;
            PropertyInfo? countP = null;
            MethodInfo? peekM = null;
            string? last = null;
            // This lambda holds the reflection handles above and runs again on every call to
            // Pc.InRace.
            Pc.InRace = () =>
            {
                object? app = getApp.Invoke(null, null);
                if (app is null) return false;
                var stack = stackF.GetValue(app);
                if (stack is null) return false;
                // Count and Peek are looked up from the stack's runtime type on the first call and
                // cached in the closure.
                countP ??= stack.GetType().GetProperty("Count")!;
                peekM ??= stack.GetType().GetMethod("Peek")!;
                int n = (int)countP.GetValue(stack)!;
                if (n == 0) return false;
                var state = peekM.Invoke(stack, null);
                string? tn = state?.GetType().Name;
                // last keeps the previous top state's name, so a change is logged only once, and a
                // null top state sets CurrentState to "".
                if (tn != last) { last = tn; Pc.CurrentState = tn ?? ""; Pc.Log("app state: " + tn); }
                // This is true only when the top of the stack is a StateGame or a subclass of it.
                return state is not null && raceT.IsInstanceOfType(state);
            };
        }
        catch (Exception e) { Pc.Log("state probe unavailable: " + e.Message); }
    }

    static void Fail(string title, string msg)
    {
        Pc.Log(title + ": " + msg);
        // Setting PGR_HEADLESS to any value, even an empty one, skips the box; longer messages are
        // cut to 1500 characters.
        if (Environment.GetEnvironmentVariable("PGR_HEADLESS") == null)
            try { Sdl.SDL_ShowSimpleMessageBox(0x10 /* error */, title, msg.Length > 1500 ? msg[..1500] + "\n...\n(see pgr.log)" : msg, Pc.Window); } catch { /* message box unavailable */ }
    }
}
