/*
 * Lowers typed AST statements and expressions into a flat list of node triples, where each triple
 * is a category id plus two parameters. Compiler walks the tree recursively and emits operands
 * before the keyword or reference that consumes them, so the output is in postfix order, all
 * written into one Emitter. Control flow is expressed as jumps to string labels. The Emitter holds
 * each jump as pending until Finish turns it into a relative distance. Compiler keeps stacks of
 * loop and switch targets so break and continue reach the innermost enclosing construct.
 * Comp.CompileFunction runs one fresh Compiler per function: array declarations first, then the
 * body, then Finish.
 */
using TeldeLin.Core;
using Index = TeldeLin.Core.Index;

namespace TeldeLin.Compiler;

/// <summary>One node triple.</summary>
public readonly struct NodeTriple
{
    /// <summary>
    /// Category id such as CATEG_KEYWORD or CATEG_TYPE; for a keyword triple the Emitter puts the
    /// keyword id in WParam and a jump distance in LParam.
    /// </summary>
    public readonly int CType;
    public readonly int LParam;
    public readonly int WParam;

    public NodeTriple(int ctype, int lParam, int wParam)
    {
        CType = ctype;
        LParam = lParam;
        WParam = wParam;
    }
}

/// <summary>
/// Every jump names a label and Finish patches the real LParam once every label is
/// placed, since a forward jump cannot be encoded when it is written.
/// </summary>
public sealed class Emitter
{
    /// <summary>
    /// Triples in emission order; a triple's position here is the index that jump distances are
    /// measured from.
    /// </summary>
    public readonly List<NodeTriple> Nodes = [];
    /// <summary>
    /// Jumps whose LParam is still the placeholder 0, with the label each one targets.
    /// </summary>
    public readonly List<(int Index, string Label)> Pending = [];
    /// <summary>
    /// Label name to the index of the node emitted right after Mark; marking the same name again
    /// overwrites the earlier position.
    /// </summary>
    public readonly Dictionary<string, int> Labels = [];

    /// <summary>
    /// Returns the index of the new triple, which Jump records for later patching.
    /// </summary>
    public int Emit(int ctype, int lParam = 0, int wParam = 0)
    {
        Nodes.Add(new NodeTriple(ctype, lParam, wParam));
        return Nodes.Count - 1;
    }

    public int Keyword(int kid, int lParam = 0)
    {
        return Emit(Tables.Categories["CATEG_KEYWORD"], lParam, kid);
    }

    /// <summary>
    /// Emits the keyword with LParam 0 and queues it, so a label placed later in the stream can
    /// still be the target.
    /// </summary>
    public int Jump(int kid, string label)
    {
        int index = Keyword(kid, 0);
        Pending.Add((index, label));
        return index;
    }

    public void Mark(string label)
    {
        // A label marked after the last node points one past the end, at Nodes.Count.
        Labels[label] = Nodes.Count;
    }

    /// <summary>Patch every pending jump's LParam and hand back the finished triples.</summary>
    public List<NodeTriple> Finish()
    {
        // The distance is target minus jump index: a jump at 3 to a label at 10 gets 7, and a jump
        // at 20 back to a label at 5 gets -15.
        foreach (var (index, label) in Pending)
        {
            if (!Labels.TryGetValue(label, out int target))
                throw new CompileError($"jump to an unplaced label {label}");
            var hit = Nodes[index];
            Nodes[index] = new NodeTriple(hit.CType, target - index, hit.WParam);
        }
        // Hands back the Emitter's own list rather than a copy.
        return Nodes;
    }
}

/// <summary>
/// Lower typed AST nodes to TELDELIN node triples.
/// </summary>
public sealed class Compiler
{
    /// <summary>
    /// One counter shared by all stems, so generated labels never repeat: the first call
    /// Label("sc") gives "sc1" and the next Label("endif") gives "endif2".
    /// </summary>
    private int _labelCount;
    public readonly Emitter Out = new();
    /// <summary>
    /// Stack of enclosing loops; Cont is the continue target and Brk is the break target of each.
    /// </summary>
    private readonly List<(string Cont, string Brk)> _loops = [];
    /// <summary>
    /// Stack of end labels of the open switches, which break checks before the loop stack.
    /// </summary>
    private readonly List<string> _switchExits = [];
    /// <summary>
    /// Filled by Switch before it walks the body, so StmtOf can place each case's label where the
    /// case stands.
    /// </summary>
    private readonly Dictionary<SCase, string> _caseLabels = [];

