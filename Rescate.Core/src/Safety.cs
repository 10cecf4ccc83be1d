/*
 * Provides path and storage guards for a disk-recovery workflow, plus a probe that checks whether
 * a source returns the same bytes twice. LocalPath normalizes a path and rejects network, device
 * and special forms and any existing link component; the other helpers build on it. InspectStorage
 * maps a path to its drive, asks Windows for the volume's disk extent and the disk's properties,
 * and ValidateStorage applies bus, same-disk, file-system and free-space rules, with
 * RequireLocalDisk chaining the two. StabilityProbe reads 1 MiB samples in two passes, hashes them
 * with SHA-256 and saves the bytes as evidence.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Rescate.Core;

public static class Safety
{
    [DllImport("kernel32.dll", EntryPoint="CreateFileW", CharSet=CharSet.Unicode, SetLastError=true)] static extern SafeFileHandle CreateFile(string name,uint access,uint sharing,nint security,uint creation,uint flags,nint template);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool DeviceIoControl(SafeFileHandle file,uint code,byte[] input,int inputSize,byte[] output,int outputSize,out int returned,nint overlapped);
    [DllImport("kernel32.dll", EntryPoint="GetVolumePathNameW", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool GetVolumePathName(string file,StringBuilder volume,int size);
    /// <summary>
    /// BusType and Removable are read from fixed offsets of the device property reply in
    /// InspectStorage, so the record holds raw values, not enum names.
    /// </summary>
    public sealed record StorageVolume(uint DiskNumber,int BusType,bool Removable,string Format,long FreeBytes);

    public static string LocalPath(string path){
        // FileStream no distingue discos, rutas de red, espacios de nombres ni
        // puntos de montaje.
        if(string.IsNullOrWhiteSpace(path)||path.StartsWith(@"\\")||path.StartsWith("//")||path.Contains('\0')) throw new IOException("Solo se admiten archivos locales; no dispositivos, rutas de red ni rutas especiales.");
        var full=Path.GetFullPath(path);
        // After GetFullPath a drive path has ':' at index 1; a further colon past the root, as in
        // C:\a\b:x, is refused.
        if(full.Length<3||full[1]!=':'||full[3..].Contains(':')) throw new IOException("Ruta local no válida.");
        // Walks from the full path up to the root, where GetDirectoryName yields null and ends the
        // loop; components that do not exist yet are skipped, so a file still to be created
        // passes.
        for(var item=full;!string.IsNullOrEmpty(item);item=Path.GetDirectoryName(item))
            if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0) throw new IOException("No se admiten enlaces ni carpetas redirigidas en esta versión.");
        return full;
    }
    /// <summary>
    /// Accepts only .img, .dd or .raw in any case, at least 512 bytes, on an accepted disk, and
    /// with a consistent acquisition map if one exists.
    /// </summary>
    public static string ImagePath(string path){var local=LocalPath(path);if(!new[]{".img",".dd",".raw"}.Contains(Path.GetExtension(local).ToLowerInvariant()))throw new IOException("Selecciona una imagen sin comprimir .img, .dd o .raw.");
        if(!File.Exists(local)||new FileInfo(local).Length<512) throw new IOException("La imagen no existe o tiene menos de 512 bytes.");
        RequireLocalDisk(local); CheckAcquisition(local);return local;}

    public static void CheckAcquisition(string image,string? hash=null){
        // The map is a sidecar named after the image, e.g. disk.img.map.json; with no sidecar
        // nothing is checked.
        var mapPath=image+".map.json";
        if(!File.Exists(mapPath))return;
        var map=System.Text.Json.JsonSerializer.Deserialize<AcquisitionMap>(File.ReadAllText(mapPath),RecoveryEngine.Json)??throw new IOException("Mapa de adquisición no válido.");
        if(!map.Complete||map.Length!=new FileInfo(image).Length)throw new IOException($"La imagen está {map.Status.ToLowerInvariant()}: {map.FailedBytes:N0} bytes ilegibles y {map.PendingBytes:N0} pendientes. Este analizador aún no interpreta huecos; no se tratarán como datos reales.");
        // The hash is compared only when given, with ordinal equality, so a difference in letter
        // case also fails.
        if(hash!=null&&map.ImageSha256!=hash)throw new IOException("La imagen no coincide con el hash de adquisición.");
    }

    public static StorageVolume InspectStorage(string path){
        var local=LocalPath(path);
        while(!File.Exists(local)&&!Directory.Exists(local)) local=Path.GetDirectoryName(local)??throw new IOException("No se encontró el volumen.");
        var volumeBuffer=new StringBuilder(1024);
        if(!GetVolumePathName(local,volumeBuffer,volumeBuffer.Capacity))throw new IOException("No se pudo identificar el volumen.");
        var volume=volumeBuffer.ToString();
        // A drive root such as C:\ has exactly three characters; volumes mounted in folders return
        // longer roots and are refused.
        if(volume.Length!=3)throw new IOException("No se admiten volúmenes montados en carpetas.");
        var drive=new DriveInfo(volume);
        if(!drive.IsReady||drive.DriveType is not (DriveType.Removable or DriveType.Fixed))throw new IOException("Selecciona un disco local disponible.");
        // The volume is opened without read or write access, which is enough for the control
        // queries that follow.
        using var letterHandle=CreateFile(@"\\.\"+volume[..2],0,0x3,0,0x3,0,0);
        var extents=new byte[1024];
        // The reply must be at least 32 bytes and its first 32-bit value exactly 1, i.e. the
        // volume lies on a single disk; the disk number then comes from offset 8.
        if(letterHandle.IsInvalid||!DeviceIoControl(letterHandle,0x560000,null,0,extents,extents.Length,out var returned,0)||returned<32||BitConverter.ToInt32(extents,0)!=1)
            throw new IOException("Volumen compuesto o no identificable: operación bloqueada.");
        var disk=BitConverter.ToUInt32(extents,8);
        using var handle=CreateFile(@"\\.\PhysicalDrive"+disk,0,3,0,3,0,0);
        if(handle.IsInvalid)throw new IOException("No se pudo comprobar la conexión del disco.");
        // The zeroed 12-byte query reuses the extents buffer for the reply; at least 32 bytes are
        // required because offset 28 is read.
        var query=new byte[12];if(!DeviceIoControl(handle,0x2D1400,query,query.Length,extents,extents.Length,out returned,0)||returned<32)throw new IOException("No se pudo comprobar la conexión del disco.");
        return new StorageVolume(disk,BitConverter.ToInt32(extents,28),extents[10]!=0,drive.DriveFormat,drive.AvailableFreeSpace);
    }
    public static void ValidateStorage(StorageVolume volume,int? sourceDisk=null,long imageBytes=0){
        bool Known(){switch(volume.BusType){case 1: case 3: case 7: case 8: case 10: case 11: case 17: return true; default: return false;}}if(!Known())throw new IOException("Conexión de disco desconocida o virtual: operación bloqueada.");
        if(sourceDisk!=null&&volume.DiskNumber==sourceDisk.Value)throw new IOException("El destino pertenece a la misma memoria de origen. Elige otro dispositivo físico, no otra partición.");
        if(!string.Equals(volume.Format,"NTFS",StringComparison.OrdinalIgnoreCase)&&!string.Equals(volume.Format,"exFAT",StringComparison.OrdinalIgnoreCase))throw new IOException("El destino debe usar NTFS o exFAT. FAT32 no admite imágenes grandes. REVIVO-USB no formateará el destino.");
        // checked makes an overflowing sum throw instead of wrapping; a 4 GiB image needs 4 GiB
        // plus 256 MiB free.
        if(imageBytes>0&&volume.FreeBytes<checked(imageBytes+256L*1024*1024))throw new IOException("No hay espacio suficiente para la imagen y su registro.");
    }
    public static void RequireLocalDisk(string path,int? sourceDisk=null,long imageBytes=0)=>ValidateStorage(InspectStorage(path),sourceDisk,imageBytes);
    /// <summary>
    /// Unlike RequireLocalDisk, this also rejects removable media and bus type 7.
    /// </summary>
    public static void RequireInternalDisk(string path){var v=InspectStorage(path);ValidateStorage(v);if(v.Removable||v.BusType==7)throw new IOException("Esta operación requiere un disco interno.");}
    public static string CreateOutput(string parent,string prefix){
        var safeParent=LocalPath(parent);RequireLocalDisk(safeParent);
        // "recuperados" maps to Archivos and "sesion" to Analisis; other prefixes are used
        // unchanged.
        Directory.CreateDirectory(safeParent);var area=prefix switch{"recuperados"=>"Archivos","sesion"=>"Analisis",_=>prefix};
        // The suffix is the first 8 hex digits of a new Guid; "USB" also adds the local date and
        // time, e.g. USB-240101-0930-1a2b3c4d.
        var folder=Guid.NewGuid().ToString("N")[..8];var path=Path.Combine(safeParent,prefix=="USB"?$"USB-{DateTime.Now:yyMMdd-HHmm}-{folder}":area+"-"+folder);
        Directory.CreateDirectory(path);
        return path;
    }
    public static string SafeName(string original){
        // Both slash kinds count as separators, so only the last segment of an archive or device
        // path survives.
        var name=(original.Replace('\\','/').Split('/').LastOrDefault()?? "archivo");
        var invalid=Path.GetInvalidFileNameChars();name=new string(name.Select(c=>invalid.Contains(c)||char.IsControl(c)?'_':c).ToArray()).Trim(' ','.');
        // Over 120 characters, the name keeps its first 100 plus at most 16 characters of its
        // extension.
        if(name.Length>120)name=name[..100]+Path.GetExtension(name)[..Math.Min(16,Path.GetExtension(name).Length)];
        return string.IsNullOrWhiteSpace(name)?"archivo":name;
    }
}

/// <summary>
/// MatchesReference needs the reference and both reads to agree; RepeatMatches compares only the
/// two reads of the source.
/// </summary>
public sealed record StabilitySample(long Offset,int Length,string ReferenceSha256,string FirstSha256,string SecondSha256,bool MatchesReference,bool RepeatMatches);
public static class StabilityProbe{
    public static async Task<List<StabilitySample>> Run(IReadOnlySource source,Stream reference,string evidenceFolder,CancellationToken token,int sampleCount=32){
        // Source and reference must have equal length of at least 1 MiB, since every sample is
        // exactly 1 MiB.
        if(source.Length!=reference.Length||source.Length<1024*1024||!reference.CanSeek)throw new IOException("La referencia no tiene el tamaño esperado.");
        if(sampleCount<2||sampleCount>256)throw new IOException("Número de muestras no válido.");
        evidenceFolder=Safety.LocalPath(evidenceFolder);Safety.RequireLocalDisk(evidenceFolder);Directory.CreateDirectory(evidenceFolder);
        var size=1024*1024;var last=source.Length-size;
        // Samples are spread evenly from 0 to the last full 1 MiB start and rounded down to 4096;
        // with an 8 MiB source and 32 samples, i=1 gives 7340032/31=236775, rounded to 233472.
        // Fixed extra offsets within range are added, then duplicates dropped and sorted.
        var offsets=Enumerable.Range(0,sampleCount).Select(i=>last*(long)i/(sampleCount-1)/4096*4096).Concat(new[]{1429504L,9101312L,16777216L,13570768896L}.Where(x=>x<=last)).Distinct().Order().ToArray();
        var initial=new Dictionary<long,(string reference,string first)>();
        var buffer=new byte[size];var original=new byte[size];
        foreach(var offset in offsets){
            reference.Position=offset;await reference.ReadExactlyAsync(original,token);
            if(await source.Read(offset,buffer,token)!=size)throw new IOException("Lectura parcial; prueba detenida.");
            var hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(buffer));
            // CreateNew makes a leftover first-*.bin from an earlier run throw rather than be
            // overwritten.
            await using var copy=new FileStream(Path.Combine(evidenceFolder,$"first-{offset}.bin"),FileMode.CreateNew,FileAccess.Write,FileShare.None);await copy.WriteAsync(buffer,token);
            initial[offset]=(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(original)),hash);
        }
        var samples=new List<StabilitySample>();
        // The second pass runs in reverse, so each offset is reread only after every other sample
        // has been read.
        foreach(var offset in offsets.Reverse()){
            if(await source.Read(offset,buffer,token)!=size)throw new IOException("Lectura parcial; prueba detenida.");
            var hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(buffer));var first=initial[offset];
            // Second copies are written only when the reread differs, keeping the evidence folder
            // to the mismatches.
            if(hash!=first.first) {await using var copy=new FileStream(Path.Combine(evidenceFolder,$"second-{offset}.bin"),FileMode.CreateNew,FileAccess.Write,FileShare.None);await copy.WriteAsync(buffer,token);}
            samples.Add(new StabilitySample(offset,size,first.reference,first.first,hash,first.reference==first.first&&first.reference==hash,first.first==hash));
        }
        return samples.OrderBy(s=>s.Offset).ToList();
    }
}
