/*
 * Decodes a compiled function image into a Script. ParseFunction moves a Reader through the bytes
 * in a fixed order. It first reads the local stack size, then the node block length and the nodes.
 * Three optional length-prefixed sections follow: per-node debug records, a string pool and local
 * variable records. Reader supplies little-endian integers and bounds-checked slices, and throws
 * ParseError when a required read runs short. Script then serves lookups against those sections:
 * strings by byte offset, locals by frame offset and source lines by node index.
 */
using System;
using System.Collections.Generic;

namespace TeldeLin.Core;

/// <summary>
/// Raised by Reader.Take and DecodeNodes when the input is shorter than, or not shaped like, the
/// layout they expect. ParseFunction does not catch it.
/// </summary>
public class ParseError : Exception
{
    public ParseError(string message) : base(message) { }
}

/// <summary>
/// One 8-byte record as laid out by DecodeNodes. Index is the record's position in the decoded list
/// plus any startIndex, not a byte offset.
/// </summary>
public sealed class Node
{
    public int Index;
    public int LParam;
    public int WParam;
    public int Flags;
    public int CType;

    public Node(int index, int lParam, int wParam, int flags, int ctype)
    {
        Index = index;
        LParam = lParam;
        WParam = wParam;
        Flags = flags;
        CType = ctype;
    }

    public bool IsEndtree => CType == Tables.Categories["CATEG_ENDTREE"];
    /// <summary>
    /// Tables.Keywords is consulted only when the node is a keyword, because &amp;&amp; short-circuits.
    /// </summary>
    public bool IsKeyword(string kwName) => CType == Tables.Categories["CATEG_KEYWORD"] && WParam == Tables.Keywords[kwName];

    /// <summary>
    /// Reverse of Tables.Categories, used only for display. If two names share a value, the last one
    /// enumerated wins.
    /// </summary>
    static readonly Dictionary<int, string> CategNames = BuildCategNames();

    static Dictionary<int, string> BuildCategNames()
    {
        var d = new Dictionary<int, string>(Tables.Categories.Count);
        foreach (var kv in Tables.Categories) d[kv.Value] = kv.Key;
        return d;
    }

    /// <summary>
    /// Categories missing from Tables.Categories get a made-up name, e.g. CType 99 gives
    /// "CATEG_?99".
    /// </summary>
    public string CategName => CategNames.TryGetValue(CType, out var n) ? n : $"CATEG_?{CType}";

    /// <summary>
    /// Treats LParam as a signed offset from this node's own index: a node at index 10 with LParam
    /// -3 targets index 7. There is no range check, so the result can fall outside Nodes.
    /// </summary>
    public int Target() => Index + LParam;

    public override string ToString() =>
        $"Node({Index}, {CategName}, w={WParam}, " +
        $"l={LParam}, flags=0x{Flags:x2})";
}

public sealed class LocalVar
{
    public int Offset;
    public int TypeId;
    public string Name;

    public LocalVar(int offset, int typeId, string name)
    {
        Offset = offset;
        TypeId = typeId;
        Name = name;
    }

    /// <summary>
    /// Unknown type ids print as "type" plus the number, e.g. "type12".
    /// </summary>
    public string TypeName => Tables.TypeSrcById.TryGetValue(TypeId, out var n) ? n : $"type{TypeId}";
}

/// <summary>
/// Nodes always comes from the required node block. The other sections stay empty when the image
/// omits them or gives an out-of-range length.
/// </summary>
public sealed class Script
{
    public List<Node> Nodes;
    public int LocalStackSize;
    public List<Node> DbgNodes = new();
    public byte[] Strings = Array.Empty<byte>();
    public List<LocalVar> Locals = new();
    public string Name = "";

    public Script(List<Node> nodes) => Nodes = nodes;

    /// <summary>
    /// Reads a NUL-terminated string from the pool, starting at a byte offset. An offset outside
    /// the pool yields "", and a string with no terminator runs to the end of the pool. Undefined
    /// code page bytes decode to U+FFFD instead of throwing. Example: with pool "ab\0cd" and offset
    /// 3, the result is "cd".
    /// </summary>
    public string StringAt(int offset)
    {
        if (offset < 0 || offset >= Strings.Length) return "";
        int end = Array.IndexOf(Strings, (byte)0, offset);
        if (end < 0) end = Strings.Length;
        return Cp1252.GetStringReplace(Strings, offset, end - offset);
    }

    /// <summary>
    /// Linear search that returns the first local whose frame offset matches exactly. An offset
    /// that falls inside a variable, but not at its start, finds nothing.
    /// </summary>
    public LocalVar? LocalAt(int offset)
    {
        foreach (var v in Locals) if (v.Offset == offset) return v;
        return null;
    }

    public int? LineOf(int index)
    {
        // DbgNodes may be shorter than Nodes
        if (index >= DbgNodes.Count) return null;
        // The debug record reuses the node layout and carries the source line in LParam; -1 marks
        // a node that has no line.
        int l = DbgNodes[index].LParam;
        return l == -1 ? null : l;
    }
}

/// <summary>
/// Forward-only cursor over a byte array; Pos changes only through Take.
/// </summary>
public sealed class Reader
{
    public byte[] Data;
    public int Pos;

    public Reader(byte[] data) { Data = data; Pos = 0; }

    public int Remaining() => Data.Length - Pos;

