using System.Security.Cryptography;
using Rescate.Core;

namespace Rescate.Tests;

/// <summary>An in-memory stick: the device itself can't be had here. A read that covers byte failAt throws.</summary>
sealed class MemorySource(byte[] data, long failAt = long.MaxValue) : IReadOnlySource
{
    public string Identity => "PhysicalDrive9|USB|Marca|Modelo|SERIE|" + data.Length + "|512";
    public long Length => data.Length;
    public int SectorSize => 512;
    public int? PhysicalDiskNumber => 9;
    public bool CanResume => false;
    public ValueTask<int> Read(long offset, Memory<byte> buffer, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Throws when the requested range covers byte failAt, so a whole block fails, not a single
        // byte.
        if (failAt >= offset && failAt < offset + buffer.Length) throw new IOException("Error de E/S del dispositivo.");
        data.AsSpan((int)offset, buffer.Length).CopyTo(buffer.Span);
        return ValueTask.FromResult(buffer.Length);
    }
    public void Dispose() { }
}

public class AcquisitionTests
{
    static readonly byte[] Data = RandomNumberGenerator.GetBytes(5 * 1024 * 512);

    static string NewFolder() => Directory.CreateTempSubdirectory("rescate-").FullName;

    [Fact]
    public void SelectionRefusesAChangedDiskAndAcceptsTheSame()
    {
        var chosen = new UsbDisk(3, "Marca Modelo USB Device", "", "USBSTOR\\1", 16_000_000_000, "", "", false, false, "");
        // A serial number or health status that differs on re-reading is still accepted.
        AcquisitionSelection.Validate(chosen, chosen with { SerialNumber = "X", HealthStatus = "Healthy" });
        // A vanished disk (null) or any change of boot, system, size, unique id or friendly name
        // is refused.
        foreach (var changed in new UsbDisk?[] { null, chosen with { IsBoot = true }, chosen with { IsSystem = true }, chosen with { Size = 8_000_000_000 },
            chosen with { UniqueId = "USBSTOR\\2" }, chosen with { FriendlyName = "Otra USB Device" } })
            Assert.Throws<IOException>(() => AcquisitionSelection.Validate(chosen, changed));
    }

    [Fact]
    public async Task DiagnosticReadsACleanSourceWhole()
    {
        var source = new MemorySource(Data);
        var result = await ReadDiagnostic.Run(source, null, default);
        Assert.Equal((source.Identity, Data.LongLength, true, "COMPLETO", (string?)null), (result.Identity, result.ReadBytes, result.Complete, result.Status, result.Error));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Data)), result.Sha256);
    }

    [Fact]
    public async Task DiagnosticStopsAtTheFailingBlock()
    {
        // Byte 1.5 MiB lies in the second block, so the reported error offset is that block's
        // start, 1 MiB.
        var result = await ReadDiagnostic.Run(new MemorySource(Data, 1536 * 1024), null, default);
        // Once a read fails, the hash field holds "INCOMPLETO" instead of a digest.
        Assert.Equal(("ERRO_DE_LEITURA", 1024 * 1024L, false, "INCOMPLETO"), (result.Status, result.ErrorOffset, result.Complete, result.Sha256));
        Assert.NotNull(result.Error);
    }

    [Fact]
    public async Task CopyGivesTheSourceBytesAndACompleteMap()
    {
        var folder = NewFolder(); var image = Path.Combine(folder, "usb.img");
        var reports = new List<AcquisitionProgress>();
        var map = await new ImageAcquirer().Create(new MemorySource(Data), folder, false, new Progress(reports.Add), default);
        Assert.Equal(Data, await File.ReadAllBytesAsync(image));
        Assert.Equal((true, "Completa", Data.LongLength, 0L, 0L), (map.Complete, map.Status, map.ReadBytes, map.FailedBytes, map.PendingBytes));
        Assert.Equal(await RecoveryEngine.HashFile(image, default), map.ImageSha256);
        Assert.Equal(3, map.Ranges.Count(r => r.ReadMilliseconds.HasValue));
        Assert.Equal(Data.LongLength, reports.Last().Position);
        Safety.CheckAcquisition(image, map.ImageSha256);
        // The first copy already sits in this folder, and a second Create there throws.
        await Assert.ThrowsAsync<IOException>(() => new ImageAcquirer().Create(new MemorySource(Data), folder, false, null, default));
    }

    [Fact]
    public async Task CopyStopsAtTheFirstReadError()
    {
        var folder = NewFolder(); var image = Path.Combine(folder, "usb.img");
        var map = await new ImageAcquirer().Create(new MemorySource(Data, 1536 * 1024), folder, false, null, default);
        // 1 MiB read + 1 MiB failed + 0.5 MiB pending = the 2.5 MiB source.
        Assert.Equal((false, 1024 * 1024L, 1024 * 1024L, 512 * 1024L, 1024 * 1024L, "Lectura", (string?)null),
            (map.Complete, map.ReadBytes, map.FailedBytes, map.PendingBytes, map.ErrorOffset, map.ErrorStage, map.ImageSha256));
        // Nothing after the failing block is attempted; it stays pending.
        Assert.Equal(new[] { "Leído", "Ilegible", "Pendiente" }, map.Ranges.Select(r => r.State));
        // With no image hash, the acquisition check refuses the image.
        Assert.Throws<IOException>(() => Safety.CheckAcquisition(image, map.ImageSha256));
        Assert.Equal("Lectura con errores; copia incompleta", InitialDiagnostic.From(map).Status);
    }

    [Fact]
    public async Task CancelledCopyReturnsTheMapWithEverythingPending()
    {
        var folder = NewFolder();
        // An already-cancelled token still yields a map instead of an exception.
        var map = await new ImageAcquirer().Create(new MemorySource(Data), folder, false, null, new CancellationToken(true));
        Assert.Equal((false, 0L, 0L, Data.LongLength, "Cancelación"), (map.Complete, map.ReadBytes, map.FailedBytes, map.PendingBytes, map.ErrorStage));
        // Ranges is swapped in because record equality compares the list by reference.
        Assert.Equal(map, System.Text.Json.JsonSerializer.Deserialize<AcquisitionMap>(File.ReadAllText(Path.Combine(folder, "usb.img.map.json")), RecoveryEngine.Json)! with { Ranges = map.Ranges });
    }

    sealed class Progress(Action<AcquisitionProgress> report) : IProgress<AcquisitionProgress> { public void Report(AcquisitionProgress value) => report(value); }
}