    /// <summary>
    /// Array slots from the script, used by DeclOf when a declaration carries no slot of its own.
    /// </summary>
    private readonly Dictionary<string, (int Offset, int TypeId)> _scriptLocals = [];

    private readonly Dictionary<string, int> _byName = [];

    /// <summary>Call names lowered to a single keyword.</summary>
    private static readonly Dictionary<string, string> PseudoCalls = new()
    {
        ["push"] = "KEYWORD_PUSH",
        ["pop"] = "KEYWORD_POP",
        ["popsp"] = "KEYWORD_POPSP",
        ["popnow"] = "KEYWORD_POPNOW",
        ["during_init"] = "KEYWORD_DURINGINIT",
    };

    public Compiler(Script? script = null)
    {
        if (script != null)
            foreach (var v in script.Locals)
                _scriptLocals[v.Name] = (v.Offset, v.TypeId);

        // TryAdd keeps the first function id when several table entries share a source name.
        foreach (var f in Tables.Functions)
            _byName.TryAdd(f.Src, f.Id);
    }

    private string Label(string stem) => $"{stem}{++_labelCount}";

    /// <summary>
    /// Returns the operand triple recorded on the node and throws a CompileError when none was
    /// recorded.
    /// </summary>
    private static (int CType, int LParam, int WParam) Raw(Expr e)
    {
        if (e.Raw == null)
            throw new CompileError($"{e.GetType().Name} has no operand recorded");
        return e.Raw.Value;
    }

    /// <summary>
    /// Emits FoldedZeros copies of a CATEG_TYPE triple with LParam 0 and WParam TYPE_INT, ahead of
    /// the operand.
    /// </summary>
    private void FoldedZeros(Expr e)
    {
        for (int i = 0; i < e.FoldedZeros; i++)
            Out.Emit(Tables.Categories["CATEG_TYPE"], 0, Tables.Types["TYPE_INT"]);
    }

    public void ExprOf(Expr e)
    {
        switch (e)
        {
            case Const or Var or RawExpr:
                FoldedZeros(e);
                var (c, i, k) = Raw(e);
                Out.Emit(c, i, k);
                return;

            // The owner is emitted first, so its value precedes the field reference.
            case Field f:
                ExprOf(f.Owner);
                var (fc, fi, fk) = Raw(f);
                Out.Emit(fc, fi, fk);
                return;

            // Order is folded zeros, receiver, ULTRA, then the variable's own triple.
            case UltraVar u:
                FoldedZeros(u);
                ExprOf(u.Receiver);
                Out.Keyword(Tables.Keywords["KEYWORD_ULTRA"]);
                var (uc, ui, uk) = Raw(u);
                Out.Emit(uc, ui, uk);
                return;

            // Index values go out first in their order, then the receiver and ULTRA when the base
            // is an UltraVar, then the base triple.
            case Index ix:
                foreach (var v in ix.Indices)
                    ExprOf(v);
                if (ix.Base is UltraVar bu)
                {
                    ExprOf(bu.Receiver);
                    Out.Keyword(Tables.Keywords["KEYWORD_ULTRA"]);
                }
                var (bc, bi, bk) = Raw(ix.Base);
                Out.Emit(bc, bi, bk);
                return;

            case Unary un:
                ExprOf(un.Operand);
                // A keyword id recorded on the node takes precedence over looking the operator up
                // by spelling.
                Out.Keyword(un.Kid ?? Comp.OpId(un.Op, "unary"));
                return;

            case Binary b:
                // For a && b this emits a, JUMPFALSE to end, b, the AND keyword, then marks end;
                // when a decides the result, the jump skips both b and the operator. For || the
                // jump is JUMPTRUE instead.
                if (b.Op == "&&" || b.Op == "||")
                {
                    string end = Label("sc");
                    ExprOf(b.Left);
                    Out.Jump(b.Op == "&&" ? Tables.Keywords["KEYWORD_JUMPFALSE"] : Tables.Keywords["KEYWORD_JUMPTRUE"], end);
                    ExprOf(b.Right);
                    Out.Keyword(b.Kid ?? Comp.OpId(b.Op, "binary"));
                    Out.Mark(end);
                    return;
                }
                ExprOf(b.Left);
                ExprOf(b.Right);
                Out.Keyword(b.Kid ?? Comp.OpId(b.Op, "binary"));
                return;

            case Call call:
                CallOf(call);
                return;

            default:
                throw new CompileError($"cannot emit {e.GetType().Name}");
        }
    }

