/*
 * Reads the commented text form of a variable file into a VarFile, one line at a time, and
 * separately checks an override file against its model. Parse splits each line into code and
 * trailing comment with SplitComment and gathers that line's '= 0xKEY' notes with KeysIn.
 * Comment-only lines are then read as overrides, declaration-order or instance-function notes, and
 * code lines as track assignments, separators or declarations. Each declaration sits at a running
 * address, which an 'at' note can reset and which then moves past the variable. Initial values go
 * through Value or EnumOf, which turn references into keys by way of Lookup and the caller's
 * resolver, and after the last line a declaration order note, if any, rearranges the variables.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TeldeLin.Core;

namespace TeldeLin.VarCompiler
{
    /* Reads the commented text form of a global variable file back into a
       VarFile.

       One declaration per line. Notes in the trailing comment carry what the
       declaration itself cannot: the address, the count, the sizes, the
       flags, the chosen constant, the help text and the keys of references.
       "function trackN = ..." lines carry the initial functions, and
       '[n] "ref"' comment lines the instance functions. */
    public static class VarParse
    {
        /// <summary>
        /// Prefix shared by the note patterns: a note counts only at the start of the comment or
        /// right after a semicolon, so 'count 3' after a plain space, inside help text, is not
        /// taken as a note.
        /// </summary>
        private const string Note = @"(?:^|;\s*)";

        /// <summary>
        /// Modifier words map to flag bits, OR-ed together in Parse, so their order and repeats
        /// make no difference, and 'saveal' sets the save bit as well. Every word the mods group of
        /// RxDecl accepts has an entry here, so the lookup in Parse cannot miss.
        /// </summary>
        private static readonly Dictionary<string, int> Modifiers = new Dictionary<string, int>
        {
            { "save", VarFileFormat.VF_SAVE },
            { "saveal", VarFileFormat.VF_SAVE | VarFileFormat.VF_SAVEAL },
            { "reinit", VarFileFormat.VF_REINIT },
            { "private", VarFileFormat.VF_PRIVATE },
            { "optim", 256 },
        };

        // "save int level = 0;" and so on.
        private static readonly Regex RxDecl = new Regex(
            @"^(?<mods>(?:(?:save|saveal|reinit|private|optim)\s+)*)(?<type>[A-Za-z_][A-Za-z_0-9]*)\s+(?<name>[A-Za-z_][A-Za-z_0-9]*)(?<dims>(?:\s*\[\s*\d+\s*\])*)\s*(?:=\s*(?<init>.*?))?\s*;\s*$");

        /// <summary>
        /// The quoted text runs to the last quote on the line, so it may itself hold quotes.
        /// </summary>
        private static readonly Regex RxSep = new Regex(@"^separator\s+""(?<text>.*)""\s*$");

        // "function track0 = "stSCP.Track";"
        private static readonly Regex RxTrack = new Regex(
            @"^function\s+track(?<n>\d+)\s*=\s*""(?<ref>[^""]*)""\s*;\s*$");

        /// <summary>
        /// Pulls each bracketed size out of the dims group of RxDecl, in source order.
        /// </summary>
        private static readonly Regex RxDim = new Regex(@"\[\s*(\d+)\s*\]");

        // 'name = 0xKEY' notes, each pinning the key of a reference:
        // 'iAlly = 0x204c; sub_2154 = 0x2224'.
        private static readonly Regex RxKeyNote = new Regex(
            @"(?:^|[;:])\s*([^;:=]+?)\s*=\s*0[xX]([0-9A-Fa-f]{1,8})\b");

        /// <summary>
        /// Each note pattern below is searched for across the whole comment: 'flags' takes up to
        /// four hex digits, 'sizes' a comma list of signed integers with no spaces, 'init'
        /// everything up to the next semicolon, and 'cst' and 'help' a quoted string in which a
        /// backslash escapes the next character.
        /// </summary>
        private static readonly Regex RxFlagsNote = new Regex(Note + @"flags 0[xX]([0-9A-Fa-f]{1,4})\b");
        private static readonly Regex RxAtNote = new Regex(Note + @"at 0[xX]([0-9A-Fa-f]{1,8})\b");
        private static readonly Regex RxSizesNote = new Regex(Note + @"sizes (-?\d+(?:,-?\d+)*)");
        private static readonly Regex RxCountNote = new Regex(Note + @"count (-?\d+)");
        private static readonly Regex RxInitNote = new Regex(Note + @"init ([^;]+)");
        private static readonly Regex RxCstNote = new Regex(Note + @"cst ""((?:[^""\\]|\\.)*)""");
        private static readonly Regex RxHelpNote = new Regex(Note + @"help ""((?:[^""\\]|\\.)*)""");
        private static readonly Regex RxUnnamedNote = new Regex(Note + @"unnamed\b");
        /// <summary>
        /// Unlike RxUnnamedNote, which is only used to cut the note out of the help text, this
        /// matches the word anywhere in the comment, so any 'unnamed' in it leaves the variable's
        /// name empty.
        /// </summary>
        private static readonly Regex RxUnnamed = new Regex(@"\bunnamed\b");

        // '[12] "text.ClrFade"'.
        private static readonly Regex RxInstance = new Regex(
            @"^\[(?<n>\d+)\]\s+""(?<ref>[^""]*)""(?<rest>.*)$");

        /// <summary>
        /// A reference written as '&lt;0xKEY&gt;' or '&lt;unresolved:0xKEY&gt;' carries its key
        /// directly and skips both the key notes and the resolver.
        /// </summary>
        private static readonly Regex RxHexKey = new Regex(@"^<(?:unresolved:)?0[xX]([0-9A-Fa-f]{1,8})>$");

        // "overrides model 0xbcc296a0"
        private static readonly Regex RxOverrides = new Regex(
            @"^overrides model 0[xX]([0-9A-Fa-f]{1,8})\b");

        // "declaration order: 3 1 4 2": gives each declaration, in turn, its
        // place in the file.
        private static readonly Regex RxDeclOrder = new Regex(@"^declaration order:((?:\s+\d+)+)\s*$");

        /// <summary>
        /// Fallback type syntax: 'type12' gives type id 12, read from the digits after the four
        /// letters.
        /// </summary>
        private static readonly Regex RxTypeN = new Regex(@"type\d+");
        /// <summary>
        /// Number forms, tried by Number in this order, each against the whole token; a float needs
        /// a point, so '1e5' matches none of them.
        /// </summary>
        private static readonly Regex RxHex = new Regex(@"0[xX][0-9A-Fa-f]+");
        private static readonly Regex RxBin = new Regex(@"0[bB][01]+");
        private static readonly Regex RxFloat = new Regex(@"\d+\.\d*(?:[eE][-+]?\d+)?|\.\d+(?:[eE][-+]?\d+)?");
        private static readonly Regex RxDec = new Regex(@"\d+");

        // cvector(...), raw(0x...), text(...). The body runs to the last
        // close bracket, across lines if need be.
        private static readonly Regex RxCvector = new Regex(@"cvector\s*\((.*)\)", RegexOptions.Singleline);
        /// <summary>
        /// The hex body may be empty; an odd digit count is rejected later by FromHex.
        /// </summary>
        private static readonly Regex RxRaw = new Regex(@"raw\s*\(\s*0[xX]([0-9A-Fa-f]*)\s*\)", RegexOptions.Singleline);
        /// <summary>
        /// Holds up to two integers; Value pads a missing one with 0.
        /// </summary>
        private static readonly Regex RxTextValue = new Regex(@"text\s*\((.*)\)", RegexOptions.Singleline);
        /// <summary>
        /// One enum pair: a quoted text, its escapes kept for Unescape, then an optional signed
        /// integer or decimal number with an optional exponent.
        /// </summary>
        private static readonly Regex RxEnumPair = new Regex(
            @"""((?:[^""\\]|\\.)*)""\s*(-?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)?");

        /// <summary>
        /// Maps a type id back to its source name for the float and bool conversions in Value.
        /// </summary>
        private static readonly Dictionary<long, string> TypeNameById = BuildTypeNameById();

        private static Dictionary<long, string> BuildTypeNameById()
        {
            Dictionary<long, string> m = new Dictionary<long, string>(Tables.Types.Count);
            foreach (KeyValuePair<string, int> kv in Tables.Types)
            {
                // If two names share an id, the one enumerated last wins.
                m[kv.Value] = kv.Key;
            }
            return m;
        }

        // ---- small helpers -----------------------------------------------------

        /// <summary>Turns "\n" back into a newline, "\r" into a carriage
        /// return, and '\X' for any other X back into X.</summary>
        private static string Unescape(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A backslash at the very end has nothing to escape and is kept as it is;
                // otherwise the pair is consumed through the extra i++ below.
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[i + 1];
                    sb.Append(n == 'n' ? '\n' : (n == '\\' ? '\\' : (n == 'r' ? '\r' : n)));
                    i++;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits 'code // comment', leaving a '//' inside a string alone.
        /// </summary>
        private static (string code, string comment) SplitComment(string line)
        {
            // Double quotes toggle a string state and are copied into the code part; the first
            // '//' outside a string ends the code, and both halves come back stripped. A line with
            // no comment gives an empty comment.
            StringBuilder code = new StringBuilder(line.Length);
            bool inString = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    inString = !inString;
                }
                else if (!inString && i + 1 < line.Length && line[i] == '/' && line[i + 1] == '/')
                {
                    return (Prim.Strip(code.ToString()), Prim.Strip(line.Substring(i + 2)));
                }
                code.Append(c);
            }
            return (Prim.Strip(code.ToString()), "");
        }

        /// <summary>
        /// Collects every 'name = 0xKEY' note in one comment into a map; the name is the trimmed
        /// text after the start, a ';' or a ':'. A name given twice keeps its last key, and Parse
        /// calls this afresh for each line, so keys never carry over to another line.
        /// </summary>
        private static Dictionary<string, long> KeysIn(string comment)
        {
            Dictionary<string, long> keys = new Dictionary<string, long>();
            foreach (Match m in RxKeyNote.Matches(comment))
            {
                keys[m.Groups[1].Value] = Prim.ParseInt(m.Groups[2].Value, 16);
            }
            return keys;
        }

        /// <summary>
        /// Splits on commas that are not inside brackets or a string; so
        /// 'ENUM_VectorZERO, ENUM_VectorZERO' comes apart, and
        /// 'cvector(3, atan(2, 1))' stays whole.
        /// </summary>
        private static List<string> SplitTop(string text)
        {
            List<string> parts = new List<string>();
            StringBuilder current = new StringBuilder();
            // Round and square brackets share one depth count, and commas split only at depth zero
            // outside strings. An empty part between two commas is kept but a trailing empty one
            // is not: '1,,2' gives three parts, '1,2,' two, and empty text none.
            int depth = 0;
            bool inString = false;
            foreach (char c in text)
            {
                if (c == '"') inString = !inString;
                if (!inString)
                {
                    if (c == '(' || c == '[') depth += 1;
                    else if (c == ')' || c == ']') depth -= 1;
                    else if (c == ',' && depth == 0)
                    {
                        parts.Add(Prim.Strip(current.ToString()));
                        current.Clear();
                        continue;
                    }
                }
                current.Append(c);
            }
            if (Prim.Strip(current.ToString()).Length > 0)
            {
                parts.Add(Prim.Strip(current.ToString()));
            }
            return parts;
        }

        /// <summary>
        /// Returns a long for hex, binary and decimal text, a double for a float, and null for
        /// anything else. A leading minus, spaces after it allowed, is taken off first and applied
        /// at the end.
        /// </summary>
        private static object Number(string text)
        {
            string t = Prim.Strip(text);
            bool negative = t.StartsWith("-", StringComparison.Ordinal);
            if (negative)
            {
                t = Prim.Strip(t.Substring(1));
            }
            if (Prim.FullMatch(RxHex, t) != null)
            {
                long v = Prim.ParseInt(t, 16);
                if (negative) return Prim.Neg(v);
                // Hex above the signed 32-bit range wraps: 0xFFFFFFFF gives -1 and 0x80000000
                // gives -2147483648. With a minus sign the raw value is negated instead, so
                // '-0xFFFFFFFF' gives -4294967295.
                return v > 2147483647 ? Prim.Sub(v, 4294967296L) : v;
            }
            if (Prim.FullMatch(RxBin, t) != null)
            {
                long v = Prim.ParseInt(t.Substring(2), 2);
                return negative ? Prim.Neg(v) : v;
            }
            if (Prim.FullMatch(RxFloat, t) != null)
            {
                double v = Prim.ParseDouble(t);
                return negative ? -v : v;
            }
            if (Prim.FullMatch(RxDec, t) != null)
            {
                long v = Prim.ParseInt(t, 10);
                return negative ? Prim.Neg(v) : v;
            }
            return null;
        }

        /// <summary>
        /// The library address of a reference: from a '= 0x...' note first (an
        /// exact pin), then by name when a resolver is on hand.
        /// </summary>
        private static long? Lookup(string name, Dictionary<string, long> keys, Func<string, object> resolve)
        {
            // A key note on the line wins over the resolver; with neither, the result is null and
            // the caller decides whether that is an error.
            if (keys.TryGetValue(name, out long k))
            {
                return k;
            }
            if (resolve == null)
            {
                return null;
            }
            // The resolver may return null, a single value, or a non-string sequence of
            // candidates; a string counts as one value, not as a sequence of characters.
            object resolved = resolve(name);
            // Several routines of the same name, with no way down to one: say
            // so, rather than handing back one of them at random.
            if (resolved is System.Collections.IEnumerable many && !(resolved is string))
            {
                List<object> list = new List<object>();
                foreach (object o in many) list.Add(o);
                // Zero candidates fail here just as several do.
                if (list.Count != 1)
                {
                    throw new VarParseError($"reference {Prim.Repr(name)} names {list.Count} members " +
                        $"of the library; say which with a trailing comment, " +
                        $"`// {name} = 0xKEY`");
                }
                return Prim.ToLong(list[0]);
            }
            // Null from the resolver means the name was not found.
            return resolved == null ? null : Prim.ToLong(resolved);
        }

        /// <summary>
        /// Two hex digits make each byte, in order; an empty string gives an empty array. RxRaw has
        /// already limited the text to hex digits.
        /// </summary>
        private static byte[] FromHex(string hex)
        {
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("not a hexadecimal digit in a raw byte string");
            }
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)Prim.ParseInt(hex.Substring(i * 2, 2), 16);
            }
            return data;
        }

        // ---- one initial value: number, cvector(...), raw(...), or a reference --

        /// <summary>
        /// Parses one initial value.
        ///
        /// A reference is a quoted name, or '&lt;0xKEY&gt;' giving the key as-is.
        /// A name's key comes from a note (exact), or from
        /// <paramref name="resolve"/> (by name).
        /// </summary>
        private static object Value(string text, long typeId, Dictionary<string, long> keys,
            Func<string, object> resolve)
        {
            string value = Prim.Strip(text);
            // An unknown type id gets an empty name, so the numeric tail below returns the number
            // in the form the text gave it.
            string typeName = TypeNameById.TryGetValue(typeId, out string n) ? n : "";

            // Forms are tried in this order: cvector, raw, text, the three null names, a quoted
            // reference, and last a plain number.
            Match m = Prim.FullMatch(RxCvector, value);
            if (m != null)
            {
                List<string> parts = SplitTop(m.Groups[1].Value);
                List<object> nums = new List<object>();
                foreach (string p in parts)
                {
                    nums.Add(Prim.Or0(Number(p)));
                }
                // Three zeros pad a short vector, so 'cvector(1, 2)' becomes (1, 2, 0); components
                // past the third are dropped.
                nums.Add(0L);
                nums.Add(0L);
                nums.Add(0L);
                return new VecValue(Prim.ToDouble(nums[0]), Prim.ToDouble(nums[1]), Prim.ToDouble(nums[2]));
            }

            m = Prim.FullMatch(RxRaw, value);
            if (m != null)
            {
                return FromHex(m.Groups[1].Value);
            }

            m = Prim.FullMatch(RxTextValue, value);
            if (m != null)
            {
                List<string> parts = SplitTop(m.Groups[1].Value);
                List<long> xs = new List<long>();
                foreach (string p in parts)
                {
                    xs.Add(Prim.ToLong(Prim.Or0(Number(p))));
                }
                while (xs.Count < 2)
                {
                    xs.Add(0L);
                }
                // The first number is masked to unsigned 32 bits and the second kept as it is, so
                // 'text(-1)' gives (4294967295, 0).
                return new TextValue(xs[0] & 4294967295L, xs[1]);
            }

            // These three names stand for an empty reference and all become 0.
            if (value == "nobody" || value == "nofunc" || value == "nonet")
            {
                return 0L;
            }

            if (value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal))
            {
                // The guard covers a lone quote, which both starts and ends the text and so gives
                // an empty name.
                string refName = value.Length >= 2 ? value.Substring(1, value.Length - 2) : "";
                // The name is used as written, without unescaping.
                Match hx = Prim.FullMatch(RxHexKey, refName);
                if (hx != null)
                {
                    return Prim.ParseInt(hx.Groups[1].Value, 16);
                }

                long? named = Lookup(refName, keys, resolve);
                if (named != null)
                {
                    return named.Value;
                }

                // Unlike instance entries in Parse, which fall back to 0, a value reference with
                // no key is an error.
                throw new VarParseError($"reference {Prim.Repr(refName)} has no key; give it one in the " +
                    $"trailing comment, `// {refName} = 0xKEY`");
            }

            object num = Number(value);
            if (num == null)
            {
                throw new VarParseError("not an initial value: " + Prim.Repr(value));
            }
            // Numbers follow the declared type: a float type gets a double, a bool type a truth
            // value, and any other type an integer, a float being converted by Prim.ToLong.
            if (typeName == "TYPE_FLOAT")
            {
                return Prim.ToDouble(num);
            }
            if (typeName == "TYPE_BOOL")
            {
                return Prim.Truth(num);
            }
            if (num is double dbl)
            {
                return Prim.ToLong(dbl);
            }
            return num;
        }

        /// <summary>
        /// Parses an 'enum(...)' value into its text/number pair list. The
        /// first pair's number, when it carries one, is the constant.
        /// </summary>
        private static (string enumText, object constant) EnumOf(string text)
        {
            // The pair list runs from the first '(' to the last ')'; if either is missing, an
            // InvalidOperationException is thrown.
            int open = text.IndexOf('(');
            if (open < 0)
            {
                throw new InvalidOperationException("substring not found");
            }
            int close = text.LastIndexOf(')');
            if (close < 0)
            {
                throw new InvalidOperationException("substring not found");
            }
            int start = open + 1;
            int length = close - start;
            string inside = length > 0 ? text.Substring(open + 1, length) : "";
            List<string> pairs = new List<string>();
            object constant = 0L;
            int count = 0;
            // Each pair adds two lines to the list: its text unescaped, then its number as
            // written, or an empty line if it has none.
            foreach (Match m in RxEnumPair.Matches(inside))
            {
                string txt = m.Groups[1].Value;
                string val = Prim.GroupOrEmpty(m, 2);
                pairs.Add(Unescape(txt));
                pairs.Add(val);
                // Only the first pair sets the constant; if it has no number, the constant stays 0
                // even when later pairs have one.
                if (count == 0 && val.Length > 0)
                {
                    // A point or an exponent marks a double, otherwise a decimal integer: '"Low"
                    // 2.5' gives 2.5, '"Low" -1' gives -1.
                    constant = (val.IndexOf('.') >= 0 || val.IndexOf('e') >= 0 || val.IndexOf('E') >= 0)
                        ? (object)Prim.ParseDouble(val)
                        : Prim.ParseInt(val, 10);
                }
                count += 1;
            }
            // Lines are joined with a trailing newline: enum("Off" 0, "On" 1) gives
            // "Off\n0\nOn\n1\n" with constant 0.
            return (string.Join("\n", pairs) + "\n", constant);
        }

        // ---- whole file --------------------------------------------------------

        /// <summary>
        /// An address in upper-case hex, a negative one with a leading '-'.
        /// </summary>
        private static string HexUpper(long n)
        {
            // -16 gives "-10" and 255 gives "FF".
            return n >= 0 ? n.ToString("X") : "-" + Prim.Neg(n).ToString("X");
        }

        /// <summary>
        /// Checks an override file against its model, as messages: a variable
        /// with no name, one missing from the model, a type that differs, and
        /// more elements than the model holds.
        /// </summary>
        public static List<string> CheckOverrides(VarFile vf, VarFile model)
        {
            // Unnamed model variables cannot be matched and are left out; if two share a name, the
            // later one is kept.
            Dictionary<string, GlobalVar> modelVars = new Dictionary<string, GlobalVar>();
            foreach (GlobalVar d in model.Variables)
            {
                if (d.Name.Length > 0)
                {
                    modelVars[d.Name] = d;
                }
            }
            List<string> problems = new List<string>();
            foreach (GlobalVar v in vf.Variables)
            {
                if (v.Name.Length == 0)
                {
                    problems.Add($"an override at offset 0x{HexUpper(v.Offset)} " +
                        $"has no name, so nothing in the model can " +
                        $"match it");
                    continue;
                }
                if (!modelVars.TryGetValue(v.Name, out GlobalVar m))
                {
                    problems.Add(v.Name + " is not a variable of the model, so the engine would " +
                        "silently ignore this override");
                    continue;
                }
                // Types compare by id; the message shows each side's type name.
                if (m.TypeId != v.TypeId)
                {
                    problems.Add($"{v.Name} is {v.TypeName} here and {m.TypeName} " +
                        $"in the model");
                }
                // A count of zero or less counts as one element on either side, so an override of
                // count 0 against a model of count 1 passes, while 3 against 2 is reported. One
                // variable may yield both a type and a count message.
                if (Math.Max(m.Count, 1L) < Math.Max(v.Count, 1L))
                {
                    problems.Add($"{v.Name} holds {v.Count} element(s) here and {m.Count} in the model");
                }
            }
            return problems;
        }

        /// <param name="resolveName">
        /// Library lookup for references with no '= 0x...' note; null when
        /// none is on hand.
        /// </param>
        public static VarFile Parse(string text, string name = "", Func<string, object> resolveName = null)
        {
            // Starting state: five initial-function slots all 0, the instance block marked
            // present, and the running address at 0. lineNumber counts from 1 and only feeds error
            // messages.
            VarFile vf = new VarFile(name);
            List<int> declOrder = null;
            vf.InitFunctions = new List<long> { 0L, 0L, 0L, 0L, 0L };
            vf.HasInstanceBlock = true;
            long address = 0L;
            int lineNumber = 0;

            foreach (string rawLine in Prim.SplitLines(text))
            {
                lineNumber += 1;
                (string codePart, string comment) = SplitComment(rawLine);
                // Key notes apply only to references on the same line.
                Dictionary<string, long> keys = KeysIn(comment);

                // Comment-only lines, blank ones included, are tried as an overrides note, then a
                // declaration order note, then an instance entry; anything else is skipped without
                // error.
                if (codePart.Length == 0)
                {
                    // A comment of its own, or a list line.
                    Match overridesNote = Prim.MatchAt(RxOverrides, Prim.Strip(comment));
                    if (overridesNote != null)
                    {
                        vf.OverridesModel = Prim.ParseInt(overridesNote.Groups[1].Value, 16);
                        continue;
                    }
                    Match orderNote = Prim.MatchAt(RxDeclOrder, Prim.Strip(comment));
                    if (orderNote != null)
                    {
                        // A later declaration order note replaces an earlier one; whichever is
                        // kept is applied only after the last line.
                        declOrder = new List<int>();
                        foreach (string t in Prim.SplitWhitespace(orderNote.Groups[1].Value))
                        {
                            declOrder.Add((int)Prim.ParseInt(t, 10));
                        }
                        continue;
                    }
                    Match inst = Prim.MatchAt(RxInstance, Prim.Strip(comment));
                    if (inst != null)
                    {
                        string refName = inst.Groups["ref"].Value;
                        Match hx = Prim.FullMatch(RxHexKey, refName);
                        long key;
                        if (hx != null)
                        {
                            key = Prim.ParseInt(hx.Groups[1].Value, 16);
                        }
                        else
                        {
                            // An instance reference with no key is stored as 0 instead of raising
                            // an error.
                            key = Lookup(refName, keys, resolveName) ?? 0L;
                        }
                        long index = Prim.ParseInt(inst.Groups["n"].Value, 10);
                        if (index > int.MaxValue)
                        {
                            throw new OverflowException($"instance function index {index} is too large " +
                                $"to hold a list for");
                        }
                        // The list grows with zeros up to the slot, so a first entry '[3]' leaves
                        // slots 0 to 2 at 0; a repeated index keeps the last key.
                        int slot = (int)index;
                        while (vf.InstanceFunctions.Count <= slot)
                        {
                            vf.InstanceFunctions.Add(0L);
                        }
                        vf.InstanceFunctions[slot] = key;
                        vf.HasInstanceBlock = true;
                    }
                    continue;
                }

                // A declaration, a track pointer, or a separator.
                Match track = Prim.MatchAt(RxTrack, codePart);
                // Code lines are tried as a track assignment, then a separator, then a
                // declaration; anything else is an error.
                if (track != null)
                {
                    string refName = track.Groups["ref"].Value;
                    Match hx = Prim.FullMatch(RxHexKey, refName);
                    long? key = hx != null
                        ? Prim.ParseInt(hx.Groups[1].Value, 16)
                        : Lookup(refName, keys, resolveName);
                    if (key == null)
                    {
                        throw new VarParseError($"track reference {Prim.Repr(refName)} has no key; " +
                            $"give it one in the trailing comment, " +
                            $"`// {refName} = 0xKEY`", lineNumber);
                    }
                    long n = Prim.ParseInt(track.Groups["n"].Value, 10);
                    // Only track0 to track4 fit, since the list of five set up at the start never
                    // grows.
                    if (n >= vf.InitFunctions.Count)
                    {
                        throw new VarParseError($"track{n} is past the 5 " +
                            $"the file holds", lineNumber);
                    }
                    vf.InitFunctions[(int)n] = key.Value;
                    continue;
                }

                Match sep = Prim.MatchAt(RxSep, codePart);
                if (sep != null)
                {
                    // Separators take the id of "int" from the type table, or 33 if the table
                    // lacks it.
                    long sepTypeId = Tables.TypeSrcToId.TryGetValue("int", out int intTypeId) ? intTypeId : 33;
                    // A separator has count 1, no dimensions and the VF_SEP flag, and sits at the
                    // current address without moving it, so the next declaration gets the same
                    // offset; notes in its comment are not read.
                    GlobalVar s = new GlobalVar(address, 1, 0, sepTypeId, VarFileFormat.VF_SEP);
                    s.Name = "";
                    s.HelpText = Unescape(sep.Groups["text"].Value);
                    vf.Variables.Add(s);
                    continue;
                }

                Match decl = Prim.MatchAt(RxDecl, codePart);
                if (decl == null)
                {
                    throw new VarParseError("not a declaration: " + Prim.Repr(codePart), lineNumber);
                }

                int flags = 0;
                foreach (string word in Prim.SplitWhitespace(decl.Groups["mods"].Value))
                {
                    flags = flags | Modifiers[word];
                }

                string typeSrc = decl.Groups["type"].Value;
                long typeId;
                // A known type name is tried first, then the 'typeN' form.
                if (Tables.TypeSrcToId.TryGetValue(typeSrc, out int typeIdInt))
                {
                    typeId = typeIdInt;
                }
                else if (Prim.FullMatch(RxTypeN, typeSrc) != null)
                {
                    typeId = Prim.ParseInt(typeSrc.Substring(4), 10);
                }
                else
                {
                    throw new VarParseError("not a type: " + Prim.Repr(typeSrc), lineNumber);
                }

                List<long> dims = new List<long>();
                foreach (Match d in RxDim.Matches(decl.Groups["dims"].Value))
                {
                    dims.Add(Prim.ParseInt(d.Groups[1].Value, 10));
                }
                // The count is the product of the dimensions, 1 when there are none: 'int a[2][3]'
                // gives 6.
                long total = 1;
                foreach (long v in dims)
                {
                    total = Prim.Mul(total, v);
                }
                // A count note wins over the product of the dimensions.
                Match countMatch = Prim.Search(RxCountNote, comment);
                if (countMatch != null)
                {
                    total = Prim.ParseInt(countMatch.Groups[1].Value, 10);
                }

                Match chosen = Prim.Search(RxCstNote, comment);
                Match sizesNote = Prim.Search(RxSizesNote, comment);
                List<long> sizes;
                // A sizes note replaces only what goes into DimSizes; the dimension count and the
                // total still come from the brackets and the count note, so 'a[20]' with 'sizes
                // 4,5' keeps one dimension and 20 elements.
                if (sizesNote != null)
                {
                    sizes = new List<long>();
                    foreach (string t in sizesNote.Groups[1].Value.Split(','))
                    {
                        sizes.Add(Prim.ParseInt(t, 10));
                    }
                }
                else
                {
                    sizes = new List<long>(dims);
                }

                Match atNote = Prim.Search(RxAtNote, comment);
                if (atNote != null)
                {
                    // An 'at' note moves the running address, and later declarations continue from
                    // there.
                    address = Prim.ParseInt(atNote.Groups[1].Value, 16);
                }

                GlobalVar variable = new GlobalVar(address, total, dims.Count, typeId, flags);
                variable.Name = Prim.Search(RxUnnamed, comment) != null ? "" : decl.Groups["name"].Value;
                variable.DimSizes = sizes;
                // A cst note gives the enum text directly; an enum(...) initializer below
                // overwrites it.
                if (chosen != null)
                {
                    variable.EnumText = Unescape(chosen.Groups[1].Value);
                }

                // The initializer is an enum(...) pair list, a bracketed list, a single value, or
                // absent, in which case Init keeps whatever the GlobalVar constructor set.
                string initText = Prim.Strip(Prim.GroupOrEmpty(decl, "init"));
                if (initText.StartsWith("enum(", StringComparison.Ordinal))
                {
                    (string enumText, object enumConstant) = EnumOf(initText);
                    variable.EnumText = enumText;
                    variable.Flags |= VarFileFormat.VF_ENUM;
                    Match note = Prim.Search(RxInitNote, comment);
                    // An 'init' note, read with the declared type, gives the initial value;
                    // without one it is the first pair's number.
                    variable.Init = note != null ? Value(Prim.Strip(note.Groups[1].Value), typeId, keys, resolveName) : enumConstant;
                }
                else if (initText.StartsWith("(", StringComparison.Ordinal) && initText.EndsWith(")", StringComparison.Ordinal))
                {
                    // Each element goes through Value on its own, and the result stays a list even
                    // with one element, so '(5)' gives a one-element list.
                    List<string> parts = SplitTop(initText.Substring(1, initText.Length - 2));
                    List<object> elements = new List<object>();
                    try
                    {
                        foreach (string p in parts)
                        {
                            elements.Add(Value(p, typeId, keys, resolveName));
                        }
                    }
                    catch (VarParseError err)
                    {
                        // Value knows no line number, so its error is thrown again with the same
                        // message plus the line.
                        throw new VarParseError(err.Message, lineNumber);
                    }
                    variable.Init = elements;
                }
                else if (initText.Length > 0)
                {
                    // 'int a = 5' stores 5, while 'int a[1] = 5' stores [5] because it has a
                    // dimension.
                    object scalar;
                    try
                    {
                        scalar = Value(initText, typeId, keys, resolveName);
                    }
                    catch (VarParseError err)
                    {
                        throw new VarParseError(err.Message, lineNumber);
                    }
                    // A scalar of count one; but an array keeps the list form
                    // an initializer list implies.
                    variable.Init = (total == 1 && dims.Count <= 0) ? scalar : new List<object> { scalar };
                }

                // An enum with no initializer still carries the pair list.
                if (variable.EnumText.Length > 0)
                {
                    // This also sets VF_ENUM when the text came from a cst note alone.
                    variable.Flags |= VarFileFormat.VF_ENUM;
                }

                // Whatever is left of the comment once the known notes are
                // taken out is help text, unless a help note gives it.
                Match flagsMatch = Prim.Search(RxFlagsNote, comment);
                Match help = Prim.Search(RxHelpNote, comment);
                // Each known note is cut out in turn, key notes last, and then spaces and
                // semicolons are trimmed from both ends: 'at 0x10; count 3; Player level' leaves
                // 'Player level'.
                string rest = RxFlagsNote.Replace(comment, "");
                rest = RxAtNote.Replace(rest, "");
                rest = RxSizesNote.Replace(rest, "");
                rest = RxCstNote.Replace(rest, "");
                rest = RxCountNote.Replace(rest, "");
                rest = RxInitNote.Replace(rest, "");
                rest = RxHelpNote.Replace(rest, "");
                rest = RxUnnamedNote.Replace(rest, "");
                rest = Prim.Strip(RxKeyNote.Replace(rest, ""), " ;");
                // A help note wins over the leftover text; either way VF_HELP is set.
                if (help != null)
                {
                    variable.HelpText = Unescape(help.Groups[1].Value);
                    variable.Flags |= VarFileFormat.VF_HELP;
                }
                else if (rest.Length > 0)
                {
                    variable.HelpText = Unescape(rest);
                    variable.Flags |= VarFileFormat.VF_HELP;
                }
                // A flags note replaces the bits rather than adding to what the
                // modifier words already set.
                if (flagsMatch != null)
                {
                    // Since this runs last, it also clears the VF_ENUM and VF_HELP bits set above
                    // unless the note's value includes them.
                    variable.Flags = (int)Prim.ParseInt(flagsMatch.Groups[1].Value, 16);
                }

                vf.Variables.Add(variable);
                // The next address skips 4 bytes per dimension and then the elements, a negative
                // count adding nothing: 'int a[2][3]' at 0x100 with an element width of 4 puts the
                // next variable at 0x100 + 8 + 24 = 0x120.
                address = Prim.Add(Prim.Add(variable.Offset, 4L * dims.Count), Prim.Mul(total > 0 ? total : 0L, VarFileFormat.ElemWidth(typeId)));
            }

            // Entry i of the note is the 1-based place of the i-th variable as read, separators
            // included; the entries must be a permutation of 1 to the variable count, or the whole
            // parse fails.
            if (declOrder != null)
            {
                List<int> sorted = new List<int>(declOrder);
                sorted.Sort();
                bool permutation = sorted.Count == vf.Variables.Count;
                for (int i = 0; permutation && i < sorted.Count; i++)
                {
                    permutation = sorted[i] == i + 1;
                }
                if (!permutation)
                {
                    throw new VarParseError(name + ": the declaration order note lists " + declOrder.Count +
                        " place(s) for " + vf.Variables.Count + " declaration(s), and must " +
                        "be a permutation of them");
                }
                GlobalVar[] arranged = new GlobalVar[vf.Variables.Count];
                for (int i = 0; i < declOrder.Count; i++)
                {
                    // Order '3 1 2' applied to A, B, C puts A third, B first and C second, giving
                    // B, C, A.
                    arranged[declOrder[i] - 1] = vf.Variables[i];
                }
                vf.Variables = new List<GlobalVar>(arranged);
            }
            return vf;
        }
    }
}
