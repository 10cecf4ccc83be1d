using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Rescate.Core;

/// <summary>
/// A disk as Windows lists it; shown by model, decimal capacity and disk number.
/// </summary>
public sealed record UsbDisk(int Number, string FriendlyName, string SerialNumber, string UniqueId, long Size, string BusType,
    string PartitionStyle, bool IsBoot, bool IsSystem, string HealthStatus)
{
    public override string ToString() => $"{FriendlyName} · {Size / 1e9:N2} GB · disco {Number}";
}

/// <summary>Consulta a Windows PowerShell (Get-Disk, Get-Partition) qué discos USB hay conectados.</summary>
public static class UsbInventory
{
    public static Task<IReadOnlyList<UsbDisk>> List(CancellationToken token = default) => Query<IReadOnlyList<UsbDisk>>(
        "@(Get-Disk | Where-Object BusType -eq 'USB' | ForEach-Object { [pscustomobject]@{ Number = [int]$_.Number; FriendlyName = [string]$_.FriendlyName; " +
        "SerialNumber = [string]$_.SerialNumber; UniqueId = [string]$_.UniqueId; Size = [long]$_.Size; BusType = [string]$_.BusType; PartitionStyle = [string]$_.PartitionStyle; " +
        "IsBoot = [bool]$_.IsBoot; IsSystem = [bool]$_.IsSystem; HealthStatus = [string]$_.HealthStatus } })", token);

    public static async Task<int?> DiskNumberForLetter(string letter, CancellationToken token)
    {
        // Only a single letter reaches the command line; anything else names no partition.
        if (letter.Length != 1 || !char.IsAsciiLetter(letter[0])) return null;
        var numbers = await Query<int[]>($"@(Get-Partition -DriveLetter '{letter}' -ErrorAction SilentlyContinue | ForEach-Object {{ [int]$_.DiskNumber }})", token);
        return numbers.Length == 1 ? numbers[0] : null;
    }

    static async Task<T> Query<T>(string list, CancellationToken token)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        // -InputObject keeps an array an array, so one disk still reads as a list of one and none as [].
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-Command", $"$ErrorActionPreference = 'Stop'; [Console]::OutputEncoding = [Text.Encoding]::UTF8; ConvertTo-Json -Compress -InputObject {list}" }) start.ArgumentList.Add(arg);
        token.ThrowIfCancellationRequested();
        using var process = Process.Start(start) ?? throw new IOException("No se pudo iniciar Windows PowerShell para consultar los discos.");
        // Cancellation ends PowerShell; the exception from a process that has already gone is ignored.
        using var cancel = token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } });
        var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync(CancellationToken.None);
        token.ThrowIfCancellationRequested();
        if (process.ExitCode != 0) throw new IOException("Windows no pudo consultar los discos: " + (await error).Trim());
        try { return JsonSerializer.Deserialize<T>(await output, RecoveryEngine.Json) ?? throw new JsonException(); }
        catch (JsonException) { throw new IOException("Windows devolvió una lista de discos no válida."); }
    }
}
