namespace TeldeLin.Core;

/// <summary>Source signature of a function, by id.</summary>
public sealed record FunctionDef(int Id, string Src, string Ret, string[] Params);

/// <summary>Source signature of a field, by id.</summary>
public sealed record FieldDef(int Id, string Src, string Ret);
