/*
 * Recovers files from a raw disk image in stages. Scan hashes the image and creates a session
 * folder. It then builds a catalog of candidate files, either from file-system metadata (mmls,
 * then fls for each volume) or by signature carving with PhotoRec, and saves the session before
 * and after. The RecoverySession object is shared: both scanners add to its lists in place, and
 * only Status is replaced. Export and Preview later work on entries of that session. Export
 * rehashes the image first, then copies carved files from the session cache or extracts metadata
 * entries with icat. Load reads a saved session back and checks each entry again through
 * ValidateEntry and CachePath.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Rescate.Core;

public sealed class RecoveryEngine
{
    /// <summary>
    /// Shared serializer settings: Load deserializes sessions with them and Export writes
    /// informe.json with them.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Runs the external executables found under the engine root; every tool call in this class
    /// goes through it.
    /// </summary>
    readonly ToolRunner tools;

    public RecoveryEngine(string engineRoot)
    {
        tools = new ToolRunner(engineRoot);
    }

    public async Task<(RecoverySession Session, string Directory)> Scan(
        string imagePath,
        string outputParent,
        bool signatures,
        int sectorSize,
        IProgress<ScanProgress>? progress,
        CancellationToken token)
    {
        // Only 512- and 4096-byte sectors are accepted, the same two sizes ValidateEntry later
        // allows for each entry.
        if (sectorSize is not (512 or 4096)) throw new ArgumentException("Tamaño de sector no admitido.");
        var image = Safety.ImagePath(imagePath);
        // Held open with read-only sharing until Scan returns, so no other process can open the
        // image for writing while it is hashed and scanned; the hash below reads this same stream
        // to its end.
        using var guard = File.Open(image, FileMode.Open, FileAccess.Read, FileShare.Read);
        var dir = Safety.CreateOutput(outputParent, "sesion");
        progress?.Report(new("Identificando la imagen (SHA-256)…", null));
        // This hex SHA-256 becomes the image identity that Export compares against before
        // extracting anything.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(guard, token));
        Safety.CheckAcquisition(image, hash);
        var identity = new ImageIdentity(image, guard.Length, File.GetLastWriteTimeUtc(image), hash);
        var session = new RecoverySession("0.1.0", identity, DateTime.UtcNow,
            signatures ? "Firmas / PhotoRec 7.2" : "Metadatos / TSK 4.15.0", "En curso", [], [], []);
        // Saved as "En curso" before any tool runs, so the session folder holds a session.json
        // even if the final save is never reached.
        await Save(session, dir);
        try
        {
            if (signatures) await Carve(session, dir, progress, token);
            else await Metadata(session, dir, sectorSize, progress, token);
            session = session with { Status = session.Warnings.Count == 0 ? "Finalizado" : "Finalizado con avisos" };
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps whatever entries were already cataloged; the session is still
            // saved below, marked incomplete.
            session = session with { Status = "Cancelado: resultados incompletos" };
            session.Warnings.Add("El análisis se canceló. No es un escaneo completo. Puede iniciarse otra sesión.");
        }
        catch (Exception error)
        {
            // Any other failure, including a link found by SafeFiles during carving, becomes a
            // warning, so the caller gets the saved partial session back rather than an exception.
            session = session with { Status = "Error: resultados incompletos" };
            session.Warnings.Add(error.Message);
        }
        // This save takes no token, so it still runs after cancellation.
        await Save(session, dir);
        progress?.Report(new($"{session.Status} · {session.Files.Count:N0} entradas", 100));
        return (session, dir);
    }

    async Task Metadata(RecoverySession session, string dir, int sectorSize,
        IProgress<ScanProgress>? progress, CancellationToken token)
    {
        progress?.Report(new("Buscando particiones y volúmenes…", null));
        var partitions = await tools.Run("mmls.exe",
            ["-i", "raw", "-b", sectorSize.ToString(), "-a", session.Image.Path], dir, token);
        await File.WriteAllTextAsync(Path.Combine(dir, "particiones.txt"), partitions.Output + partitions.Error, token);
        foreach (var line in partitions.Output.Split('\n'))
        {
            // Captures start, end and length in sectors plus the description of a partition row;
            // only start (group 1) and description (group 4) are used.
            var row = Regex.Match(line, @"^\s*\d+:\s+\S+\s+(\d+)\s+(\d+)\s+(\d+)\s+(.+)$");
            // Partitions that start past the image end are dropped: a 1 GiB image with 512-byte
            // sectors has 2,097,152 sectors, so any start of 2,097,152 or more is ignored.
            if (row.Success && long.TryParse(row.Groups[1].Value, out var start) && start < session.Image.Length / sectorSize)
                session.Volumes.Add(new(start, sectorSize, row.Groups[4].Value.Trim()));
        }
        // Without a readable table, the whole image is tried as one volume at sector 0.
        if (session.Volumes.Count == 0) session.Volumes.Add(new(0, sectorSize, "Volumen sin tabla / sector inicial"));
        foreach (var volume in session.Volumes)
        {
            progress?.Report(new($"Leyendo carpetas · sector {volume.SectorOffset:N0}…", null));
            var before = session.Files.Count;
            var result = await tools.Run("fls.exe",
                ["-i", "raw", "-b", volume.SectorSize.ToString(), "-o", volume.SectorOffset.ToString(), "-r", "-F", "-m", "/", session.Image.Path],
                dir, token, null,
                line =>
                {
                    // Runs for each output line of fls. Ids follow the catalog count across all
                    // volumes, so the first entry is 0000001 and numbering continues into the next
                    // volume. Lines beyond CatalogLimit are parsed but discarded while fls keeps
                    // running.
                    var parsed = ParseBodyLine(line, volume, session.Files.Count + 1);
                    if (parsed is not null && session.Files.Count < CatalogLimit) session.Files.Add(parsed);
                });
            if (result.ExitCode != 0) session.Warnings.Add($"Volumen {volume.SectorOffset}: {result.Error.Trim()}");
            await File.WriteAllTextAsync(Path.Combine(dir, $"volumen-{volume.SectorOffset}.txt"), result.Output + result.Error, token);
            progress?.Report(new($"{session.Files.Count:N0} entradas localizadas; aún sin verificar su contenido.", null));
            // Only an empty but successful listing gets this warning; a failing fls has already
            // added its error text above.
            if (session.Files.Count == before && result.ExitCode == 0)
                session.Warnings.Add($"No se encontraron entradas exportables en el volumen {volume.SectorOffset}.");
        }
        if (session.Files.Count >= CatalogLimit) session.Warnings.Add($"Se alcanzó el límite de {CatalogLimit:N0} entradas; catálogo incompleto.");
        if (session.Files.Count == 0) session.Warnings.Add("No se pudieron reconstruir archivos. Prueba el análisis por firmas; no necesita una tabla de particiones legible.");
    }

    /// <summary>
    /// Reads one fls -m body line (hash|name|inode|mode|uid|gid|size|atime|mtime|ctime|crtime),
    /// hence the minimum of 11 fields. Returns null for malformed inodes, for modes starting with
    /// d, v or V, and for negative or unreadable sizes.
    /// </summary>
    public static FoundFile? ParseBodyLine(string line, VolumeCandidate volume, int id)
    {
        var fields = line.Split('|');
        if (fields.Length < 11) return null;
        // The last nine fields of a body line are fixed, so they are counted from the end; a name
        // containing '|' then splits into extra fields that are joined back into the path below.
        var fixedStart = fields.Length - 9;
        var inode = fields[fixedStart];
        var metaType = fields[fixedStart + 1];
        // Accepted inodes are one to three dash-separated numbers, such as 128 or 128-128-2;
        // ValidateEntry checks the same pattern again before icat receives the value.
        if (!Regex.IsMatch(inode, @"^\d+(?:-\d+){0,2}$") || metaType.StartsWith('d') || metaType.StartsWith('v') || metaType.StartsWith('V')) return null;
        if (!long.TryParse(fields[fixedStart + 4], out var size) || size < 0) return null;
        // Example: a 12-field line gives fixedStart 3, so fields 1 and 2 form the name and field 0
        // is skipped.
        var path = string.Join('|', fields.Skip(1).Take(fixedStart - 1));
        if (path.Contains("/$OrphanFiles/") && path.EndsWith("/$OrphanFiles")) return null;
        var deleted = path.EndsWith(" (deleted)", StringComparison.Ordinal);
        // " (deleted)" is 10 characters, so "a.txt (deleted)" becomes "a.txt".
        if (deleted) path = path.Substring(0, path.Length - 10);
        // Metadata entries carry the volume offset, sector size and inode that icat needs in
        // Export, and no cached path.
        return new FoundFile(id.ToString("D7"), path, size, "Metadatos",
            deleted ? "Eliminado · sin verificar" : "Encontrado · sin verificar",
            volume.SectorOffset, volume.SectorSize, inode, null);
    }

    async Task Carve(RecoverySession session, string dir, IProgress<ScanProgress>? progress, CancellationToken token)
    {
        progress?.Report(new("PhotoRec está recuperando por firmas. Los archivos temporales se guardan en la sesión…", null));
        // The loop below catalogs every carved.* directory beside the session files, and CachePath
        // accepts only paths under such a directory.
        var cache = Path.Combine(dir, "carved");
        var result = await tools.Run("photorec_win.exe",
            ["/log", "/d", cache, "/cmd", session.Image.Path, "partition_none,search"], dir, token);
        await File.WriteAllTextAsync(Path.Combine(dir, "motor-photorec.txt"), result.Output + result.Error, token);
        // A non-zero exit only adds a warning; files PhotoRec already wrote are still cataloged.
        if (result.ExitCode != 0) session.Warnings.Add($"PhotoRec terminó con código {result.ExitCode}. Revisa su registro.");
        progress?.Report(new("Catalogando archivos recuperados…", null));
        foreach (var carveDir in Directory.EnumerateDirectories(dir, "carved.*"))
        foreach (var file in SafeFiles(carveDir))
        {
            token.ThrowIfCancellationRequested();
            // PhotoRec's report.xml is not a recovered file.
            if (Path.GetFileName(file).Equals("report.xml", StringComparison.OrdinalIgnoreCase)) continue;
            // Stops at CatalogLimit with a warning; the remaining carved files stay in the session
            // folder uncataloged.
            if (session.Files.Count >= CatalogLimit) { session.Warnings.Add("Límite del catálogo alcanzado; hay más archivos en la sesión."); return; }
            var info = new FileInfo(file);
            // Carved entries use offset 0, sector size 512 and an empty inode. They pass
            // ValidateEntry, which checks the inode only for entries without a cached path.
            // CachedPath is stored relative to the session folder.
            session.Files.Add(new FoundFile((session.Files.Count + 1).ToString("D7"), info.Name, info.Length,
                "Firmas", "Extraído · sin verificar", 0, 512, "", Path.GetRelativePath(dir, file)));
        }
    }

    /// <summary>
    /// Once the output folder exists, informe.json and informe.csv are written there even if the
    /// loop stops on cancellation or on an invalid entry.
    /// </summary>
    public async Task<string> Export(RecoverySession session, string sessionDir, IEnumerable<FoundFile> selected,
        string destination, IProgress<ScanProgress>? progress, CancellationToken token)
    {
        var entries = selected.ToList();
        if (entries.Count == 0) throw new IOException("Selecciona al menos un archivo.");
        var image = Safety.ImagePath(session.Image.Path);
        using var guard = File.Open(image, FileMode.Open, FileAccess.Read, FileShare.Read);
        progress?.Report(new("Comprobando que la imagen no ha cambiado…", null));
        // The image is rehashed while still held open read-only. A changed or different image
        // stops the export before any output folder is created.
        if (guard.Length != session.Image.Length || Convert.ToHexString(await SHA256.HashDataAsync(guard, token)) != session.Image.Sha256)
            throw new IOException("La imagen cambió desde el análisis. Exportación bloqueada.");
        var dir = Safety.CreateOutput(destination, "recuperados");
        var reports = new List<ExportedFile>();
        try
        {
            for (var index = 0; index < entries.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var entry = entries[index];
                // This check sits outside the per-file try, so an invalid entry aborts the whole
                // export; the finally block still writes the reports gathered so far.
                ValidateEntry(entry, session, sessionDir);
                // The 1-based position prefix keeps outputs distinct when entries share a name:
                // the third selected entry becomes 0000003_ followed by its sanitized name.
                var name = $"{index + 1:D7}_{Safety.SafeName(entry.Name)}";
                var path = Path.Combine(dir, name);
                string? error = null;
                try
                {
                    // Checked before the output stream opens, so a missing cache file leaves no
                    // empty output file.
                    if (entry.CachedPath is not null && !File.Exists(CachePath(sessionDir, entry.CachedPath))) throw new IOException("El archivo recuperado ya no está disponible en la sesión. Consulta el antivirus y el registro; no se creará una copia vacía.");
                    // CreateNew throws if the file already exists; the catch below records this as
                    // the entry's error and nothing is overwritten.
                    await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    if (entry.CachedPath is not null)
                    {
                        await using var input = File.OpenRead(CachePath(sessionDir, entry.CachedPath));
                        await input.CopyToAsync(output, token);
                    }
                    else
                    {
                        // icat streams the inode's content straight into output; on failure its
                        // stderr becomes the entry's error.
                        var result = await tools.Run("icat.exe",
                            ["-i", "raw", "-b", entry.SectorSize.ToString(), "-o", entry.SectorOffset.ToString(), "-r", image, entry.Inode],
                            sessionDir, token, output);
                        if (result.ExitCode != 0) error = result.Error.Trim();
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancelled entry is recorded with its partial length and no hash before
                    // rethrowing, so the report still lists it.
                    reports.Add(new(entry.Id, entry.Name, name, File.Exists(path) ? new FileInfo(path).Length : 0, "", "Interrumpido · parcial", entry.Method, "Exportación cancelada"));
                    throw;
                }
                catch (Exception exception) { error = exception.Message; }
                var bytes = File.Exists(path) ? new FileInfo(path).Length : 0L;
                var sha = File.Exists(path) ? await HashFile(path, token) : "";
                // A size mismatch also counts as partial, even when the copy raised no error.
                var state = error is not null || bytes != entry.Size ? "Parcial / error" : "Exportado · contenido sin verificar";
                reports.Add(new(entry.Id, entry.Name, name, bytes, sha, state, entry.Method, error));
                // Integer percent: entry 3 of 7 reports 300 / 7 = 42.
                progress?.Report(new($"Exportando {index + 1:N0} de {entries.Count:N0}", (index + 1) * 100 / entries.Count));
            }
        }
        finally
        {
            // Written with CancellationToken.None so the reports survive a cancelled export;
            // Exported counts every report, failed and interrupted entries included.
            await File.WriteAllTextAsync(Path.Combine(dir, "informe.json"), JsonSerializer.Serialize(
                new { ImageSha256 = session.Image.Sha256, Selected = entries.Count, Exported = reports.Count, Files = reports }, Json), CancellationToken.None);
            await WriteCsv(Path.Combine(dir, "informe.csv"), reports);
        }
        return dir;
    }

    /// <summary>
    /// Returns text only: a metadata entry gets just the heading, and a carved entry gets the
    /// heading plus its first bytes in hex.
    /// </summary>
    public async Task<string> Preview(RecoverySession session, string sessionDir, FoundFile entry, CancellationToken token)
    {
        ValidateEntry(entry, session, sessionDir);
        var heading = $"{entry.Name}\n{entry.SizeLabel}\n{entry.State}\nMétodo: {entry.Method}\n\n";
        if (entry.CachedPath is null)
            return heading + "Vista de contenido disponible tras exportar. Esta versión evita ejecutar decodificadores de documentos o imágenes recuperadas.";
        var buffer = new byte[1024];
        using var stream = File.OpenRead(CachePath(sessionDir, entry.CachedPath));
        // A single read fills up to 1024 bytes; if it returns fewer, only those are shown.
        var read = await stream.ReadAsync(buffer, token);
        // Each 16-byte chunk becomes a row of 32 hex digits, so there are at most 64 rows.
        var hex = string.Join('\n', buffer.AsSpan(0, read).ToArray().Chunk(16).Select(c => Convert.ToHexString(c)));
        return heading + "Primeros bytes (vista segura, sin ejecutar contenido):\n\n" + hex;
    }

    /// <summary>
    /// Throws IOException unless the id has 1 to 12 digits, size and offset are non-negative, the
    /// sector size is 512 or 4096 and the offset lies inside the image counted in sectors.
    /// </summary>
    static void ValidateEntry(FoundFile entry, RecoverySession session, string sessionDir)
    {
        if (!Regex.IsMatch(entry.Id, @"^\d{1,12}$") || entry.Size < 0 || entry.SectorOffset < 0 || entry.SectorSize is not (512 or 4096) ||
            entry.SectorOffset >= session.Image.Length / entry.SectorSize)
            throw new IOException("Entrada de sesión no válida.");
        // Only metadata entries need a well-formed inode, since that value is passed to icat.
        if (entry.CachedPath is null && !Regex.IsMatch(entry.Inode, @"^\d+(?:-\d+){0,2}$"))
            throw new IOException("Referencia de archivo no válida.");
        // The result is discarded; the call is made only for the exception CachePath throws on a
        // bad cache path.
        if (entry.CachedPath is not null) _ = CachePath(sessionDir, entry.CachedPath);
    }

    /// <summary>
    /// Accepts a cached path only when it is relative, resolves inside the session folder and
    /// begins with a carved. folder.
    /// </summary>
    static string CachePath(string dir, string relative)
    {
        // The trailing separator stops a sibling folder whose name merely begins with the session
        // folder's name from passing the prefix test.
        var allowed = Safety.LocalPath(dir) + Path.DirectorySeparatorChar;
        var path = Safety.LocalPath(Path.Combine(dir, relative));
        if (Path.IsPathRooted(relative) || !path.StartsWith(allowed, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetRelativePath(dir, path).StartsWith("carved.", StringComparison.OrdinalIgnoreCase))
            throw new IOException("La sesión contiene una ruta de caché no válida.");
        return path;
    }

    public static async Task<RecoverySession> Load(string file)
    {
        var path = Safety.LocalPath(file);
        Safety.RequireLocalDisk(path, null, 0);
        // Sessions over 128 MiB (134,217,728 bytes) are rejected before being read into memory.
        if (new FileInfo(path).Length > 128 * 1024 * 1024) throw new IOException("Sesión demasiado grande.");
        var session = JsonSerializer.Deserialize<RecoverySession>(await File.ReadAllTextAsync(path), Json)
            ?? throw new IOException("Sesión no válida.");
        // Called only for its checks on the stored image path; the returned value is not used.
        Safety.ImagePath(session.Image.Path);
        for (var i = 0; i < session.Files.Count; i++)
        {
            var entry = session.Files[i];
            ValidateEntry(entry, session, Path.GetDirectoryName(path)!);
            // A missing carved file changes the entry's State instead of failing the load; Export
            // still refuses such entries with its own message.
            if (entry.CachedPath is not null && !File.Exists(CachePath(Path.GetDirectoryName(path)!, entry.CachedPath)))
                session.Files[i] = entry with { State = "No disponible en la sesión" };
        }
        return session;
    }

    /// <summary>
    /// Scan calls this twice with the same folder, so both saves target the same session.json.
    /// </summary>
    public static async Task Save(RecoverySession session, string dir)
    {
        var path = Path.Combine(dir, "session.json");
        await ImageAcquirer.AtomicJson(path, session);
    }

    /// <summary>
    /// Caps the catalog for both the metadata scan and the carving scan.
    /// </summary>
    const int CatalogLimit = 200_000;
    public static async Task<string> HashFile(string path, CancellationToken token)
    {
        using var input = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, token));
    }

    /// <summary>
    /// Walks a folder tree lazily, depth-first, and throws on the first reparse point, whether file
    /// or folder. Because it is lazy, entries cataloged before the throw remain in the session.
    /// </summary>
    public static IEnumerable<string> SafeFiles(string dir)
    {
        foreach (var item in Directory.EnumerateFileSystemEntries(dir))
        {
            var attributes = File.GetAttributes(item);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Se encontró un enlace; lectura detenida.");
            if ((attributes & FileAttributes.Directory) != 0) foreach (var file in SafeFiles(item)) yield return file;
            else yield return item;
        }
    }

    /// <summary>
    /// Quotes every field and doubles inner quotes. A leading =, +, -, @, tab or carriage return
    /// gets an apostrophe so spreadsheets do not read it as a formula: =1+1 is written as "'=1+1".
    /// </summary>
    static string Csv(string s) => '"' + ((s.Length > 0 && "=+-@\t\r".Contains(s[0])) ? "'" + s : s).Replace("\"", "\"\"") + '"';
    /// <summary>
    /// UTF8Encoding(true) writes a byte-order mark, and byte counts use the invariant culture, so
    /// no group separators appear.
    /// </summary>
    static Task WriteCsv(string path, IEnumerable<ExportedFile> files) =>
        File.WriteAllLinesAsync(path,
            new[] { "Id,NombreOriginal,ArchivoExportado,Bytes,SHA256,Estado,Metodo,Error" }.Concat(files.Select(f =>
                string.Join(',', new[] { f.Id, f.OriginalName, f.OutputName, f.Bytes.ToString(System.Globalization.CultureInfo.InvariantCulture), f.Sha256, f.State, f.Method, f.Error ?? "" }.Select(Csv)))),
            new System.Text.UTF8Encoding(true));
}
