/*
 * Immutable positional record that holds database and backup paths, a generation time and counts,
 * compared by value.
 */
namespace CALDAREX.Viewer;

public sealed record DataUpdateResult(
    string DatabasePath,
    string BackupPath,
    DateTime GeneratedAt,
    int AccountCount,
    int EntryCount,
    int MovementCount,
    int UnbalancedEntryCount);
