/*
 * Holds one posted accounting line and derives its entry order, reference line and a debit/credit
 * split of Amount from its fields.
 */
namespace CALDAREX.Core;

public sealed record A3Movement(
    DateTime Date,
    long EntryReference,
    int LineNumber,
    string Account,
    string Description,
    string Document,
    char DebitOrCredit,
    decimal Amount,
    string Counterpart,
    char EntryType,
    char SourceApplication,
    bool Reconciled,
    string SourceFile)
{
    public string StoredAccount { get; init; } = Account.PadRight(12, '0');
    public byte LineType { get; init; }
    public int ConceptCode { get; init; }
    public byte PhysicalMarker { get; init; }
    public int PhysicalRecordNumber { get; init; }
    public int ActualEntryNumber { get; init; }
    /// <summary>
    /// EntryReference packs entry and line: 1234502300 gives order 12345 and ReferenceLine (2300 /
    /// 100) 23; a positive ActualEntryNumber takes precedence over the packed order.
    /// </summary>
    public long EntryOrder
        => ActualEntryNumber > 0 ? ActualEntryNumber : EntryReference / 100_000;
    public int ReferenceLine => (int)((EntryReference % 100_000) / 100);
    public decimal Debit => DebitOrCredit == 'D' ? Amount : 0m;
    public decimal Credit => DebitOrCredit == 'H' ? Amount : 0m;
}
