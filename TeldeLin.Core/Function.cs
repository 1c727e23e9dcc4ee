using System.Collections.Generic;

namespace TeldeLin.Core;

/// <summary>Unit of decompiled output - one function.</summary>
public sealed class Function
{
    public string Name;
    public List<Stmt> Body;
    /// <summary>
    /// Untyped list, so consumers must test each element's type before using it.
    /// </summary>
    public List<object> Locals;
    public int StackSize;
    // Diagnostic notes.
    public List<string> Notes;
    public List<Decl> Decls;
    public byte[] Strings = System.Array.Empty<byte>();

    /// <summary>
    /// Strings is not a constructor parameter. It stays empty unless set afterwards.
    /// </summary>
    public Function(string name, List<Stmt> body, List<object>? locals = null,
        int stackSize = 0, List<string>? notes = null, List<Decl>? decls = null)
    {
        Name = name;
        Body = body;
        Locals = locals ?? new List<object>();
        StackSize = stackSize;
        Notes = notes ?? new List<string>();
        Decls = decls ?? new List<Decl>();
    }
}
