/*
 * Positional records that carry a viewer's summary metadata, its account lookup entries and the
 * filters of a query, holding data only.
 */
namespace CALDAREX.Viewer;

public sealed record ViewerMetadata(
    string CompanyName,
    string CompanyCode,
    int Exercise,
    int AccountDigits,
    DateTime GeneratedAt,
    int Accounts,
    int Entries,
    int Movements,
    int UnbalancedEntries,
    int MonetaryDifferenceEntries,
    int IncompleteEntries,
    string SourceDirectory);

public sealed record AccountLookupItem(
    long AccountId,
    string Code,
    string Description,
    decimal InitialDebit,
    decimal InitialCredit,
    decimal InitialBalance)
{
    /// <summary>
    /// Joins Code and Description with two spaces, and ToString returns the same text; for example,
    /// Code "4300" and Description "Cash" give "4300  Cash".
    /// </summary>
    public string Display => Code + "  " + Description;
    public override string ToString() => Display;
}

/// <summary>
/// When a caller omits them, IncompleteOnly defaults to false and Limit defaults to 5000.
/// </summary>
public sealed record ViewerQuery(
    string? AccountText,
    string? AccountName,
    string? MovementText,
    DateTime? From,
    DateTime? To,
    bool UnbalancedOnly,
    bool IncompleteOnly = false,
    int Limit = 5000);
