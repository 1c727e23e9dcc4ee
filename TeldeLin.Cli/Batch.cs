/*
 * Runs the batch command: it parses options, compiles every .var file in one directory into .ova
 * tables, then compiles each behaviour listed in a plan file into an .ofc, optionally checking
 * each result's SHA-256 against the plan. Run drives both stages. CompileVar and CompileFunc turn
 * per-file failures of known kinds into FAIL notes instead of stopping, so one bad file only
 * raises a failure count. Note is the single message sink: plain text to the console, stamped
 * lines to the main log, and only FAIL lines to the fail log. Exit 2 means bad usage, 1 means
 * something failed or nothing was selected, and 0 a clean run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TeldeLin.Cli;

/// <summary>
/// The variable-table and script compilers over a whole game in one process.
///
/// A plan row is <c>key;fct;sha256;extra</c>. With <c>--verify</c>, the hash is
/// checked against what was built.
/// </summary>
internal static class Batch
{
    /// <summary>
    /// One parsed plan line; Model and Refs go unchanged to the compiler for that behaviour, and an
    /// empty Sha256 means there is no hash to check.
    /// </summary>
    private readonly struct PlanRow
    {
        public readonly string Key;
        public readonly string SourceFile;
        public readonly string Sha256;
        public readonly int? Model;
        public readonly Dictionary<int, int> Refs;

        public PlanRow(string key, string sourceFile, string sha256, int? model, Dictionary<int, int> refs)
        {
            Key = key; SourceFile = sourceFile; Sha256 = sha256; Model = model; Refs = refs;
        }
    }

    /// <summary>
    /// The stage order is fixed: shared source settings, logs, variable tables, behaviours, built
    /// list, summary. The plan and func directories are checked only after the variable stage, so a
    /// run lacking --plan still compiles every table first.
    /// </summary>
    public static int Run(string[] args)
    {
        string? vars = null, keys = null, varOut = null, fctDir = null, ofcOut = null,
                plan = null, logPath = null, failLog = null, builtList = null;
        bool skipVars = false, verify = false;
        // Progress is printed every 100 items unless --progress gives another count.
        int every = 100;

        // Starts at 1 because args[0] is the word batch itself.
        for (var i = 1; i < args.Length; i++)
        {
            var a = args[i];
            if (a == "--skip-vars") { skipVars = true; continue; }
            if (a == "--verify") { verify = true; continue; }
            // Every option except the two flags takes a value, so any option left last fails here
            // with exit 2, even an unknown one, before the switch could report it as unknown.
            if (i + 1 >= args.Length) { Console.Error.WriteLine("irisEngAiCompiler: {0} needs a value", a); return 2; }
            switch (a)
            {
                case "--vars":       vars = args[++i]; break;
                case "--keys":       keys = args[++i]; break;
                case "--var-out":    varOut = args[++i]; break;
                case "--fct-dir":    fctDir = args[++i]; break;
                case "--ofc-out":    ofcOut = args[++i]; break;
                case "--plan":       plan = args[++i]; break;
                case "--log":        logPath = args[++i]; break;
                case "--fail-log":   failLog = args[++i]; break;
                case "--built-list": builtList = args[++i]; break;
                case "--progress":
                    // Non-numbers, zero and negatives are rejected; a zero would make the modulo
                    // in Progress divide by zero.
                    if (!int.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out every) || every < 1)
                    { Console.Error.WriteLine("irisEngAiCompiler: --progress wants a count >= 1"); return 2; }
                    break;
                default: Console.Error.WriteLine("irisEngAiCompiler: unknown batch option '{0}'", a); return 2;
            }
        }

        // Empty values leave the existing Sources settings untouched; both are assigned before
        // either stage runs.
        if (!string.IsNullOrEmpty(vars)) TeldeLin.Compiler.Sources.VarDir = vars!;
        if (!string.IsNullOrEmpty(keys)) TeldeLin.Compiler.Sources.KeyTablePath = keys!;

        // The main log opens before the try, so a failure opening it escapes with nothing yet to
        // close.
        var log = OpenAppend(logPath);
        StreamWriter? fail = null;
        try
        {
            // Opened inside the try, so the main log is closed when the fail log cannot be opened.
            fail = OpenAppend(failLog);
            int varsBuilt = 0, varsFailed = 0, funcsBuilt = 0, funcsFailed = 0, mismatches = 0;
            var built = new List<string>();

            if (!skipVars)
            {
                if (string.IsNullOrEmpty(vars) || string.IsNullOrEmpty(varOut))
                {
                    Console.Error.WriteLine("irisEngAiCompiler: batch vars need --vars and --var-out (or --skip-vars)");
                    return 2;
                }
                Directory.CreateDirectory(varOut!);
                // Only the top directory is searched; sorting ignoring case fixes the processing
                // order regardless of what order the file system returns.
                var files = Directory.GetFiles(vars!, "*.var");
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                Note(log, fail, Console.Out, string.Format("compiling {0} variable tables", files.Length));
                for (var n = 0; n < files.Length; n++)
                {
                    var src = files[n];
                    // A file named 0x1A2B3C4D.var is written as 1A2B3C4D.ova; other names keep
                    // their stem as is.
                    var key = Strip0x(Path.GetFileNameWithoutExtension(src));
                    var dst = Path.Combine(varOut!, key + ".ova");
                    if (CompileVar(src, dst, key, log, fail)) varsBuilt++; else varsFailed++;
                    // force makes the last item always print: 250 files at --progress 100 print at
                    // 100, 200 and 250.
                    Progress("vars", n + 1, files.Length, varsFailed, every, force: n + 1 == files.Length);
                }
            }
            else
            {
                Note(log, fail, Console.Out, "only the named keys, so the variable tables are left alone");
            }

            if (string.IsNullOrEmpty(plan))
            {
                Console.Error.WriteLine("irisEngAiCompiler: batch needs --plan");
                return 2;
            }
            if (string.IsNullOrEmpty(fctDir) || string.IsNullOrEmpty(ofcOut))
            {
                Console.Error.WriteLine("irisEngAiCompiler: batch funcs need --fct-dir and --ofc-out");
                return 2;
            }
            Directory.CreateDirectory(ofcOut!);
            // A malformed hex key in the plan makes Key throw InvalidOperationException here,
            // outside any per-file catch, so the whole batch stops; the finally still closes both
            // logs.
            var rows = ReadPlan(plan!);
            if (rows.Count == 0)
            {
                Console.Error.WriteLine("irisEngAiCompiler: no behaviours selected");
                return 1;
            }
            Note(log, fail, Console.Out, rows.Count == 1 ? "compiling 1 behaviour" : string.Format("compiling {0} behaviours", rows.Count));

            for (var n = 0; n < rows.Count; n++)
            {
                var row = rows[n];
                var src = Path.Combine(fctDir!, row.SourceFile);
                var dst = Path.Combine(ofcOut!, row.Key + ".ofc");
                // nodes is not used here; blob holds the compiled bytes and serves only the hash
                // check.
                if (!CompileFunc(src, dst, row, log, fail, out var nodes, out var blob))
                {
                    funcsFailed++;
                }
                else
                {
                    funcsBuilt++;
                    built.Add(row.Key);
                    // A mismatch leaves the output in place and counted as built, but still makes
                    // the run exit 1.
                    if (verify && blob != null && !HashMatches(blob, row.Sha256))
                    {
                        mismatches++;
                        var note = string.Format("HASH {0} want={1}", row.Key, row.Sha256);
                        Console.WriteLine("  " + note);
                        Note(log, fail, null, "FAIL " + note);
                    }
                }
                Progress("func", n + 1, rows.Count, funcsFailed, every, force: n + 1 == rows.Count);
            }

            // The list holds every key that compiled, including any with a hash mismatch, one per
            // line in UTF-8 without a byte-order mark.
            if (!string.IsNullOrEmpty(builtList))
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(builtList!));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir!);
                File.WriteAllLines(builtList!, built, new UTF8Encoding(false));
            }

            Note(log, fail, Console.Out, string.Format(
                "batch summary: vars {0} built, {1} failed; behaviours {2} built, {3} failed; hash mismatches {4}",
                varsBuilt, varsFailed, funcsBuilt, funcsFailed, mismatches));

            return varsFailed == 0 && funcsFailed == 0 && mismatches == 0 ? 0 : 1;
        }
        finally
        {
            log?.Dispose();
            fail?.Dispose();
        }
    }

    /// <summary>
    /// One behaviour per line: <c>key;fct;sha256;extra</c>, where the extra is
    /// <c>--model &lt;key&gt;</c> and any number of <c>--ref &lt;key&gt;=&lt;model&gt;</c>.
    /// </summary>
    private static List<PlanRow> ReadPlan(string path)
    {
        var rows = new List<PlanRow>();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.TrimEnd('\r');
            // Blank lines and lines with fewer than two fields are skipped silently; a missing
            // hash field becomes an empty string, which HashMatches treats as a match.
            if (line.Length == 0) continue;
            var fields = line.Split(';');
            if (fields.Length < 2) continue;

            // The extra field is the fourth and fields after it are ignored. Example:
            // 0x0000000A;a.fct;;--model 20 gives key text 0x0000000A, source a.fct, no hash and
            // model 0x20. The key text is kept as written, so its prefix stays in the .ofc name.
            ParseFuncOptions(fields.Length >= 4 ? fields[3] : "", out var model, out var refs);
            rows.Add(new PlanRow(
                fields[0].Trim(),
                fields[1].Trim(),
                fields.Length >= 3 ? fields[2].Trim() : "",
                model,
                refs));
        }
        return rows;
    }

    /// <summary>
    /// Splits on any whitespace; unknown tokens and a trailing --model or --ref with no value are
    /// skipped. A later --model replaces an earlier one, a repeated --ref key keeps the last model,
    /// pairs without an '=' after at least one character are dropped, and bad hex throws from Key.
    /// </summary>
    private static void ParseFuncOptions(string extra, out int? model, out Dictionary<int, int> refs)
    {
        model = null;
        refs = new Dictionary<int, int>();
        var tokens = extra.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < tokens.Length; i++)
        {
            if (tokens[i] == "--model" && i + 1 < tokens.Length)
            {
                model = Key(tokens[++i]);
                continue;
            }
            if (tokens[i] == "--ref" && i + 1 < tokens.Length)
            {
                var pair = tokens[++i];
                var eq = pair.IndexOf('=');
                if (eq > 0) refs[Key(pair.Substring(0, eq))] = Key(pair.Substring(eq + 1));
            }
        }
    }

    // ---------------------------------------------------------------- one file

    /// <summary>The var compiler, on a file that may fail.</summary>
    private static bool CompileVar(string src, string dst, string key, StreamWriter? log, StreamWriter? fail)
    {
        try
        {
            // The source is read as Windows-1252 text, and the file stem is passed to the parser
            // alongside it.
            var file = TeldeLin.VarCompiler.VarParse.Parse(TeldeLin.Core.Cp1252.ReadFileText(src), Path.GetFileNameWithoutExtension(src));
            var blob = TeldeLin.VarCompiler.OvaFmt.Write(file);
            // The output directory is created per file, so dst may sit in a folder that does not
            // exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dst))!);
            File.WriteAllBytes(dst, blob);
            // OK lines go to the main log only, not to the console or the fail log.
            Note(log, null, null, string.Format("OK VAR {0} {1} variable(s), {2} bytes", key, file.Variables.Count, blob.Length));
            return true;
        }
        catch (System.Exception ex) when (IsCompileFailure(ex))
        {
            ReportFail("VAR", key, ex.Message, log, fail);
            return false;
        }
    }

    /// <summary>The behaviour compiler, on a file that may fail, seated under the
    /// plan's model and references.</summary>
    private static bool CompileFunc(string src, string dst, PlanRow row, StreamWriter? log, StreamWriter? fail,
                                    out int nodes, out byte[]? blob)
    {
        nodes = 0;
        blob = null;
        try
        {
            (nodes, blob) = TeldeLin.Compiler.Sources.Build(src, dst, row.Model, row.Refs);
            Note(log, null, null, string.Format("OK FUNC {0} {1} node(s), {2} bytes", row.Key, nodes, blob.Length));
            return true;
        }
        catch (System.Exception ex) when (IsCompileFailure(ex))
        {
            ReportFail("FUNC", row.Key, ex.Message, log, fail);
            return false;
        }
    }

    /// <summary>
    /// These are the same seven exception kinds Program.Main turns into exit 1, so a file in a
    /// batch fails on the same errors as a single command.
    /// </summary>
    private static bool IsCompileFailure(System.Exception ex) =>
        ex is TeldeLin.VarCompiler.VarParseError
           || ex is TeldeLin.Compiler.FctParseError
           || ex is TeldeLin.Compiler.CompileError
           || ex is TeldeLin.Core.ParseError
           || ex is IOException
           || ex is System.UnauthorizedAccessException
           || ex is System.InvalidOperationException;

    private static void ReportFail(string kind, string key, string message, StreamWriter? log, StreamWriter? fail)
    {
        // The full message goes to stderr and the logs; stdout gets only the key and kind, which
        // keeps progress output short.
        var line = string.Format("FAIL {0} {1}: {2}", kind, key, message);
        Console.WriteLine("  FAILED " + key + "  (" + kind + ")");
        Console.Error.WriteLine("irisEngAiCompiler: " + line);
        Note(log, fail, null, line);
    }

    // ------------------------------------------------------------------ output

    private static void Progress(string stage, int n, int total, int failed, int every, bool force = false)
    {
        // An empty run prints nothing, which also keeps the percent below from dividing by zero.
        if (total <= 0) return;
        if (!force && n != total && (n % every) != 0) return;
        // Integer division rounds down: 1 of 3 shows 33%.
        var percent = n * 100 / total;
        Console.WriteLine("  {0}/{1}  ({2}%)  {3} failed  [{4}]", n, total, percent, failed, stage);
    }

    private static void Note(StreamWriter? log, StreamWriter? fail, TextWriter? also, string line)
    {
        // Local time; the console copy carries no stamp.
        var stamped = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}", System.DateTime.Now, line);
        if (also != null) also.WriteLine(line);
        if (log != null)
        {
            log.WriteLine(stamped);
            log.Flush();
        }
        // Only lines starting with FAIL reach the fail log, which is why failure notes are built
        // with that prefix.
        if (fail != null && line.StartsWith("FAIL", System.StringComparison.Ordinal))
        {
            fail.WriteLine(stamped);
            fail.Flush();
        }
    }

    private static StreamWriter? OpenAppend(string? path)
    {
        // No path means no writer; Note skips null writers.
        if (string.IsNullOrEmpty(path)) return null;
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Append keeps lines from earlier runs, and FileShare.Read lets another process read the
        // log while the batch writes.
        var stream = new FileStream(path!, FileMode.Append, FileAccess.Write, FileShare.Read);
        return new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
    }

    private static bool HashMatches(byte[] blob, string want)
    {
        // An empty wanted hash counts as a match, so rows without a hash never raise a mismatch.
        if (string.IsNullOrEmpty(want)) return true;
        // The digest is 64 hex characters; spaces around the plan value are trimmed and case is
        // ignored.
        return string.Equals(System.Convert.ToHexString(SHA256.HashData(blob)).ToLowerInvariant(),
                             want.Trim(), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Needs more than two characters, so a bare 0x is returned unchanged.
    /// </summary>
    private static string Strip0x(string name) =>
        name.Length > 2 && name[0] == '0' && (name[1] == 'x' || name[1] == 'X') ? name.Substring(2) : name;

    /// <summary>
    /// Same parse as Program.Key: an optional 0x, then hex read as an unsigned 32-bit value; an
    /// empty string, a bare 0x, non-hex text or a value too large for 32 bits throws
    /// InvalidOperationException.
    /// </summary>
    private static int Key(string text)
    {
        var s = text.Trim();
        if (s.Length > 1 && s[0] == '0' && (s[1] == 'x' || s[1] == 'X')) s = s.Substring(2);
        if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            throw new System.InvalidOperationException(string.Format("'{0}' is not a hex key", text));
        return (int)value;
    }
}
