/*
 * Builds a read-only diagnostic report from an acquisition map's recorded results, alongside small
 * records for volume candidates, found files and image identity. From condenses the map's byte
 * counts and per-range read timings into counts and a status, and Summary renders those values as
 * Spanish text.
 */
namespace Rescate.Core;

public sealed record InitialDiagnostic(
    string SourceIdentity, DateTime DateUtc, long TotalBytes, long ReadBytes, long FailedBytes,
    long PendingBytes, bool CopyComplete, int TimedBlocks, int SlowBlocks,
    double? MaximumReadMilliseconds, string Status, string? ErrorStage, string? Error)
{
    public static InitialDiagnostic From(AcquisitionMap map)
    {
        // Only ranges with a recorded read time count as measured; with none, TimedBlocks is 0 and
        // the maximum stays null, which Summary reports as a copy without timings.
        var measured = map.Ranges.Where(r => r.ReadMilliseconds.HasValue).ToArray();
        // Completion takes precedence over failures. An incomplete map with FailedBytes 4096 gets
        // the error status, and with 0 it gets "Prueba incompleta". "Slow" means strictly over
        // 2000 ms.
        return new(map.SourceIdentity, map.UpdatedUtc, map.Length, map.ReadBytes, map.FailedBytes,
            map.PendingBytes, map.Complete, measured.Length, measured.Count(r => r.ReadMilliseconds > 2_000),
            measured.Length == 0 ? null : measured.Max(r => r.ReadMilliseconds),
            map.Complete ? "Lectura y copia completas" : map.FailedBytes > 0 ? "Lectura con errores; copia incompleta" : "Prueba incompleta",
            map.ErrorStage, map.Error);
    }
    /// <summary>
    /// GB uses a decimal 1e9 divisor, so 16,000,000,000 bytes shows as 16.00 in the current
    /// culture's format.
    /// </summary>
    public string Summary =>
        $"DIAGNÓSTICO INICIAL · durante la copia · {DateUtc.ToLocalTime():g}\n{Status}\n" +
        $"Leído y guardado: {ReadBytes / 1e9:N2} / {TotalBytes / 1e9:N2} GB\n" +
        $"Bytes ilegibles: {FailedBytes:N0} · pendientes de copiar: {PendingBytes:N0}\n" +
        (TimedBlocks == 0 ? "Esta copia antigua no registró tiempos de lectura.\n" :
         $"Bloques medidos: {TimedBlocks:N0} · mayores de 2 segundos: {SlowBlocks:N0}\n" +
         $"Máxima demora de lectura: {MaximumReadMilliseconds / 1000:N2} s\n") +
        (Error is null ? "" : $"Incidencia: {Error}\n") +
        "\nEvidencia del origen de esta copia, no de la USB seleccionada ahora. No se volvió a leer " +
        "la memoria. La lentitud por sí sola no demuestra daño físico. Escritura, capacidad real y " +
        "retención: sin comprobar. Una copia completa no certifica que todos los archivos estén íntegros.";
}
public sealed record VolumeCandidate(long SectorOffset, int SectorSize, string Description);
public sealed record FoundFile(
    string Id, string Name, long Size, string Method, string State,
    long SectorOffset = 0, int SectorSize = 512, string Inode = "", string? CachedPath = null)
{
    public string Extension => System.IO.Path.GetExtension(Name).ToLowerInvariant();
    /// <summary>
    /// A negative Size marks an unknown size, while 0 still shows "0 bytes".
    /// </summary>
    public string SizeLabel => Size >= 0 ? $"{Size:N0} bytes" : "Desconocido";
}
public sealed record ImageIdentity(string Path, long Length, DateTime LastWriteUtc, string Sha256);
