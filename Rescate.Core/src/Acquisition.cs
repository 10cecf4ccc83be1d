namespace Rescate.Core;

/// <summary>
/// A device or image that is only read, at any offset, never written.
/// </summary>
public interface IReadOnlySource : IDisposable
{
    string Identity { get; }
    long Length { get; }
    int SectorSize { get; }
    int? PhysicalDiskNumber { get; }
    bool CanResume { get; }
    ValueTask<int> Read(long offset, Memory<byte> buffer, CancellationToken token);
}

public sealed record AcquisitionProgress(long Position, long TotalBytes, TimeSpan Elapsed, int Percent, TimeSpan Remaining,
    long FailedBytes, long SkippedBytes, int SlowBlocks, long ReadBytes, int Retries, string Stage);

/// <summary>
/// ReadMilliseconds stays null for a range that was never timed, such as a pending one.
/// </summary>
public sealed record AcquisitionRange(long Offset, long Length, string State, double? ReadMilliseconds);

/// <summary>
/// The map of a USB copy, saved as usb.img.map.json beside usb.img. ImageSha256 is upper-case hex,
/// set only once every byte has been read.
/// </summary>
public sealed record AcquisitionMap(string SourceIdentity, long Length, DateTime UpdatedUtc, string Status, bool Complete,
    long ReadBytes, long FailedBytes, long PendingBytes, string? ImageSha256, string? Error, string? ErrorStage,
    long? ErrorOffset, int? ErrorCode, List<AcquisitionRange> Ranges);

public static class AcquisitionSelection
{
    /// <summary>
    /// The disk found at read time must still be the one chosen: same size, unique id and name, and
    /// neither boot nor system.
    /// </summary>
    public static void Validate(UsbDisk chosen, UsbDisk? current)
    {
        if (current == null || current.IsBoot || current.IsSystem || current.Size != chosen.Size || current.UniqueId != chosen.UniqueId || current.FriendlyName != chosen.FriendlyName)
            throw new IOException("El dispositivo cambió o es de arranque/sistema. Copia bloqueada.");
    }
}
