namespace TeldeLin.Compiler;

using System.Globalization;
using TeldeLin.Core;
using TeldeLin.VarCompiler;

/// <summary>
/// One .fct file to its function image, with its names resolved against the model's variable
/// table and the key table.
/// </summary>
public static class Sources
{
    /// <summary>The directory holding the models' .var files, each named by the model's key.</summary>
    public static string? VarDir { get; set; } = Environment.GetEnvironmentVariable("IRISENG_AI_VARS");

    /// <summary>A table of behaviour keys: <c>key;name[.fct];...</c>, one a line.</summary>
    public static string? KeyTablePath { get; set; } = Environment.GetEnvironmentVariable("IRISENG_AI_KEYS");

    // Each table is read once per process and path, so a batch reads it once for all its files.
    private static readonly Dictionary<(string Dir, int Model), VarFile> VarTables = new();
    private static readonly Dictionary<string, KeyTable> KeyTables = new();

    /// <summary>The key table: each name's keys in file order, and every key it lists.</summary>
    private sealed record KeyTable(Dictionary<string, List<int>> ByName, HashSet<int> All);

    /// <summary>Compile <paramref name="source"/> and write its image to <paramref name="dest"/>.</summary>
    public static (int Nodes, byte[] Blob) Build(string source, string dest, int? model, Dictionary<int, int> refs)
    {
        var keys = LoadKeyTable();
        var fn = Fct.ParseFunction(Cp1252.ReadFileText(source), Path.GetFileNameWithoutExtension(source),
            Hooks(model, refs, keys));
        var nodes = Comp.CompileFunction(fn);
        // A label after the last node points one past it, which is this closing node.
        nodes.Add(new NodeTriple(Tables.Categories["CATEG_ENDTREE"], 0, 0));
        var blob = Image(fn, nodes);
        File.WriteAllBytes(dest, blob);
        return (nodes.Count, blob);
    }

    private static ParseHooks Hooks(int? model, Dictionary<int, int> refs, KeyTable keys)
    {
        var hooks = new ParseHooks
        {
            NameCandidates = name => keys.ByName.TryGetValue(name, out var k) ? k : [],
            UltraVar = (key, name) => refs.TryGetValue(key, out int used)
                && ModelTable(used, keys).Variables.LastOrDefault(v => v.Name == name) is { } v
                    ? ((int)v.Offset, (int)v.TypeId)
                    : null,
            KeyType = (key, _) => keys.All.Contains(key) ? Tables.Types["TYPE_FUNCTIONREF"]
                : refs.ContainsKey(key) ? Tables.Types["TYPE_GAMEOBJECT"]
                : key == model || refs.ContainsValue(key) ? Tables.Types["TYPE_MODEL"]
                : null,
        };
        if (model == null)
            return hooks;

        var own = ModelTable(model.Value, keys);
        hooks.GlobalsByName = new Dictionary<string, Slot>();
        foreach (var v in own.Variables.Where(v => v.Name.Length > 0))
            hooks.GlobalsByName[v.Name] = new Slot(v.Name, v.TypeName, (int)v.Offset, true,
                v.Sizes.Select(d => (int)d).ToArray());
        // A separator shares its offset with the declaration after it, so it is passed over.
        GlobalVar? At(int offset, bool global) => global
            ? own.Variables.FirstOrDefault(v => v.Offset == offset && (v.Flags & VarFileFormat.VF_SEP) == 0)
            : null;
        hooks.TypeAt = (offset, global) => At(offset, global)?.TypeName!;
        hooks.DefaultObject = (offset, global) =>
            At(offset, global) is { Init: long key } v && v.TypeId == Tables.Types["TYPE_GAMEOBJECT"] ? (int)key : null;
        return hooks;
    }

