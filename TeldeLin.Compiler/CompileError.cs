namespace TeldeLin.Compiler;

/// <summary>
/// Source the compiler cannot lower to node triples.
/// </summary>
public sealed class CompileError(string message) : Exception(message);
