/*
 * Converts between text and the single-byte windows-1252 code page using two tables built once at
 * type load. ByteToChar maps all 256 bytes to themselves, except 0x80-0x9F, which come from
 * HighRange. CharToByte is its reverse, without the undefined marker. Each direction has three
 * forms: a strict form that throws Cp1252Exception, a replacing form, and a Latin-1 fallback form
 * that switches the whole input to one-char-per-byte mapping. The file helpers use the strict
 * forms plus newline normalisation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TeldeLin.Core;

/// <summary>Thrown when a character or byte has no code page 1252 mapping.</summary>
public sealed class Cp1252Exception : Exception
{
    public Cp1252Exception(string message) : base(message) { }
}

/// <summary>
///     windows-1252 conversion with fixed behaviour. The five undefined bytes
///     (0x81, 0x8D, 0x8F, 0x90, 0x9D) are rejected by the strict methods and
///     replaced by the others.
/// </summary>
public static class Cp1252
{
    /// <summary>32-entry table covering bytes 0x80-0x9F. Byte = 0x80 + offset.</summary>
    static readonly char[] HighRange = new[]
    {
        '\u20ac', '\ufffe', '\u201a', '\u0192', '\u201e', '\u2026', '\u2020', '\u2021',
        '\u02c6', '\u2030', '\u0160', '\u2039', '\u0152', '\ufffe', '\u017d', '\ufffe',
        '\ufffe', '\u2018', '\u2019', '\u201c', '\u201d', '\u2022', '\u2013', '\u2014',
        '\u02dc', '\u2122', '\u0161', '\u203a', '\u0153', '\ufffe', '\u017e', '\u0178'
    };

    /// <summary>
    /// Marker stored in HighRange for undefined bytes. The decoders never return it: they throw or
    /// substitute, and CharToByte leaves it out.
    /// </summary>
    const char Undefined = '\ufffe';
    const char DecodeReplacement = '\ufffd';
    const byte EncodeReplacement = (byte)'?';

    /// <summary>
    /// Static initialisers run in textual order, so HighRange must stay above ByteToChar, and
    /// ByteToChar above CharToByte. Reordering them would hand a builder a null array.
    /// </summary>
    static readonly char[] ByteToChar = BuildByteToChar();
    static readonly Dictionary<char, byte> CharToByte = BuildCharToByte();

    static char[] BuildByteToChar()
    {
        var m = new char[256];
        for (int i = 0; i < 256; i++) m[i] = (char)i;
        for (int i = 0; i < HighRange.Length; i++) m[0x80 + i] = HighRange[i];
        return m;
    }

    /// <summary>
    /// Because bytes 0x80-0x9F were overwritten, the characters U+0080-U+009F get no entry here.
    /// Neither the strict nor the replacing method can encode them.
    /// </summary>
    static Dictionary<char, byte> BuildCharToByte()
    {
        var d = new Dictionary<char, byte>(256);
        for (int i = 0; i < 256; i++)
        {
            char c = ByteToChar[i];
            if (c != Undefined) d[c] = (byte)i;
        }
        return d;
    }

    /// <summary>Strict: throws on unmappable chars.</summary>
    public static byte[] GetBytes(string text)
    {
        // Writes one byte per UTF-16 code unit. A character outside the BMP arrives as two
        // surrogates, neither is mapped, so it throws. The reported position is a code unit index.
        var result = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            if (!CharToByte.TryGetValue(text[i], out var b))
                throw new Cp1252Exception("character '\\u" + ((int)text[i]).ToString("x4") +
                                          "' has no code-page mapping " +
                                          $"in position {i}: character maps to <undefined>");
            result[i] = b;
        }
        return result;
    }

    public static byte[] GetBytesReplace(string text)
    {
        // Output length always equals text.Length; each unmapped code unit becomes '?', so a
        // surrogate pair yields two '?' bytes.
        var result = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
            result[i] = CharToByte.TryGetValue(text[i], out var b) ? b : EncodeReplacement;
        return result;
    }

    /// <summary>Strict when representable; otherwise Latin-1 per char, with '?' above U+00FF.</summary>
    public static byte[] GetBytesLatin1Fallback(string text)
    {
        // The fallback is all-or-nothing: one unmapped character switches the whole string to
        // Latin-1. "€" alone encodes as 0x80, but "€Ā" gives two '?' bytes, because in Latin-1
        // mode both characters lie above U+00FF.
        bool allFast = true;
        for (int i = 0; i < text.Length && allFast; i++)
            allFast = CharToByte.ContainsKey(text[i]);
        if (allFast) return GetBytes(text);
        var result = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
            result[i] = text[i] <= 0xff ? (byte)text[i] : EncodeReplacement;
        return result;
    }

    /// <summary>Strict: throws on undefined bytes.</summary>
    public static string GetString(byte[] data) => GetString(data, 0, data.Length);

    /// <summary>
    /// Decodes count bytes starting at offset. The position in the exception message is relative to
    /// offset, not to the start of the array.
    /// </summary>
    public static string GetString(byte[] data, int offset, int count)
    {
        var sb = new StringBuilder(count);
        for (int i = 0; i < count; i++)
        {
            char c = ByteToChar[data[offset + i]];
            if (c == Undefined)
                throw new Cp1252Exception("byte 0x" + data[offset + i].ToString("x2") + " is " +
                                          "undefined in the code page " +
                                          $"in position {i}: character maps to <undefined>");
            sb.Append(c);
        }
        return sb.ToString();
    }

    public static string GetStringReplace(byte[] data) => GetStringReplace(data, 0, data.Length);

    public static string GetStringReplace(byte[] data, int offset, int count)
    {
        // Never throws on a byte value. Undefined bytes become U+FFFD, and the output length
        // always equals count.
        var sb = new StringBuilder(count);
        for (int i = 0; i < count; i++)
        {
            char c = ByteToChar[data[offset + i]];
            sb.Append(c == Undefined ? DecodeReplacement : c);
        }
        return sb.ToString();
    }

    public static string GetStringLatin1Fallback(byte[] data) =>
        GetStringLatin1Fallback(data, 0, data.Length);

    public static string GetStringLatin1Fallback(byte[] data, int offset, int count)
    {
        // Scans the range first. If any byte is undefined, the whole range is decoded as Latin-1,
        // so a defined byte such as 0x80 in the same range becomes U+0080 instead of its code page
        // character. Otherwise the strict decode below meets no undefined byte and cannot throw on
        // one.
        for (int i = 0; i < count; i++)
            if (ByteToChar[data[offset + i]] == Undefined)
            {
                // Latin-1: each byte maps directly to U+0000…U+00FF.
                var sb = new StringBuilder(count);
                for (int j = 0; j < count; j++) sb.Append((char)data[offset + j]);
                return sb.ToString();
            }
        return GetString(data, offset, count);
    }

    /// <summary>Read a file as CP-1252 text, normalising CR and CRLF to LF.</summary>
    public static string ReadFileText(string path)
    {
        // Decoding is strict, so a file holding any undefined byte throws Cp1252Exception instead
        // of returning text.
        var bytes = File.ReadAllBytes(path);
        return NormalizeNewlines(GetString(bytes));
    }

    /// <summary>Write text as CP-1252 bytes; throws on unmappable characters.</summary>
    public static void WriteFileText(string path, string text) =>
        File.WriteAllBytes(path, GetBytes(text));

    /// <summary>
    /// Every CR becomes LF, and an LF right after it is dropped, so "a\r\r\nb" becomes "a\n\nb".
    /// Text with no CR is returned as the same instance.
    /// </summary>
    public static string NormalizeNewlines(string text)
    {
        if (text.IndexOf('\r') < 0) return text; // fast path
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r')
            {
                sb.Append('\n');
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;
            }
            else sb.Append(c);
        }

        return sb.ToString();
    }
}
