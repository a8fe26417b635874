/* The SDL2 call that shows the launcher's error box, from the system's SDL2 library. */
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.PcPort.Xapi.Stubs;

public static class Sdl
{
    [DllImport("SDL2")]
    public static extern int SDL_ShowSimpleMessageBox(uint flags, string title, string message, IntPtr window);
}
