/*
 * Immutable record holding two required strings and four optional strings.
 */
namespace Rescate.Desktop;

/// <summary>
/// Omitted optional values default to null; equality compares all six values.
/// </summary>
internal sealed record LocalSettings(
    string ResultsFolder,
    string AcquisitionFolder,
    string? LatestSessionFile = null,
    string? LatestReviewFolder = null,
    string? LatestPreviewCatalog = null,
    string? PythonExecutable = null);
