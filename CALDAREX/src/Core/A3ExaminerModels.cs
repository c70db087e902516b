/*
 * Immutable records for per-file scan progress and for the final result, which lists detected
 * datasets and diagnostics.
 */
namespace CALDAREX.Core;

public sealed record A3ExaminerProgress(int ProcessedFiles, int CandidateFiles, string CurrentFile);

public sealed record A3ExaminerResult(
    IReadOnlyList<A3DetectedDataset> Datasets,
    int CandidateFiles,
    int FilesRead,
    IReadOnlyList<string> Diagnostics);