    public void CallOf(Call e)
    {
        // A pseudo-call becomes its keyword only if the keyword table has it; otherwise the name
        // is resolved like any other function.
        if (PseudoCalls.TryGetValue(e.Name, out string? kw) && Tables.Keywords.ContainsKey(kw))
        {
            foreach (var a in e.Args)
                ExprOf(a);
            Out.Keyword(Tables.Keywords[kw]);
            return;
        }

        // The id comes from the node first, then from the source-name table, then from the hex
        // after an "fn_0x" prefix, else compiling fails.
        int? fid = e.Fid;
        if (fid == null && _byName.TryGetValue(e.Name, out int byName))
            fid = byName;
        if (fid == null && e.Name.StartsWith("fn_0x", StringComparison.Ordinal))
            fid = Fct.HexToId(e.Name[5..]);
        if (fid == null)
            throw new CompileError($"no id for {e.Name}");

        // Arguments go left to right, then the receiver and ULTRA if there is one, then the
        // function triple with its id in WParam and LParam 0.
        foreach (var a in e.Args)
            ExprOf(a);

        if (e.Receiver != null)
        {
            ExprOf(e.Receiver);
            Out.Keyword(Tables.Keywords["KEYWORD_ULTRA"]);
        }
        Out.Emit(Tables.Categories["CATEG_FUNCTION"], 0, fid.Value);
    }

    public void Block(IEnumerable<Stmt> stmts)
    {
        foreach (var s in stmts)
            StmtOf(s);
    }

    public void StmtOf(Stmt s)
    {
        switch (s)
        {
            // Comments emit nothing, and a Decl without dimensions also emits nothing through
            // DeclOf.
            case SComment:
                return;
            case Decl decl:
                DeclOf(decl);
                return;
            case SExpr sx:
                ExprOf(sx.Expr);
                return;
            // A null Value means an increment or decrement, so only the target and the incdec
            // keyword are emitted.
            case SAssign a:
                ExprOf(a.Target);
                if (a.Value != null)
                {
                    ExprOf(a.Value);
                    Out.Keyword(a.Kid ?? Comp.OpId(a.Op, "assign"));
                }
                else
                {
                    Out.Keyword(a.Kid ?? Comp.OpId(a.Op, "incdec"));
                }
                return;
            case SKeyword kw:
                KeywordStmt(kw);
                return;
            case SFor f:
                For(f);
                return;
            case SLabel lab:
                Out.Mark(lab.Name);
                return;
            case SGoto g:
                // The goto label is only resolved in Finish, so forward gotos work, and a label
                // never placed fails there.
                Out.Jump(g.Kid ?? Tables.Keywords["KEYWORD_JUMP"], g.Label);
                return;
            case SIf si:
                If(si);
                return;
            case SWhile wh:
                While(wh);
                return;
            case SSwitch sw:
                Switch(sw);
                return;
            // A case only matches here when an enclosing Switch has registered it; any other case
            // falls through to the error.
            case SCase sc when _caseLabels.TryGetValue(sc, out string? caseLabel):
                Out.Mark(caseLabel);
                return;
        }
        throw new CompileError($"cannot emit statement {s.GetType().Name}");
    }

    /// <summary>
    /// An array's default fill is one CATEG_TYPE operand per dimension, then CATEG_TYPE
    /// carrying the dimension count, then the CATEG_INITLOCALVARARRAY triple itself with
    /// the slot's offset and type id.
    /// </summary>
    public void DeclOf(Decl s)
    {
        // Dims [3, 4] at slot (8, t) emits TYPE 3, TYPE 4, TYPE 2, then INITLOCALVARARRAY with 8
        // and t; a declaration without dimensions emits nothing.
        if (s.Dims.Count == 0)
            return;
        var slot = s.Slot;
        if (slot == null && _scriptLocals.TryGetValue(s.Name, out var local))
            slot = (local.Offset, local.TypeId);
        if (slot == null)
            throw new CompileError($"no slot recorded for array {s.Name}");
        int tyInt = Tables.Types["TYPE_INT"];
        foreach (var dim in s.Dims)
            Out.Emit(Tables.Categories["CATEG_TYPE"], dim, tyInt);
        Out.Emit(Tables.Categories["CATEG_TYPE"], s.Dims.Count, tyInt);
        Out.Emit(Tables.Categories["CATEG_INITLOCALVARARRAY"], slot.Value.Item1, slot.Value.Item2);
    }

