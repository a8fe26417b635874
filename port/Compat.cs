/*
 * The replacements that the launcher's patches call in place of the game's own calls, so that the
 * game behaves on the PC runtime as it did on the device. Patches looks each up by name alone, so
 * each has one overload.
 */
namespace Microsoft.Xna.Framework.PcPort;

public static class Compat
{
    // Culture-invariant, so 'i' becomes 'I' under every culture, Turkish too.
    public static char ToUpper(char c) => char.ToUpperInvariant(c);
    public static char ToLower(char c) => char.ToLowerInvariant(c);

    /// <summary>
    /// Takes Buffer.BlockCopy's arguments and copies byte by byte from the first byte to the last,
    /// so an overlapping copy to a higher offset in the same array repeats the leading bytes.
    /// </summary>
    public static void BlockCopyForward(Array src, int srcOffset, Array dst, int dstOffset, int count)
    {
        for (int i = 0; i < count; i++)
            Buffer.SetByte(dst, dstOffset + i, Buffer.GetByte(src, srcOffset + i));
    }

    // The camera's tilt runs the other way on the PC.
    public static float CameraTilt(float value) => -value;

    /// <summary>An exception that escapes the thread is logged instead of ending the process.</summary>
    public static ThreadStart WrapThreadStart(ThreadStart start) => () =>
    {
        try { start(); }
        catch (Exception e) { Pc.Log("thread exception: " + e); }
    };
}
