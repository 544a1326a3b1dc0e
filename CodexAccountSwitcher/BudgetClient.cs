/*
 * Text helper of the budget client: the comparable form of a name or title, so two texts that
 * differ only in surrounding spaces or letter case compare equal with an ordinal comparison.
 */
namespace CodexAccountSwitcher {
    internal static class BudgetClient {
        internal static string NormalizeComparable(string value) { return value.Trim().ToUpperInvariant(); }
    }
}