    public void KeywordStmt(SKeyword s)
    {
        if (s.Word == "break")
        {
            // Whenever any switch is open, break targets the innermost switch's end; only with no
            // switch open does it use the innermost loop's Brk, and then with JUMPFF.
            if (_switchExits.Count > 0)
            {
                Out.Jump(Tables.Keywords["KEYWORD_JUMP"], _switchExits[^1]);
                return;
            }
            if (_loops.Count > 0)
            {
                // Loops push their test label as Brk, which is the label placed just before the
                // loop's JUMPFALSESP.
                Out.Jump(Tables.Keywords["KEYWORD_JUMPFF"], _loops[^1].Brk);
                return;
            }
            throw new CompileError("break outside a loop or switch");
        }
        if (s.Word == "continue")
        {
            if (_loops.Count == 0)
                throw new CompileError("continue outside a loop");
            Out.Jump(Tables.Keywords["KEYWORD_JUMP"], _loops[^1].Cont);
            return;
        }
        // Any other keyword word maps directly through PlainKeyword, which throws when the word
        // has no entry.
        Out.Keyword(Comp.PlainKeyword(s.Word));
    }

    /// <summary>
    /// Flatten a left-nested && chain marked as a branch into one test per operand.
    /// A condition not marked as a branch stays whole.
    /// </summary>
    private static List<Expr> BranchChain(Expr cond)
    {
        // For (a && b) && c with both nodes marked as a branch, the result is [a, b, c]; an inner
        // && that is not marked stays as one element.
        if (cond is not Binary b || b.Op != "&&" || !b.Branch)
            return [cond];
        var outer = BranchChain(b.Left);
        outer.AddRange(BranchChain(b.Right));
        return outer;
    }

    /// <summary>
    /// A negated test guarding a lone goto lowers to one conditional jump with the
    /// recorded keyword. Otherwise every operand of the branch chain jumps past the
    /// then-body with JUMPFALSESP when it fails.
    /// </summary>
    public void If(SIf s)
    {
        // In the shortcut, the ! itself is not emitted: only its operand goes out, followed by a
        // jump that carries the statement's recorded keyword.
        if (s.Kid != null && s.ElseBody.Count == 0 && s.ThenBody.Count == 1
            && s.ThenBody[0] is SGoto g && s.Cond is Unary { Op: "!" } nu)
        {
            ExprOf(nu.Operand);
            Out.Jump(s.Kid.Value, g.Label);
            return;
        }

        string end = Label("endif");
        var chain = BranchChain(s.Cond);
        // Failing tests jump to the else label when an else body exists, otherwise straight to the
        // end.
        string skip = s.ElseBody.Count > 0 ? Label("else") : end;
        foreach (var op in chain)
        {
            ExprOf(op);
            Out.Jump(Tables.Keywords["KEYWORD_JUMPFALSESP"], skip);
        }
        if (s.ElseBody.Count > 0)
        {
            Block(s.ThenBody);
            Out.Jump(Tables.Keywords["KEYWORD_JUMP"], end);
            Out.Mark(skip);
            Block(s.ElseBody);
        }
        else
        {
            Block(s.ThenBody);
        }
        Out.Mark(end);
    }

    /// <summary>
    /// One test a case, in order: the switch value, the case value, EQUAL and a JUMPTRUESP to
    /// the case's label; then a jump to the default, or past the switch when there is none.
    /// The body follows with each label where its case stands, so cases fall through.
    /// </summary>
    public void Switch(SSwitch s)
    {
        string end = Label("endswitch");
        string? fallback = null;
        // Only cases directly in the switch body get tests; the switch value is emitted again for
        // every case.
        foreach (var c in s.Body.OfType<SCase>())
        {
            string label = Label(c.Value == null ? "default" : "case");
            _caseLabels[c] = label;
            // A default gets a label but no test; with more than one default, the last one becomes
            // the fallback.
            if (c.Value == null)
            {
                fallback = label;
                continue;
            }
            ExprOf(s.Value);
            ExprOf((Expr)c.Value!);
            Out.Keyword(Tables.Keywords["KEYWORD_EQUAL"]);
            Out.Jump(Tables.Keywords["KEYWORD_JUMPTRUESP"], label);
        }
        Out.Jump(Tables.Keywords["KEYWORD_JUMP"], fallback ?? end);
        // The exit is pushed before the body is walked, so a break inside any case jumps to end.
        _switchExits.Add(end);
        Block(s.Body);
        _switchExits.RemoveAt(_switchExits.Count - 1);
        Out.Mark(end);
    }

