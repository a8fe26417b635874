/*
 * Rewrites a game assembly in memory before it is loaded, so the game runs on the PC runtime.
 * Mono.Cecil reads the file, then separate passes over every method body redirect char-casing
 * calls and, on request, Buffer.BlockCopy calls to Compat methods. Further passes turn IntPtr/int
 * casts into plain IL, send CameraActor's tilt setter value through Compat.CameraTilt, and wrap
 * each new ThreadStart delegate. Every pass edits the same module and bumps its own counter for
 * the log line. The changed module is then written to a memory stream and loaded into the default
 * load context.
 */
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework.PcPort;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class Patches
{
    /// <summary>Rewrites the Zune assembly so it runs unchanged on .NET Core/PC.</summary>
    public static Assembly LoadPatched(string path, string gameDir)
    {
        // The game folder is searched before the launcher folder when Cecil resolves referenced
        // assemblies while importing and writing.
        using var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(gameDir);
        resolver.AddSearchDirectory(AppContext.BaseDirectory);
        // InMemory reads the whole file up front, and Immediate loads all metadata at once, so the
        // module is complete before any edits.
        var rp = new ReaderParameters { AssemblyResolver = resolver, InMemory = true, ReadingMode = ReadingMode.Immediate };
        using var asm = AssemblyDefinition.ReadAssembly(path, rp);
        var m = asm.MainModule;

        // -- Char.ToUpper/ToLower(Char) -> Compat versions; Buffer.BlockCopy -> forward copy when PGR_CFCOPY=1
        int casingSites = 0;
        var toUpper = m.ImportReference(typeof(Compat).GetMethod("ToUpper"));
        var toLower = m.ImportReference(typeof(Compat).GetMethod("ToLower"));
        var blockCopy = m.ImportReference(typeof(Compat).GetMethod("BlockCopyForward"));
        // Only the exact value "1" turns this on; if the variable is unset or has any other value,
        // BlockCopy calls are left alone.
        bool forwardCopy = Environment.GetEnvironmentVariable("PGR_CFCOPY") == "1";
        int copySites = 0;
        foreach (var type in m.GetTypes())
        foreach (var method in type.Methods.Where(m => m.HasBody))
            foreach (var ins in method.Body.Instructions)
            {
                // Only plain call instructions are checked, which fits the static methods targeted
                // here.
                if (ins.OpCode != OpCodes.Call || ins.Operand is not MethodReference mr) continue;
                if (forwardCopy && mr.DeclaringType.FullName == "System.Buffer" && mr.Name == "BlockCopy")
                { ins.Operand = blockCopy; copySites++; continue; }
                // Only the single-Char overloads pass this test, so ToUpper(char, CultureInfo) and
                // the String methods are left as they are.
                if (mr.DeclaringType.FullName != "System.Char" || mr.Parameters.Count != 1
                    || mr.Parameters[0].ParameterType.FullName != "System.Char") continue;
                if (mr.Name == "ToUpper") { ins.Operand = toUpper; casingSites++; }
                else if (mr.Name == "ToLower") { ins.Operand = toLower; casingSites++; }
            }

        // -- IntPtr/int pointer casts: replace with nop / conv.i.
        int castSites = 0;
        foreach (var type in m.GetTypes())
        foreach (var method in type.Methods.Where(m => m.HasBody))
        {
            var il = method.Body.GetILProcessor();
            // The list is copied first, so the loop runs over a fixed snapshot of the
            // instructions.
            foreach (var ins in method.Body.Instructions.ToList())
            {
                if (ins.OpCode != OpCodes.Call || ins.Operand is not MethodReference mr) continue;
                if (mr.DeclaringType.FullName != "System.IntPtr" || mr.Name != "op_Explicit" || mr.Parameters.Count != 1) continue;
                string from = mr.Parameters[0].ParameterType.FullName;
                string to = mr.ReturnType.FullName;
                // Each swap keeps the stack depth the same: the call pops one value and pushes
                // one, nop leaves the value as it is, and conv.i pops an int32 and pushes a native
                // int.
                if (from == "System.IntPtr" && to == "System.Int32")
                { ins.OpCode = OpCodes.Nop; ins.Operand = null; castSites++; }
                else if (from == "System.Int32" && to == "System.IntPtr")
                { ins.OpCode = OpCodes.Conv_I; ins.Operand = null; castSites++; }
            }
        }

        // -- CameraActor: pass the tilt value through Compat.CameraTilt before it is stored
        int tiltSites = 0;
        // If the type or the setter is missing, this pass does nothing and tiltSites stays 0.
        var camType = m.GetType("PGR.CameraActor");
        var setTilt = camType?.Methods.FirstOrDefault(m => m.Name == "set_TiltValue" && m.HasBody);
        if (setTilt != null)
        {
            var neg = m.ImportReference(typeof(Compat).GetMethod("CameraTilt"));
            var il = setTilt.Body.GetILProcessor();
            // The three new instructions run before the original body: load the value argument,
            // pass it through CameraTilt, and store the result back into the parameter.
            var first = setTilt.Body.Instructions[0];
            // In an instance method, argument 0 is this, so ldarg.1 loads the same parameter that
            // Parameters[0] names for starg.
            il.InsertBefore(first, il.Create(OpCodes.Ldarg_1));
            il.InsertBefore(first, il.Create(OpCodes.Call, neg));
            il.InsertBefore(first, il.Create(OpCodes.Starg_S, setTilt.Parameters[0]));
            tiltSites++;
        }

        // -- new ThreadStart(...) -> wrapped by Compat.WrapThreadStart
        int threadSites = 0;
        var wrapStart = m.ImportReference(typeof(Compat).GetMethod("WrapThreadStart"));
        foreach (var type in m.GetTypes())
        foreach (var method in type.Methods)
        {
            if (!method.HasBody) continue;
            var il = method.Body.GetILProcessor();
            // The list is copied because InsertAfter adds to the instruction collection while the
            // loop runs.
            foreach (var ins in method.Body.Instructions.ToList())
            {
                if (ins.OpCode != OpCodes.Newobj || ins.Operand is not MethodReference ctor) continue;
                if (ctor.Name != ".ctor" || ctor.DeclaringType.FullName != "System.Threading.ThreadStart") continue;
                // The new call takes the delegate that newobj just pushed, and whatever it returns
                // is what the following code receives.
                il.InsertAfter(ins, il.Create(OpCodes.Call, wrapStart));
                threadSites++;
            }
        }

        Pc.Log($"patches[{m.Name}]: {casingSites} char-casing call sites, {castSites} pointer casts, {copySites} block copies, {tiltSites} camera-tilt, {threadSites} thread starts");
        using var buf = new MemoryStream();
        asm.Write(buf);
        // The stream is rewound so that LoadFromStream reads from the start of the written image.
        buf.Position = 0;
        // The assembly goes into the default context, so Program's Resolving handler serves its
        // references.
        return System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromStream(buf);
    }

}
