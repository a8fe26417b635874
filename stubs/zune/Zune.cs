/*
 * Stand-in for the game's Microsoft.Xna.Zune.dll, which cannot be had here: the built-in sprite
 * shader types, the shader sources as string literals in the IL, and one char-casing call site,
 * as the launcher looks for them. It holds nothing of the real assembly.
 */
namespace Microsoft.Xna.Zune;

public static class SpriteBatch_VertShader { public static readonly byte[] bits = { 1, 2, 3, 4 }; }
public static class SpriteBatch_FragShader_Alpha { public static readonly byte[] bits = { 5, 6, 7 }; }
public static class SpriteBatch_FragShader_Add { public static readonly byte[] bits = { 8, 9 }; }
public static class SpriteBatch_FragShader_None { public static readonly byte[] bits = { 10 }; }

public static class SpriteBatch
{
    public static string VertexSource() =>
        "attribute vec4 a_Position; uniform mat4 u_Transform; void main() { gl_Position = u_Transform * a_Position; }";

    public static string FragmentSource() =>
        "uniform sampler2D u_SampTex0; varying vec2 v_Tex; void main() { gl_FragColor = texture2D(u_SampTex0, v_Tex); }";

    public static char Upper(char c) => char.ToUpper(c);
}
