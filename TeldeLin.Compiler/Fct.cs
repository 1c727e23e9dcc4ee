namespace TeldeLin.Compiler;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TeldeLin.Core;
using TeldeLin.VarCompiler;
using static TeldeLin.Core.Tables;

/// <summary>Pure helpers for the entry compiler: lexer, type tables, literal parsing (no AST).</summary>
public static class Fct
{
    private const int DefaultSize = 4;

    /// <summary>Sentinel key for the untyped form in <see cref="TypedOps"/>.</summary>
    public const string NoType = "\0none";

    /// <summary>The typed operator spelling starting at <paramref name="i"/>, longest first, or null. It must start a word. <c>o!</c>/<c>i!</c> must be followed by an operand; the other spellings by a space or tab.</summary>
    public static string? SpellingAt(string src, int i)
    {
        // Only these four letters open a typed spelling; any other character is rejected before
        // the table scan.
        if ("ovti".IndexOf(src[i]) < 0)
        {
            return null;
        }
        // A leading prefix letter on a name (xvalue, ivalue) is not a word-start.
        if (i != 0 && (char.IsLetterOrDigit(src[i - 1]) || src[i - 1] == '_'))
        {
            return null;
        }

        // Spellings run longest first, so o!= is tried before o! and v** before v*. When a longer
        // spelling fails its follow check, the shorter ones are still tried.
        foreach (string k in Spellings)
        {
            if (StartsWithAt(src, k, i))
            {
                int s = i + k.Length;
                char t = s < src.Length ? src[s] : '\0';
                // At the end of the text nothing follows, so no spelling matches there.
                bool hasNext = s < src.Length;
                if (k == "o!" || k == "i!")
                {
                    // o! and i! are prefix operators. The operand may open with a letter, digit,
                    // underscore, parenthesis, @, quote, minus or another !, as in o!obj or i!-1.
                    if (hasNext && (char.IsLetterOrDigit(t) || "_(@\"-!".IndexOf(t) >= 0))
                    {
                        return k;
                    }

                    return null;
                }

                // A spelled operator is followed by a space; anything else reads as a name continuing (intx).
                if (hasNext && (t == ' ' || t == '\t'))
                {
                    return k;
                }
            }
        }

        return null;
    }

