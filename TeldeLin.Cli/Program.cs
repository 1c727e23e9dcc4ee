/*
 * Entry point of the command-line compiler. With no arguments or a help flag it prints the usage
 * text; otherwise it dispatches on the first argument to compile one variable table, one
 * behaviour, or a whole batch. Failures of the known compiler and file-system exception kinds are
 * caught in one place and become a message on stderr with exit 1, while wrong usage returns 2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TeldeLin.Compiler;
using TeldeLin.Core;
using TeldeLin.VarCompiler;

namespace TeldeLin.Cli;

/// <summary>
/// The command-line face of the AI compilers.
/// </summary>
public static class Program
{
    /// <summary>
    /// Printed on stdout for help and on stderr after a usage error.
    /// </summary>
    private const string Usage =
        "irisEngAiCompiler -- the AI script and variable compilers\n" +
        "\n" +
        "  irisEngAiCompiler var  <in.var> <out.ova>\n" +
        "  irisEngAiCompiler func <in.fct> <out.ofc> [options]\n" +
        "  irisEngAiCompiler batch [options]\n" +
        "\n" +
        "options for func:\n" +
        "  --model <key>        the model whose variable table this\n" +
        "                       behaviour's own names resolve against\n" +
        "  --ref <key>=<model>  an object this behaviour reaches names\n" +
        "                       through, and the model it uses; repeatable\n" +
        "  --vars <dir>         the directory holding the .var sources\n" +
        "                       (IRISENG_AI_VARS)\n" +
        "  --keys <file>        a table whose first column lists the\n" +
        "                       behaviour keys (IRISENG_AI_KEYS)\n" +
        "\n" +
        "batch compiles many files in one process (the fast path):\n" +
        "  --vars <dir> --var-out <dir> --fct-dir <dir> --ofc-out <dir>\n" +
        "  --plan <behaviours.txt> --keys <file>\n" +
        "  --skip-vars --verify --log <file> --fail-log <file>\n" +
        "  --built-list <file> --progress <n>\n" +
        "\n" +
        "A key is eight hex digits, with or without a 0x prefix.\n";

    public static int Main(string[] args)
    {
        if (args.Length == 0 || args[0] == "-h" || args[0] == "--help")
        {
            Console.Write(Usage);
            // A bare call is a usage error (2); asking for help succeeds (0).
            return args.Length == 0 ? 2 : 0;
        }

        try
        {
            switch (args[0])
            {
                case "var":
                    return Var(args);
                case "func":
                    return Func(args);
                case "batch":
                    return Batch.Run(args);
                default:
                    Console.Error.WriteLine("irisEngAiCompiler: unknown command '{0}'", args[0]);
                    Console.Error.Write(Usage);
                    return 2;
            }
        }
        catch (VarParseError ex) { return Failed(ex.Message); }
        catch (FctParseError ex) { return Failed(ex.Message); }
        catch (CompileError ex) { return Failed(ex.Message); }
        catch (ParseError ex) { return Failed(ex.Message); }
        catch (System.IO.IOException ex) { return Failed(ex.Message); }
        catch (System.UnauthorizedAccessException ex) { return Failed(ex.Message); }
        catch (System.InvalidOperationException ex) { return Failed(ex.Message); }
    }

    private static int Failed(string message)
    {
        Console.Error.WriteLine("irisEngAiCompiler: {0}", message);
        return 1;
    }

    /// <summary>irisEngAiCompiler var &lt;in.var&gt; &lt;out.ova&gt;</summary>
    private static int Var(string[] args)
    {
        // Exactly the command word, the input and the output; extra arguments are rejected rather
        // than ignored.
        if (args.Length != 3) { Console.Error.Write(Usage); return 2; }

        var source = args[1];
        // Decoded as Windows-1252; the file stem is passed to the parser along with the text.
        var text = Cp1252.ReadFileText(source);
        var file = VarParse.Parse(text, Path.GetFileNameWithoutExtension(source));
        var ova = OvaFmt.Write(file);

        // The summary prints only after the file is written, so a write error leaves no success
        // line.
        WriteOut(args[2], ova);
        Console.WriteLine("{0}: {1} variable(s), {2} bytes", args[2], file.Variables.Count, ova.Length);
        return 0;
    }

    /// <summary>irisEngAiCompiler func &lt;in.fct&gt; &lt;out.ofc&gt; [options]</summary>
    private static int Func(string[] args)
    {
        if (args.Length < 3) { Console.Error.Write(Usage); return 2; }

        var source = args[1];
        var dest = args[2];

        int? model = null;
        var refs = new Dictionary<int, int>();
        // Options follow the two paths. Each option needs a following argument, and the when
        // guards send one left dangling to the default branch, where it is reported as unknown.
        for (var i = 3; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--model" when i + 1 < args.Length:
                    model = Key(args[++i]);
                    break;
                case "--vars" when i + 1 < args.Length:
                    // Sources settings are assigned as they are read, before Build runs.
                    Sources.VarDir = args[++i];
                    break;
                case "--keys" when i + 1 < args.Length:
                    Sources.KeyTablePath = args[++i];
                    break;
                case "--ref" when i + 1 < args.Length:
                    var pair = args[++i];
                    var at = pair.IndexOf('=');
                    // A missing '=' or one at the start gives exit 2, whereas the batch plan
                    // silently drops such a pair.
                    if (at <= 0) { Console.Error.WriteLine("irisEngAiCompiler: --ref wants <key>=<model>, not '{0}'", pair); return 2; }
                    // Example: --ref 0x10=20 maps key 0x10 to model 0x20; repeating a key keeps
                    // the last model.
                    refs[Key(pair.Substring(0, at))] = Key(pair.Substring(at + 1));
                    break;
                default:
                    Console.Error.WriteLine("irisEngAiCompiler: unknown option '{0}'", args[i]);
                    Console.Error.Write(Usage);
                    return 2;
            }
        }

        // The destination directory is created here because Build is handed the path rather than
        // bytes to write.
        var outDir = Path.GetDirectoryName(Path.GetFullPath(dest));
        if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir!);

        var (nodes, blob) = Sources.Build(source, dest, model, refs);
        Console.WriteLine("{0}: {1} node(s), {2} bytes", dest, nodes, blob.Length);
        return 0;
    }

    /// <summary>Writes an output file, creating its directory if there is none yet.</summary>
    private static void WriteOut(string path, byte[] blob)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir!);
        File.WriteAllBytes(path, blob);
    }

    /// <summary>Reads a key as hex, with or without a 0x.</summary>
    private static int Key(string text)
    {
        var s = text.Trim();
        // Requires a length above 1, so a bare 0x becomes empty and fails the parse below, as does
        // text beyond 32 bits.
        if (s.Length > 1 && s[0] == '0' && (s[1] == 'x' || s[1] == 'X')) s = s.Substring(2);
        if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            throw new System.InvalidOperationException(string.Format("'{0}' is not a hex key", text));
        return (int)value;
    }
}
