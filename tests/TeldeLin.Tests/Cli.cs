using TeldeLin.Compiler;
using TeldeLin.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TeldeLin.Tests;

/// <summary>Runs the program as a user does, in a folder of its own, and reads what it says.</summary>
public sealed class Cli : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("teldelin").FullName;
    public string Out = "", Err = "";

    public string Path(string name) => System.IO.Path.Combine(Dir, name);

    public string Write(string name, string text)
    {
        var path = Path(name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public int Run(params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        // Each run starts as a new process would, with neither setting in its environment.
        Sources.VarDir = Sources.KeyTablePath = null;
        try { return TeldeLin.Cli.Program.Main(args); }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
            (Out, Err) = (o.ToString(), e.ToString());
        }
    }

    /// <summary>Compiles a body with no model or key table and reads the image back.</summary>
    public Script Func(string source)
    {
        Assert.Equal(0, Run("func", Write("f.fct", source), Path("f.ofc")));
        return Binfmt.ParseFunction(File.ReadAllBytes(Path("f.ofc")));
    }

    public static string Keyword(Node n) =>
        n.CType == Tables.Categories["CATEG_KEYWORD"] ? Tables.Keywords.First(k => k.Value == n.WParam).Key : n.CategName;

    public void Dispose() => Directory.Delete(Dir, true);
}
