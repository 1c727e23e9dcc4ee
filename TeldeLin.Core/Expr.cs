using System.Collections.Generic;

namespace TeldeLin.Core;

/// <summary>Typed decompiler output tree.</summary>
public abstract class Expr
{
    // Expr fields
    public (int, int, int)? Raw; // (typeId, a, b)
    /// <summary>
    /// Stays null unless assigned; of the constructors here, only Const sets it.
    /// </summary>
    public string TypeName;
    public int? Key;
    public int? Offset;
    public bool IsGlobal;
    /// <summary>
    /// FoldedZeros and FoldedIdx are set only through the Var and UltraVar constructors. FoldedIdx
    /// starts as a new empty list for each instance.
    /// </summary>
    public int FoldedZeros;
    public List<Expr> FoldedIdx = new();
    /// <summary>
    /// Starts empty; Var, Field, UltraVar and Call store their identifier here.
    /// </summary>
    public string Name = "";
    public string? Spelling;
    public int Prec = Ir.P_ATOM;

    /// <summary>
    /// Protected, so only subclasses can be instantiated.
    /// </summary>
    protected Expr() { }
}

/// <summary>Verbatim source text used as an operand.</summary>
public sealed class RawExpr : Expr
{
    public string Text;

    public RawExpr(string text, int prec = Ir.P_ATOM, (int, int, int)? raw = null)
    {
        Text = text;
        Prec = prec;
        Raw = raw;
    }
}

/// <summary>Constant value.</summary>
public sealed class Const : Expr
{
    /// <summary>
    /// Object-typed, so it can hold any boxed value or null. TypeName records the type separately.
    /// </summary>
    public object? Value;

    public Const(object? value, string typeName = "", int prec = Ir.P_ATOM,
        int? key = null, (int, int, int)? raw = null)
    {
        Value = value;
        TypeName = typeName;
        Prec = prec;
        Key = key;
        Raw = raw;
    }
}

/// <summary>Variable, local or global.</summary>
public sealed class Var : Expr
{
    public Var(string name, int prec = Ir.P_ATOM, int? offset = null,
        bool isGlobal = false, (int, int, int)? raw = null,
        int foldedZeros = 0, List<Expr>? foldedIdx = null)
    {
        Name = name;
        Prec = prec;
        Offset = offset;
        IsGlobal = isGlobal;
        Raw = raw;
        FoldedZeros = foldedZeros;
        // A null argument keeps this instance's own empty list. A non-null one is stored by
        // reference, so later changes to the caller's list show up here.
        if (foldedIdx != null) FoldedIdx = foldedIdx;
    }
}

/// <summary>Indexed access: arr[i] or matrix[i,j,…].</summary>
public sealed class Index : Expr
{
    public Expr Base;
    public List<Expr> Indices;

    public Index(Expr @base, List<Expr> indices, int prec = Ir.P_POSTFIX)
    {
        Base = @base;
        Indices = indices;
        Prec = prec;
    }
}

/// <summary>Member access: owner.name.</summary>
public sealed class Field : Expr
{
    public Expr Owner;

    public Field(Expr owner, string name, int prec = Ir.P_POSTFIX, (int, int, int)? raw = null)
    {
        Owner = owner;
        Name = name;
        Prec = prec;
        Raw = raw;
    }
}

/// <summary>Ultra variable - fetched from another object.</summary>
public sealed class UltraVar : Expr
{
    public Expr Receiver;

    public UltraVar(Expr receiver, string name, int prec = Ir.P_POSTFIX,
        (int, int, int)? raw = null,
        int foldedZeros = 0, List<Expr>? foldedIdx = null)
    {
        Receiver = receiver;
        Name = name;
        Prec = prec;
        Raw = raw;
        FoldedZeros = foldedZeros;
        // Same rule as Var: a passed list is shared, not copied.
        if (foldedIdx != null) FoldedIdx = foldedIdx;
    }
}

/// <summary>Unary operator: op operand.</summary>
public sealed class Unary : Expr
{
    public string Op;
    public Expr Operand;
    public int? Kid;

    public Unary(string op, Expr operand, int prec = Ir.P_UNARY, int? kid = null, string? spelling = null)
    {
        Op = op;
        Operand = operand;
        Prec = prec;
        Kid = kid;
        Spelling = spelling;
    }
}

/// <summary>Binary operator: left op right.</summary>
public sealed class Binary : Expr
{
    public string Op;
    public Expr Left;
    public Expr Right;
    public int? Kid;
    public bool Branch;

    public Binary(string op, Expr left, Expr right, int prec = Ir.P_CMP,
        int? kid = null, bool branch = false, string? spelling = null)
    {
        Op = op;
        Left = left;
        Right = right;
        Prec = prec;
        Kid = kid;
        Branch = branch;
        Spelling = spelling;
    }
}

/// <summary>Function call, with an optional receiver.</summary>
public sealed class Call : Expr
{
    public List<Expr> Args;
    /// <summary>
    /// Null for a plain call; set when the call is made on another expression.
    /// </summary>
    public Expr? Receiver;
    public int? Fid;

    public Call(string name, List<Expr> args, Expr? receiver = null,
        int prec = Ir.P_POSTFIX, int? fid = null)
    {
        Name = name;
        Args = args;
        Receiver = receiver;
        Prec = prec;
        Fid = fid;
    }
}

/// <summary>During flag with an optional duration.</summary>
public sealed class DuringFlag : Expr
{
    /// <summary>
    /// Null when the flag has no duration.
    /// </summary>
    public Expr? Duration;

    public DuringFlag(Expr? duration = null, int prec = Ir.P_ATOM)
    {
        Duration = duration;
        Prec = prec;
    }
}
