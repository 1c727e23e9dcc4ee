/*
 * Runs the TeldeLin command line through Cli for its var, func and batch commands, and checks exit
 * codes, messages and the bytes written. Going by the assertions, 0 marks success, 1 a failed
 * build and 2 a usage error. Var images are read back field by field with Reader and function
 * images with Binfmt.ParseFunction. The batch test compares its outputs against a reference
 * compiled separately. Game builds a shared fixture of two model variable tables and a key table,
 * which the func tests resolve names against.
 */
using System.Security.Cryptography;
using TeldeLin.Core;

namespace TeldeLin.Tests;

/// <summary>
/// Checks the var command's output image and how it reports errors.
/// </summary>
public class VarTests
{
    [Fact]
    public void VarWritesTheVariableImage()
    {
        using var cli = new Cli();
        // There are three declarations but two reported variables. The function declaration's key
        // still appears after the two initial values.
        var src = cli.Write("m.var", "int life = 100;\nfloat speed = 1.5;\nfunction track0 = \"<0x30000001>\";\n");
        Assert.Equal(0, cli.Run("var", src, cli.Path("out/m.ova")));
        Assert.Contains("2 variable(s)", cli.Out);

        var r = new Reader(File.ReadAllBytes(cli.Path("out/m.ova")));
        // 24 is the byte length of the two variable records that follow, each read as a 4-byte
        // offset plus 8 more bytes.
        Assert.Equal(24, r.I32());
        Assert.Equal(0, r.I32()); // life at 0
        r.Take(8);
        Assert.Equal(4, r.I32()); // speed after it
        r.Take(8);
        // Names sit in 30-byte slots in the pool, so speed starts at byte 30.
        var pool = r.Take(r.I32());
        Assert.Equal("life", Cp1252.GetString(pool, 0, 4));
        Assert.Equal("speed", Cp1252.GetString(pool, 30, 5));
        int info = r.I32(), infoPool = r.I32();
        // The info block and its pool are skipped using their two lengths.
        r.Take(info + infoPool);
        // Eight bytes of initial values hold life's 100 and speed's 1.5 as float bits, and then
        // the key 0x30000001 follows.
        Assert.Equal(8, r.I32());
        Assert.Equal(100, r.I32());
        Assert.Equal(1.5f, BitConverter.Int32BitsToSingle(r.I32()));
        Assert.Equal(0x30000001, r.I32());
    }

    [Fact]
    public void VarReportsTheBadLine()
    {
        using var cli = new Cli();
        Assert.Equal(1, cli.Run("var", cli.Write("m.var", "int a;\nnonsense here\n"), cli.Path("m.ova")));
        Assert.Contains("line 2: not a declaration", cli.Err);
        Assert.Equal(1, cli.Run("var", cli.Path("none.var"), cli.Path("m.ova")));
        Assert.Equal(2, cli.Run("var", cli.Path("m.var")));
    }
}

/// <summary>
/// Checks func images: locals, jumps, switch lowering, and names resolved against models and key
/// tables.
/// </summary>
public class FuncTests
{
    [Fact]
    public void FuncImageReadsBack()
    {
        using var cli = new Cli();
        var s = cli.Func("int i;\nvector v;\nstring s;\ns = \"hello\";\nif (i > 2) {\n    int j;\n    j = 3;\n    i = j;\n} else {\n    i = 4;\n}\n");
        Assert.Contains("bytes", cli.Out);
        // j, declared in the then block, ends at 24 after its offset is given back.
        Assert.Equal(24, s.LocalStackSize);
        Assert.Equal("CATEG_ENDTREE", s.Nodes[^1].CategName);
        // There is exactly one ENDTREE, the closing node that Build appends.
        Assert.Single(s.Nodes, n => n.IsEndtree);
        Assert.Equal(s.Nodes.Count, s.DbgNodes.Count);
        // Every node's line is null, because the image writes -1 into each debug quad.
        Assert.All(s.Nodes, n => Assert.Null(s.LineOf(n.Index)));
        Assert.Equal("hello", s.StringAt(0));
        // Only top-level locals are listed. The vector at 4 takes 12 bytes, so the string lands at
        // 16, and j does not appear.
        Assert.Equal(["0 int i", "4 vector v", "16 string s"], s.Locals.Select(l => $"{l.Offset} {l.TypeName} {l.Name}"));

        // The failing test jumps to the else branch, the then branch's tail past it, onto ENDTREE.
        var test = s.Nodes.Single(n => n.IsKeyword("KEYWORD_JUMPFALSESP"));
        Assert.Equal(4, s.Nodes[test.Target() + 1].LParam);
        Assert.Equal(s.Nodes.Count - 1, s.Nodes.Single(n => n.IsKeyword("KEYWORD_JUMP")).Target());

        // The commas of a braced initialiser stay inside it; a[3] is a 4-byte header and 12 bytes.
        Assert.Equal(["0 int a", "16 int b"], cli.Func("int a[3] = {1, 2, 3}, b;\n").Locals.Select(l => $"{l.Offset} {l.TypeName} {l.Name}"));
    }

