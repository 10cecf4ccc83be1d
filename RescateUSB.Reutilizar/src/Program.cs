/*
 * Runs a confirmed request to reformat a USB drive and, optionally, copy backed-up files back onto
 * it. Before anything is erased it checks each safeguard in turn: a fresh, exact confirmation; no
 * conflicting processes; the whole image hash; a recent clean diagnostic; each per-file backup
 * hash; a size budget; the live disk identity; and four sampled 1 MiB blocks that must match the
 * image. A PowerShell script then formats the drive and returns a volume path. Files are copied to
 * that path and read back for verification. Progress and the final or error outcome go to JSON
 * files in the report folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Rescate.Acquire;
using Rescate.Core;

// Set early so the catch block knows whether it has a report folder in which to record an error
// result.
string? reportFolder = null;
bool formatStarted = false;
int copied = 0;

// A failure at any step throws IOException or another exception. Control jumps to the catch, so no
// later step runs, including the format.
try
{
    if (args.Length != 1) throw new IOException("Se requiere una solicitud confirmada.");
    string requestPath = Safety.LocalPath(args[0]);
    Safety.RequireInternalDisk(requestPath);
    var request = JsonSerializer.Deserialize<ReusePlan>(await File.ReadAllTextAsync(requestPath), RecoveryEngine.Json) ?? throw new IOException("Solicitud no válida.");
    reportFolder = Safety.LocalPath(request.ReportFolder);
    Safety.RequireInternalDisk(reportFolder);
    // A reuse-result.json already in the folder blocks a second run against the same report
    // folder. Both the success path and the error path write that file.
    if (!Directory.Exists(reportFolder) || File.Exists(Path.Combine(reportFolder, "reuse-result.json"))) throw new IOException("Carpeta no válida o resultado existente.");
    ReusePlanner.ValidateTarget(request.Target, request.DriveLetter, request.Operation);
    // The request is rejected unless the confirmation text exactly matches the text built for this
    // drive letter and the request was prepared less than one hour ago.
    if (request.Confirmation != ReusePlanner.ConfirmationText(request.DriveLetter) || DateTime.UtcNow - request.PreparedUtc > TimeSpan.FromHours(1)) throw new IOException("Falta confirmación vigente del borrado.");
    // Erasing is refused while any process named RescateUSB.Copia runs, or any process whose name
    // contains "recoverit" in any letter case.
    if (Process.GetProcessesByName("RescateUSB.Copia").Length > 0 || Process.GetProcesses().Any(p => p.ProcessName.Contains("recoverit", StringComparison.OrdinalIgnoreCase))) throw new IOException("Hay un diagnóstico, copia o Recoverit activo; borrado bloqueado.");
    string imagePath = Safety.ImagePath(request.ImagePath);
    if (File.Exists(Path.Combine(Path.GetDirectoryName(imagePath)!, "reuse-hold.json"))) throw new IOException("Hay una alerta de consistencia pendiente. No se borrará la memoria.");
    // The image stays open for the rest of the run, so the hash below and the block comparison
    // both read the same open file.
    using var image = File.Open(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
    // HashDataAsync leaves the stream position at the end, which is why each sample below sets
    // Position before reading.
    if (!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(image)), request.ImageSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("La copia de respaldo no coincide.");
    var diagnostic = JsonSerializer.Deserialize<ReadDiagnosticResult>(await File.ReadAllTextAsync(Safety.LocalPath(request.DiagnosticPath)), RecoveryEngine.Json);
    // The diagnostic must be complete, carry no error, name the same image hash and be at most 24
    // hours old.
    if (!diagnostic!.Complete || diagnostic.Error != null || diagnostic.Sha256 != request.ImageSha256 || DateTime.UtcNow - diagnostic.DateUtc > TimeSpan.FromHours(24)) throw new IOException("Diagnóstico insuficiente o antiguo.");
    foreach (var file in request.Files)
    {
        ReusePlanner.CheckedRelativePath(file.RelativePath);
        Safety.RequireInternalDisk(file.Source);
        if (new FileInfo(file.Source).Length != file.Length || !string.Equals(await RecoveryEngine.HashFile(file.Source, default), file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Respaldo de archivo no coincide.");
    }
    // Leaves 128 MiB of headroom. For example, files totalling 900 MiB on a 1 GiB target give 900
    // + 128 = 1028 MiB, which exceeds 1024 MiB, so the request is rejected.
    if (request.Files.Count == 0 || request.Files.Sum(f => f.Length) + 128L * 1048576 > request.Target.Size) throw new IOException("Selección vacía o demasiado grande.");
    var live = (await UsbInventory.List()).SingleOrDefault(d => d.Number == request.Target.Number);
    // The drive now attached under that disk number must still be a non-boot, non-system disk with
    // the same unique id, size and friendly name as in the request.
    if (live == null || live.IsBoot || live.IsSystem || live.UniqueId != request.Target.UniqueId || live.Size != request.Target.Size || live.FriendlyName != request.Target.FriendlyName) throw new IOException("Cambió la memoria seleccionada.");
    using (var source = new PhysicalSource(live.Number, live.Size, live.FriendlyName))
    {
        var a = new byte[1048576]; var b = new byte[a.Length];
        // The samples are the start of the disk, points near one third and two thirds rounded down
        // to 4096 bytes, and the last 1 MiB. For a 17,179,869,184-byte drive these are 0,
        // 5,726,621,696, 11,453,243,392 and 17,178,820,608.
        foreach (var offset in new[] { 0L, (live.Size / 3) / 4096 * 4096, (live.Size * 2 / 3) / 4096 * 4096, live.Size - a.Length })
        {
            // A short read counts as a failure, the same as a mismatch.
            if (await source.Read(offset, a, default) != a.Length) throw new IOException("Muestra de USB incompleta.");
            image.Position = offset; await image.ReadExactlyAsync(b);
            if (!a.AsSpan().SequenceEqual(b)) throw new IOException("La memoria conectada no coincide con el respaldo. Borrado bloqueado.");
        }
    }
    string script = Path.Combine(AppContext.BaseDirectory, "format-selected-volume.ps1");
    if (!File.Exists(script)) throw new IOException("No se encontró el formateador controlado.");
    await ImageAcquirer.AtomicJson(Path.Combine(reportFolder, "reuse-progress.json"), new { Status = "Preparando el formateo confirmado", Done = 0, Total = request.Files.Count });
    var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
    foreach (string a in new[] { "-NoProfile", "-NonInteractive", "-File", script, "-RequestPath", requestPath }) psi.ArgumentList.Add(a);
    // The flag is set before the process starts. Any failure from here on is therefore reported as
    // Formatted = true, and the warning says formatting is not undone.
    formatStarted = true;
    using var powershell = Process.Start(psi) ?? throw new IOException("No se inició el formateador.");
    // Both output streams are drained while the process runs, so a full pipe cannot stall the
    // child before it exits.
    var stdout = powershell.StandardOutput.ReadToEndAsync();
    var stderr = powershell.StandardError.ReadToEndAsync();
    await powershell.WaitForExitAsync();
    if (powershell.ExitCode != 0) throw new IOException("El formateador no terminó correctamente: " + await stderr);
    string outputText = await stdout;
    using var formatted = System.Text.Json.JsonDocument.Parse(outputText);
    string volumePath = formatted.RootElement.GetProperty("VolumePath").GetString()!;
    // The path must be exactly \\?\Volume{36 hex or dash characters}\ including the trailing
    // backslash. That trailing backslash is what lets the next line append a folder name directly.
    if (!System.Text.RegularExpressions.Regex.IsMatch(volumePath, @"^\\\\\?\\Volume\{[0-9a-fA-F-]{36}\}\\$")) throw new IOException("Ruta de volumen no válida; no se copian archivos.");
    // The "N" format gives 32 hex digits with no dashes, so each run targets a new folder name.
    string destination = volumePath + "Recuperados_" + Guid.NewGuid().ToString("N");
    var manifest = new List<object>();
    // For any other operation only the format happens: the manifest stays empty, Copied stays 0,
    // and the destination is reported but never created.
    if (request.Operation == "FormatAndCopy")
    {
        Directory.CreateDirectory(destination);
        foreach (var file in request.Files)
        {
            string output = destination + "\\" + ReusePlanner.CheckedRelativePath(file.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            using (var input = File.Open(file.Source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var copiedFile = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.WriteThrough)) { await input.CopyToAsync(copiedFile); copiedFile.Flush(true); }
            using (var verify = File.OpenRead(output))
            {
                // The hash is taken by reading the copy back from the new volume, not from the
                // source stream.
                string fileHash = Convert.ToHexString(await SHA256.HashDataAsync(verify));
                if (!fileHash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("La lectura de comprobación no coincide; recopia detenida.");
                // The count rises only after a file verifies. After a mismatch, the error result
                // reports how many files were fully confirmed.
                copied++;
                manifest.Add(new { file.RelativePath, file.Length, Sha256 = fileHash });
                await ImageAcquirer.AtomicJson(Path.Combine(reportFolder, "reuse-progress.json"), new { Status = "Copiando y comprobando", Done = copied, Total = request.Files.Count });
            }
        }
    }
    await ImageAcquirer.AtomicJson(Path.Combine(reportFolder, "reuse-result.json"), new { Status = "Finalizado", Formatted = formatStarted, Copied = copied, Destination = destination, Manifest = manifest, Warning = "La comprobación de los archivos copiados no prueba toda la capacidad ni la retención a largo plazo. Los respaldos permanecen en la computadora." });
}
catch (Exception error)
{
    // An error result is written only once a report folder is known and exists. Earlier failures
    // reach only stderr and the exit code.
    if (reportFolder != null && Directory.Exists(reportFolder)) await ImageAcquirer.AtomicJson(Path.Combine(reportFolder, "reuse-result.json"), new { Status = "Error", Formatted = formatStarted, Copied = copied, Error = error.Message, Warning = "Si el formateo comenzó, no se revierte. Los respaldos de la computadora se conservan." });
    Console.Error.WriteLine(error.Message); Environment.ExitCode = 1;
}

namespace Rescate.Acquire
{
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;

    /// <summary>Lectura física mínima sin Win32Image. Solo acepta discos USB y comprueba fabricante/modelo; no escribe ni reintenta.</summary>
    public sealed class PhysicalSource : IReadOnlySource
    {
        /// <summary>
        /// Used only for data reads. It may be opened with the extra option chosen by unbuffered.
        /// </summary>
        private readonly SafeFileHandle handle;
        /// <summary>
        /// A 1 MiB bounce buffer aligned to 4096 bytes. Every read passes through it, which caps a
        /// single read at 1 MiB.
        /// </summary>
        private readonly AlignedBuffer aligned = new(1 << 20);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle file, uint code, byte[]? input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);
        public PhysicalSource(int disk, long expectedLength, string expectedProduct, bool unbuffered = false)
        {
            // The disk number must be 0 to 256 and the length must be positive and at most 2L <<
            // 40 bytes, which is 2 TiB.
            if (disk is < 0 or > 256 || expectedLength <= 0 || expectedLength > 2L << 40 || string.IsNullOrWhiteSpace(expectedProduct)) throw new IOException("Selección de dispositivo no válida.");
            PhysicalDiskNumber = disk;
            try
            {
                handle = File.OpenHandle($@"\\.\PhysicalDrive{disk}", FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOptions.Asynchronous | (unbuffered ? (FileOptions)0x20000000 : 0), 0);
                // A second handle opened without the asynchronous option, used for the synchronous
                // Query calls that pass no overlapped structure. It is closed when the try block
                // ends.
                using var query = File.OpenHandle($@"\\.\PhysicalDrive{disk}", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var desc = Query(query, 0x002D1400, new byte[12], 4096); // STORAGE_PROPERTY_QUERY + StorageDeviceProperty
                if (BitConverter.ToInt32(desc, 28) != 7) throw new IOException("El origen no es un dispositivo USB. Operación bloqueada."); // BusType USB
                string product = Field(desc, 16), serial = Field(desc, 24), vendor = Field(desc, 12), expected = expectedProduct.Replace(" USB Device", "", StringComparison.OrdinalIgnoreCase).Trim();
                // The expected name has " USB Device" removed and must appear inside the reported
                // vendor-and-product text; an empty result is rejected.
                if (expected.Length == 0 || !(vendor + " " + product).Contains(expected, StringComparison.OrdinalIgnoreCase)) throw new IOException($"Cambió el modelo del origen: {vendor} {product}.");
                var geometry = Query(query, 0x00070000, null, 24);
                SectorSize = BitConverter.ToInt32(geometry, 20);
                // The 8-byte reply of this query is read as the device length in bytes.
                Length = BitConverter.ToInt64(Query(query, 0x0007405C, null, 8), 0);
                // Sector sizes other than 512 or 4096 are refused, so Read's alignment checks
                // always work with one of those two values.
                if (Length != expectedLength || SectorSize is not (512 or 4096)) throw new IOException("Cambió la capacidad o la geometría del dispositivo. No se leerá.");
                Identity = $"PhysicalDrive{disk}|USB|{vendor}|{product}|{serial}|{Length}|{SectorSize}";
            }
            catch { handle?.Dispose(); ((IDisposable)aligned).Dispose(); throw; }
        }
        public int? PhysicalDiskNumber { get; }
        public long Length { get; }
        public int SectorSize { get; }
        public string Identity { get; }
        public bool CanResume => false;
        public async ValueTask<int> Read(long offset, Memory<byte> buffer, CancellationToken token)
        {
            // Offset and length must be multiples of the sector size, at most 1 MiB and inside the
            // device. With 512-byte sectors, offset 1024 with 4096 bytes passes, but offset 100 is
            // rejected.
            if (offset < 0 || offset % SectorSize != 0 || buffer.Length % SectorSize != 0 || buffer.Length > 1 << 20 || offset > Length - buffer.Length) throw new IOException("Lectura fuera de límites o sin alineación.");
            // Each read gets its own 15-second limit, linked to the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // Only the bytes actually read are copied out, and the count may be smaller than the
            // buffer.
            try { var target = aligned.Memory[..buffer.Length]; var count = await RandomAccess.ReadAsync(handle, target, offset, timeout.Token); target[..count].CopyTo(buffer); return count; }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("El dispositivo no respondió en 15 segundos. Copia detenida; no se reintentó."); }
        }
        private static byte[] Query(SafeFileHandle queryHandle, uint code, byte[]? input, int size)
        {
            var output = new byte[size];
            if (!DeviceIoControl(queryHandle, code, input, input?.Length ?? 0, output, size, out var returned, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // At least min(size, 32) bytes must come back: 32 for the 4096-byte descriptor, 24 for
            // the 24-byte reply and 8 for the 8-byte reply.
            if (returned < Math.Min(size, 32)) throw new IOException("Respuesta de dispositivo incompleta.");
            return output;
        }
        private static string Field(byte[] data, int offsetPosition)
        {
            // The descriptor holds a 32-bit offset to each string. A zero or out-of-range offset
            // yields an empty string.
            int start = BitConverter.ToInt32(data, offsetPosition);
            if (start <= 0 || start >= data.Length) return "";
            // The text runs to the first NUL byte or, if there is none, to the end of the buffer.
            int end = Array.IndexOf(data, (byte)0, start); if (end < 0) end = data.Length;
            return System.Text.Encoding.ASCII.GetString(data, start, end - start).Trim();
        }
        public void Dispose() { handle.Dispose(); ((IDisposable)aligned).Dispose(); }
    }
    /// <summary>
    /// Wraps native memory aligned to 4096 bytes as Memory&lt;byte&gt;, which lets RandomAccess
    /// read straight into an aligned region.
    /// </summary>
    internal sealed class AlignedBuffer : System.Buffers.MemoryManager<byte>
    {
        private unsafe byte* data;
        private readonly int length;
        public unsafe AlignedBuffer(int size)
        {
            length = size;
            data = (byte*)NativeMemory.AlignedAlloc((nuint)size, 4096);
            if (data == null) throw new OutOfMemoryException();
        }
        public override unsafe Span<byte> GetSpan() { if (data == null) throw new ObjectDisposedException(nameof(AlignedBuffer)); return new Span<byte>(data, length); }
        /// <summary>
        /// Native memory never moves, so pinning just returns a pointer. An index equal to the
        /// length is allowed and points one past the end.
        /// </summary>
        public override unsafe System.Buffers.MemoryHandle Pin(int elementIndex = 0) { if (data == null || (uint)elementIndex > (uint)length) throw new ArgumentOutOfRangeException(nameof(elementIndex)); return new System.Buffers.MemoryHandle(data + elementIndex); }
        public override void Unpin() { }
        /// <summary>
        /// Nulling the pointer makes repeated disposal harmless and makes GetSpan and Pin throw
        /// afterwards.
        /// </summary>
        protected override unsafe void Dispose(bool disposing) { if (data != null) { NativeMemory.AlignedFree(data); data = null; } }
    }
}
