namespace CALDAREX.AccessWriter;

/// <summary>
/// One journal line of the request, named like the desktop program's A3AnnualLine so the JSON
/// reads back without mapping.
/// </summary>
internal sealed class LineRow
{
    public required int LineNumber { get; init; }
    public required string Account { get; init; }
    public required string Description { get; init; }
    public required string Document { get; init; }
    public required decimal Debit { get; init; }
    public required decimal Credit { get; init; }
}
