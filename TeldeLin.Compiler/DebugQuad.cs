/*
 * Immutable four-int debug record whose fields the constructor sets once, in category, lParam,
 * wParam, flags order.
 */
namespace TeldeLin.Compiler;

/// <summary>One debug quad: category, lParam, wParam and flags.</summary>
public readonly struct DebugQuad
{
    public readonly int CType;
    public readonly int LParam;
    public readonly int WParam;
    public readonly int Flags;

    /// <summary>
    /// Stores each argument as given, with no range or validity check.
    /// </summary>
    public DebugQuad(int ctype, int lParam, int wParam, int flags)
    {
        this.CType = ctype;
        this.LParam = lParam;
        this.WParam = wParam;
        this.Flags = flags;
    }
}