    public byte[] Take(int n)
    {
        // Rejects negative lengths before any copy, and Pos does not move when a read fails. The
        // length is set against what remains, so a huge n cannot overflow past the check.
        if (n < 0 || n > Data.Length - Pos)
            throw new ParseError($"read of {n} bytes at offset {Pos} runs past end " +
                                 $"({Data.Length} bytes total)");
        var b = new byte[n];
        Array.Copy(Data, Pos, b, 0, n);
        Pos += n;
        return b;
    }

    /// <summary>
    /// Little-endian. The top byte, shifted by 24, sets the sign bit, so the bytes FF FF FF FF read
    /// as -1.
    /// </summary>
    public int I32() { var b = Take(4); return b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24); }
    /// <summary>
    /// The same bytes read as unsigned, so FF FF FF FF gives 4294967295.
    /// </summary>
    public uint U32() { var b = Take(4); return (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24)); }
    /// <summary>
    /// Returns a value from 0 to 65535 in an int, with no sign extension.
    /// </summary>
    public int U16() { var b = Take(2); return b[0] | (b[1] << 8); }
}

public static class Binfmt
{
    /// <summary>
    /// Byte sizes of one node record and one local record. The section lengths in ParseFunction are
    /// byte counts measured against these.
    /// </summary>
    public const int NodeSize = 8;
    public const int LocalSize = 40;
    /// <summary>
    /// Width of the fixed name field in a local record, which sits after two 4-byte integers; 8 +
    /// 30 fits within LocalSize.
    /// </summary>
    public const int MaxLenVar = 30;

    // Node.flags bits
    public const int FlagBreakpoint = 0x01;
    public const int FlagForceBreakpoint = 0x02;
    public const int FlagFctTransform = 0x04;
    public const int FlagJumpDest = 0x80;

    /// <summary>
    /// Splits a block into 8-byte records. Bytes 0-3 are a little-endian signed LParam, 4-5 an
    /// unsigned WParam, 6 the flags and 7 the category. startIndex shifts the numbering, so 24
    /// bytes with startIndex 5 give nodes 5, 6 and 7. An empty block gives an empty list, and a
    /// partial trailing record throws.
    /// </summary>
    public static List<Node> DecodeNodes(byte[] raw, int startIndex = 0)
    {
        if (raw.Length % NodeSize != 0)
            throw new ParseError($"node block of {raw.Length} bytes is not a multiple of {NodeSize}");
        var nodes = new List<Node>(raw.Length / NodeSize);
        for (int i = 0; i < raw.Length / NodeSize; i++)
        {
            int off = i * NodeSize;
            int lParam = raw[off] | (raw[off + 1] << 8) | (raw[off + 2] << 16) | (raw[off + 3] << 24);
            int wParam = raw[off + 4] | (raw[off + 5] << 8);
            int flags = raw[off + 6];
            int ctype = raw[off + 7];
            nodes.Add(new Node(startIndex + i, lParam, wParam & 0xffff, flags, ctype));
        }
        return nodes;
    }

    static List<LocalVar> DecodeLocals(byte[] raw)
    {
        var vars = new List<LocalVar>();
        // The count truncates, so a partial trailing record is skipped without error: 90 bytes
        // give two locals.
        var n = raw.Length / LocalSize;
        for (int i = 0; i < n; i++)
        {
            int off = i * LocalSize;
            int offset = raw[off] | (raw[off + 1] << 8) | (raw[off + 2] << 16) | (raw[off + 3] << 24);
            int typeId = raw[off + 4] | (raw[off + 5] << 8) | (raw[off + 6] << 16) | (raw[off + 7] << 24);
            int nameStart = off + 8;
            int e = nameStart;
            // The name runs to the first NUL or to MaxLenVar bytes, whichever comes first. A name
            // that fills the whole field has no terminator and is cut at 30 characters.
            int limit = nameStart + MaxLenVar;
            while (e < limit && raw[e] != 0) e++;
            vars.Add(new LocalVar(offset, typeId, Cp1252.GetStringReplace(raw, nameStart, e - nameStart)));
        }
        return vars;
    }

    /// <summary>
    /// The header and the node block are required and throw ParseError when short. Each later
    /// section is read only when at least four bytes remain for its length.
    /// </summary>
    public static Script ParseFunction(byte[] data, string name = "")
    {
        var r = new Reader(data);
        int localStackSize = r.I32();
        // A byte length, which must be a multiple of NodeSize.
        int nodeBytes = r.I32();

        // nodes
        var nodes = DecodeNodes(r.Take(nodeBytes), 0);

        // debug record: one Node-format record per node, in the same order;
        // may be absent
        var dbgNodes = new List<Node>();
        if (r.Remaining() >= 4)
        {
            int n = r.I32();
            // A length that is negative or larger than what remains leaves the section empty. Its
            // four length bytes are consumed but its data is not, so the next section's length is
            // read from where that data would start.
            if (0 <= n && n <= r.Remaining()) dbgNodes = DecodeNodes(r.Take(n), 0);
        }

        // strings
        byte[] strings = Array.Empty<byte>();
        if (r.Remaining() >= 4)
        {
            int n = r.I32();
            // Kept as raw bytes; Script.StringAt decodes on each lookup.
            if (0 <= n && n <= r.Remaining()) strings = r.Take(n);
        }

        // local variables
        var locals = new List<LocalVar>();
        if (r.Remaining() >= 4)
        {
            int n = r.I32();
            if (0 <= n && n <= r.Remaining()) locals = DecodeLocals(r.Take(n));
        }

        // Whatever is left over is not parsed.

        return new Script(nodes)
        {
            Strings = strings,
            Locals = locals,
            LocalStackSize = localStackSize,
            Name = name,
            DbgNodes = dbgNodes
        };
    }
}
