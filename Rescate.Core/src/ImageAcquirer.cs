using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Rescate.Core;

/// <summary>Copia una USB en usb.img, bloque a bloque y sin reintentos, con su mapa usb.img.map.json.</summary>
public sealed class ImageAcquirer
{
    const int BlockSize = 1024 * 1024;

    /// <summary>
    /// Written to a temporary file and then moved over the target, so a reader never sees half a file.
    /// </summary>
    public static async Task AtomicJson<T>(string path, T value)
    {
        await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(value, RecoveryEngine.Json));
        File.Move(path + ".tmp", path, true);
    }

    public async Task<AcquisitionMap> Create(IReadOnlySource source, string folder, bool resume, IProgress<AcquisitionProgress>? progress, CancellationToken token)
    {
        if (resume && !source.CanResume) throw new IOException("Este origen no permite reanudar la copia.");
        string imagePath = Path.Combine(folder, "usb.img"), mapPath = imagePath + ".map.json";
        // CreateNew never overwrites an existing image.
        await using var image = new FileStream(imagePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, BlockSize, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var ranges = new List<AcquisitionRange>(); var buffer = new byte[BlockSize];
        var clock = Stopwatch.StartNew(); var saved = TimeSpan.Zero;
        long offset = 0; int slow = 0;
        AcquisitionMap Map(string status, long failed = 0) => new(source.Identity, source.Length, DateTime.UtcNow, status, false, offset, failed,
            source.Length - offset - failed, null, null, null, null, null, ranges);
        await AtomicJson(mapPath, Map("En curso"));
        while (offset < source.Length)
        {
            int length = (int)Math.Min(BlockSize, source.Length - offset);
            var block = Stopwatch.StartNew();
            try
            {
                token.ThrowIfCancellationRequested();
                if (await source.Read(offset, buffer.AsMemory(0, length), token) != length) throw new IOException($"Lectura incompleta en el byte {offset:N0}. Copia detenida; no se reintentó.");
            }
            catch (Exception error)
            {
                // The first failure ends the copy: a read error marks its block unreadable, a
                // cancellation marks nothing, and the rest stays pending.
                var cancelled = token.IsCancellationRequested; long failed = cancelled ? 0 : length;
                if (failed > 0) ranges.Add(new(offset, failed, "Ilegible", block.Elapsed.TotalMilliseconds));
                if (offset + failed < source.Length) ranges.Add(new(offset + failed, source.Length - offset - failed, "Pendiente", null));
                image.Flush(true);
                var stopped = Map("Incompleta", failed) with { Error = cancelled ? "La copia se canceló; el resto de la memoria queda pendiente." : error.Message,
                    ErrorStage = cancelled ? "Cancelación" : "Lectura", ErrorOffset = offset, ErrorCode = error.HResult };
                await AtomicJson(mapPath, stopped);
                return stopped;
            }
            block.Stop();
            // Writes take no token: a block that was read is always stored before stopping.
            await image.WriteAsync(buffer.AsMemory(0, length), CancellationToken.None);
            hash.AppendData(buffer, 0, length);
            ranges.Add(new(offset, length, "Leído", block.Elapsed.TotalMilliseconds));
            offset += length;
            if (block.Elapsed > TimeSpan.FromSeconds(2)) slow++;
            var remaining = TimeSpan.FromTicks((long)(clock.Elapsed.Ticks * ((double)(source.Length - offset) / offset)));
            progress?.Report(new(offset, source.Length, clock.Elapsed, (int)(offset * 100 / source.Length), remaining, 0, 0, slow, offset, 0, "copia"));
            // The map is saved now and then, every five seconds, so an interrupted copy still shows how far it got.
            if (clock.Elapsed - saved > TimeSpan.FromSeconds(5)) { saved = clock.Elapsed; await AtomicJson(mapPath, Map("En curso")); }
        }
        image.Flush(true);
        var done = Map("Completa") with { Complete = true, ImageSha256 = Convert.ToHexString(hash.GetHashAndReset()) };
        await AtomicJson(mapPath, done);
        return done;
    }
}
