/*
 * Precedence levels for expression parsing, rising from logical or at 1 to atoms at 11.
 */
namespace TeldeLin.Core
{
    /// <summary>Precedence-climbing floors.</summary>
    public static class Ir
    {
        public const int P_OR = 1, P_AND = 2, P_BITOR = 3, P_BITAND = 4, P_CMP = 5, P_SHIFT = 6;
        public const int P_ADD = 7, P_MUL = 8, P_UNARY = 9, P_POSTFIX = 10, P_ATOM = 11;
    }
}
