/*
 * Records holding a recovery session's image identity, creation time, mode, status, found volumes,
 * found files and warnings, plus each exported file's result.
 */
namespace Rescate.Core;

public sealed record RecoverySession(
    string Version,
    ImageIdentity Image,
    DateTime CreatedUtc,
    string Mode,
    string Status,
    List<VolumeCandidate> Volumes,
    List<FoundFile> Files,
    List<string> Warnings);

public sealed record ExportedFile(
    string Id,
    string OriginalName,
    string OutputName,
    long Bytes,
    string Sha256,
    string State,
    string Method,
    string Error);
