/*
 * Main takes one JSON request path, checks the request and destination paths, refuses to run while
 * any process whose name contains "recoverit" is open, and then branches on Mode. The diagnostic
 * modes compare the disk with the live USB inventory, then either compare sampled reads against a
 * reference image or run a full read diagnostic. Acquire mode validates the selection, records the
 * source identity and passes a PhysicalSource to ImageAcquirer. Every result goes into the
 * destination folder as JSON, and the exit code is 0 when complete, 2 when incomplete and 1 on an
 * exception. PhysicalSource checks bus type, model, length and sector size before any read, and
 * serves aligned reads through one 1 MiB native buffer aligned to 4096 bytes.
 */
using System;using System.Collections.Generic;using System.ComponentModel;using System.IO;using System.Runtime.InteropServices;using System.Text;using System.Linq;
using System.Text.Json;using System.Diagnostics;using System.Threading;using System.Threading.Tasks;using Rescate.Core;using Rescate.Acquire;
internal class Program{
 static async Task Main(string[] args){
  string? folder=null;
  try{
   if(args.Length!=1)throw new ArgumentException("Se requiere una solicitud de copia JSON.");var requestPath=Safety.LocalPath(args[0]);Safety.RequireLocalDisk(requestPath);
   var request=System.Text.Json.JsonSerializer.Deserialize<Request>(await File.ReadAllTextAsync(requestPath),RecoveryEngine.Json)??throw new IOException("Solicitud inválida.");
   // folder is set only after the destination passes its checks, so the catch block writes
   // completion.json only into a checked folder. ExpectedBytes is passed only in Acquire mode and
   // zero otherwise.
   var destination=Safety.LocalPath(request.Destination);Safety.RequireLocalDisk(destination,request.DiskNumber,request.Mode=="Acquire"?request.ExpectedBytes:0);folder=destination;
   if(Process.GetProcesses().Any(p=>p.ProcessName.Contains("recoverit",StringComparison.OrdinalIgnoreCase)))throw new IOException("Recoverit está abierto. Ciérralo antes de copiar la memoria.");
   // Setting e.Cancel keeps Ctrl+C from killing the process, so it cancels the token instead. The
   // timer also cancels when a file named STOP appears in the folder, checking every 500 ms.
   Directory.CreateDirectory(folder);using var cancel=new CancellationTokenSource();Console.CancelKeyPress+=(_,e)=>{e.Cancel=true;cancel.Cancel();};using var stopTimer=new Timer(_=>{if(File.Exists(Path.Combine(folder,"STOP")))cancel.Cancel();},null,500,500);
   if(request.Mode is"Diagnostic" or"DiagnosticSamples"){
    // This check runs in both diagnostic modes, even though DiagnosticSamples writes
    // samples-result.json instead.
    if(File.Exists(Path.Combine(folder,"diagnostic-result.json")))throw new IOException("Ya existe un diagnóstico; no se sobrescribe.");
    var disk=(await UsbInventory.List(cancel.Token)).SingleOrDefault(d=>d.Number==request.DiskNumber);
    // Every identity field must match exactly. A request without ExpectedUniqueId passes only if
    // the inventory also reports a null UniqueId.
    if(disk==null||disk.IsBoot||disk.IsSystem||disk.Size!=request.ExpectedBytes||disk.UniqueId!=request.ExpectedUniqueId||disk.FriendlyName!=request.ExpectedProduct)throw new IOException("El dispositivo cambió o es de arranque/sistema. Diagnóstico bloqueado.");
    // The last argument is true only for DiagnosticSamples, which opens the device with
    // NoBuffering.
    using var diagnosticSource=new PhysicalSource(request.DiskNumber,request.ExpectedBytes,request.ExpectedProduct,request.Mode=="DiagnosticSamples");
    if(request.Mode=="DiagnosticSamples"){
     var imagePath=Safety.ImagePath(request.ReferenceImage??throw new IOException("Falta la imagen de referencia."));using var image=File.Open(imagePath,FileMode.Open,FileAccess.Read,FileShare.Read);
     var samples=await StabilityProbe.Run(diagnosticSource,image,Path.Combine(folder,"samples"),cancel.Token);
     // Mismatches counts samples that differ from the reference image, and RepeatMismatches counts
     // samples whose repeated read differs.
     await ImageAcquirer.AtomicJson(Path.Combine(folder,"samples-result.json"),new{Confirmed=true,diagnosticSource.Identity,Mode="GENERIC_READ | FILE_FLAG_NO_BUFFERING",Count=samples.Count,Mismatches=samples.Count(s=>!s.MatchesReference),RepeatMismatches=samples.Count(s=>!s.RepeatMatches),Samples=samples,CheckedUtc=DateTime.UtcNow,Scope="Muestreo acotado; no certifica sectores no muestreados ni descarta caché interna del dispositivo."});
     return;
    }
    // Each progress report blocks until its JSON file is written, so the progress files are
    // written in order on the reporting thread.
    var diagnosticProgress=new SynchronousProgress(p=>ImageAcquirer.AtomicJson(Path.Combine(folder,"diagnostic-progress.json"),p).GetAwaiter().GetResult());var result=await ReadDiagnostic.Run(diagnosticSource,diagnosticProgress,cancel.Token);await ImageAcquirer.AtomicJson(Path.Combine(folder,"diagnostic-result.json"),result);Environment.ExitCode=result.Complete?0:2;return;
   }
   if(request.Mode!="Acquire")throw new IOException("Modo no admitido.");
   // La preselección visible no basta: en el instante de leer, el disco de la petición debe seguir siendo
   // exactamente el mismo en el inventario USB.
   var selected=new UsbDisk(request.DiskNumber,request.ExpectedProduct,"",request.ExpectedUniqueId??"",request.ExpectedBytes,"","",false,false,"");
   // current is null when the inventory no longer lists that disk number, and Validate receives it
   // that way.
   var current=(await UsbInventory.List(cancel.Token)).SingleOrDefault(d=>d.Number==request.DiskNumber);AcquisitionSelection.Validate(selected,current);
   using var source=new PhysicalSource(request.DiskNumber,request.ExpectedBytes,request.ExpectedProduct);
   // source.json is written before copying starts and records the identity read from the opened
   // device.
   await ImageAcquirer.AtomicJson(Path.Combine(folder,"source.json"),new{source.Identity,source.Length,source.SectorSize,Mode="GENERIC_READ",CapturedUtc=DateTime.UtcNow});
   var map=await new ImageAcquirer().Create(source,folder,false,null,cancel.Token);
   // The exit code is 2 when the map reports the copy as not complete.
   await ImageAcquirer.AtomicJson(Path.Combine(folder,"completion.json"),new{map.Status,map.Complete,map.ReadBytes,map.FailedBytes,map.PendingBytes,map.ImageSha256,map.Error,map.ErrorStage,map.ErrorOffset,map.ErrorCode});Environment.ExitCode=map.Complete?0:2;
  }catch(Exception ex){Console.Error.WriteLine(ex);if(folder!=null&&Directory.Exists(folder))await ImageAcquirer.AtomicJson(Path.Combine(folder,"completion.json"),new{Status="Error",Complete=false,ex.Message,Detail=ex.ToString()});Environment.ExitCode=1;}
 }
}
/// <summary>
/// System.Text.Json uses the constructor defaults for missing properties, so a request without Mode
/// is treated as Acquire.
/// </summary>
internal sealed record Request(int DiskNumber,long ExpectedBytes,string ExpectedProduct,string Destination,string Mode="Acquire",string? ExpectedUniqueId=null,string? ReferenceImage=null);
/// <summary>
/// Unlike Progress&lt;T&gt;, this calls the callback right away on the thread that reports, without
/// posting to a synchronization context.
/// </summary>
internal sealed class SynchronousProgress:IProgress<AcquisitionProgress>{Action<AcquisitionProgress> report;public SynchronousProgress(Action<AcquisitionProgress> report)=>this.report=report;public void Report(AcquisitionProgress value)=>report(value);}
namespace Rescate.Acquire{
using Microsoft.Win32.SafeHandles;using System.Buffers;using System.Runtime.InteropServices;using System.Threading;
public sealed class PhysicalSource:IReadOnlySource,IDisposable{
 /// <summary>
 /// Unbuffered reads need sector-aligned offsets, lengths and memory. Read checks the first two,
 /// and AlignedBuffer provides the memory alignment.
 /// </summary>
 const FileOptions NoBuffering=(FileOptions)0x20000000;
 readonly SafeFileHandle handle;public int? PhysicalDiskNumber{get;}public long Length{get;}public int SectorSize{get;}public string Identity{get;}public bool CanResume=>false;
 /// <summary>
 /// A single 1 MiB buffer backs every read, which is why Read rejects buffers larger than 1 MiB.
 /// </summary>
 readonly AlignedBuffer aligned=new(1024*1024);
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool DeviceIoControl(SafeFileHandle file,uint code,byte[]? input,int inputSize,byte[] output,int outputSize,out int returned,IntPtr overlapped);
 public PhysicalSource(int disk,long expectedLength,string expectedProduct,bool unbuffered=false){
  // Accepted ranges are disk 0 to 256, length 1 byte to 2 TiB, and a non-blank product name.
  if(disk<0||disk>256||expectedLength<=0||expectedLength>2L*1024*1024*1024*1024||string.IsNullOrWhiteSpace(expectedProduct))throw new IOException("Selección de dispositivo no válida.");PhysicalDiskNumber=disk;
  try{
   // DeviceIoControl is called without an OVERLAPPED structure, so the queries use a second,
   // synchronous handle that is closed when the constructor ends. The asynchronous handle is used
   // only for reads.
   handle=File.OpenHandle(@"\\.\PhysicalDrive"+disk,FileMode.Open,FileAccess.Read,FileShare.ReadWrite,FileOptions.Asynchronous|(unbuffered?NoBuffering:FileOptions.None));
   using var validation=File.OpenHandle(@"\\.\PhysicalDrive"+disk,FileMode.Open,FileAccess.Read,FileShare.ReadWrite,FileOptions.None);
   // IOCTL_STORAGE_QUERY_PROPERTY devuelve STORAGE_DEVICE_DESCRIPTOR: BusType en offset 28 (USB=7),
   // offsets de vendor/producto/serie en 12/16/24.
   var descriptor=Query(validation,0x002D1400,new byte[12],4096);if(BitConverter.ToInt32(descriptor,28)!=7)throw new IOException("El origen no es un dispositivo USB. Operación bloqueada.");
   var product=Field(descriptor,16);var serial=Field(descriptor,24);var vendor=Field(descriptor,12);
   // For example, "Generic Flash Disk USB Device" becomes "Generic Flash Disk", which matches
   // vendor "Generic" plus product "Flash Disk", ignoring case.
   var expectedModel=expectedProduct.Replace(" USB Device","",StringComparison.OrdinalIgnoreCase).Trim();if(expectedModel.Length==0||!(vendor+" "+product).Contains(expectedModel,StringComparison.OrdinalIgnoreCase))throw new IOException($"Cambió el modelo del origen: {vendor} {product}.");
   // DISK_GEOMETRY y GET_LENGTH_INFORMATION son estructuras nativas; BytesPerSector está en offset 20.
   var geometry=Query(validation,0x00070000,null,24);SectorSize=BitConverter.ToInt32(geometry,20);Length=BitConverter.ToInt64(Query(validation,0x0007405C,null,8),0);
   // Only sector sizes of 512 and 4096 are accepted, and the length must equal the size the
   // request expects.
   if(Length!=expectedLength||SectorSize is not (512 or 4096))throw new IOException("Cambió la capacidad o la geometría del dispositivo. No se leerá.");
   Identity=$"PhysicalDrive{disk}|USB|{vendor}|{product}|{serial}|{Length}|{SectorSize}";
  }catch{handle?.Dispose();((IDisposable)aligned).Dispose();throw;}
 }
 /// <summary>
 /// For example, with 512-byte sectors, offset 1024 with 4096 bytes is accepted, but offset 100 is
 /// rejected. The last test keeps offset plus length within the device.
 /// </summary>
 public async ValueTask<int> Read(long offset,Memory<byte> buffer,CancellationToken token){
  if(offset<0||offset%SectorSize!=0||buffer.Length%SectorSize!=0||buffer.Length>1024*1024||offset>Length-buffer.Length)throw new IOException("Lectura fuera de límites o sin alineación.");
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(15));
  // The device reads into the aligned buffer, and only the bytes actually read are copied to the
  // caller.
  try{var target=aligned.Memory[..buffer.Length];var read=await RandomAccess.ReadAsync(handle,target,offset,timeout.Token);target[..read].CopyTo(buffer);return read;}
  catch(OperationCanceledException) when(!token.IsCancellationRequested){throw new TimeoutException("El dispositivo no respondió en 15 segundos. Copia detenida; no se reintentó.");}
 }
 /// <summary>
 /// At least min(size, 32) bytes must come back. The 8- and 24-byte queries must be filled
 /// completely, and the descriptor must cover offsets 12 to 31.
 /// </summary>
 static byte[] Query(SafeFileHandle queryHandle,uint code,byte[]? input,int size){var buffer=new byte[size];if(!DeviceIoControl(queryHandle,code,input,input?.Length??0,buffer,size,out var returned,IntPtr.Zero))throw new Win32Exception(Marshal.GetLastWin32Error());if(returned<Math.Min(size,32))throw new IOException("Respuesta de dispositivo incompleta.");return buffer;}
 /// <summary>
 /// A zero or out-of-range offset gives an empty string. Otherwise the ASCII text runs up to the
 /// first NUL or the buffer's end and is trimmed.
 /// </summary>
 static string Field(byte[] data,int offsetPosition){var offset=BitConverter.ToInt32(data,offsetPosition);if(offset<=0||offset>=data.Length)return "";int end=Array.IndexOf(data,(byte)0,offset);if(end<0)end=data.Length;return Encoding.ASCII.GetString(data,offset,end-offset).Trim();}
 public void Dispose(){handle.Dispose();((IDisposable)aligned).Dispose();}
}
/// <summary>
/// Wraps native memory aligned to 4096 bytes as Memory&lt;byte&gt;, so RandomAccess reads land on
/// an aligned address.
/// </summary>
sealed class AlignedBuffer:MemoryManager<byte>{
 unsafe byte* data;readonly int length;
 public unsafe AlignedBuffer(int size){length=size;data=(byte*)NativeMemory.AlignedAlloc((nuint)size,4096);if(data==null)throw new OutOfMemoryException();}
 /// <summary>
 /// After Dispose, data is null, so later access throws ObjectDisposedException.
 /// </summary>
 public override unsafe Span<byte> GetSpan()=>data==null?throw new ObjectDisposedException(nameof(AlignedBuffer)):new Span<byte>(data,length);
 /// <summary>
 /// Native memory never moves, so Pin only returns a pointer and Unpin does nothing. An index equal
 /// to length is allowed.
 /// </summary>
 public override unsafe MemoryHandle Pin(int elementIndex=0){if(data==null||(uint)elementIndex>(uint)length)throw new ArgumentOutOfRangeException(nameof(elementIndex));return new MemoryHandle(data+elementIndex);}
 public override void Unpin(){}
 /// <summary>
 /// Nulling data stops a second Dispose from freeing the memory twice.
 /// </summary>
 protected override unsafe void Dispose(bool disposing){if(data!=null){NativeMemory.AlignedFree(data);data=null;}}
}
}
