using Bralaria;

namespace NovaScanner.Tests;

public class NativeMethodsTests
{
    [Fact]
    public void PeHeadsAreToldApart()
    {
        var intact = new byte[0x40];
        intact[0] = (byte)'M'; intact[1] = (byte)'Z';
        // Offset 0x3C holds the PE header offset. 0x80 lies past this 64-byte buffer, yet the head
        // still counts as an intact PE.
        BitConverter.GetBytes(0x80).CopyTo(intact, 0x3C);
        Assert.True(NativeMethods.LooksLikePe(intact));
        Assert.False(NativeMethods.LooksLikeStrippedPe(intact));

        // A manual mapper zeroed the DOS header; the PE signature and machine type remain.
        var stripped = new byte[0x40];
        "PE\0\0"u8.ToArray().CopyTo(stripped, 0x20);
        // The machine field directly follows the four-byte signature.
        BitConverter.GetBytes((ushort)0x8664).CopyTo(stripped, 0x24);
        Assert.False(NativeMethods.LooksLikePe(stripped));
        Assert.True(NativeMethods.LooksLikeStrippedPe(stripped));

        var neither = new byte[0x40];
        "PE\0\0"u8.ToArray().CopyTo(neither, 0x20);   // no known machine type follows
        Assert.False(NativeMethods.LooksLikePe(neither));
        Assert.False(NativeMethods.LooksLikeStrippedPe(neither));
    }
}
