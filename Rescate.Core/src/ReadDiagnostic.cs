/*
 * Reads a source from start to end in order, hashing every byte with SHA-256 and timing each
 * chunk, so the caller learns whether the whole length can be read. The first read that fails or
 * returns zero bytes stops the loop and records its offset and message. A finished run returns the
 * hex hash, while a stopped run returns a marker string and a recommendation to go to the
 * read-only image.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace Rescate.Core;

public sealed record ReadDiagnosticResult(string Identity, long TotalBytes, long ReadBytes, bool Complete, string Status, string Recommendation, string Sha256, long? ErrorOffset, string? Error, double Seconds, int SlowBlocks, DateTime DateUtc);

public static class ReadDiagnostic
{
    public static async Task<ReadDiagnosticResult> Run(IReadOnlySource source, IProgress<AcquisitionProgress>? progress, CancellationToken token)
    {
        var buffer = new byte[1024 * 1024];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var sw = Stopwatch.StartNew();
        var estimated = TimeSpan.Zero;
        long offset = 0; int slow = 0; string status = "COMPLETO"; string recommendation = "imagem_horario_seguro"; string? error = null; long? errorOffset = null;
        while (offset < source.Length)
        {
            token.ThrowIfCancellationRequested();
            int toRead = (int)Math.Min(buffer.Length, source.Length - offset);
            var iteration = Stopwatch.StartNew();
            try
            {
                // Read errors become a result, but an OperationCanceledException only does so when
                // this token was not cancelled, so a caller's own cancellation still propagates.
                int count = await source.Read(offset, buffer.AsMemory(0, toRead), token);
                if (count == 0) { status = "ERRO_DE_LEITURA"; recommendation = "ir_para_imagem_read_only"; error = "EOF antes do tamanho informado."; errorOffset = offset; break; }
                hash.AppendData(buffer, 0, count); offset += count;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException || ex is OperationCanceledException && !token.IsCancellationRequested)
            {
                status = "ERRO_DE_LEITURA"; recommendation = "ir_para_imagem_read_only"; error = ex.Message; errorOffset = offset; break;
            }
            iteration.Stop();
            if (iteration.Elapsed > TimeSpan.FromSeconds(1)) slow++;
            // Set once from the first chunk: 0.02 s for a 1 MiB read of a 4096 MiB source gives
            // 0.02 × 4096 ≈ 82 s.
            if (estimated == TimeSpan.Zero) estimated = TimeSpan.FromTicks(iteration.Elapsed.Ticks * Math.Max(1, source.Length / toRead));
            // Max(1, Length) prevents division by zero, and the percent is clamped to 100.
            progress?.Report(new AcquisitionProgress(offset, source.Length, sw.Elapsed, (int)Math.Min(100, offset * 100 / Math.Max(1, source.Length)), estimated - sw.Elapsed, 0, 0, 0, offset, 0, "diagnostico somente leitura"));
        }
        sw.Stop();
        var complete = offset == source.Length;
        // The hash is exposed only when every byte was read.
        return new ReadDiagnosticResult(source.Identity, source.Length, offset, complete, status, complete ? recommendation : "ir_para_imagem_read_only", complete ? Convert.ToHexString(hash.GetHashAndReset()) : "INCOMPLETO", errorOffset, error, sw.Elapsed.TotalSeconds, slow, DateTime.UtcNow);
    }
}