    /// <summary>
    /// The second .var name has a 0x prefix and an upper-case extension. The key table has a blank
    /// line, a key without 0x and an extra field. twin names two keys.
    /// </summary>
    private static Cli Game()
    {
        var cli = new Cli();
        // The model's track line names a behaviour that only the key table knows.
        cli.Write("vars/2A000000.var", "int life = 100;\nobject hero = \"<0x2A000001>\";\nfunction track0 = \"walk\";\n");
        cli.Write("vars/0x2b000000.VAR", "int mana;\nint life = 7;\n");
        cli.Write("keys.txt", "0x30000001;walk.fct\n\n30000002;run;x\n30000003;twin\n30000004;twin\n");
        return cli;
    }

    [Fact]
    public void FuncResolvesModelObjectsAndBehaviours()
    {
        using var cli = Game();
        // life reads the model's own global. @hero life reads life in the model that hero's object
        // uses. The key literal names the object directly, and "run" resolves through the key
        // table.
        var src = cli.Write("walk.fct", "int i;\nfunction f;\ni = life;\ni = @hero life;\ni = @\"<0x2A000001>\" mana;\nf = \"run\";\n");
        // --ref maps object 0x2A000001 to model 0x2B000000, whose table has mana at 0 and life at
        // 4.
        Assert.Equal(0, cli.Run("func", src, cli.Path("walk.ofc"), "--model", "2a000000",
            "--ref", "0x2A000001=2B000000", "--vars", cli.Path("vars"), "--keys", cli.Path("keys.txt")));
        var n = Binfmt.ParseFunction(File.ReadAllBytes(cli.Path("walk.ofc"))).Nodes;
        string Op(Node x) => $"{Cli.Keyword(x)} {x.LParam} {x.WParam}";

        int global = Tables.Categories["CATEG_GLOBALVAR"], obj = Tables.Types["TYPE_GAMEOBJECT"], integer = Tables.Types["TYPE_INT"];
        // life, the model's first global, is read at offset 0 as an int.
        Assert.Equal($"CATEG_GLOBALVAR 0 {integer}", Op(n[1]));
        // hero is the model's object at 4; life is at 4 in the model the object uses.
        Assert.Equal([$"CATEG_GLOBALVAR 4 {obj}", "KEYWORD_ULTRA 0 2054", $"CATEG_GLOBALVAR 4 {integer}"], n.Skip(4).Take(3).Select(Op));
        // Naming the object by its key puts a TYPE node carrying the key where the global read of
        // hero stood.
        Assert.Equal([$"CATEG_TYPE {0x2A000001} {obj}", "KEYWORD_ULTRA 0 2054", $"CATEG_GLOBALVAR 0 {integer}"], n.Skip(9).Take(3).Select(Op));
        // run resolves to its single key, typed as a function reference because the key table
        // lists it.
        Assert.Equal($"CATEG_TYPE {0x30000002} {Tables.Types["TYPE_FUNCTIONREF"]}", Op(n[14]));
        // The same node as before, checked by category number instead of by name.
        Assert.Equal(global, n[6].CType);
    }

