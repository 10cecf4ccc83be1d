/*
 * Searches a folder tree breadth-first for saved recoveries. A folder holding informe.json counts
 * as recovered files, and the search stops descending there. A folder holding usb.img counts as a
 * device copy awaiting analysis. Results are filtered and sorted newest first, and each label
 * shows the folder's last write time.
 */
namespace Rescate.Desktop;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

sealed record SavedRecovery(string Folder, bool HasFiles)
{
    public string Label => (HasFiles ? "Archivos recuperados" : "Copia de la USB · lista para analizar") + " · " +
        Directory.GetLastWriteTime(Folder).ToString("dd/MM/yyyy HH:mm") + "\n" + Folder;

    public static List<SavedRecovery> Find(string root)
    {
        var found = new List<SavedRecovery>();
        var folders = new Queue<(string Path, int Depth)>();
        folders.Enqueue((root, 0));
        var scanned = 0;
        while (folders.TryDequeue(out var current))
        {
            // Caps the walk at 2000 folders by throwing, rather than scanning a whole drive.
            if (++scanned > 2000) throw new IOException("Hay demasiadas carpetas. Elige la carpeta de una memoria concreta.");
            // Linked folders (reparse points) are never followed, which avoids loops and duplicate
            // results.
            if ((File.GetAttributes(current.Path) & FileAttributes.ReparsePoint) != 0) continue;
            if (File.Exists(Path.Combine(current.Path, "informe.json"))) found.Add(new(current.Path, true));
            else
            {
                if (File.Exists(Path.Combine(current.Path, "usb.img"))) found.Add(new(current.Path, false));
                // Subfolders are searched only down to depth 3 below the root; a folder that can't be read is skipped.
                if (current.Depth >= 3) continue;
                // Setting AttributesToSkip to 0 lets hidden and system folders be searched too.
                foreach (var child in Directory.EnumerateDirectories(current.Path, "*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 }))
                    if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) folders.Enqueue((child, current.Depth + 1));
            }
        }
        // Drops copy-only entries that have a report folder beneath them. For example, with root\a
        // holding usb.img and root\a\b holding informe.json, only root\a\b remains. The added
        // separator keeps root\ab from matching root\a.
        return found.Where(x => x.HasFiles || !found.Any(y => y.HasFiles && y.Folder.StartsWith(x.Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x => Directory.GetLastWriteTime(x.Folder)).ToList();
    }
}
