/*
 * Records carrying scan progress messages and count totals comparing Rescate's files with another
 * set of files.
 */
namespace Rescate.Core;

/// <summary>
/// Percent may be omitted, leaving it null.
/// </summary>
public sealed record ScanProgress(string Message, int? Percent = null);

public sealed record ComparisonSummary(
    long RescateFiles,
    long OtherFiles,
    long RescateUnique,
    long OtherUnique,
    long CommonUnique,
    long RescateOnlyUnique,
    long OtherOnlyUnique,
    long RescateDuplicates,
    long OtherDuplicates,
    string Note);