    /// <summary>
    /// twin has two keys. No --ref is given, so the key 0x2A000009 has no model to place mana in.
    /// nosuch is undeclared on the third source line.
    /// </summary>
    [Theory]
    [InlineData("f = \"twin\";", "names 2 members")]
    [InlineData("i = @\"<0x2A000009>\" mana;", "cannot place 'mana'")]
    [InlineData("i = nosuch;", "line 3: undeclared 'nosuch'")]
    public void FuncReportsWhatItCannotResolve(string line, string said)
    {
        using var cli = Game();
        var src = cli.Write("b.fct", "int i;\nfunction f;\n" + line + "\n");
        Assert.Equal(1, cli.Run("func", src, cli.Path("b.ofc"), "--model", "2A000000",
            "--vars", cli.Path("vars"), "--keys", cli.Path("keys.txt")));
        Assert.Contains(said, cli.Err);
        // A failed build leaves no output file behind.
        Assert.False(File.Exists(cli.Path("b.ofc")));
    }

    [Fact]
    public void FuncNeedsTheModelsTable()
    {
        using var cli = Game();
        var src = cli.Write("a.fct", "int i;\n");
        // A model without --vars fails with 1, and so do a model with no matching .var file and an
        // unparsable model key. A --ref without = and a trailing --model are usage errors that
        // give 2.
        Assert.Equal(1, cli.Run("func", src, cli.Path("a.ofc"), "--model", "2A000000"));
        Assert.Contains("model 0x2A000000 needs the directory", cli.Err);
        Assert.Equal(1, cli.Run("func", src, cli.Path("a.ofc"), "--model", "2C000000", "--vars", cli.Path("vars")));
        Assert.Contains("no variable table for model 0x2C000000", cli.Err);
        Assert.Equal(1, cli.Run("func", src, cli.Path("a.ofc"), "--model", "zz"));
        Assert.Equal(2, cli.Run("func", src, cli.Path("a.ofc"), "--ref", "2A000001"));
        Assert.Equal(2, cli.Run("func", src, cli.Path("a.ofc"), "--model"));
    }

    [Fact]
    public void SwitchJumpsToItsCasesAndDefault()
    {
        using var cli = new Cli();
        // With a default, the switch tests its one case and then jumps unconditionally to the
        // default.
        var n = cli.Func("int i;\nswitch (i) {\ncase 1:\n    i = 2;\n    break;\ndefault:\n    i = 0;\n}\n").Nodes;
        Assert.Equal(["CATEG_LOCALVAR", "CATEG_TYPE", "KEYWORD_EQUAL", "KEYWORD_JUMPTRUESP", "KEYWORD_JUMP"], n.Take(5).Select(Cli.Keyword));
        Assert.Equal(1, n[1].LParam);
        // The node after each jump's target holds the first constant of the code that jump
        // reaches.
        Assert.Equal(2, n[n[3].Target() + 1].LParam);        // case 1: i = 2
        Assert.Equal(0, n[n[4].Target() + 1].LParam);        // default: i = 0
        var brk = n.Where(x => x.IsKeyword("KEYWORD_JUMP")).Last();
        // break jumps to ENDTREE, the last node, since the switch ends the function.
        Assert.Equal(n.Count - 1, brk.Target());
    }

    [Fact]
    public void SwitchWithoutDefaultFallsThroughAndLeaves()
    {
        using var cli = new Cli();
        var n = cli.Func("int i;\nswitch (i) {\ncase 1:\n    i = 2;\ncase 2:\n    i = 3;\n    break;\n}\ni = 9;\n").Nodes;
        var tests = n.Where(x => x.IsKeyword("KEYWORD_JUMPTRUESP")).ToList();
        // The constant each case compares against sits two nodes before its test.
        Assert.Equal([1, 2], tests.Select(t => n[t.Index - 2].LParam));
        Assert.Equal(2, n[tests[0].Target() + 1].LParam);
        Assert.Equal(3, n[tests[1].Target() + 1].LParam);
        // case 1 runs on into case 2: no jump between them.
        Assert.Equal(tests[1].Target(), tests[0].Target() + 3);
        // after is the node just before i = 9's constant. Both the jump at node 8, past the tests,
        // and break's jump land there.
        var after = n.Single(x => x.LParam == 9).Index - 1;
        Assert.Equal(after, n[8].Target());
        Assert.Equal(after, n.Single(x => x.IsKeyword("KEYWORD_JUMP") && x.Index > 8).Target());
    }

