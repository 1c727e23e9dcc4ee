/*
 * Defines the statement nodes that make up a Function body. Compound statements nest further Stmt
 * lists: if branches, loop bodies, for init and step, and switch body. A body is therefore a tree
 * walked through these lists. Optional list parameters, where a constructor offers them, become
 * new empty lists when null. Expression slots that may be absent are left null.
 */
using System.Collections.Generic;

namespace TeldeLin.Core;

/// <summary>Statement tree.</summary>
public abstract class Stmt { }

/// <summary>Lone expression as a statement.</summary>
public sealed class SExpr : Stmt
{
    public Expr Expr;
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string Comment;

    public SExpr(Expr expr, string comment = "")
    {
        Expr = expr;
        Comment = comment;
    }
}

/// <summary>Assignment. Op is the assignment token (<c>=</c>, <c>+=</c>, …).</summary>
public sealed class SAssign : Stmt
{
    public string Op;
    public Expr Target;
    public Expr Value;
    public string Comment;
    public int? Kid;

    /// <summary>
    /// Value defaults to null, so an assignment can be built with only a target.
    /// </summary>
    public SAssign(string op, Expr target, Expr value = null, string comment = "",
        int? kid = null)
    {
        Op = op;
        Target = target;
        Value = value;
        Comment = comment;
        Kid = kid;
    }
}

/// <summary>Raw text emitted verbatim.</summary>
public sealed class SRaw : Stmt
{
    public string Text;

    public SRaw(string text) => Text = text;
}

/// <summary>Comment line.</summary>
public sealed class SComment : Stmt
{
    public string Text;

    public SComment(string text) => Text = text;
}

/// <summary>Label anchor.</summary>
public sealed class SLabel : Stmt
{
    public string Name;

    public SLabel(string name) => Name = name;
}

/// <summary>Unconditional jump to a label.</summary>
public sealed class SGoto : Stmt
{
    public string Label;
    public int? Kid;

    public SGoto(string label, int? kid = null)
    {
        Label = label;
        Kid = kid;
    }
}

/// <summary>Bare keyword statement such as break or continue.</summary>
public sealed class SKeyword : Stmt
{
    public string Word;

    public SKeyword(string word) => Word = word;
}

/// <summary>If / else.</summary>
public sealed class SIf : Stmt
{
    public Expr Cond;
    public List<Stmt> ThenBody;
    public List<Stmt> ElseBody;
    public int? Kid;
    public string Comment;

    public SIf(Expr cond, List<Stmt> thenBody, List<Stmt>? elseBody = null,
        int? kid = null, string comment = "")
    {
        Cond = cond;
        ThenBody = thenBody;
        // ElseBody is never null after construction; a missing else is held as an empty list.
        ElseBody = elseBody ?? new List<Stmt>();
        Kid = kid;
        Comment = comment;
    }
}

/// <summary>While loop.</summary>
public sealed class SWhile : Stmt
{
    public Expr Cond;
    public List<Stmt> Body;
    public string Keyword;
    public string Comment;

    /// <summary>
    /// Keyword defaults to "while" but may be replaced, so one node type can carry another loop
    /// keyword.
    /// </summary>
    public SWhile(Expr cond, List<Stmt> body, string keyword = "while",
        string comment = "")
    {
        Cond = cond;
        Body = body;
        Keyword = keyword;
        Comment = comment;
    }
}

/// <summary>For loop.</summary>
public sealed class SFor : Stmt
{
    public List<Stmt> Init;
    /// <summary>
    /// Cond is the only nullable part; Init, Step and Body are required lists, which may be empty.
    /// </summary>
    public Expr? Cond;
    public List<Stmt> Step;
    public List<Stmt> Body;

    public SFor(List<Stmt> init, Expr? cond, List<Stmt> step, List<Stmt> body)
    {
        Init = init;
        Cond = cond;
        Step = step;
        Body = body;
    }
}

/// <summary><c>case value:</c> label.</summary>
public sealed class SCase : Stmt
{
    /// <summary>
    /// Object-typed, so a case can hold any constant, including null.
    /// </summary>
    public object? Value;

    public SCase(object? value) => Value = value;
}

/// <summary>switch (value) { body }.</summary>
public sealed class SSwitch : Stmt
{
    public Expr Value;
    public List<Stmt> Body;
    public string Comment;

    public SSwitch(Expr value, List<Stmt> body, string comment = "")
    {
        Value = value;
        Body = body;
        Comment = comment;
    }
}

/// <summary>
///     Declaration: <c>[modifiers] type name[dims] [= init];</c>. Init is an
///     already-rendered string.
/// </summary>
public sealed class Decl : Stmt
{
    public string TypeName;
    public string Name;
    /// <summary>
    /// One entry per array dimension; stays empty when none are given.
    /// </summary>
    public List<int> Dims;
    /// <summary>
    /// Already rendered text, not an Expr; empty by default.
    /// </summary>
    public string Init;
    public List<string> Modifiers;
    public string Comment;
    // Frame slot of the declared local, or null when it has none.
    public (int, int)? Slot;

    public Decl(string typeName, string name, List<int>? dims = null,
        string init = "", List<string>? modifiers = null, string comment = "",
        (int, int)? slot = null)
    {
        TypeName = typeName;
        Name = name;
        // Null lists become new empty lists, so Dims and Modifiers are never null after
        // construction.
        Dims = dims ?? new List<int>();
        Init = init;
        Modifiers = modifiers ?? new List<string>();
        Comment = comment;
        Slot = slot;
    }
}
