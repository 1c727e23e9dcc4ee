using System;
using System.Collections.Generic;
using TeldeLin.Core;

namespace TeldeLin.VarCompiler;

public sealed class VecValue {
    public double X, Y, Z;

    public VecValue(double x, double y, double z) {
        X = x;
        Y = y;
        Z = z;
    }
}

public sealed class TextValue {
    public long Key, Index;

    public TextValue(long key, long index) {
        Key = key;
        Index = index;
    }
}

public sealed class Info2Row {
    public long Offset, Cst, Help, F1, F2, P2;
    public string EnumText, HelpText;

    public Info2Row(long offset, long cst, long help, long f1, long f2, long p2, string enumText, string helpText) {
        Offset = offset;
        Cst = cst;
        Help = help;
        F1 = f1;
        F2 = f2;
        P2 = p2;
        EnumText = enumText;
        HelpText = helpText;
    }
}

/// <summary>One global.</summary>
public sealed class GlobalVar {
    public string Name = "";
    public long Offset;
    public long Count; /* 30-bit element count */
    public int Dims; /* raw 2-bit shift */
    public List<long> DimSizes = new List<long>();
    public long TypeId;
    public int Flags;
    public object? Init;
    public string EnumText = "";
    public string HelpText = "";
    public (long F1, long F2, long P2) RawInfo2 = (0, 0, 0);
    public (long Cst, long Help) RawPtrs = (0, 0);
    public byte[] RawName = Array.Empty<byte>();

    public GlobalVar(long offset, long count, int dims, long typeId, int flags) {
        Offset = offset;
        Count = count;
        Dims = dims;
        TypeId = typeId;
        Flags = flags;
    }

    public string TypeName => TypeId >= int.MinValue && TypeId <= int.MaxValue && Tables.TypeSrcById.TryGetValue((int)TypeId, out var n)
        ? n
        : $"type{TypeId}";

    public bool IsArray => Dims > 0;

    /// <summary>
    /// The per-dimension counts: the dimsize data when all of it is positive,
    /// the element count for a one-dimensional array, else the dimsize data as it is.
    /// </summary>
    public List<long> Sizes {
        get {
            if (DimSizes.Count > 0) {
                bool ok = true;
                foreach (long d in DimSizes)
                    if (d <= 0) {
                        ok = false;
                        break;
                    }
                if (ok)
                    return DimSizes;
            }
            if (Dims == 1)
                return new List<long> { Count };
            return DimSizes;
        }
    }
}

/// <summary>Top-level save file.</summary>
public sealed class VarFile {
    public string Name = "";
    public List<GlobalVar> Variables = new List<GlobalVar>();
    public List<long> InitFunctions = new List<long>();
    public byte[] NameTail = Array.Empty<byte>();
    public List<Info2Row> Info2 = new List<Info2Row>();
    public byte[] Info2Strings = Array.Empty<byte>();
    public long Info2StringsLen = -1;
    public long InitLen = -1;
    public bool HasInstanceBlock;
    public List<long> InstanceFunctions = new List<long>();
    public long OverridesModel;

    public VarFile(string name = "") {
        Name = name;
    }
}

/// <summary>
/// Layout constants shared by the parser and the writer.
/// 
/// <para>
///   var entry      12 bytes  u32 offset, u32 (count|dims), u16 type, u16 flags
///   name entry     30 bytes  NUL-padded text
///   info entry     20 bytes  u32 offset, u32 cst-ptr|1, u32 help-ptr|1,
///                            u16, u16, u32
///   init functions 5 words
/// </para>
/// </summary>
public static class VarFileFormat {
    public const int VAR_ENTRY = 12;
    public const int NAME_ENTRY = 30;
    public const int INFO2_ENTRY = 20;
    public const int MAX_TRACKS = 5;

    public const int VF_PRIVATE = 1;
    public const int VF_ENUM = 2;
    public const int VF_SEP = 4;
    public const int VF_HELP = 8;
    public const int VF_SAVE = 16;
    public const int VF_REINIT = 32;
    public const int VF_SAVEAL = 64;
    public const int VF_BYREF = 128;
    public const int VF_POINTER = 256;

    public const int TYPE_MESSAGE = 41;
    public const int TYPE_VECTOR = 37;

    static readonly Dictionary<long, int> WideTypes = new Dictionary<long, int> {
        [TYPE_VECTOR] = 12, [44] = 8
    };

    /// <summary>Initialiser bytes one element of this type needs.</summary>
    public static int ElemWidth(long typeId) {
        if (typeId == TYPE_MESSAGE)
            return Tables.MessageSize;
        return WideTypes.TryGetValue(typeId, out int w) ? w : 4;
    }
}

public sealed class VarParseError : Exception {
    public readonly int Line;

    public VarParseError(string message, int line = 0) : base(line != 0 ? $"line {line}: {message}" : message) {
        Line = line;
    }
}