    [Fact]
    public void BreakOutsideALoopOrSwitchIsAnError()
    {
        using var cli = new Cli();
        // A break at top level is rejected with exit code 1.
        Assert.Equal(1, cli.Run("func", cli.Write("b.fct", "int i;\nbreak;\n"), cli.Path("b.ofc")));
        Assert.Contains("break outside a loop or switch", cli.Err);
    }
}

/// <summary>
/// Checks the batch command's builds, hash checks, logs and argument checks.
/// </summary>
public class BatchTests
{
    [Fact]
    public void BatchBuildsVerifiesAndLogs()
    {
        using var cli = new Cli();
        cli.Write("vars/2A000000.var", "int life = 100;\n");
        cli.Write("vars/2B000000.var", "int life = \n");
        cli.Write("fct/good.fct", "int i;\ni = life;\n");
        cli.Write("fct/bad.fct", "int i;\ni = nosuch;\n");
        // good.fct is compiled on its own first, so its hash can go into the plan as the expected
        // value.
        Assert.Equal(0, cli.Run("func", cli.Path("fct/good.fct"), cli.Path("good.ofc"), "--model", "2A000000", "--vars", cli.Path("vars")));
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(cli.Path("good.ofc"))));
        // The plan has three lines: a good build with its real hash, a bad source with no hash or
        // model, and the same good source with a wrong hash and a lower-case 0x model. It also
        // serves as the key table.
        var plan = cli.Write("plan.txt", $"30000001;good.fct;{hash};--model 2A000000\n30000002;bad.fct\n30000003;good.fct;00;--model 0x2a000000\n");

        // Any failure makes the exit code 1, even though some items built.
        Assert.Equal(1, cli.Run("batch", "--vars", cli.Path("vars"), "--var-out", cli.Path("ova"),
            "--fct-dir", cli.Path("fct"), "--ofc-out", cli.Path("ofc"), "--plan", plan, "--keys", plan,
            "--verify", "--log", cli.Path("log.txt"), "--fail-log", cli.Path("fail.txt"), "--built-list", cli.Path("built.txt")));
        // The 2B000000 table is cut short, bad.fct names nosuch, and the third line builds but its
        // hash differs.
        Assert.Contains("batch summary: vars 1 built, 1 failed; behaviours 2 built, 1 failed; hash mismatches 1", cli.Out);
        Assert.True(File.Exists(cli.Path("ova/2A000000.ova")));
        Assert.Equal(File.ReadAllBytes(cli.Path("good.ofc")), File.ReadAllBytes(cli.Path("ofc/30000001.ofc")));
        // 30000003 is listed although its hash mismatched, so a mismatch does not keep an item off
        // the built list.
        Assert.Equal(["30000001", "30000003"], File.ReadAllLines(cli.Path("built.txt")));
        var log = File.ReadAllText(cli.Path("log.txt"));
        Assert.Contains("OK FUNC 30000001", log);
        var fail = File.ReadAllLines(cli.Path("fail.txt"));
        // One line per failure, with the var failure first.
        Assert.Equal(3, fail.Length);
        Assert.Contains("FAIL VAR 2B000000", fail[0]);
        Assert.Contains("FAIL FUNC 30000002: line 2: undeclared 'nosuch'", fail[1]);
        Assert.Contains("FAIL HASH 30000003 want=00", fail[2]);
    }

    [Fact]
    public void BatchWantsItsFolders()
    {
        using var cli = new Cli();
        // Without --vars and --var-out, a batch is a usage error unless --skip-vars is given. Even
        // then it needs --fct-dir and --ofc-out, and an empty plan selects nothing, which fails
        // with 1.
        Assert.Equal(2, cli.Run("batch", "--plan", cli.Write("plan.txt", "")));
        Assert.Contains("--vars and --var-out", cli.Err);
        Assert.Equal(2, cli.Run("batch", "--skip-vars", "--plan", cli.Path("plan.txt")));
        Assert.Equal(1, cli.Run("batch", "--skip-vars", "--plan", cli.Path("plan.txt"), "--fct-dir", cli.Dir, "--ofc-out", cli.Path("o")));
        Assert.Contains("no behaviours selected", cli.Err);
        Assert.Equal(2, cli.Run("batch", "--progress", "0"));
    }
}