    /// <summary>Lexes pool source into tokens. Spelled operators stay kind punct (SpellingAt); bare o v t i do not. Optional comments collects // text per source line.</summary>
    public static List<Token> Lex(string src, Dictionary<int, List<string>>? comments = null)
    {
        List<Token> toks = new ();
        int line = 1;
        int i = 0;
        int n = src.Length;
        while (i < n)
        {
            char c = src[i];
            // Lines count on \n only. \r is skipped as blank, so CRLF text numbers its lines the
            // same as LF text.
            if (c == '\n')
            {
                line++;
                i++;
                continue;
            }

            if (c == ' ' || c == '\t' || c == '\r')
            {
                i++;
                continue;
            }

            // Checked before punctuation so a comment is not lexed as two / operators.
            if (StartsWithAt(src, "//", i))
            {
                int j = i;
                while (j < n && src[j] != '\n')
                {
                    j++;
                }

                if (comments != null)
                {
                    if (!comments.TryGetValue(line, out List<string>? lst))
                    {
                        lst = new List<string>();
                        comments[line] = lst;
                    }

                    // The stored text drops the // and the surrounding blanks: "//  a = 0x1" is
                    // kept as "a = 0x1".
                    lst.Add(src.Substring(i + 2, j - (i + 2)).Trim());
                }

                // Stops on the newline rather than past it, so the newline branch still advances
                // the line count.
                i = j;
                continue;
            }

            if (c == '"')
            {
                int j = i + 1;
                StringBuilder sb = new ();
                while (j < n && src[j] != '"')
                {
                    if (src[j] == '\n')
                    {
                        // A string may not span lines.
                        throw new FctParseError("unterminated string", line);
                    }

                    // Only \\ and \" are escapes. Any other backslash, such as \n, stays as two
                    // characters in the value.
                    if (src[j] == '\\' && j + 1 < n && (src[j + 1] == '\\' || src[j + 1] == '"'))
                    {
                        sb.Append(src[j + 1]);
                        j += 2;
                        continue;
                    }

                    sb.Append(src[j]);
                    j++;
                }

                // The token text keeps both quotes, and the slice stops at the end of the text
                // when no closing quote follows. Example: "a\"b" gives text of six characters and
                // value a"b.
                int end = Math.Min(j + 1, n);
                toks.Add(new Token("str", src.Substring(i, end - i), line, sb.ToString()));
                i = j + 1;
                continue;
            }

            // The literal value is carried on the token.
            bool matched = false;
            // Hex and binary come before float and int, so 0x1F is not read as 0 followed by x1F.
            // Float comes before int, so 1.5 is not read as 1. Each pattern is anchored at i by
            // \G.
            foreach ((Regex re, string kind) in NumberPatterns)
            {
                Match m = re.Match(src, i);
                if (m.Success)
                {
                    string text = m.Value;
                    object value;
                    if (kind == "float")
                    {
                        value = FloatLiteral(text);
                    }
                    else if (text.Length >= 2 && (text[1] == 'b' || text[1] == 'B') && text[0] == '0')
                    {
                        value = ParseBinary(text.Substring(2));
                    }
                    else
                    {
                        value = IntLiteral(text);
                    }

                    toks.Add(new Token(kind, text, line, value));
                    i = m.Index + m.Length;
                    matched = true;
                    break;
                }
            }

            if (matched)
            {
                continue;
            }

            // Tried before identifiers and punctuation, so "v+ " becomes one operator rather than
            // the name v followed by +.
            string? typed = SpellingAt(src, i);
            if (typed != null)
            {
                toks.Add(new Token("punct", typed, line));
                i += typed.Length;
                continue;
            }

            Match mid = IdentRe.Match(src, i);
            if (mid.Success)
            {
                toks.Add(new Token("ident", mid.Value, line));
                i = mid.Index + mid.Length;
                continue;
            }

            bool hasPunct = false;
            // Longest first, so <<= wins over << and <, and &&sp wins over && unless a name goes
            // on, as in &&speed.
            foreach (string p in Punct)
            {
                if (StartsWithAt(src, p, i) && !(p == "&&sp" && i + 4 < n && (char.IsLetterOrDigit(src[i + 4]) || src[i + 4] == '_')))
                {
                    toks.Add(new Token("punct", p, line));
                    i += p.Length;
                    hasPunct = true;
                    break;
                }
            }

            if (!hasPunct)
            {
                throw new FctParseError("stray " + Repr(c.ToString()), line);
            }
        }

        // Every token list ends with an end token on the last line, even for empty source.
        toks.Add(new Token("end", "", line));
        return toks;
    }

    private static bool StartsWithAt(string src, string what, int i)
    {
        return i + what.Length <= src.Length && string.CompareOrdinal(src, i, what, 0, what.Length) == 0;
    }

