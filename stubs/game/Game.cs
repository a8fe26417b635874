/*
 * Stand-in for the game executable that the launcher runs, which cannot be had here. It holds the
 * types and members that the launcher's state probe and patches look up by name, and its Main
 * prints what each of the launcher's steps gives it. It holds nothing of the real game. Built for
 * .NET Framework like the device's assemblies, it reaches the port's Pc by name, not by reference.
 */
using System.Globalization;
using System.Resources;

namespace PGR;

public class BaseApp
{
    protected Stack<object> m_aStateStack = new();
}

public class PGRApp : BaseApp
{
    static readonly PGRApp app = new();
    public static PGRApp GetApp() => app;
    public void PushState(object state) => m_aStateStack.Push(state);
}

public class StateGame { }
public class StateFrontEnd { }

public class CameraActor
{
    float tilt;
    public float TiltValue { get => tilt; set => tilt = value; }
}

static class Program
{
    static int Main(string[] args)
    {
        foreach (var a in args) Console.WriteLine("arg: " + a);
        // This plays the frame loop that asks the probe every frame, two frames after each state change.
        var pc = Type.GetType("Microsoft.Xna.Framework.PcPort.Pc, Microsoft.Xna.Framework", true)!;
        foreach (var state in new object[] { new StateFrontEnd(), new StateGame() })
        {
            PGRApp.GetApp().PushState(state);
            var inRace = (Func<bool>?)pc.GetProperty("InRace")!.GetValue(null);
            inRace?.Invoke();
            Console.WriteLine($"in race: {inRace?.Invoke()}, state: {pc.GetProperty("CurrentState")!.GetValue(null)}");
        }
        var number = args.FirstOrDefault(a => float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
        var camera = new CameraActor { TiltValue = number is null ? 0.5f : float.Parse(number, CultureInfo.InvariantCulture) };
        Console.WriteLine("tilt: " + camera.TiltValue.ToString(CultureInfo.InvariantCulture));
        Console.WriteLine($"casing: {char.ToUpper('i')} {char.ToLower('I')}");
        byte[] bytes = { 1, 2, 3, 4 };
        Buffer.BlockCopy(bytes, 0, bytes, 1, 3);
        Console.WriteLine("copy: " + string.Join(",", bytes));
        IntPtr handle = (IntPtr)(args.Length + 40);
        Console.WriteLine("cast: " + (int)handle);
        var thread = new Thread(new ThreadStart(ThreadBody));
        thread.Start();
        thread.Join();
        Console.WriteLine(new ResourceManager("PGRZune.Strings", typeof(Program).Assembly).GetString("Greeting"));
        if (args.Contains("crash")) throw new InvalidOperationException("crash asked for");
        return args.Length;
    }

    static void ThreadBody() => throw new InvalidOperationException("thread failed");
}
