/* Direct tests of the port's rules that the launcher's runs do not reach. */
using System.Globalization;
using Microsoft.Xna.Framework.PcPort;
using Xunit;

public class PortTests
{
    [Fact]
    public void BlockCopyForwardCopiesFirstByteFirst()
    {
        byte[] same = { 1, 2, 3, 4, 5 };
        // Byte by byte, same[2] takes 2, then same[3] takes the 2 just written, and so on, giving
        // 1,2,2,2,2.
        Compat.BlockCopyForward(same, 1, same, 2, 3);
        Assert.Equal(new byte[] { 1, 2, 2, 2, 2 }, same);

        // On a little-endian machine the ints lay out as bytes 1 to 8, so offset 2 with four bytes
        // copies 3,4,5,6.
        int[] src = { 0x04030201, 0x08070605 };
        byte[] dst = new byte[6];
        Compat.BlockCopyForward(src, 2, dst, 1, 4);
        Assert.Equal(new byte[] { 0, 3, 4, 5, 6, 0 }, dst);
    }

    [Fact]
    public void CasingIgnoresTurkishCulture()
    {
        // The old culture is restored in finally so a failing assert cannot leave Turkish casing
        // for later tests.
        var old = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
        try
        {
            Assert.Equal('I', Compat.ToUpper('i'));
            Assert.Equal('i', Compat.ToLower('I'));
        }
        finally { CultureInfo.CurrentCulture = old; }
    }

    [Fact]
    public void ConfigMissingFileAndKeyGiveEmpty()
    {
        // The folder does not exist, so Load takes its missing-file path and every key gives "".
        var config = Config.Load(Path.Combine(Path.GetTempPath(), "no-such-dir", "pgr.ini"));
        Assert.Equal("", config.Get("game_dir"));
        Assert.Equal("", config.Language);
    }
}
