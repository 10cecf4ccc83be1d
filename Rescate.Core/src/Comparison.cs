/*
 * Compares two local folders by file content: each folder is inventoried into relative path, size
 * and SHA-256 per file, then the distinct hashes of both sides are compared as sets. The summary
 * and both full inventories are written as JSON, with a short text note, into a new output folder.
 * Inventory normally lists the folder through RecoveryEngine.SafeFiles. When the folder holds an
 * informe.json with both ImageSha256 and Files, only the files named in that manifest are hashed.
 */
namespace Rescate.Core;

using System.Text.Json;

/// <summary>Compara contenidos exactos: inventario propio o exportaciones de otra herramienta.</summary>
public static class Comparison
{
    public static async Task<(ComparisonSummary Summary, string Report)> Compare(string rescateFolder, string otherFolder,
        string outputParent, IProgress<ScanProgress>? progress, CancellationToken token)
    {
        var left = Safety.LocalPath(rescateFolder); var right = Safety.LocalPath(otherFolder);
        Safety.RequireLocalDisk(left); Safety.RequireLocalDisk(right);
        // Trailing backslashes are trimmed and case is ignored, so "C:\Datos\" and "c:\datos"
        // count as the same folder and are refused.
        if (left.TrimEnd('\\').Equals(right.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Selecciona dos carpetas distintas.");
        var a = await Inventory(left, progress, token);
        var b = await Inventory(right, progress, token);
        // Hash sets collapse duplicates: 10 files with 8 distinct contents give ah.Count 8, and
        // the summary reports 10 - 8 = 2 duplicates.
        var ah = a.Select(x => x.Sha256).ToHashSet(); var bh = b.Select(x => x.Sha256).ToHashSet();
        long common = ah.Intersect(bh).LongCount();
        // Worked example: with ah 8, bh 6 and common 5, the result is 3 contents only on the
        // Rescate side and 1 only on the other side. Every count here is by distinct content, not
        // by file.
        var summary = new ComparisonSummary(a.Count, b.Count, ah.Count, bh.Count, common,
            ah.Count - common, bh.Count - common, a.Count - ah.Count, b.Count - bh.Count,
            "Coincidencia exacta de bytes por SHA-256, independiente del nombre. No demuestra integridad ni cuenta archivos que solo aparecen en la vista previa de Recoverit. No detecta equivalencia entre un archivo completo y uno con relleno o truncado.");
        string output = Safety.CreateOutput(outputParent, "comparacion");
        string report = Path.Combine(output, "comparacion.json");
        // Both complete inventories go into the JSON next to the summary, so any count can be
        // traced back to individual paths and hashes.
        await File.WriteAllTextAsync(report, JsonSerializer.Serialize(new { summary, rescate = a, otra = b }, RecoveryEngine.Json), token);
        await File.WriteAllTextAsync(Path.Combine(output, "LEER.txt"),
            $"Comparación por contenido\n\nRescate USB: {a.Count} archivos; {ah.Count} contenidos únicos.\n" +
            $"Otra herramienta: {b.Count} archivos; {bh.Count} contenidos únicos.\nCoinciden: {common}.\n" +
            $"Solo Rescate USB: {summary.RescateOnlyUnique}. Solo otra herramienta: {summary.OtherOnlyUnique}.\n\n{summary.Note}\n", token);
        return (summary, report);
    }

    private sealed record InventoryFile(string RelativePath, long Bytes, string Sha256);

    private static async Task<List<InventoryFile>> Inventory(string root, IProgress<ScanProgress>? progress, CancellationToken token)
    {
        var result = new List<InventoryFile>();
        IEnumerable<string> files = RecoveryEngine.SafeFiles(root);
        var manifest = Path.Combine(root, "informe.json");
        if (File.Exists(manifest))
        {
            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(manifest, token));
            // The manifest list replaces the folder listing only when both properties exist.
            // Otherwise every file found by SafeFiles is hashed.
            if (doc.RootElement.TryGetProperty("ImageSha256", out _) && doc.RootElement.TryGetProperty("Files", out var list))
                files = list.EnumerateArray().Select(x => x.GetProperty("OutputName").GetString()!).Select(name =>
                {
                    // Each OutputName must be a bare file name. One name with a directory part
                    // rejects the whole manifest. ToArray runs this check on all names before any
                    // hashing starts.
                    if (Path.GetFileName(name) != name) throw new IOException("Informe de exportación no válido.");
                    return Path.Combine(root, name);
                }).ToArray();
        }
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested(); Safety.LocalPath(file);
            // The count shown is 1-based and refers to the file about to be hashed.
            progress?.Report(new ScanProgress($"Comparando contenido · {result.Count + 1:N0} archivos…", null));
            result.Add(new InventoryFile(Path.GetRelativePath(root, file), new FileInfo(file).Length, await RecoveryEngine.HashFile(file, token)));
        }
        return result;
    }
}
