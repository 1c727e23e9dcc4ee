namespace TeldeLin.Compiler;

/// <summary>One declared local: offset, type id and an optional name.</summary>
public readonly struct LocalEntry
{
    public readonly int Offset;
    public readonly int TypeId;
    public readonly string? Name;

    /// <summary>
    /// Name defaults to null, so an unnamed local carries only its offset and type id.
    /// </summary>
    public LocalEntry(int offset, int typeId, string? name = null)
    {
        Offset = offset;
        TypeId = typeId;
        Name = name;
    }
}
