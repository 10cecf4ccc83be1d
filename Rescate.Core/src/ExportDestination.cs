/*
 * Decides whether files may be written to a destination volume. ValidateFiles checks the bus type,
 * file system, individual file sizes and free space. ValidateOriginal refuses a disk that matches,
 * or cannot be told apart from, the USB memory being recovered. Check combines both steps. It
 * reads the original's recorded length, serial and unique id from the nearest folder above the
 * review folder that holds source.json, matches the destination's disk number in UsbInventory, and
 * finally re-inspects the destination to make sure it did not change meanwhile.
 */
namespace Rescate.Core;

using System.Text.Json;

/// <summary>Comprueba un destino antes de escribir y, re-comprobándolo, antes de empezar.</summary>
public static class ExportDestination
{
    public static void ValidateFiles(Safety.StorageVolume volume, IReadOnlyList<long> sizes)
    {
        switch (volume.BusType)
        {
            // Only these bus codes pass; any other value blocks the operation.
            case 1: case 3: case 7: case 8: case 10: case 11: case 17: break;
            default: throw new IOException("Destino desconocido o virtual: operación bloqueada.");
        }
        bool fat = string.Equals(volume.Format, "FAT32", StringComparison.OrdinalIgnoreCase);
        if (!fat && !string.Equals(volume.Format, "NTFS", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(volume.Format, "exFAT", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Para guardar archivos usa NTFS, exFAT o FAT32.");
        if (sizes.Any(x => x < 0)) throw new IOException("Tamaño de archivo inválido.");
        // uint.MaxValue is 4,294,967,295 bytes, so on FAT32 a file of exactly 4,294,967,296 bytes
        // is refused.
        if (fat && sizes.Any(x => x > uint.MaxValue))
            throw new IOException("Uno de los archivos supera el límite de FAT32 (4 GB menos 1 byte). Elige otra unidad NTFS/exFAT o excluye ese archivo. No hace falta repetir el análisis ni formatear esta memoria.");
        // A 16 MiB (16,777,216 byte) margin is added for the report. Sizes of 1,000,000,000 and
        // 500,000,000 need 1,516,777,216 bytes, shown as 1.52 GB. checked makes an overflowing sum
        // throw OverflowException.
        long required = checked(sizes.Sum() + 16L * 1024 * 1024);
        if (volume.FreeBytes < required)
            throw new IOException($"No hay espacio suficiente: se necesitan {required / 1_000_000_000.0:N2} GB para la selección y su informe.");
    }

    public static void ValidateOriginal(UsbDisk target, long originalSize, string originalSerial, string originalUniqueId)
    {
        // A length of 0 means no original was recorded, which happens when Check found no
        // source.json. Every removable destination is then refused.
        if (originalSize <= 0)
            throw new IOException("No se pudo identificar la memoria original; guarda la selección en el disco interno.");
        if (!string.IsNullOrWhiteSpace(originalUniqueId) && string.Equals(target.UniqueId, originalUniqueId, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Esta es la memoria original. Elige otra unidad para no sobrescribir datos recuperables.");
        string source = originalSerial.Trim(), destination = target.SerialNumber.Trim();
        // A serial counts as known when it has at least 4 characters and at least one is neither
        // '0' nor a space. "0000" is unknown; "00A1" is known.
        bool knownSerial = source.Length >= 4 && source.Any(c => c != '0' && c != ' ');
        if (knownSerial && string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
            throw new IOException("El destino tiene el mismo número de serie que la memoria original.");
        // Sin un identificador distinto, una memoria nueva de la misma capacidad sería indistinguible.
        if (target.Size == originalSize && (!knownSerial || string.IsNullOrWhiteSpace(destination)))
            throw new IOException("Las memorias tienen igual capacidad y no se distinguen con seguridad por su número de serie. Guarda en el disco interno u otro dispositivo identificable.");
    }

    public static async Task Check(string destination, string reviewFolder, IReadOnlyList<long> sizes)
    {
        var volume = Safety.InspectStorage(destination);
        ValidateFiles(volume, sizes);
        // Only volumes with bus code 7 or marked removable go on to the original-disk checks. Any
        // other volume is accepted after ValidateFiles.
        if (volume.BusType != 7 && !volume.Removable) return;
        string folder = Safety.LocalPath(reviewFolder);
        long length = 0; string serial = "", unique = "";
        // The search climbs from the review folder and stops before the drive root: for C:\a\b it
        // checks C:\a\b and C:\a, but not C:\. The first folder containing source.json ends the
        // search.
        for (var current = folder; Path.GetDirectoryName(current) != null; current = Path.GetDirectoryName(current)!)
        {
            string source = Safety.LocalPath(Path.Combine(current, "source.json"));
            if (!File.Exists(source)) continue;
            using (var document = JsonDocument.Parse(File.ReadAllText(source)))
            {
                length = document.RootElement.GetProperty("Length").GetInt64();
                string[]? parts = document.RootElement.GetProperty("Identity").GetString()?.Split('|');
                // Identity is split on '|'. The serial is taken from the fifth field only when
                // there are exactly seven fields and the second is "USB"; otherwise it stays
                // empty.
                if (parts is { Length: 7 } && parts[1] == "USB") serial = parts[4];
            }
            string requestPath = Safety.LocalPath(Path.Combine(current, "request.json"));
            if (File.Exists(requestPath))
            {
                using var request = JsonDocument.Parse(File.ReadAllText(requestPath));
                if (request.RootElement.TryGetProperty("ExpectedUniqueId", out var id)) unique = id.GetString() ?? "";
            }
            break;
        }
        // The entry found here is the destination's own disk, matched by DiskNumber. It is
        // compared against the recorded original values. SingleOrDefault also throws if more than
        // one disk has that number.
        var original = (await UsbInventory.List()).SingleOrDefault(x => x.Number == volume.DiskNumber)
            ?? throw new IOException("El destino USB cambió o no se pudo identificar.");
        ValidateOriginal(original, length, serial, unique);
        // A second inspection is compared with the first, and any difference aborts the check.
        if (Safety.InspectStorage(destination) != volume)
            throw new IOException("El destino cambió durante la comprobación. Vuelve a elegirlo.");
    }
}
