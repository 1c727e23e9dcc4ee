/*
 * Turns a token list into an expression and statement tree, keeping local variable slots in a
 * shared Scope and pooling string literal bytes in Strings as it goes. One cursor, Pos, drives the
 * recursive descent: Statement and Block sit on top, and expressions descend from BoolExpression
 * through Relation, Expression and Factor to Primary and Postfix. Opcodes for operators and
 * assignments are chosen during parsing from operand types worked out by TypeOf. Quoted names
 * become member keys through trailing-comment notes first, then the optional resolver callbacks.
 * Each hook delegate is read only when set, so a hook must be assigned before parsing to take
 * effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TeldeLin.Core;
using Index = TeldeLin.Core.Index;

namespace TeldeLin.Compiler
{
    /// <summary>Recursive descent over the token list, building the IR.</summary>
    public sealed class Parser
    {
        /// <summary>
        /// The token stream; Pos indexes the current token, and the methods shown only ever move it
        /// forward.
        /// </summary>
        public List<Token> Tokens;
        public int Pos;
        /// <summary>
        /// Holds the locals by name, the next free offset and a leak counter; Block snapshots and
        /// restores these around every block.
        /// </summary>
        public Scope Scope;
        /// <summary>
        /// Notes from trailing comments, by line number: each line maps to its (name, key) pairs in
        /// the order given, and KeyFor hands them out one quote at a time.
        /// </summary>
        public Dictionary<int, List<(string Name, int Key)>> KeyNotes;
        /// <summary>
        /// Fallback name-to-key resolver. NamesAMember consults it only when NameCandidates is
        /// unset, and KeyFor tries it last.
        /// </summary>
        public Func<string, int?>? ResolveName;
        /// <summary>
        /// Returns every key a name could mean. KeyFor takes a single result and stops with an
        /// error listing the keys when there are several.
        /// </summary>
        public Func<string, ICollection<int>>? NameCandidates;
        /// <summary>
        /// Given an object key and a member name, gives that member's offset and type. Ultra tries
        /// the bare name first, then the compound name.
        /// </summary>
        public Func<int, string, (int Offset, int TargetType)?>? UltraVarHook;
        /// <summary>
        /// May replace the TYPE_KEY type of a quoted key; a null or zero answer keeps TYPE_KEY.
        /// </summary>
        public Func<int, string, int?>? KeyTypeHook;
        /// <summary>
        /// Gives the type of an offset-named slot whose name states no known type. A null or empty
        /// answer falls back to "int".
        /// </summary>
        public Func<int, bool, string>? TypeAtHook;
        /// <summary>
        /// Gives an object key for a receiver that carries none, using its offset and its global
        /// flag.
        /// </summary>
        public Func<int, bool, int?>? DefaultObjectHook;

        /// <summary>
        /// Pooled literal bytes. Each literal is appended with a zero byte after it, and its Const
        /// records the start index: a literal encoded to 3 bytes at 0 occupies 0 to 3, so the next
        /// one starts at 4.
        /// </summary>
        public List<byte> Strings = new();
        /// <summary>
        /// Counts, per (line, name), how many quotes have already drawn on that line's notes, so
        /// that repeated quotes step through the keys.
        /// </summary>
        private readonly Dictionary<(int, string), int> _noteUse = new();
        // Every key named by a trailing comment, under every name it was given.
        private readonly Dictionary<string, HashSet<int>> _noteKeys = new();

        public Parser(List<Token> tokens, Scope scope, Dictionary<int, List<string>>? comments = null)
        {
            Tokens = tokens;
            Pos = 0;
            Scope = scope;
            // A null comment map is treated as empty and yields no notes.
            KeyNotes = Fct.KeyNotes(comments ?? new());
            // Inverts the per-line notes into name to keys across all lines, so KeyFor can find a
            // name noted on any line. Repeated keys collapse in the set.
            foreach (var keys in KeyNotes.Values)
                foreach (var (name, key) in keys)
                {
                    if (!_noteKeys.TryGetValue(name, out var set))
                        _noteKeys[name] = set = new();
                    set.Add(key);
                }
        }

        public Token Tok => Tokens[Pos];

        /// <summary>
        /// Only punctuation and identifier tokens match, so a string or number token with the same
        /// text is never taken as syntax.
        /// </summary>
        public bool At(string text) => Tok.Text == text && (Tok.Kind == "punct" || Tok.Kind == "ident");

        public Token Take(string text)
        {
            // A mismatch throws with the current token's line. Otherwise the token is consumed and
            // returned.
            if (!At(text))
                throw new FctParseError($"expected {Fct.Repr(text)}, found {Fct.Repr(Tok.Text)}", Tok.Line);
            return Tokens[Pos++];
        }

        public bool Accept(string text)
        {
            if (At(text)) { Pos++; return true; }
            return false;
        }

        // --- the grammar ------------------------------------------------------
        //
        // `&&` and `||` are parsed at one level; each keeps its own precedence.

        public Expr BoolExpression()
        {
            // Operands are relations, so comparisons bind tighter than `&&` and `||`. The loop
            // builds a left-leaning chain: `a || b && c` takes the shape (a || b) && c, and P_OR
            // or P_AND is recorded on each node.
            Expr left = Relation();
            while (Fct.Bool.Contains(Tok.Text) && Tok.Kind == "punct")
            {
                string sp = Tok.Text;
                Pos++;
                Expr right = Relation();
                int opcode = Tables.Keywords[sp == "||" ? "KEYWORD_OR" : "KEYWORD_AND"];
                // A `&&sp` token is stored as `&&`, with the flag set and its spelling kept. `||`
                // gets KEYWORD_OR, and every other Fct.Bool operator gets KEYWORD_AND.
                left = new Binary(sp == "&&sp" ? "&&" : sp, left, right, sp == "||" ? Ir.P_OR : Ir.P_AND, opcode, sp == "&&sp", sp == "&&sp" ? "&&sp" : null);
            }
            return left;
        }

        public Expr Relation()
        {
            Expr left = Expression();
            while (Tok.Kind == "punct" && (Fct.Rel.Contains(Tok.Text) || Fct.RelTyped.ContainsKey(Tok.Text)))
            {
                // A typed spelling keeps its own token, and TypedSpelling fixes its opcode. A
                // plain operator goes through Opcode, which may return null.
                string? spelled = Fct.RelTyped.ContainsKey(Tok.Text) ? Tok.Text : null;
                // Typed spellings are RelTyped keys that map to their plain operator, and the node
                // stores that plain operator.
                string op = Fct.RelTyped.TryGetValue(Tok.Text, out var plain) ? plain : Tok.Text;
                Pos++;
                Expr right = Expression();
                left = new Binary(op, left, right, Ir.P_CMP, spelled != null ? Tables.Keywords[Fct.TypedSpelling[spelled]] : Opcode(op, left, right), false, spelled);
            }
            return left;
        }

        public Expr Expression()
        {
            Expr left = Factor();
            // All arithmetic operators, `*` included, share this one loop and P_ADD, so `a + b *
            // c` is built as (a + b) * c.
            while (Tok.Kind == "punct" && (Fct.Arith.Contains(Tok.Text) || Fct.ArithTyped.ContainsKey(Tok.Text)))
            {
                string? spelled = Fct.ArithTyped.ContainsKey(Tok.Text) ? Tok.Text : null;
                string op = Fct.ArithTyped.TryGetValue(Tok.Text, out var plain) ? plain : Tok.Text;
                Pos++;
                Expr right = Factor();
                left = new Binary(op, left, right, Ir.P_ADD, spelled != null ? Tables.Keywords[Fct.TypedSpelling[spelled]] : Opcode(op, left, right), false, spelled);
            }
            return left;
        }

        public Expr Factor()
        {
            var tok = Tok;
            // The typed nots `o!` and `i!` build a `!` node whose opcode comes from TypedSpelling
            // and which keeps the typed spelling.
            if (tok.Text is "o!" or "i!" && tok.Kind == "punct")
            {
                Pos++;
                // Recursing into Factor lets prefixes stack, as in `!-x`.
                return new Unary("!", Factor(), Ir.P_UNARY, Tables.Keywords[Fct.TypedSpelling[tok.Text]], tok.Text);
            }
            if (tok.Text is "!" or "-" or "~" && tok.Kind == "punct")
            {
                Pos++;
                Expr operand = Factor();
                // The operand type picks the opcode: `!` on an object gives NOTOBJ and `-` on a
                // vector gives VECNEG. `~` always gives INVERT.
                int kid = tok.Text switch
                {
                    "!" => TypeOf(operand) == "object" ? Tables.Keywords["KEYWORD_NOTOBJ"] : Tables.Keywords["KEYWORD_NOT"],
                    "-" => TypeOf(operand) == "vector" ? Tables.Keywords["KEYWORD_VECNEG"] : Tables.Keywords["KEYWORD_NEG"],
                    _   => Tables.Keywords["KEYWORD_INVERT"],
                };
                return new Unary(tok.Text, operand, Ir.P_UNARY, kid);
            }
            // A parenthesised expression returns the inner node itself. No node records the
            // parentheses.
            if (Accept("("))
            {
                Expr inner = BoolExpression();
                Take(")");
                return inner;
            }
            return Primary();
        }

        // A polymorphic operator's opcode follows the operand types.
        private int? Opcode(string op, Expr left, Expr right)
        {
            // An operator with no TypedOps table gets a null opcode.
            var table = Fct.TypedOps.GetOrDefault(op);
            if (table == null) return null;
            string? l = TypeOf(left), r = TypeOf(right);
            // For `*` the left operand decides first: vector times vector gives VECMUL. VECMUL2
            // applies only when a non-vector left operand meets a vector on the right.
            if (op == "*")
            {
                if (l == "vector") return Tables.Keywords["KEYWORD_VECMUL"];
                if (r == "vector") return Tables.Keywords["KEYWORD_VECMUL2"];
                return Tables.Keywords["KEYWORD_MUL"];
            }
            // Text on the left of `+` gives TEXTPLUS. Text only on the right falls through to the
            // table.
            if (op == "+" && l == "text") return Tables.Keywords["KEYWORD_TEXTPLUS"];
            // The vector entry is checked before the object entry, and an operand of that type on
            // either side selects it.
            foreach (var t in new[] { "vector", "object" })
                if (table.ContainsKey(t) && (l == t || r == t))
                    return Tables.Keywords[table[t]];
            // When neither special type is present, the table's "\0none" entry is used.
            return Tables.Keywords[table["\0none"]];
        }

        // --- types, as far as they determine the output -----------------------

        public string? TypeOf(Expr e)
        {
            // A constant with no type name counts as int.
            if (e is Const c)
                return string.IsNullOrEmpty(c.TypeName) ? "int" : c.TypeName;
            if (e is Var || e is UltraVar)
            {
                string name = e.Name!;
                // The scope is tried first, then names that spell an offset. A name found by
                // neither falls back to the key type in its raw triple, or to null when there is
                // no raw triple.
                var slot = Scope.Lookup(name) ?? ByOffsetName(name);
                if (slot != null) return slot.TypeName;
                return e.Raw is { } raw ? Fct.PlainKey(raw.Item3) : null;
            }
            if (e is Field field)
            {
                var f = Fct.FieldFor(field.Name!);
                return f == null ? null : Fct.Plain(f.Ret);
            }
            // An indexed expression takes the type of its base.
            if (e is Index ix) return TypeOf(ix.Base);
            if (e is Call call)
            {
                var f = Fct.FunctionBySrc(call.Name!);
                return f == null ? null : Fct.Plain(f.Ret);
            }
            // Both `!` and the typed nots are built with Op "!", so they type as int. `-` and `~`
            // keep their operand's type.
            if (e is Unary u) return u.Op == "!" ? "int" : TypeOf(u.Operand);
            if (e is Binary b)
            {
                // Comparisons and boolean operators give int. Otherwise a vector on either side
                // makes the result vector; if not, the left type is used, or the right one when
                // the left is unknown.
                if (Fct.Rel.Contains(b.Op) || Fct.Bool.Contains(b.Op)) return "int";
                string? l = TypeOf(b.Left), r = TypeOf(b.Right);
                if (l == "vector" || r == "vector") return "vector";
                return l ?? r;
            }
            return null;
        }

        public Expr Primary()
        {
            var tok = Tok;
            if (tok.Kind == "int")
            {
                Pos++;
                long value = (long)tok.Value!;
                // Values above int.MaxValue wrap into signed 32 bits: 4294967295 becomes -1, and
                // 2147483648 becomes -2147483648.
                if (value > int.MaxValue) value -= 1L << 32;
                return Postfix(new Const(tok.Text!, "int", Ir.P_ATOM, default, (Tables.Categories["CATEG_TYPE"], Fct.Low32(value), Tables.Types["TYPE_INT"])));
            }
            if (tok.Kind == "float")
            {
                Pos++;
                // A float token is stored as its 32-bit pattern in the raw triple.
                int bits = Fct.FloatBits((double)tok.Value!);
                return Postfix(new Const(tok.Text!, "float", Ir.P_ATOM, default, (Tables.Categories["CATEG_TYPE"], bits, Tables.Types["TYPE_FLOAT"])));
            }
            if (tok.Kind == "str")
            {
                Pos++;
                return Postfix(Reference(tok));
            }
            // `@` starts an object access, and Ultra parses the receiver itself.
            if (Accept("@"))
                return Postfix(Ultra());
            if (tok.Kind == "ident")
            {
                Pos++;
                // An identifier directly followed by `(` is a call with no receiver.
                if (At("("))
                    return Postfix(CallOf(tok.Text!, null));
                return Postfix(NameOf(tok));
            }
            throw new FctParseError("not an expression: " + Fct.Repr(tok.Text), tok.Line);
        }

        // Trailing `.field` and `[i]` accessors.
        public Expr Postfix(Expr node)
        {
            while (true)
            {
                // A `.` is taken as an accessor only when an identifier follows it. The field is
                // looked up by its name with the leading dot.
                if (At(".") && Tokens[Pos + 1].Kind == "ident")
                {
                    Pos++;
                    string name = "." + Tok.Text;
                    Pos++;
                    // Pos has already passed the field name, so any error reports the line of the
                    // token after it.
                    var field = Fct.FieldFor(name) ?? throw new FctParseError($"no such field {Fct.Repr(name)}", Tok.Line);
                    node = new Field(node, name, Ir.P_POSTFIX, (Tables.Categories["CATEG_FIELD"], 0, field.Id));
                }
                else if (At("["))
                {
                    var idxs = new List<Expr>();
                    // Consecutive brackets gather into one Index: `a[1][2]` gives one node with
                    // two indices, and AsArray receives 2.
                    while (Accept("["))
                    {
                        idxs.Add(BoolExpression());
                        Take("]");
                    }
                    node = new Index(Fct.AsArray(node, idxs.Count), idxs, Ir.P_POSTFIX);
                }
                else break;
            }
            return node;
        }

        public Expr NameOf(Token tok)
        {
            // Named null constants become typed constants with value 0.
            if (Fct.NullConstants.TryGetValue(tok.Text!, out var kind))
            {
                return new Const(tok.Text!, Fct.Plain(kind), Ir.P_ATOM, default, (Tables.Categories["CATEG_TYPE"], 0, Tables.Types[kind]));
            }
            // The scope is tried first, then offset-spelled names; a name neither resolves is
            // reported as undeclared.
            var slot = Scope.Lookup(tok.Text!);
            if (slot == null)
            {
                slot = ByOffsetName(tok.Text!);
                if (slot == null)
                    throw new FctParseError("undeclared " + Fct.Repr(tok.Text!), tok.Line);
            }
            // The category follows the slot's global flag, and the raw triple carries the offset
            // and the type id.
            int cat = slot.IsGlobal ? Tables.Categories["CATEG_GLOBALVAR"] : Tables.Categories["CATEG_LOCALVAR"];
            return new Var(tok.Text, Ir.P_ATOM, slot.Offset, slot.IsGlobal, (cat, slot.Offset, Fct.TypeId(slot.TypeName)));
        }

        public Expr CallOf(string name, Expr? receiver)
        {
            Take("(");
            var args = new List<Expr>();
            // An empty argument list is allowed, as in `f()`.
            if (!At(")"))
            {
                args.Add(BoolExpression());
                while (Accept(","))
                    args.Add(BoolExpression());
            }
            Take(")");

            // `float(0xHEX)`: a literal bit pattern, folded to one constant.
            if (name == "float" && args.Count == 1 && args[0] is Const bits)
            {
                // The argument's 32-bit value, read unsigned, becomes a float constant with
                // exactly that bit pattern. 0xFFFFFFFF is stored as -1 and spelled
                // float(0xFFFFFFFF).
                long value = (uint)bits.Raw!.Value.Item2;
                if (value >= 1L << 31) value -= 1L << 32;
                return new Const($"float(0x{(uint)value:X8})", "float", Ir.P_ATOM, default, (Tables.Categories["CATEG_TYPE"], Fct.Low32(value), Tables.Types["TYPE_FLOAT"]));
            }

            // These names are built as calls without a function lookup, id or argument count
            // check.
            if (name is "push" or "pop" or "popsp" or "popnow" or "during_init")
                return new Call(name, args, receiver, Ir.P_POSTFIX);

            var fn = Fct.FunctionBySrc(name);
            if (fn == null)
            {
                // A function without a source name is called by its id: `fn_0x{id}`.
                if (name.StartsWith("fn_0x", StringComparison.Ordinal))
                    return new Call(name, args, receiver, Ir.P_POSTFIX, Fct.HexToId(name.Substring(5)));
                throw new FctParseError("no such function " + Fct.Repr(name), Tok.Line);
            }
            // The number of arguments must equal the function's parameter count exactly.
            if (args.Count != fn.Params.Length)
                throw new FctParseError($"{name} takes {fn.Params.Length} argument(s), {args.Count} given; the interpreter pops {fn.Params.Length} either way", Tok.Line);
            // Runs only after the count matches, so RetypeKeyArgs sees one argument for each
            // parameter.
            Fct.RetypeKeyArgs(fn, args);
            return new Call(name, args, receiver, Ir.P_POSTFIX, fn.Id);
        }

        // `@obj.variable`, or a call made on an object. The receiver is a
        // primary expression, not an arbitrary one.
        public Expr Ultra()
        {
            // The receiver comes from Primary, including its accessors. The member name must be
            // the identifier that comes right after it.
            var recv = Primary();
            var tok = Tok;
            if (tok.Kind != "ident") throw new FctParseError("expected a call or variable after @", tok.Line);
            Pos++;
            // An identifier followed by `(` is a call on the receiver.
            if (At("("))
                return CallOf(tok.Text!, recv);

            string name = tok.Text!;
            // Looks ahead without moving Pos, appending `[int]` and `.ident` pieces: tokens `a [ 0
            // ] . x` give "a[0]" and then "a[0].x", with compoundAt just past `x`.
            int ahead = Pos;
            string? compound = null;   // `@a[0].x`, read as one member name.
            int compoundAt = ahead;
            while (true)
            {
                if (Tokens[ahead].Text == "[" && Tokens[ahead + 1].Kind == "int" && Tokens[ahead + 2].Text == "]")
                {
                    name += "[" + Tokens[ahead + 1].Text + "]";
                    ahead += 3;
                }
                else if (Tokens[ahead].Text == "." && Tokens[ahead + 1].Kind == "ident")
                {
                    name += "." + Tokens[ahead + 1].Text;
                    ahead += 2;
                }
                else break;
                compound = name;
                compoundAt = ahead;
            }

            (int, int, int)? target = null;
            // A receiver without a key falls back to the default object at its offset.
            int? obj = recv.Key ?? (DefaultObjectHook != null && recv.Offset is { } ro
                ? DefaultObjectHook(ro, recv.IsGlobal) : null);
            if (obj != null && UltraVarHook != null)
            {
                // The bare name is tried first, and the compound name only if that fails. Only a
                // compound hit moves Pos past the compound; otherwise those tokens are left for
                // Postfix.
                var hit = UltraVarHook(obj.Value, tok.Text!);
                if (hit == null && compound != null)
                {
                    hit = UltraVarHook(obj.Value, compound);
                    if (hit != null) Pos = compoundAt;
                }
                if (hit != null)
                    target = (Tables.Categories["CATEG_GLOBALVAR"], hit.Value.Offset, hit.Value.TargetType);
            }
            // The fallbacks are the scope and then offset-spelled names. Every way of placing the
            // member gives the CATEG_GLOBALVAR category.
            if (target == null)
            {
                var slot = Scope.Lookup(tok.Text!);
                if (slot != null)
                    target = (Tables.Categories["CATEG_GLOBALVAR"], slot.Offset, Fct.TypeId(slot.TypeName));
            }
            if (target == null)
            {
                var slot = ByOffsetName(tok.Text!);
                if (slot != null)
                    target = (Tables.Categories["CATEG_GLOBALVAR"], slot.Offset, Fct.TypeId(slot.TypeName));
            }
            if (target == null)
                throw new FctParseError("cannot place " + Fct.Repr(tok.Text!) + " in the receiver's variables", tok.Line);
            return new UltraVar(recv, tok.Text!, Ir.P_POSTFIX, target);
        }

        public Expr StringConst(string text)
        {
            // The text is encoded with Cp1252.GetBytesReplace, and the zero byte added after it
            // ends the literal in the pool.
            byte[] utf8 = Cp1252.GetBytesReplace(text);
            int offset = Strings.Count;
            Strings.AddRange(utf8);
            Strings.Add(0);
            // The spelling quotes the text again, escaping backslashes and quotes: a"b is spelled
            // "a\"b".
            string spelling = "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            return new Const(spelling, "string", Ir.P_ATOM, default, (Tables.Categories["CATEG_TYPE"], offset, Tables.Types["TYPE_STRING"]));
        }

        // A quoted string: a `0x` key, a member name resolved to its key, or
        // plain text.
        public Expr Reference(Token tok)
        {
            string text = (string)tok.Value!;
            // A ReferenceRe match gives its hex key directly. Other text must name a member, or it
            // is kept as plain text.
            var m = Fct.ReferenceRe.Match(text);
            if (!m.Success && !NamesAMember(text, tok.Line))
                // A string quoted for what it says, not for what the runtime reads it as.
                return StringConst(text);
            int id = m.Success ? (int)Fct.ParseHex(m.Groups[1].Value) : KeyFor(text, tok.Line);
            int kind = Tables.Types["TYPE_KEY"];
            if (KeyTypeHook != null)
            {
                // The hook sees both the key and the quoted text.
                int? natural = KeyTypeHook(id, text);
                if (natural != null && natural.Value != 0)
                    kind = natural.Value;
            }
            return new Const(text, Fct.PlainKey(kind), Ir.P_ATOM, id, (Tables.Categories["CATEG_TYPE"], id, kind));
        }

        // A name the body gave no key for is still taken as a member name only
        // when the library knows one such.
        public bool NamesAMember(string text, int line) =>
            _noteKeys.ContainsKey(text) ||  // the body names its own keys, under every name the library knows them by
            (NameCandidates != null) && NameCandidates(text) is { Count: > 0 } ||
            (NameCandidates == null && ResolveName?.Invoke(text) != null);

        public int KeyFor(string text, int line)
        {
            var given = new List<int>();
            // Only notes on the quote's own line are used here, and only those with the same name.
            if (KeyNotes.TryGetValue(line, out var comment))
                foreach (var (name, key) in comment)
                    if (name == text) given.Add(key);
            if (given.Count > 0)
            {
                // Two quotes of one name on one line take the two keys, in order: `"damage" "hp"`.
                int used = _noteUse.TryGetValue((line, text), out int n) ? n : 0;
                _noteUse[(line, text)] = used + 1;
                // Say a line's notes give a name keys K1 then K2. The first quote gets K1, the
                // second K2, and any further quote keeps K2 because of Math.Min.
                return given[Math.Min(used, given.Count - 1)];
            }

            // A name the body gave exactly one key for, on any line, takes that key.
            var noted = _noteKeys.TryGetValue(text, out var s) ? s : new();
            if (noted.Count == 1) return noted.First();

            // Otherwise the candidates decide: one candidate is the answer;
            // several is an ambiguity, and nothing is guessed.
            var candidates = NameCandidates?.Invoke(text);
            if (candidates != null && candidates.Count > 0)
            {
                if (candidates.Count == 1) return candidates.First();
                // The error shows at most six keys, sorted as unsigned: eight candidates list six,
                // then ", +2 more".
                var ids = candidates.OrderBy(k => (uint)k).ToList();
                string list = string.Join(", ", ids.Take(6).Select(k => $"0x{(uint)k:X8}"));
                string more = candidates.Count <= 6 ? "" : $", +{candidates.Count - 6} more";
                throw new FctParseError(
                    $"{Fct.Repr(text)} names {candidates.Count} members ({list}{more}); say " +
                    $"which with a trailing comment, `// {text} = 0xKEY`", line);
            }
            // The plain resolver is the last resort, and it is reached only when the candidates
            // are unset or empty.
            int? resolved = ResolveName?.Invoke(text);
            if (resolved != null) return resolved.Value;
            throw new FctParseError(
                $"reference {Fct.Repr(text)} is not in the library; give its key with " +
                $"a trailing comment, `// {text} = 0xKEY`", line);
        }

        // Names that spell a slot by its offset.
        public Slot? ByOffsetName(string text)
        {
            // Group 1 marks a global with "g", group 2 is an optional type and group 3 is the hex
            // offset. The returned Slot is new and is not added to Scope.
            var m = Fct.OffsetNameRe.Match(text);
            if (!m.Success) return null;
            bool global = m.Groups[1].Value == "g";
            string? declared = m.Groups[2].Success ? m.Groups[2].Value : null;
            int offset = (int)Fct.ParseHex(m.Groups[3].Value);
            // A type left out, or one that SourceTypes does not know, is asked of UnnamedType.
            if (declared == null || !Fct.SourceTypes.ContainsKey(declared))
                declared = UnnamedType(offset, global);
            return new Slot(text, declared, offset, global);
        }

        public string UnnamedType(int offset, bool isGlobal)
        {
            if (TypeAtHook != null)
            {
                string inferred = TypeAtHook(offset, isGlobal);
                if (!string.IsNullOrEmpty(inferred)) return inferred;
            }
            return "int";
        }

        // --- statements -------------------------------------------------------

        public List<Stmt> Block()
        {
            var body = new List<Stmt>();
            Take("{");
            // Records the offset and leak counter so the block's locals can be released when it
            // closes.
            int start = Scope.NextOffset, leak = Scope.Leak;
            var outer = new Dictionary<string, Slot>();
            // A copy of the outer locals; later removals and replacements on Scope.Locals leave it
            // untouched.
            foreach (var name in Scope.Locals.KeyList()) outer[name] = Scope.Locals[name];
            while (!At("}"))
            {
                if (Tok.Kind == "end") throw new FctParseError("unclosed block", Tok.Line);
                body.AddRange(Statement());
            }
            Take("}");
            // Names first declared in the block are removed, and outer names that the block
            // shadowed get their outer slot back.
            foreach (var name in Scope.Locals.KeyList())
            {
                if (!outer.TryGetValue(name, out var shadow))
                    Scope.Locals.Remove(name);
                else if (!ReferenceEquals(Scope.Locals[name], shadow))
                    Scope.Locals[name] = shadow;
            }
            // Offsets are reused after the block except for whatever the leak counter gained: with
            // start 8 and leak growing by 4, NextOffset becomes 12.
            Scope.NextOffset = start + (Scope.Leak - leak);
            return body;
        }

        public List<Stmt> Statement()
        {
            var tok = Tok;
            if (tok.Kind == "end") throw new FctParseError("unexpected end of file", tok.Line);
            // A declaration starts with a type word, a modifier or an unnamed-type spelling.
            if (tok.Kind == "ident" && (Fct.TypeWords.Contains(tok.Text!) || Fct.Modifiers.Contains(tok.Text!) || Fct.UnnamedTypeRe.IsMatch(tok.Text!)))
                return Declaration();

            if (tok.Kind == "ident")
            {
                string name = tok.Text!;
                if (name == "if") return new() { IfStatement() };
                // LoopWords maps the keyword to a group, which is stored on the SWhile.
                if (Fct.LoopWords.TryGetValue(name, out string? group))
                {
                    Pos++;
                    Take("(");
                    var cond = BoolExpression();
                    Take(")");
                    return new() { new SWhile(cond, Block(), group) };
                }
                // `jumpfalse(cond, label);` becomes an if on `!cond` whose body is a goto, with
                // opcode KEYWORD_JUMPFALSESP. Whatever token follows the comma is taken as the
                // label.
                if (name == "jumpfalse" && Tokens[Pos + 1].Text == "(")
                {
                    Pos++;
                    Take("(");
                    var cond = BoolExpression();
                    Take(",");
                    string label = Tok.Text!;
                    Pos++;
                    Take(")");
                    Take(";");
                    return new() { new SIf(new Unary("!", cond, Ir.P_UNARY), new() { new SGoto(label) }, new(), Tables.Keywords["KEYWORD_JUMPFALSESP"]) };
                }
                if (name == "for") return new() { ForStatement() };
                if (name == "switch")
                {
                    Pos++;
                    Take("(");
                    var cond = BoolExpression();
                    Take(")");
                    return new() { new SSwitch(cond, Block()) };
                }
                // `case` is a label only if a colon follows. Otherwise the token goes on to the
                // checks below.
                if (name == "case" && CaseLabelAhead())
                {
                    Pos++;
                    var val = BoolExpression();
                    Take(":");
                    return new() { new SCase(val) };
                }
                if (name == "default" && Tokens[Pos + 1].Text == ":") { Pos++; Take(":"); return new() { new SCase(null) }; }
                if (name == "goto")
                {
                    Pos++;
                    string lbl = Tok.Text!;
                    Pos++;
                    Take(";");
                    return new() { new SGoto(lbl) };
                }
                // `name :` is a label. The case and default forms above are matched first, so
                // `default:` never reaches here.
                if (Tokens[Pos + 1].Text == ":" && Tokens[Pos + 1].Kind == "punct")
                {
                    Pos += 2;
                    return new() { new SLabel(name) };
                }
                // A PlainWords keyword directly followed by `;` becomes a keyword statement.
                if (Tokens[Pos + 1].Text == ";" && Fct.PlainWords.Contains(name))
                {
                    Pos += 2;
                    return new() { new SKeyword(name) };
                }
            }

            return new() { ExpressionStatement() };
        }

        // Whether a `case` statement ends in a colon before the block or the
        // statement around it ends, at bracket depth zero. A case's value is an
        // arbitrary expression.
        public bool CaseLabelAhead()
        {
            // Only parentheses and brackets change the depth, so `case a[i]:` finds its colon at
            // depth 0, while `case x;` ends at the `;` and gives false.
            int depth = 0;
            for (int j = Pos + 1; j < Tokens.Count; j++)
            {
                var tok = Tokens[j];
                if (tok.Kind != "punct") continue;
                string s = tok.Text!;
                if (s == "(" || s == "[") depth++;
                else if (s == ")" || s == "]") depth--;
                else if (depth == 0)
                {
                    if (s == ":") return true;
                    if (s == ";" || s == "{" || s == "}") return false;
                }
            }
            return false;
        }

        public Stmt IfStatement()
        {
            Take("if");
            Take("(");
            var cond = BoolExpression();
            Take(")");
            // Both branches must be braced blocks, so `else` has to be followed by `{`.
            var then = Block();
            var elseBody = new List<Stmt>();
            if (At("else"))
            {
                Pos++;
                elseBody = Block();
            }
            return new SIf(cond, then, elseBody);
        }

        public Stmt ForStatement()
        {
            Take("for");
            Take("(");
            // Init and step are single expression statements with no `;` of their own, and each
            // may be empty. The condition is required.
            var init = At(";") ? new List<Stmt>() : new() { (Stmt)ExpressionStatement(null) };
            Take(";");
            var cond = BoolExpression();
            Take(";");
            var step = At(")") ? new List<Stmt>() : new() { (Stmt)ExpressionStatement(null) };
            Take(")");
            return new SFor(init, cond, step, Block());
        }

        // `end` is null inside a `for` header, where no `;` is taken.
        public Stmt ExpressionStatement(string? end = ";")
        {
            // The whole left side is parsed as an expression before the statement form is known.
            var target = BoolExpression();
            // A postfix `++` or `--` builds an assignment with a null value.
            if (Tok.Text is "++" or "--" && Tok.Kind == "punct")
            {
                string op = Tok.Text!;
                Pos++;
                if (end == ";") Take(";");
                return new SAssign(op, target, null) { Kid = Tables.Keywords[op == "++" ? "KEYWORD_INCAFFECT" : "KEYWORD_DECAFFECT"] };
            }
            if (Fct.Assign.Contains(Tok.Text!) && Tok.Kind == "punct")
            {
                string op = Tok.Text!;
                Pos++;
                var value = BoolExpression();
                if (end == ";") Take(";");
                return new SAssign(op, target, value) { Kid = AssignOpcode(op, target, value) };
            }
            if (end == ";") Take(";");
            return new SExpr(target);
        }

        public List<Stmt> Declaration()
        {
            var storage = new List<string>();
            // Storage modifiers are collected in order and copied into every declarator of the
            // statement.
            while (Fct.Modifiers.Contains(Tok.Text!))
            {
                storage.Add(Tok.Text!);
                Pos++;
            }
            string typeName = Tok.Text!;
            if (!Fct.TypeWords.Contains(typeName) && !Fct.UnnamedTypeRe.IsMatch(typeName))
                throw new FctParseError("not a type: " + Fct.Repr(typeName), Tok.Line);
            Pos++;
            var decls = new List<Stmt>();
            do
            {
                string name = Tok.Text!;
                Pos++;
                var dims = new List<int>();
                while (Accept("["))
                {
                    // A dimension must be an integer literal token; names and expressions are
                    // refused.
                    if (Tok.Value is not long dim)
                        throw new FctParseError("array dimension is not an integer: " + Fct.Repr(Tok.Text!), Tok.Line);
                    dims.Add((int)dim);
                    Pos++;
                    Take("]");
                }
                string? init = null;
                if (Accept("="))
                    init = DeclarationInit();
                int? pinnedOffset = null;
                // A name matching LocalAtRe pins the slot at the hex offset it spells.
                var pin = Fct.LocalAtRe.Match(name);
                if (pin.Success) pinnedOffset = (int)Fct.ParseHex(pin.Groups[1].Value);
                var slot = Scope.DeclareLocal(typeName, name, dims, pinnedOffset);
                decls.Add(new Decl(typeName, name, dims, init, new(storage), "", (slot.Offset, Fct.TypeId(typeName))));
            } while (Accept(","));
            Take(";");
            return decls;
        }

        public string DeclarationInit()
        {
            int depth = 0, start = Pos;
            while (true)
            {
                var tok = Tok;
                if (tok.Kind == "end") throw new FctParseError("unterminated initialiser", tok.Line);
                // The scan stops before a depth-zero `;` or `,` without taking it, so the
                // declarator loop sees the comma. `int a = f(1, 2), b;` keeps "f ( 1 , 2 )", and
                // `int a[2] = {1, 2};` keeps "{ 1 , 2 }".
                if (tok.Text is "(" or "{") depth++;
                else if (tok.Text is ")" or "}") depth--;
                else if (depth == 0 && (tok.Text == ";" || tok.Text == ",")) break;
                // A token is consumed only when the scan goes on, so the `;` or `,` that stops it
                // is left for Declaration.
                Pos++;
            }
            var parts = new List<string>();
            for (int j = start; j < Pos; j++) parts.Add(Tokens[j].Text!);
            // The tokens are joined by single spaces, so the source's own spacing is not kept.
            return string.Join(" ", parts);
        }

        public int AssignOpcode(string op, Expr target, Expr value)
        {
            var kind = TypeOf(target);
            CheckAssignWidth(op, target, value, kind);
            // For `=`, the target type picks a prefix, and KEYWORD_<prefix>AFFECT is used if that
            // keyword exists: a prefix of "VEC" gives KEYWORD_VECAFFECT.
            if (op == "=")
            {
                string? word = kind != null && Fct.AffectPrefix.TryGetValue(kind, out var w) ? w : null;
                // A vector field given a non-vector value takes the plain assignment.
                if (word == "VEC" && target is Field && TypeOf(value) is { } vt && vt != "vector")
                    return Tables.Keywords["KEYWORD_AFFECT"];
                if (word != null && Tables.Keywords.ContainsKey("KEYWORD_" + word + "AFFECT"))
                    return Tables.Keywords["KEYWORD_" + word + "AFFECT"];
                return Tables.Keywords["KEYWORD_AFFECT"];
            }
            // Compound operators map through AffectStem, and a vector target takes the VEC form of
            // the stem when such a keyword exists.
            string stem = Fct.AffectStem[op];
            if (kind == "vector" && Tables.Keywords.ContainsKey("KEYWORD_VEC" + stem))
                return Tables.Keywords["KEYWORD_VEC" + stem];
            return Tables.Keywords["KEYWORD_" + stem];
        }

        // Only a plain `=` is checked: a vector and a scalar may not be
        // assigned to each other, except into a vector field.
        public void CheckAssignWidth(string op, Expr target, Expr value, string? targetType)
        {
            if (op != "=") return;
            // A value that carries a spelling is not checked.
            if (!string.IsNullOrEmpty(value.Spelling)) return;  // stated, so stated to the bit
            var valueType = TypeOf(value);
            // An unknown type on either side, or equal types, passes.
            if (targetType == null || valueType == null || targetType == valueType) return;
            if (targetType == "vector" || valueType == "vector")
            {
                if (targetType == "vector" && valueType == "vector") return;
                if (targetType == "vector" && target is Field) return;
                // `int x; x = v;` with v a vector throws here, while `p.f = 1;` with f a vector
                // field passes the check above.
                string vector = valueType == "vector" ? valueType : targetType, scalar = valueType == "vector" ? targetType : valueType;
                throw new FctParseError(
                    $"{vector} assigned to {scalar} in `{op}`; a vector is three " +
                    $"words and this copies one. Name the component (`.x`, `.y`, `.z`) if that is what was meant", Tok.Line);
            }
        }
    }
}
