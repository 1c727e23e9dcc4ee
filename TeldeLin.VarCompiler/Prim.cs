using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace TeldeLin.VarCompiler;

/// <summary>String/regex/number/pack primitives.</summary>
internal static class Prim {
    /// <summary>
    /// A carriage return followed by a line feed counts as one break in SplitLines.
    /// </summary>
    const string LineBreaks = "\n\r\x0b\x0c\x1c\x1d\x1e\x85";

    /// <summary>
    /// Adds the separator controls 0x1c to 0x1f and 0x85 to the .NET whitespace set.
    /// </summary>
    internal static bool IsSpace(char c) => char.IsWhiteSpace(c) || (c >= 0x1c && c <= 0x1f) || c == 0x85;

    /// <summary>
    /// An empty or all-space string gives "".
    /// </summary>
    internal static string Strip(string s) {
        int a = 0, b = s.Length;
        while (a < b && IsSpace(s[a]))
            a++;
        while (b > a && IsSpace(s[b - 1]))
            b--;
        return s[a..b];
    }

    /// <summary>
    /// Trims any character contained in chars; an empty chars leaves s unchanged.
    /// </summary>
    internal static string Strip(string s, string chars) {
        int a = 0, b = s.Length;
        while (a < b && chars.IndexOf(s[a]) >= 0)
            a++;
        while (b > a && chars.IndexOf(s[b - 1]) >= 0)
            b--;
        return s[a..b];
    }

    /// <summary>
    /// Runs of IsSpace separate words, so no empty word ever appears: "  a  b " gives ["a", "b"].
    /// </summary>
    internal static List<string> SplitWhitespace(string s) {
        var words = new List<string>();
        int i = 0, n = s.Length;
        while (i < n) {
            while (i < n && IsSpace(s[i]))
                i++;
            int start = i;
            while (i < n && !IsSpace(s[i]))
                i++;
            if (i > start)
                words.Add(s[start..i]);
        }
        return words;
    }

    /// <summary>
    /// <c>str.splitlines()</c> — ASCII + Unicode line boundaries; a
    /// trailing boundary does not create an empty last line.
    /// </summary>
    internal static List<string> SplitLines(string text) {
        // Each break ends the current line even when it is empty. So "a\n\nb" gives ["a", "",
        // "b"], "a\r\nb\n" gives ["a", "b"], and "" gives no lines.
        var lines = new List<string>();
        int start = 0;
        int i = 0, n = text.Length;
        while (i < n) {
            char c = text[i];
            if (LineBreaks.IndexOf(c) < 0) {
                i++;
                continue;
            }
            lines.Add(text[start..i]);
            if (c == '\r' && i + 1 < n && text[i + 1] == '\n')
                i++;
            i++;
            start = i;
        }
        if (start < n)
            lines.Add(text[start..]);
        return lines;
    }

    internal static Match? FullMatch(Regex rx, string s) {
        Match m = rx.Match(s);
        // Accepts only when the first match found starts at 0 and spans the whole string.
        return m.Success && m.Index == 0 && m.Length == s.Length ? m : null;
    }

    internal static Match? MatchAt(Regex rx, string s) {
        Match m = rx.Match(s);
        // Only the start is checked; the match may end before the string does.
        return m.Success && m.Index == 0 ? m : null;
    }

    internal static Match? Search(Regex rx, string s) {
        Match m = rx.Match(s);
        return m.Success ? m : null;
    }

    /// <summary>
    /// A group that took no part in the match yields "".
    /// </summary>
    internal static string GroupOrEmpty(Match m, int n) => m.Groups[n].Success ? m.Groups[n].Value : "";

    internal static string GroupOrEmpty(Match m, string name) => m.Groups[name].Success ? m.Groups[name].Value : "";

