/*
 * One test a job of the launcher, each through the built launcher started as a process with
 * PGR_HEADLESS set, in a copy of its build output, on the stand-in game folder from stubs/.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// Reads a value that the build stamps on the test assembly as assembly metadata; First throws
    /// when no attribute has that key, so a missing LauncherDir or GameDir fails the test at once.
    /// </summary>
    static string Meta(string key) => typeof(LauncherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value!;

    static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            // The relative path keeps the source's subfolder layout, so nested files such as
            // satellite assemblies land at the same depth under the destination.
            string dst = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // File.Copy without overwrite throws if the file already exists, which holds here
            // because every destination is a new temp folder.
            File.Copy(f, dst);
        }
    }

    // A fresh launcher folder, with the stand-in game copied to a folder of its own.
    static (string Launcher, string Game) Prepare()
    {
        // Each call makes its own temp root, so no two tests share a launcher folder, log or
        // pgr.ini.
        string root = Directory.CreateTempSubdirectory("pgr").FullName;
        string launcher = Path.Combine(root, "launcher"), game = Path.Combine(root, "stand-in");
        CopyDir(Meta("LauncherDir"), launcher);
        // Removes any pgr.log that came along with the build output, so the log read after a run
        // holds only that run's lines and StartsWith checks see the run's first line.
        File.Delete(Path.Combine(launcher, "pgr.log"));
        CopyDir(Meta("GameDir"), game);
        return (launcher, game);
    }

    static (int Exit, string Out, string Log) Run(string launcher, string[] args, params (string, string)[] env)
    {
        var psi = new ProcessStartInfo(Path.Combine(launcher, "PGRFerrari")) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // PGR_CFCOPY is removed first so a value inherited from the test machine cannot switch the
        // block-copy patch on; the env pairs are applied last, so a test can still set it.
        psi.Environment["PGR_HEADLESS"] = "1";
        psi.Environment.Remove("PGR_CFCOPY");
        foreach (var (k, v) in env) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        // Standard output is read to its end before waiting, so a full pipe cannot block the
        // launcher while the test waits on it.
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        string log = Path.Combine(launcher, "pgr.log");
        // A run that wrote no log gives "" rather than throwing.
        return (p.ExitCode, output, File.Exists(log) ? File.ReadAllText(log) : "");
    }

    static (int Exit, string Out, string Log) RunGame(params string[] args)
    {
        var (launcher, game) = Prepare();
        // --game= goes first; the remaining arguments follow in the test's order.
        return Run(launcher, args.Prepend("--game=" + game).ToArray());
    }

    [Fact]
    public void GameArgumentStartsGameWithItsArguments()
    {
        var (exit, output, log) = RunGame("one", "--other=x", "two");
        Assert.Equal(2, exit);
        Assert.Contains("arg: one\narg: two\n", output);
        Assert.DoesNotContain("--", output);
        Assert.Contains("starting PGRZune", log);
        Assert.Contains("game exited", log);
    }

    [Fact]
    public void GameDirInConfigFindsGame()
    {
        var (launcher, game) = Prepare();
        // A comment line, a blank line and spaces around the key and the value check that the
        // config skips and trims them.
        File.WriteAllText(Path.Combine(launcher, "pgr.ini"), "; where the game is\n\n  game_dir = " + game + "  \n");
        var (exit, output, log) = Run(launcher, new[] { "x" });
        // Only "x" reaches the game, so it exits with 1.
        Assert.Equal(1, exit);
        Assert.Contains("Hello from the game", output);
        Assert.Contains("game folder: " + game, log);
    }

    [Fact]
    public void LocalGameFolderFindsNestedGameInOtherCase()
    {
        var (launcher, game) = Prepare();
        string nested = Path.Combine(launcher, "game", "Zune", "584E07D1");
        CopyDir(game, nested);
        // Renaming the executable to a different case checks that the nested search matches names
        // regardless of case.
        File.Move(Path.Combine(nested, "PGRZune.exe"), Path.Combine(nested, "pgrzune.EXE"));
        var (exit, output, log) = Run(launcher, Array.Empty<string>());
        Assert.Equal(0, exit);
        Assert.Contains("Hello from the game", output);
        Assert.Contains("game folder: " + nested, log);
    }

    [Fact]
    public void NoGameCreatesGameFolderAndExitsWithOne()
    {
        var (launcher, _) = Prepare();
        var (exit, _, log) = Run(launcher, Array.Empty<string>());
        Assert.Equal(1, exit);
        // With no game anywhere, the launcher leaves an empty game folder behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(launcher, "game")));
        Assert.StartsWith("Game files not found: ", log);
    }

    [Fact]
    public void CrashAndMissingNativeLibraryAreReportedWithTwo()
    {
        var (exit, _, log) = RunGame("crash");
        Assert.Equal(2, exit);
        Assert.Contains("PGR crashed: System.InvalidOperationException: crash asked for", log);

        var (launcher, game) = Prepare();
        File.Delete(Path.Combine(launcher, "libzdk.so"));
        (exit, _, log) = Run(launcher, new[] { "--game=" + game });
        Assert.Equal(2, exit);
        Assert.Contains("PGR failed to start: System.DllNotFoundException", log);
        // No "starting" line means the native library is loaded before the game is started.
        Assert.DoesNotContain("starting", log);
    }

    [Fact]
    public void LanguageSettingSelectsSatelliteStrings()
    {
        var (launcher, game) = Prepare();
        File.WriteAllText(Path.Combine(launcher, "pgr.ini"), "language=de\n");
        var (_, output, _) = Run(launcher, new[] { "--game=" + game });
        Assert.Contains("Hallo aus dem Spiel", output);
    }

    [Fact]
    public void PatchesRewriteBothAssemblies()
    {
        var (launcher, game) = Prepare();
        var (exit, output, log) = Run(launcher, new[] { "--game=" + game, "0.25" }, ("LANG", "tr_TR.UTF-8"));
        Assert.Equal(1, exit);
        Assert.Contains("patches[Microsoft.Xna.Zune.dll]: 1 char-casing call sites, 0 pointer casts, 0 block copies, 0 camera-tilt, 0 thread starts", log);
        Assert.Contains("patches[PGRZune.exe]: 2 char-casing call sites, 2 pointer casts, 0 block copies, 1 camera-tilt, 1 thread starts", log);
        Assert.Contains("casing: I i", output);
        Assert.Contains("tilt: -0.25", output);
        Assert.Contains("cast: 41", output);
        // Without PGR_CFCOPY no block copy is patched, so copying {1,2,3,4} from 0 to 1 keeps
        // Buffer.BlockCopy's overlap behaviour and gives 1,1,2,3.
        Assert.Contains("copy: 1,1,2,3", output);
        Assert.Contains("thread exception: System.InvalidOperationException: thread failed", log);
        Assert.Contains("Hello from the game", output);

        (_, output, log) = Run(launcher, new[] { "--game=" + game }, ("PGR_CFCOPY", "1"));
        Assert.Contains("patches[PGRZune.exe]: 2 char-casing call sites, 2 pointer casts, 1 block copies", log);
        // With the patch, each byte is copied in order from the one just written, so the first
        // byte spreads to 1,1,1,1.
        Assert.Contains("copy: 1,1,1,1", output);
    }

    [Fact]
    public void BuiltInShadersAreRegisteredWithTheirBlends()
    {
        var (_, _, log) = RunGame();
        Assert.Contains(
            "shader registered: 4 bytes, vertex\n" +
            "shader registered: 3 bytes, fragment\nshader blend: 3 bytes, 0x8006 0x302 0x303 0x8006 0x1 0x303\n" +
            "shader registered: 2 bytes, fragment\nshader blend: 2 bytes, 0x8006 0x302 0x1 0x8006 0x1 0x303\n" +
            "shader registered: 1 bytes, fragment\nshader blend: 1 bytes, 0x8006 0x1 0x0 0x8006 0x1 0x0\n", log);
    }

    [Fact]
    public void StateProbeTellsWhenRaceRuns()
    {
        var (_, output, log) = RunGame();
        Assert.Contains("in race: False, state: StateFrontEnd\nin race: True, state: StateGame\n", output);
        // The probe is invoked twice for each state, yet each state name may be logged only once.
        Assert.Single(log.Split('\n'), l => l == "app state: StateFrontEnd");
        Assert.Single(log.Split('\n'), l => l == "app state: StateGame");
    }
}