    /// <summary>The variable table of a model: the .var file in VarDir named by its key.</summary>
    private static VarFile ModelTable(int model, KeyTable keys)
    {
        if (string.IsNullOrEmpty(VarDir))
            throw new InvalidOperationException(
                $"model 0x{model:X8} needs the directory of .var files (--vars or IRISENG_AI_VARS)");
        string dir = Path.GetFullPath(VarDir);
        if (VarTables.TryGetValue((dir, model), out var table))
            return table;
        string? path = Directory.EnumerateFiles(dir, "*.*")
            .FirstOrDefault(p => Path.GetExtension(p).Equals(".var", StringComparison.OrdinalIgnoreCase)
                                 && HexKey(Path.GetFileNameWithoutExtension(p)) == model);
        if (path == null)
            throw new InvalidOperationException($"no variable table for model 0x{model:X8} in {VarDir}");
        // A model's track lines name behaviours, which the key table resolves.
        Func<string, object> resolve = name => keys.ByName.TryGetValue(name, out var k)
            ? k.Select(x => (object)(long)(uint)x).ToList()
            : null!;
        table = VarParse.Parse(Cp1252.ReadFileText(path), Path.GetFileNameWithoutExtension(path), resolve);
        VarTables[(dir, model)] = table;
        return table;
    }

    /// <summary>Behaviour keys by name, from the file at KeyTablePath; empty when none is set.</summary>
    private static KeyTable LoadKeyTable()
    {
        if (string.IsNullOrEmpty(KeyTablePath))
            return new KeyTable([], []);
        string path = Path.GetFullPath(KeyTablePath);
        if (KeyTables.TryGetValue(path, out var table))
            return table;
        table = new KeyTable([], []);
        foreach (string line in File.ReadAllLines(path))
        {
            // Split as a batch plan is, so a plan serves as a key table.
            string[] fields = line.Split(';');
            if (fields.Length < 2)
                continue;
            int key = HexKey(fields[0]) ?? throw new InvalidOperationException(
                $"{path}: '{fields[0].Trim()}' is not a hex key");
            string name = fields[1].Trim();
            if (name.EndsWith(".fct", StringComparison.OrdinalIgnoreCase))
                name = name[..^4];
            if (!table.ByName.TryGetValue(name, out var list))
                table.ByName[name] = list = new List<int>();
            if (!list.Contains(key))
                list.Add(key);
            table.All.Add(key);
        }
        KeyTables[path] = table;
        return table;
    }

    /// <summary>A key in hex, with or without 0x; null when the text is none.</summary>
    private static int? HexKey(string text)
    {
        string s = text.Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            s = s[2..];
        return uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v) ? (int)v : null;
    }

    /// <summary>
    /// The image Binfmt.ParseFunction reads: frame size, the node block, then the debug block,
    /// the string pool and the locals, each behind its byte length.
    /// </summary>
    private static byte[] Image(Function fn, List<NodeTriple> nodes)
    {
        var image = new MemoryStream();
        var w = new BinaryWriter(image);
        w.Write(fn.StackSize);
        w.Write(nodes.Count * Binfmt.NodeSize);
        foreach (var n in nodes)
            Quad(w, new DebugQuad(n.CType, n.LParam, n.WParam, 0));
        // The tree carries no source lines, so every debug quad says 'no line'.
        w.Write(nodes.Count * Binfmt.NodeSize);
        foreach (var n in nodes)
            Quad(w, new DebugQuad(n.CType, -1, n.WParam, 0));
        w.Write(fn.Strings.Length);
        w.Write(fn.Strings);
        var locals = fn.Locals.OfType<Slot>()
            .Select(s => new LocalEntry(s.Offset, Fct.TypeId(s.TypeName), s.Name)).ToList();
        w.Write(locals.Count * Binfmt.LocalSize);
        foreach (var local in locals)
        {
            w.Write(local.Offset);
            w.Write(local.TypeId);
            // The name is NUL-padded to its 30 bytes, then two zero bytes close the record.
            byte[] name = new byte[Binfmt.LocalSize - 8];
            byte[] text = Cp1252.GetBytesReplace(local.Name ?? "");
            Array.Copy(text, name, Math.Min(text.Length, Binfmt.MaxLenVar));
            w.Write(name);
        }
        w.Flush();
        return image.ToArray();
    }

    private static void Quad(BinaryWriter w, DebugQuad q)
    {
        w.Write(q.LParam);
        w.Write((ushort)q.WParam);
        w.Write((byte)q.Flags);
        w.Write((byte)q.CType);
    }
}