    public void During(SWhile s)
    {
        string cont = Label("during");
        string brk = Label("endduring");
        string test = Label("duringtest");
        // The condition is evaluated once, before DURINGINIT; the loop head at cont starts with
        // DURING and does not evaluate it again.
        ExprOf(s.Cond);
        Out.Keyword(Tables.Keywords["KEYWORD_DURINGINIT"]);
        Out.Mark(cont);
        Out.Keyword(Tables.Keywords["KEYWORD_DURING"]);
        Out.Mark(test);
        Out.Jump(Tables.Keywords["KEYWORD_JUMPFALSESP"], brk);
        _loops.Add((cont, test));
        Block(s.Body);
        _loops.RemoveAt(_loops.Count - 1);
        // The back edge uses the META keyword and returns to the DURING keyword at cont, which is
        // also the continue target.
        Out.Jump(Tables.Keywords["KEYWORD_META"], cont);
        Out.Mark(brk);
    }

    public void While(SWhile s)
    {
        if (s.Keyword == "during")
        {
            During(s);
            return;
        }
        string cont = Label("loop");
        string brk = Label("endloop");
        string test = Label("test");
        // cont sits before the condition, so continue and the back edge both evaluate it again.
        Out.Mark(cont);
        ExprOf(s.Cond);
        Out.Mark(test);
        Out.Jump(Tables.Keywords["KEYWORD_JUMPFALSESP"], brk);
        _loops.Add((cont, test));
        Block(s.Body);
        _loops.RemoveAt(_loops.Count - 1);
        // A "meta" loop closes with the META keyword; other loops close with a plain JUMP.
        int backward = s.Keyword is "meta" or "during" ? Tables.Keywords["KEYWORD_META"] : Tables.Keywords["KEYWORD_JUMP"];
        Out.Jump(backward, cont);
        Out.Mark(brk);
    }

    public void For(SFor s)
    {
        // Layout: init, cond, test, JUMPFALSESP to end, JUMP to body, step, JUMP to cond, body,
        // fortail, JUMP to step, end.
        string cond = Label("for");
        string step = Label("step");
        string body = Label("body");
        string brk = Label("endfor");
        Block(s.Init);
        string test = Label("fortest");
        Out.Mark(cond);
        ExprOf(s.Cond);
        Out.Mark(test);
        Out.Jump(Tables.Keywords["KEYWORD_JUMPFALSESP"], brk);
        Out.Jump(Tables.Keywords["KEYWORD_JUMP"], body);
        Out.Mark(step);
        Block(s.Step);
        Out.Jump(Tables.Keywords["KEYWORD_JUMP"], cond);
        Out.Mark(body);
        string bodyEnd = Label("fortail");
        // continue lands on fortail, whose jump runs the step and then the condition.
        _loops.Add((bodyEnd, test));
        Block(s.Body);
        _loops.RemoveAt(_loops.Count - 1);
        Out.Mark(bodyEnd);
        Out.Jump(Tables.Keywords["KEYWORD_JUMP"], step);
        Out.Mark(brk);
    }
}

public static class Comp
{
    /// <summary>Resolve an operator string to its keyword id for the given operand shape.</summary>
    public static int OpId(string op, string kind)
    {
        if (kind == "binary")
        {
            // Binary tables map to tuples and are matched on the first element; in every table the
            // first entry in order that matches wins.
            foreach (var kv in Tables.BinaryOpsOrdered)
                if (kv.Value.Item1 == op)
                    return kv.Key;
        }
        else
        {
            var map = kind switch
            {
                "unary" => Tables.UnaryOpsOrdered,
                "assign" => Tables.AssignOpsOrdered,
                "incdec" => Tables.IncDecOpsOrdered,
                _ => throw new CompileError($"no {kind} keyword for {Fct.Repr(op)}"),
            };
            foreach (var kv in map)
                if (kv.Value == op)
                    return kv.Key;
        }
        throw new CompileError($"no {kind} keyword for {Fct.Repr(op)}");
    }

    /// <summary>Resolve a jump/escape keyword by its source spelling.</summary>
    public static int PlainKeyword(string word)
    {
        foreach (var kv in Tables.PlainKeywordsOrdered)
            if (kv.Value == word)
                return kv.Key;
        throw new CompileError($"no keyword for {Fct.Repr(word)}");
    }

    public static List<NodeTriple> CompileFunction(Function fn, Script? script = null)
    {
        var compiler = new Compiler(script);
        // Array initialisations are emitted before any body statement.
        foreach (var local in fn.Decls)
            compiler.DeclOf(local);
        compiler.Block(fn.Body);
        return compiler.Out.Finish();
    }
}
