/*
 * Locates and deletes the local usb.img copy used for a recovery, but only after its approval is
 * rechecked. Find climbs from the review folder to the first folder holding usb.img.map.json.
 * Inspect verifies that the map is complete, that it names a PhysicalDrive source matching
 * source.json, and that the image length equals the mapped length. It returns a plan holding the
 * image's size, its last write time and SHA-256 hashes of the map and source files.
 * DeleteConfirmed deletes only if a fresh Inspect equals the approved plan, both before and after
 * opening the image handle.
 */
namespace Rescate.Core;

using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>Imagen local usada para recuperar. Requiere confirmación explícita.</summary>
public sealed record ImageCleanupPlan(string Image, long Bytes, long ModifiedTicks, string MapHash, string SourceHash);

public static class ImageCleanup
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share,
        nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, byte[] data, uint size);

    public static ImageCleanupPlan? Find(string reviewFolder)
    {
        // Unlike the search in ExportDestination.Check, this loop also examines the drive root,
        // because it runs until GetDirectoryName returns null.
        for (string? folder = Safety.LocalPath(reviewFolder); folder != null; folder = Path.GetDirectoryName(folder))
            if (File.Exists(Path.Combine(folder, "usb.img.map.json"))) return Inspect(folder);
        return null;
    }

    public static ImageCleanupPlan Inspect(string folder)
    {
        string image = Safety.LocalPath(Path.Combine(folder, "usb.img"));
        Safety.RequireLocalDisk(image);
        string mapPath = Safety.LocalPath(image + ".map.json"), sourcePath = Safety.LocalPath(Path.Combine(folder, "source.json"));
        byte[] mapBytes = File.ReadAllBytes(mapPath), sourceBytes = File.ReadAllBytes(sourcePath);
        var map = JsonSerializer.Deserialize<AcquisitionMap>(mapBytes, RecoveryEngine.Json) ?? throw new IOException("Mapa inválido.");
        using var source = JsonDocument.Parse(sourceBytes);
        if (!map.Complete || !map.SourceIdentity.StartsWith("PhysicalDrive", StringComparison.Ordinal) ||
            source.RootElement.GetProperty("Identity").GetString() != map.SourceIdentity)
            throw new IOException("No se identificó una copia completa creada por REVIVO-USB.");
        var info = new FileInfo(image);
        if (!info.Exists || info.Length != map.Length) throw new IOException("La imagen falta o cambió de tamaño.");
        // The map and source files are pinned by content hash, but the image itself only by length
        // and last write time.
        return new(image, info.Length, info.LastWriteTimeUtc.Ticks, Convert.ToHexString(SHA256.HashData(mapBytes)), Convert.ToHexString(SHA256.HashData(sourceBytes)));
    }

    public static void DeleteConfirmed(ImageCleanupPlan approved)
    {
        var folder = Path.GetDirectoryName(Safety.LocalPath(approved.Image))!;
        // Record equality compares all five fields, so any change to the map, the source file, the
        // image size or its write time cancels the deletion.
        if (Inspect(folder) != approved) throw new IOException("La copia cambió desde la confirmación. No se eliminó.");
        using var handle = CreateFile(approved.Image, 0x80000000 | 0x00010000, 0, 0, 3, 0, 0);
        if (handle.IsInvalid) throw new IOException("La imagen está en uso o no se permite eliminarla.");
        // Inspecting again after the handle is open catches changes made between the first check
        // and the open.
        if (Inspect(folder) != approved) throw new IOException("La copia cambió. No se eliminó.");
        byte[] disposition = [1];
        if (!SetFileInformationByHandle(handle, 4, disposition, 1))
            throw new IOException("Windows no pudo eliminar la imagen.");
    }
}
