/* The GL blend constants that the sprite shaders are registered with. */
namespace Microsoft.Xna.Framework.PcPort.Xapi;

public static class Gl
{
    public const uint ZERO = 0;
    public const uint ONE = 1;
    public const uint SRC_ALPHA = 0x0302;
    public const uint ONE_MINUS_SRC_ALPHA = 0x0303;
    public const uint FUNC_ADD = 0x8006;
}