    /// <summary>Float literal text to its value; a bare leading or trailing dot gets a zero. The caller range-checks and bit-encodes.</summary>
    public static double FloatLiteral(string text)
    {
        // The exponent is set aside so the dot padding touches only the mantissa: ".5" reads 0.5,
        // and "5.e3" reads 5.0e3, that is 5000.
        int e = text.IndexOfAny(new[] { 'e', 'E' });
        string body = e < 0 ? text : text.Substring(0, e);
        string exp = e < 0 ? "" : text.Substring(e);
        if (body.StartsWith(".", StringComparison.Ordinal))
        {
            body = "0" + body;
        }

        if (body.EndsWith(".", StringComparison.Ordinal))
        {
            body += "0";
        }

        // Invariant culture keeps the dot as the decimal separator whatever the host locale.
        return double.Parse(body + exp, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>Integer literal text to its value (decimal or 0x...). A decimal literal may not carry a leading zero.</summary>
    public static long IntLiteral(string text)
    {
        // Needs at least one digit after 0x.
        if (text.Length > 2 && text[0] == '0' && (text[1] == 'x' || text[1] == 'X'))
        {
            return ParseHex(text.Substring(2));
        }

        // An all-zero run such as 00 passes, since nothing is left after trimming zeros; 007 is
        // rejected.
        if (text.Length > 1 && text[0] == '0' && text.TrimStart('0').Length != 0)
        {
            throw new FormatException("a decimal literal may not have a leading zero: '" + text + "'");
        }

        // NumberStyles.None admits no sign, blanks or separators. A value above long.MaxValue
        // throws OverflowException.
        return long.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
    }

    /// <summary>A hexadecimal numeral's value.</summary>
    public static long ParseHex(string digits)
    {
        // HexNumber reads 16 digits as two's complement, so FFFFFFFFFFFFFFFF is -1. More than 16
        // significant digits overflow.
        return long.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    /// <summary>A binary literal's unsigned value (<c>0b101</c> is 5; 64-bit wrap).</summary>
    public static long ParseBinary(string digits)
    {
        long v = 0;
        foreach (char ch in digits)
        {
            // The lexer admits only 0 and 1 here, so each step shifts in one bit. Digits beyond 64
            // push the oldest bits out.
            v = (v << 1) | (uint)(ch - '0');
        }

        return v;
    }

    /// <summary>The 32-bit IEEE-754 bits of <paramref name="value"/>; a finite double outside float32's range is an error.</summary>
    public static int FloatBits(double value)
    {
        // The cast rounds to the nearest float. 1e39 becomes infinity and is rejected, but an
        // input that is already infinite passes through. A value too small for float becomes zero
        // or a subnormal without error.
        float f = (float)value;
        if (float.IsInfinity(f) && !double.IsInfinity(value))
        {
            throw new OverflowException("float literal too large for a 32-bit float");
        }

        return BitConverter.SingleToInt32Bits(f);
    }

    /// <summary>The low 32 bits of <paramref name="value"/> as a signed int (the natural literal form).</summary>
    public static int Low32(long value)
    {
        // Unchecked casts keep the low 32 bits as two's complement: 4294967295 and 0x1FFFFFFFF
        // both give -1, and 0x80000000 gives int.MinValue.
        return (int)(uint)(value & 0xFFFFFFFFL);
    }

    /// <summary>A hexadecimal numeral's id (a ref token's hexadecimal text).</summary>
    public static int HexToId(string digits)
    {
        // Digits beyond the low 32 bits are dropped by the unchecked cast.
        return (int)ParseHex(digits);
    }

    /// <summary>
    /// Insertion order is kept; PlainKey scans in this order and returns the first word matching an
    /// id.
    /// </summary>
    private static OrderedMap<string, string> BuildSourceTypes()
    {
        return new OrderedMap<string, string>
        {
            ["bool"] = "TYPE_BOOL",
            ["int"] = "TYPE_INT",
            ["float"] = "TYPE_FLOAT",
            ["vector"] = "TYPE_VECTOR",
            ["string"] = "TYPE_STRING",
            ["function"] = "TYPE_FUNCTIONREF",
            ["object"] = "TYPE_GAMEOBJECT",
            ["message"] = "TYPE_MESSAGE",
            ["model"] = "TYPE_MODEL",
            ["network"] = "TYPE_NETWORK",
            ["text"] = "TYPE_TEXT",
            ["key"] = "TYPE_KEY",
            ["color"] = "TYPE_COLOR",
            ["byref"] = "TYPE_BYREF",
            ["byrefarr"] = "TYPE_BYREFARR",
            ["messageid"] = "TYPE_MESSAGEID",
            ["trigger"] = "TYPE_TRIGGER",
        };
    }

    public static readonly OrderedMap<string, string> SourceTypes = BuildSourceTypes();

    /// <summary>Source type word to type id: a known word, else <c>TYPE_</c> plus the upper-cased word, else a raw <c>typeNNN</c> id; anything else is an error.</summary>
    public static int TypeId(string name)
    {
        // An unlisted word is tried as TYPE_ plus its upper-case form, so void looks up TYPE_VOID.
        string key = SourceTypes.TryGetValue(name, out string? k) ? k : "TYPE_" + name.ToUpperInvariant();
        if (Types.TryGetValue(key, out int id))
        {
            return id;
        }

        // The raw form is decimal: type12 gives id 12.
        Match m = UnnamedTypeCaptureRe.Match(name);
        if (m.Success)
        {
            return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        // The error carries 0 as its line because no source position reaches this method.
        throw new FctParseError("unknown type " + Repr(name), 0);
    }

    /// <summary>
    /// Snapshot taken at type initialization, in enumeration order. Where ids are shared, the first
    /// key wins in both TypeName and TypeSize.
    /// </summary>
    private static readonly List<KeyValuePair<string, int>> TypeNamesInOrder = Types.ToList();

    /// <summary>Type id back to the source declaration word (falls back to <c>int</c>).</summary>
    public static string TypeName(int typeId)
    {
        foreach (KeyValuePair<string, int> kv in TypeNamesInOrder)
        {
            if (kv.Value == typeId)
            {
                // Unlike PlainKey, this yields the table name, so TYPE_GAMEOBJECT reads
                // gameobject, not object.
                return kv.Key.StartsWith("TYPE_", StringComparison.Ordinal) ? kv.Key.Substring(5).ToLowerInvariant() : kv.Key.ToLowerInvariant();
            }
        }

        return "int";
    }

    /// <summary>Fixed byte width of a type: vector 12, message 52, text 8, everything else 4.</summary>
    public static int TypeSize(int typeId)
    {
        string? key = null;
        foreach (KeyValuePair<string, int> kv in TypeNamesInOrder)
        {
            if (kv.Value == typeId)
            {
                key = kv.Key;
                break;
            }
        }

        // The message width is fixed here, ahead of the Sizes table.
        if (key == "TYPE_MESSAGE") {
            return MessageSize;
        }

        if (key != null && Sizes.TryGetValue(key, out int s))
        {
            return s;
        }

        // Also the width for an id with no name.
        return 4;
    }

    private static readonly Dictionary<string, int> Sizes = new ()
    {
        ["TYPE_VECTOR"] = 12,
        ["TYPE_TEXT"] = 8,
    };

    // -- operator tables ----------

    /// <summary>The arithmetic and bitwise binary operators.</summary>
    public static readonly HashSet<string> Arith = new () { "+", "-", "*", "/", "|", "&", "^", "<<", ">>" };
    /// <summary>The comparison operators.</summary>
    public static readonly HashSet<string> Rel = new () { "==", "!=", "<", "<=", ">", ">=" };
    /// <summary>The typed arithmetic spellings, each mapped to its plain operator.</summary>
    public static readonly Dictionary<string, string> ArithTyped = new () { ["v+"] = "+", ["v-"] = "-", ["v*"] = "*", ["v**"] = "*", ["v/"] = "/", ["t+"] = "+", ["i+"] = "+", ["i-"] = "-", ["i*"] = "*", ["i/"] = "/" };
    /// <summary>The typed comparison spellings, each mapped to its plain operator.</summary>
    public static readonly Dictionary<string, string> RelTyped = new () { ["o=="] = "==", ["o!="] = "!=", ["v=="] = "==", ["v!="] = "!=", ["i=="] = "==", ["i!="] = "!=" };
    /// <summary>The integer logical operators.</summary>
    public static readonly HashSet<string> Bool = new () { "&&", "||", "&&sp" };
    /// <summary>The assignment and compound-assignment operators.</summary>
    public static readonly HashSet<string> Assign = new () { "=", "+=", "-=", "*=", "/=", "|=", "&=", "^=", "<<=", ">>=" };
    /// <summary>The typed operator opcodes (vector/object/text sugar), keyed by operator then the type word; the untyped form is keyed <see cref="NoType"/>.</summary>
    public static readonly OrderedMap<string, Dictionary<string, string>> TypedOps = BuildTypedOps();

    /// <summary>
    /// Lookup goes by operator, then by type word; the NoType key holds the untyped opcode. v** and
    /// the vector-right form share KEYWORD_VECMUL2.
    /// </summary>
    private static OrderedMap<string, Dictionary<string, string>> BuildTypedOps()
    {
        return new OrderedMap<string, Dictionary<string, string>>
        {
            ["*"] = new Dictionary<string, string> { ["vector"] = "KEYWORD_VECMUL", ["vector-right"] = "KEYWORD_VECMUL2", [NoType] = "KEYWORD_MUL" },
            ["+"] = new Dictionary<string, string> { ["vector"] = "KEYWORD_VECPLUS", ["text"] = "KEYWORD_TEXTPLUS", [NoType] = "KEYWORD_PLUS" },
            ["-"] = new Dictionary<string, string> { ["vector"] = "KEYWORD_VECMINUS", [NoType] = "KEYWORD_MINUS" },
            ["/"] = new Dictionary<string, string> { ["vector"] = "KEYWORD_VECDIV", [NoType] = "KEYWORD_DIV" },
            ["=="] = new Dictionary<string, string> { ["vector"] = "KEYWORD_VECEQUAL", ["object"] = "KEYWORD_OBJEQUAL", [NoType] = "KEYWORD_EQUAL" },
            ["!="] = new Dictionary<string, string> { ["vector"] = "KEYWORD_VECDIFFERENT", ["object"] = "KEYWORD_OBJDIFFERENT", [NoType] = "KEYWORD_DIFFERENT" },
        };
    }

    /// <summary>The typed spellings and their opcodes: <c>o!=</c>/<c>o==</c>/<c>o!</c> object, then vector, text and int.</summary>
    public static readonly Dictionary<string, string> TypedSpelling = new ()
    {
        ["o!="] = "KEYWORD_OBJDIFFERENT",
        ["o=="] = "KEYWORD_OBJEQUAL",
        ["o!"] = "KEYWORD_NOTOBJ",
        ["v**"] = "KEYWORD_VECMUL2",
        ["v*"] = "KEYWORD_VECMUL",
        ["v=="] = "KEYWORD_VECEQUAL",
        ["v!="] = "KEYWORD_VECDIFFERENT",
        ["v+"] = "KEYWORD_VECPLUS",
        ["v-"] = "KEYWORD_VECMINUS",
        ["v/"] = "KEYWORD_VECDIV",
        ["t+"] = "KEYWORD_TEXTPLUS",
        ["i!="] = "KEYWORD_DIFFERENT",
        ["i=="] = "KEYWORD_EQUAL",
        ["i!"] = "KEYWORD_NOT",
        ["i+"] = "KEYWORD_PLUS",
        ["i-"] = "KEYWORD_MINUS",
        ["i*"] = "KEYWORD_MUL",
        ["i/"] = "KEYWORD_DIV",
    };

    /// <summary>Null-reference constant names and the type each stands for.</summary>
    public static readonly Dictionary<string, string> NullConstants = new () { ["nobody"] = "TYPE_GAMEOBJECT", ["nonet"] = "TYPE_NETWORK", ["nofunc"] = "TYPE_FUNCTIONREF" };

    /// <summary>Type word to the prefix of its compound-assignment opcodes.</summary>
    public static readonly Dictionary<string, string> AffectPrefix = new () { ["vector"] = "VEC", ["message"] = "MSG", ["text"] = "TEXT", ["messageid"] = "MSGID", ["trigger"] = "TRIGGER" };

    /// <summary>Compound-assignment operator to its opcode stem.</summary>
    public static readonly Dictionary<string, string> AffectStem = new ()
    {
        ["+="] = "PLUSAFFECT",
        ["-="] = "MINUSAFFECT",
        ["*="] = "MULAFFECT",
        ["/="] = "DIVAFFECT",
        ["|="] = "ORAFFECT",
        ["&="] = "ANDAFFECT",
        ["^="] = "XORAFFECT",
        ["<<="] = "SLEFTAFFECT",
        [">>="] = "SRIGHTAFFECT",
    };

    /// <summary>
    /// Duplicate source names keep the first entry, so later duplicates are unreachable through
    /// FunctionBySrc.
    /// </summary>
    private static readonly Dictionary<string, FunctionDef> FunctionIndex = BuildFunctionIndex();

    /// <summary>The first function declared with this exact source name, or null when the name is unknown.</summary>
    public static FunctionDef? FunctionBySrc(string name)
    {
        return FunctionIndex.TryGetValue(name, out FunctionDef? f) ? f : null;
    }

    private static Dictionary<string, FunctionDef> BuildFunctionIndex()
    {
        Dictionary<string, FunctionDef> index = new ();
        foreach (FunctionDef f in Functions)
        {
            if (!index.ContainsKey(f.Src))
            {
                index[f.Src] = f;
            }
        }

        return index;
    }

    /// <summary>The field with this source name and the lowest id, or null when the name is unknown.</summary>
    public static FieldDef? FieldFor(string name)
    {
        FieldDef? best = null;
        foreach (FieldDef f in Fields)
        {
            // Strict < keeps the earlier field when two share both name and id.
            if (f.Src == name && (best == null || f.Id < best.Id))
            {
                best = f;
            }
        }

        return best;
    }

    /// <summary>
    /// The name runs from the start, a ; or a : up to =, trimmed. The value is 1 to 8 hex digits. A
    /// 9-digit value yields no note, because \b fails after every shorter run.
    /// </summary>
    private static readonly Regex KeyNoteRe = new (@"(?:^|[;:])\s*([^;:=]+?)\s*=\s*0[xX]([0-9A-Fa-f]{1,8})\b");
    private static readonly Dictionary<string, string> ParamType = new ()
    {
        ["MODEL"] = "TYPE_MODEL",
        ["FUNCTION"] = "TYPE_FUNCTIONREF",
        ["OBJECT"] = "TYPE_GAMEOBJECT",
        ["&OBJECT"] = "TYPE_GAMEOBJECT",
        ["NETWORK"] = "TYPE_NETWORK",
        ["MESSAGEID"] = "TYPE_MESSAGEID",
        ["TRIGGER"] = "TYPE_TRIGGER",
    };

    private static readonly HashSet<int> ReferenceTypes = BuildReferenceTypes();


    /// <summary>A <c>TYPE_</c> name's plain operand type: object, vector, text or float; null for void, unknown or an empty name; int for everything else.</summary>
    public static string? Plain(string typeName)
    {
        // Covers a null name as well as an empty one.
        if (string.IsNullOrEmpty(typeName))
        {
            return null;
        }

        switch (typeName)
        {
            case "TYPE_GAMEOBJECT":
                return "object";
            case "TYPE_VECTOR":
                return "vector";
            case "TYPE_TEXT":
                return "text";
            case "TYPE_FLOAT":
                return "float";
            case "TYPE_VOID":
            case "TYPE_UNKNOWN":
                return null;
            default:
                return "int";
        }
    }

    /// <summary>A type's source keyword (<c>TYPE_GAMEOBJECT</c> reads <c>object</c>); <c>key</c> when no source word has that type.</summary>
    public static string PlainKey(int typeId)
    {
        // Returns the first source word, in SourceTypes order, whose id matches.
        foreach (KeyValuePair<string, string> kv in SourceTypes)
        {
            if (Types.TryGetValue(kv.Value, out int id) && id == typeId)
            {
                return kv.Key;
            }
        }

        return "key";
    }

    /// <summary>Rewrites a local or global variable reference to its array category (count 1 to 3; 2 and 3 append the count), keeping lParam and wParam; anything else is returned unchanged.</summary>
    public static Expr AsArray(Expr @base, int count)
    {
        // Counts outside 1 to 3, and expressions without a raw quad, come back unchanged.
        if (@base.Raw == null || count < 1 || count > 3)
        {
            return @base;
        }

        (int ctype, int lParam, int wParam) = @base.Raw.Value;
        string? name = null;
        if (ctype == Categories["CATEG_LOCALVAR"])
        {
            name = "CATEG_LOCALVARARRAY";
        }
        else if (ctype == Categories["CATEG_GLOBALVAR"])
        {
            name = "CATEG_GLOBALVARARRAY";
        }

        if (name == null)
        {
            return @base;
        }

        // Mutates and returns the same Expr. Count 1 gives CATEG_LOCALVARARRAY and count 3 gives
        // CATEG_LOCALVARARRAY3, or the global counterparts.
        @base.Raw = (Categories[name + (count == 1 ? "" : count.ToString(CultureInfo.InvariantCulture))], lParam, wParam);
        return @base;
    }

    /// <summary><c>name = 0xNNN</c> notes found in the comments, by source line.</summary>
    public static Dictionary<int, List<(string Name, int Value)>> KeyNotes(Dictionary<int, List<string>> comments)
    {
        Dictionary<int, List<(string Name, int Value)>> found = new ();
        foreach (KeyValuePair<int, List<string>> kv in comments)
        {
            foreach (string comment in kv.Value)
            {
                // Splitting on ; lets the start anchor apply to each part, while a : inside a part
                // still starts a new name. Example: "hp = 0x1A; a: mp=0x2" yields hp 26 and mp 2.
                foreach (string part in comment.Split(';'))
                {
                    foreach (Match m in KeyNoteRe.Matches(part))
                    {
                        // A line gets an entry only when it holds at least one note.
                        if (!found.TryGetValue(kv.Key, out List<(string Name, int Value)>? lst))
                        {
                            lst = new List<(string Name, int Value)>();
                            found[kv.Key] = lst;
                        }

                        // Eight digits such as FFFFFFFF wrap to -1 in the int cast.
                        lst.Add((m.Groups[1].Value, (int)ParseHex(m.Groups[2].Value)));
                    }
                }
            }
        }

        return found;
    }

    private static HashSet<int> BuildReferenceTypes()
    {
        HashSet<int> set = new ();
        // These are the reference kinds whose constants RetypeKeyArgs may retype. Names with no id
        // are skipped.
        foreach (string k in new[] { "TYPE_KEY", "TYPE_MODEL", "TYPE_FUNCTIONREF", "TYPE_GAMEOBJECT", "TYPE_NETWORK" })
        {
            if (Types.TryGetValue(k, out int id))
            {
                set.Add(id);
            }
        }

        return set;
    }

    /// <summary>An argument that is a reference-type constant takes the type of the callee's parameter when that parameter is a known reference kind.</summary>
    public static void RetypeKeyArgs(FunctionDef entry, List<Expr> args)
    {
        // Arguments past the declared parameters, and parameters without an argument, are left
        // alone.
        int n = Math.Min(args.Count, entry.Params.Length);
        for (int i = 0; i < n; i++)
        {
            Expr arg = args[i];
            (int ctype, int lp, int wp)? raw = arg.Raw;
            // Only type-category constants whose wParam is a reference type qualify; anything else
            // keeps its type.
            if (!raw.HasValue || raw.Value.Item1 != Categories["CATEG_TYPE"] || !ReferenceTypes.Contains(raw.Value.Item3))
            {
                continue;
            }

            // &OBJECT and OBJECT both retype to TYPE_GAMEOBJECT. Unmapped parameter kinds leave
            // the argument as it is.
            if (ParamType.TryGetValue(entry.Params[i], out string? paramType) && Types.ContainsKey(paramType))
            {
                int ty = Types[paramType];
                // lParam is kept; only the type id in wParam and the type word change. Example: a
                // TYPE_KEY constant passed to an OBJECT parameter becomes TYPE_GAMEOBJECT with the
                // type word object.
                arg.Raw = (raw.Value.Item1, raw.Value.Item2, ty);
                arg.TypeName = PlainKey(ty);
            }
        }
    }

    /// <summary>Parses a spelled function body.</summary>
    public static Function ParseFunction(string src, string name = "", ParseHooks? hooks = null)
    {
        hooks ??= new ParseHooks();

        // Locals are read back from this same scope once parsing ends.
        Scope scope = new (hooks.GlobalsByName);

        // The lexer fills comments by line, and the parser receives the same dictionary.
        Dictionary<int, List<string>> comments = new ();
        Parser p = new (Lex(src, comments), scope, comments);
        p.ResolveName = hooks.ResolveName;
        p.NameCandidates = hooks.NameCandidates;
        p.UltraVarHook = hooks.UltraVar;
        p.KeyTypeHook = hooks.KeyType;
        p.TypeAtHook = hooks.TypeAt;
        p.DefaultObjectHook = hooks.DefaultObject;
        // Leading declarations are the entry prototype.
        List<Decl> decls = new ();
        List<Stmt> body = new ();
        bool leading = true;
        // Statement may return several statements at once. The first non-declaration ends the
        // prototype, and any later declaration goes to the body.
        while (p.Tok.Kind != "end")
        {
            foreach (Stmt st in p.Statement())
            {
                if (leading && st is Decl d)
                {
                    decls.Add(d);
                }
                else
                {
                    leading = false;
                    body.Add(st);
                }
            }
        }

        List<object> localList = new ();

        foreach (Slot s in scope.Locals.ValueList()) {
            localList.Add(s);
        }

        return new Function(name, body, localList, scope.HighWater, decls: decls)
        {
            Strings = p.Strings.ToArray(),
        };
    }

    /// <summary>The src literal with quote style picked to dodge escapes (' or ", backslashes and the matching quote escaped).</summary>
    public static string Repr(string s)
    {
        // Double quotes are used only when s holds a single quote and no double quote, so neither
        // quote needs escaping: it's gives "it's", and a"b gives 'a"b'.
        bool useDouble = s.IndexOf('\'') >= 0 && s.IndexOf('"') < 0;
        char q = useDouble ? '"' : '\'';
        StringBuilder sb = new ();
        sb.Append(q);
        foreach (char ch in s)
        {
            if (ch == '\\')
            {
                sb.Append("\\\\");
            }
            else if (ch == q)
            {
                // When both quote kinds are present, single quotes are used with each ' escaped.
                sb.Append('\\').Append(ch);
            }
            else if (ch == '\n')
            {
                sb.Append("\\n");
            }
            else if (ch == '\r')
            {
                sb.Append("\\r");
            }
            else if (ch == '\t')
            {
                sb.Append("\\t");
            }
            else
            {
                sb.Append(ch);
            }
        }

        sb.Append(q);
        return sb.ToString();
    }

    /// <summary>
    /// Static fields initialize in text order, so this array must stay above Punct, which sorts it.
    /// OrderByDescending is stable, so equal lengths keep this order.
    /// </summary>
    private static readonly string[] PunctSource = new[]
    {
        "<<", ">>", "==", "!=", "<=", ">=", "&&", "||", "<<=", ">>=", "&&sp", "++", "--", "+=", "-=", "*=", "/=", "|=", "&=", "^=",
        "(", ")", "[", "]", "{", "}", ",", ";", ":", "@", ".",
        "+", "-", "*", "/", "%", "&", "|", "^", "~", "!", "<", ">", "=",
    };

    // Plain punct order (longest first).
    private static readonly string[] Punct = PunctSource.OrderByDescending(s => s.Length).ToArray();

    // Typed operator spelling, longest first.
    private static readonly string[] Spellings = TypedSpelling.Keys.OrderByDescending(s => s.Length).ToArray();

    // -- lexer ----------------------------------------------------

    private static readonly Regex IdentRe = new (@"\G[A-Za-z_][A-Za-z_0-9]*");
    private static readonly Regex HexRe = new (@"\G0[xX][0-9a-fA-F]+");
    private static readonly Regex BinRe = new (@"\G0[bB][01]+");
    /// <summary>
    /// A float needs a dot; the exponent is optional and may carry a sign.
    /// </summary>
    private static readonly Regex FloatRe = new (@"\G(?:\d+\.\d*|\.\d+)(?:[eE][-+]?\d+)?");
    private static readonly Regex IntRe = new (@"\G\d+");

    /// <summary>
    /// Must stay below the four regexes; placed above them, the tuples would capture nulls during
    /// type initialization.
    /// </summary>
    private static readonly (Regex Re, string Kind)[] NumberPatterns = new[]
    {
        (HexRe, "int"), (BinRe, "int"), (FloatRe, "float"), (IntRe, "int"),
    };

    // -- parser / emitter -----------------------------------------

    /// <summary>Whole words of the type keywords (<c>vector</c> <c>int</c> <c>trigger</c> …).</summary>
    public static readonly HashSet<string> TypeWords = new (SourceTypes.KeyList());

    /// <summary>
    /// Same pattern as UnnamedTypeRe, with the digits captured.
    /// </summary>
    private static readonly Regex UnnamedTypeCaptureRe = new (@"\A(?:type(\d+))\z");

    /// <summary>Bare statement keywords.</summary>
    public static readonly HashSet<string> PlainWords = new () { "return", "stop", "returntrack", "break", "continue" };

    /// <summary>Declaration modifier words.</summary>
    public static readonly HashSet<string> Modifiers = new () { "save", "saveal", "reinit", "private", "optim", "const" };

    /// <summary>Loop keywords.</summary>
    public static readonly Dictionary<string, string> LoopWords = new () { ["while"] = "while", ["meta"] = "meta", ["during"] = "during" };

    /// <summary>Whole-word form <c>typeNNN</c>.</summary>
    public static readonly Regex UnnamedTypeRe = new (@"\A(?:type\d+)\z");

    /// <summary>A local/global name that is the offset itself: <c>local_NNNN</c>, <c>g_NNNN</c>, and the optional-type <c>local_&lt;word&gt;_NNNN</c> (a single lowercase word).</summary>
    public static readonly Regex OffsetNameRe = new (@"\A(?:(g|local)_(?:([a-z]+)_)?([0-9A-Fa-f]+))\z");

    /// <summary>A local's offset-derived name, <c>local_NNNN</c> or <c>local_&lt;word&gt;_NNNN</c>; group 1 is the hexadecimal offset.</summary>
    public static readonly Regex LocalAtRe = new (@"\A(?:local_(?:[a-z]+_)?([0-9A-Fa-f]+))\z");

    /// <summary>Reference token leading: <c>0xHEX</c>, optionally <c>&lt;0xHEX&gt;</c> / <c>&lt;unresolved:0xHEX&gt;</c>, ended by <c>&gt;</c>, <c>_</c> or the end of the text.</summary>
    public static readonly Regex ReferenceRe = new (@"\A(?:(?:<(?:unresolved:)?)?0[xX]([0-9A-Fa-f]{1,8})(?:>|_|$))");
}
