namespace TeldeLin.Compiler;

/// <summary>
/// A line of 0 means the message carries no line prefix.
/// </summary>
public sealed class FctParseError(string message, int line = 0) : Exception(
    line != 0 ? $"line {line}: {message}" : message)
{
    public int Line = line;
}

/// <summary>A token: Kind is one of NAME, NUM, STR, OP, KW, EOF.</summary>
public sealed class Token(string kind, string text, int line, object? value = null)
{
    public string Kind = kind;
    public string Text = text;
    public int Line = line;
    public object? Value = value;
}

/// <summary>A declared variable: its type, frame offset and array dimensions.</summary>
public sealed class Slot(string name, string typeName, int offset, bool isGlobal, int[]? dims = null)
{
    public string Name = name;
    public string TypeName = typeName;
    public int Offset = offset;
    public bool IsGlobal = isGlobal;
    public int[] Dims = dims ?? [];
}

/// <summary>Local frame layout of one body, falling back to the globals on lookup.</summary>
public sealed class Scope
{
    public readonly Dictionary<string, Slot> Globals;
    public int NextOffset;
    public int HighWater;
    public int Leak;
    public readonly OrderedMap<string, Slot> Locals = new();

    public Scope(Dictionary<string, Slot>? globalsByName = null)
    {
        // The globals are copied, so later changes to the caller's dictionary do not reach this
        // scope.
        Globals = globalsByName != null ? new Dictionary<string, Slot>(globalsByName) : new Dictionary<string, Slot>();
        NextOffset = 0;
        HighWater = 0;
        Leak = 0;
    }

    /// <summary>
    /// Place a local at the next offset (or at <paramref name="at"/>). An array takes one
    /// 4-byte header word per dimension ahead of its elements.
    /// </summary>
    public Slot DeclareLocal(string typeName, string name, IList<int>? dims = null, int? at = null)
    {
        int size = Fct.TypeSize(Fct.TypeId(typeName));
        // Passing at moves NextOffset, and later declarations continue from there. HighWater keeps
        // the largest end seen, so reused offsets never shrink the frame.
        if (at != null)
            NextOffset = at.Value;
        int[] shape = dims != null ? dims.ToArray() : [];
        var slot = new Slot(name, typeName, NextOffset, false, shape);
        // Leak counts only the header words. For example, with a type size of 4 and dims [2, 3],
        // the header adds 8 and the elements add 24, so NextOffset advances by 32.
        if (shape.Length != 0)
        {
            NextOffset += 4 * shape.Length;
            Leak += 4 * shape.Length;
        }
        // With no dims, the count stays 1. A zero dimension leaves only the header.
        int count = 1;
        foreach (int dim in shape)
            count *= dim;
        NextOffset += size * count;
        HighWater = Math.Max(HighWater, NextOffset);
        // Redeclaring a name replaces the entry, but the earlier slot's space stays counted.
        Locals[name] = slot;
        return slot;
    }

    public Slot? Lookup(string name)
    {
        // Locals shadow globals of the same name. The result is null when neither has the name.
        var local = Locals.GetOrDefault(name);
        if (local != null)
            return local;
        return Globals.TryGetValue(name, out var global) ? global : null;
    }
}

/// <summary>Callbacks the parser uses to resolve names, types and objects.</summary>
public sealed class ParseHooks
{
    public Dictionary<string, Slot>? GlobalsByName;
    public Func<string, int?>? ResolveName;
    public Func<string, ICollection<int>>? NameCandidates;
    public Func<int, string, (int, int)?>? UltraVar;
    public Func<int, string, int?>? KeyType;
    public Func<int, bool, string>? TypeAt;
    public Func<int, bool, int?>? DefaultObject;
}