    /// <summary>
    /// Accepts an optional sign, then for radix 16 or 2 an optional 0x or 0b prefix, then at least
    /// one digit valid for the radix. The magnitude is built with checked arithmetic and negated at
    /// the end, so "-0x1F" in radix 16 gives 31 and then -31. No digits, or a digit at or above the
    /// radix, throws FormatException; too large a magnitude throws OverflowException.
    /// </summary>
    internal static long ParseInt(string s, int radix) {
        int i = 0;
        bool neg = false;
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) {
            neg = s[i] == '-';
            i++;
        }
        if (radix == 16 && i + 1 < s.Length && s[i] == '0' && (s[i + 1] == 'x' || s[i + 1] == 'X'))
            i += 2;
        if (radix == 2 && i + 1 < s.Length && s[i] == '0' && (s[i + 1] == 'b' || s[i + 1] == 'B'))
            i += 2;
        if (i >= s.Length)
            throw new FormatException($"not an integer literal: '{s}'");
        long v = 0;
        for (; i < s.Length; i++) {
            int d = DigitValue(s[i]);
            if (d < 0 || d >= radix)
                throw new FormatException($"not an integer literal: '{s}'");
            try {
                v = checked(v * radix + d);
            } catch (OverflowException) {
                throw new OverflowException($"integer literal '{s}' does not fit in 64 bits");
            }
        }
        return neg ? Neg(v) : v;
    }

    /// <summary>
    /// Maps 0-9 and a-f in either case to 0..15; anything else gives -1, which ParseInt rejects.
    /// </summary>
    static int DigitValue(char c) {
        if (c >= '0' && c <= '9')
            return c - '0';
        if (c >= 'a' && c <= 'f')
            return c - 'a' + 10;
        if (c >= 'A' && c <= 'F')
            return c - 'A' + 10;
        return -1;
    }

    /// <summary>
    /// long.MinValue is the one value whose negation does not fit.
    /// </summary>
    internal static long Neg(long v) => v == long.MinValue ? throw new OverflowException("negation does not fit in 64 bits") : -v;

    /// <summary>
    /// Overflow is rethrown with both operands in the message; Sub and Mul do the same.
    /// </summary>
    internal static long Add(long a, long b) {
        try {
            return checked(a + b);
        } catch (OverflowException) {
            throw new OverflowException($"{a} + {b} does not fit in 64 bits");
        }
    }

    internal static long Sub(long a, long b) {
        try {
            return checked(a - b);
        } catch (OverflowException) {
            throw new OverflowException($"{a} - {b} does not fit in 64 bits");
        }
    }

    internal static long Mul(long a, long b) {
        try {
            return checked(a * b);
        } catch (OverflowException) {
            throw new OverflowException($"{a} * {b} does not fit in 64 bits");
        }
    }

    /// <summary>
    /// Python truthiness for the <see cref="object"/> type domain.  A
    /// <see langword="null"/> here is the absent scalar <c>None</c>.
    /// </summary>
    internal static bool Truth(object? v) => v switch {
        null => false,
        bool b => b,
        long i => i != 0,
        double f => f != 0,
        byte[] r => r.Length != 0,
        List<object?> l => l.Count > 0,
        _ => true,
    };

    /// <summary>Python <c>X or 0</c>: keep the value when truthy, else 0.</summary>
    internal static object? Or0(object? v) => Truth(v) ? v : 0L;

    /// <summary>
    /// A double must be finite with magnitude under 2^63 and is truncated toward zero, so -2.7
    /// gives -2. Every other type, null included, throws InvalidOperationException naming that
    /// type.
    /// </summary>
    internal static long ToLong(object? v) {
        switch (v) {
            case bool b:
                return b ? 1 : 0;
            case long i:
                return i;
            case double f: {
                if (double.IsNaN(f))
                    throw new InvalidOperationException("cannot convert float NaN to integer");
                if (double.IsInfinity(f))
                    throw new InvalidOperationException("cannot convert float infinity to integer");
                if (f >= 9.223372036854776E18 || f <= -9.223372036854776E18)
                    throw new OverflowException($"float {f} does not fit in 64 bits");
                /* Python int(float) truncates toward zero. */
                return (long)Math.Truncate(f);
            }
        }
        throw new InvalidOperationException("cannot read an integer from " + TypeName(v));
    }

    /// <summary>
    /// Any other type, null included, throws.
    /// </summary>
    internal static double ToDouble(object? v) => v switch {
        bool b => b ? 1.0 : 0.0,
        long i => i,
        double f => f,
        _ => throw new InvalidOperationException("cannot read a float from " + TypeName(v)),
    };

    /// <summary>
    /// Gives Python-style names for error messages; other CLR types fall back to their own type
    /// name.
    /// </summary>
    static string TypeName(object? v) => v switch {
        null => "None",
        bool _ => "bool",
        long _ => "int",
        double _ => "float",
        byte[] _ => "bytes",
        VecValue _ => "a vector",
        TextValue _ => "a text value",
        List<object?> _ => "list",
        _ => v!.GetType().Name,
    };

    /// <summary>
    /// Python <c>float(s)</c>.  A dot not followed by a digit (<c>"1."</c>)
    /// gets a <c>0</c> inserted after it; everything else is the invariant
    /// decimal grammar.
    /// </summary>
    internal static double ParseDouble(string s) {
        // Only the first dot is checked: "1." becomes "1.0" and "1.e5" becomes "1.0e5", while ".5"
        // is unchanged.
        int dot = s.IndexOf('.');
        if (dot >= 0) {
            if (dot + 1 == s.Length || s[dot + 1] < '0' || s[dot + 1] > '9')
                s = s[..(dot + 1)] + "0" + s[(dot + 1)..];
        }
        return double.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
    }

    /* ------------------------------------------------------- binary words */

    internal static void PackI32(List<byte> dst, long v) {
        // Checking first means an out-of-range value throws instead of wrapping; -1 is written as
        // FF FF FF FF.
        if (v < int.MinValue || v > int.MaxValue)
            throw new OverflowException($"{v} is out of range for a signed 32-bit field");
        WriteLow32(dst, (uint)v);
    }

    internal static void PackU32(List<byte> dst, long v) {
        // Accepts 0 through 2^32-1; callers mask with 0xFFFF_FFFF first when they want wrapping.
        if (v < 0 || v > uint.MaxValue)
            throw new OverflowException($"{v} is out of range for an unsigned 32-bit field");
        WriteLow32(dst, (uint)v);
    }

    internal static void PackU16(List<byte> dst, long v) {
        if (v < 0 || v > ushort.MaxValue)
            throw new OverflowException($"{v} is out of range for an unsigned 16-bit field");
        // Low byte first.
        dst.Add((byte)(v & 0xFF));
        dst.Add((byte)((v >> 8) & 0xFF));
    }

    /// <summary>
    /// IEEE-754 single, little-endian.  The cast rounds ties-to-even;
    /// magnitudes beyond float range become infinities.
    /// </summary>
    internal static void PackF32(List<byte> dst, double x) {
        int bits = BitConverter.SingleToInt32Bits((float)x);
        WriteLow32(dst, (uint)bits);
    }

    /// <summary>
    /// 0x12345678 is written as 78 56 34 12.
    /// </summary>
    static void WriteLow32(List<byte> dst, uint u) {
        dst.Add((byte)(u & 0xFF));
        dst.Add((byte)((u >> 8) & 0xFF));
        dst.Add((byte)((u >> 16) & 0xFF));
        dst.Add((byte)((u >> 24) & 0xFF));
    }

    internal static int UnpackI32(byte[] data, long at) {
        // A negative position counts from the end, so -4 reads the last four bytes.
        if (at < 0)
            at += data.Length;
        // The check follows the adjustment, so a position still negative or too near the end
        // throws.
        if (at < 0 || at + 4 > data.Length)
            throw new ArgumentOutOfRangeException(nameof(at),
                $"reading a 32-bit word at {at} needs a buffer of at least {at + 4} bytes " +
                $"for unpacking 4 bytes at offset {at} " +
                $"(actual buffer size is {data.Length})");
        // The top byte, shifted by 24, carries the sign, so FF FF FF FF reads as -1.
        return data[at] | (data[at + 1] << 8) | (data[at + 2] << 16) | (data[at + 3] << 24);
    }

    /// <summary>Python <c>//</c> on integers: floor toward negative infinity.</summary>
    internal static long FloorDiv(long a, long b) {
        // C# division truncates toward zero. The quotient drops by one when there is a remainder
        // and the signs differ, so -7 and 2 give -4 instead of -3. A zero divisor throws
        // DivideByZeroException.
        long q = a / b;
        if ((a % b != 0) && (a < 0) != (b < 0))
            q--;
        return q;
    }

    /// <summary>Python <c>repr(str)</c>-style quoting, always in single quotes.</summary>
    internal static string Repr(string s) {
        // Escapes only the single quote, backslash, newline, carriage return and tab; every other
        // character, including other control characters, is copied unchanged, so it's becomes
        // 'it\'s'.
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('\'');
        foreach (char c in s) {
            switch (c) {
                case '\'':
                    sb.Append("\\'");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }
        sb.Append('\'');
        return sb.ToString();
    }
}
