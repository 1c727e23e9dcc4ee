/*
 * Exercises three library checks: VarParse.CheckOverrides comparing an override file against its
 * model, OvaFmt.DeadPaddingOnly deciding whether two written images differ only in unused
 * name-pool bytes, and Binfmt.ParseFunction rejecting malformed images with ParseError.
 */
using TeldeLin.Core;
using TeldeLin.VarCompiler;

namespace TeldeLin.Tests;

public class LibraryTests
{
    [Fact]
    public void CheckOverridesNamesEachMismatch()
    {
        var model = VarParse.Parse("int life;\nfloat speed;\nint pack[2];\n");
        // life matches the model's type, so it yields no message, while each later line yields
        // one, and the expected list follows the override's line order.
        var over = VarParse.Parse("int life = 3;\nint speed;\nint pack[4];\nint ghost;\nint x; // unnamed\n");
        Assert.Equal([
            "speed is int here and float in the model",
            "pack holds 4 element(s) here and 2 in the model",
            "ghost is not a variable of the model, so the engine would silently ignore this override",
            "an override at offset 0x20 has no name, so nothing in the model can match it",
        ], VarParse.CheckOverrides(over, model));
    }

    [Fact]
    public void DeadPaddingOnlyAllowsBytesAfterANamesEnd()
    {
        byte[] want = OvaFmt.Write(VarParse.Parse("int ab = 1;\n"));
        byte[] got = (byte[])want.Clone();
        Assert.True(OvaFmt.DeadPaddingOnly(got, want));
        got[4 + 12 + 4 + 5] = 0x55;                    // after "ab\0" in the name pool
        Assert.True(OvaFmt.DeadPaddingOnly(got, want));
        got[4 + 12 + 4 + 1] = 0x55;                    // inside the name itself
        Assert.False(OvaFmt.DeadPaddingOnly(got, want));
        // Restarts from a clean copy so the flipped last byte is the only difference.
        got = (byte[])want.Clone();
        got[^1] ^= 1;                                  // outside the pool
        Assert.False(OvaFmt.DeadPaddingOnly(got, want));
        // A copy one byte short is rejected even though every byte it keeps matches.
        Assert.False(OvaFmt.DeadPaddingOnly(want[..^1], want));
    }

    [Fact]
    public void ParseFunctionRejectsAShortOrRaggedImage()
    {
        // Three images, each rejected: one too short, one whose bytes run out unevenly, and one
        // carrying a very large leading value.
        Assert.Throws<ParseError>(() => Binfmt.ParseFunction([1, 0, 0]));
        Assert.Throws<ParseError>(() => Binfmt.ParseFunction([0, 0, 0, 0, 3, 0, 0, 0, 1, 2, 3]));
        Assert.Throws<ParseError>(() => Binfmt.ParseFunction([0, 0, 0, 0, 0xf8, 0xff, 0xff, 0x7f, 0, 0, 0, 0]));
    }
}
