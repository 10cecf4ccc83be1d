/*
 * Builds and saves a plan to wipe a USB disk and, for FormatAndCopy, to copy checked files back,
 * but only after a chain of gates passes. It checks the disk and letter, requires that no
 * RescateUSB.Copia process is running, checks that the letter maps to the disk and that both
 * folders are internal, and checks for a reuse hold. It then matches the saved image hash and a
 * recent full diagnostic, re-hashes each passed catalog file, gives each a unique relative path
 * and checks capacity. Finally it writes plan.json.
 */
namespace Rescate.Core;
using System.Diagnostics;
using System.Text.Json;

public sealed record ReusePlan(string Id,string Operation,UsbDisk Target,string DriveLetter,string ImagePath,string ImageSha256,
    string DiagnosticPath,string ReportFolder,List<ReuseFile> Files,DateTime PreparedUtc,string Confirmation="");

public static class ReusePlanner{
 /// <summary>
 /// Letter checks are case-sensitive: "e" fails because 'e' sorts after 'Z'.
 /// </summary>
 public static void ValidateTarget(UsbDisk target,string letter,string operation){
  if(target.Number<0||target.Size<=0||target.IsBoot||target.IsSystem||string.IsNullOrWhiteSpace(target.UniqueId))throw new IOException("No se admite una unidad de arranque, sistema o sin identificar.");
  if(letter.Length!=1||letter[0]<'D'||letter[0]>'Z')throw new IOException("Selecciona una letra de USB entre D y Z.");
  if(operation!="FormatOnly"&&operation!="FormatAndCopy")throw new IOException("Operación de reutilización no admitida.");
 }
 /// <summary>
 /// For letter "E" this yields "BORRAR E:".
 /// </summary>
 public static string ConfirmationText(string letter)=>"BORRAR "+letter+":";
 /// <summary>
 /// Backslashes count as separators, so "a//b", "a\" or "..\x" each hold an empty, "." or ".."
 /// segment and are rejected; a colon also rules out drive-relative paths. The path is returned
 /// unchanged.
 /// </summary>
 public static string CheckedRelativePath(string path){
  if(string.IsNullOrWhiteSpace(path)||Path.IsPathRooted(path)||path.Contains(':')||path.Contains('\0')||
   path.Replace('\\','/').Split('/').Any(x=>x is ""or"."or".."))throw new IOException("Ruta de recopia no válida.");
  return path;
 }
 public static async Task<ReusePlan> Prepare(string caseFolder,string reviewFolder,UsbDisk target,string letter,string operation,CancellationToken token){
  // The process handles are disposed in the finally block even when the check throws.
  ValidateTarget(target,letter,operation);var running=Process.GetProcessesByName("RescateUSB.Copia"); try{
  if(running.Length>0)throw new IOException("Hay una adquisición o un diagnóstico activo. Espera a que termine antes de preparar el borrado.");
 }finally{foreach(var p in running)p.Dispose();}
  if(await UsbInventory.DiskNumberForLetter(letter,token)!=target.Number)throw new IOException("La letra no corresponde a la USB seleccionada.");
  caseFolder=Safety.LocalPath(caseFolder);reviewFolder=Safety.LocalPath(reviewFolder);Safety.RequireInternalDisk(caseFolder);Safety.RequireInternalDisk(reviewFolder);
  if(File.Exists(Path.Combine(caseFolder,"reuse-hold.json")))throw new IOException("Hay una alerta de consistencia pendiente en este caso. Debe resolverse antes de reutilizar la memoria.");
  string image=Safety.ImagePath(Path.Combine(caseFolder,"usb.img"));var map=JsonSerializer.Deserialize<AcquisitionMap>(await File.ReadAllTextAsync(image+".map.json",token),RecoveryEngine.Json)!;
  // Of several diagnostic folders, the result file with the latest write time wins.
  var diag=Directory.EnumerateDirectories(caseFolder,"diagnostico-*").Select(d=>Path.Combine(d,"diagnostic-result.json")).Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).ToArray();
  if(diag.Length==0)throw new IOException("Falta un diagnóstico completo de la USB. No se permite preparar su formateo.");string diagnostic=diag[0];
  var result=JsonSerializer.Deserialize<ReadDiagnosticResult>(await File.ReadAllTextAsync(diagnostic,token),RecoveryEngine.Json)!;
  // The diagnostic must be complete, error-free, the same size as the disk, match the map's image
  // hash and be under 24 hours old.
  if(!result.Complete||result.Error!=null||result.TotalBytes!=target.Size||result.Sha256!=map.ImageSha256||DateTime.UtcNow-result.DateUtc>TimeSpan.FromHours(24))throw new IOException("El último diagnóstico no es reciente, completo y coincidente con la copia. Reutilización bloqueada.");
  // The freshly computed hash, not the map's, goes into the plan.
  string currentHash=await RecoveryEngine.HashFile(image,token);
  if(!string.Equals(currentHash,map.ImageSha256,StringComparison.OrdinalIgnoreCase))throw new IOException("La imagen guardada cambió. No se permite borrar la USB.");
  var files=new List<ReuseFile>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var taken=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  string catalogText=await File.ReadAllTextAsync(Path.Combine(reviewFolder,"informes","por-tipo.json"),token);
  using var catalog=JsonDocument.Parse(catalogText);
  foreach(var entry in catalog.RootElement.GetProperty("files").EnumerateArray()){
   if(entry.GetProperty("status").GetString()!="01_Comprobacion_superada")continue;string source=Safety.LocalPath(entry.GetProperty("path").GetString()!);
   // The trailing backslash keeps a sibling such as "C:\rev2" from passing as inside "C:\rev".
   if(!source.StartsWith(reviewFolder.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))throw new IOException("Archivo fuera de la carpeta revisada.");
   // Files with the same hash are copied once; the first catalog entry wins.
   string sha=entry.GetProperty("sha256").GetString()!;if(!seen.Add(sha))continue;
   if(!string.Equals(await RecoveryEngine.HashFile(source,token),sha,StringComparison.OrdinalIgnoreCase))throw new IOException("Cambió un archivo revisado; no se prepara el borrado.");
   string group=Safety.SafeName(entry.GetProperty("group").GetString()!),name=Safety.SafeName(Path.GetFileName(source)),rel=CheckedRelativePath(Path.Combine(group,name));
   // A name already taken in the group gets " (2)", " (3)"... before its extension, so no checked file overwrites another.
   for(int n=2;!taken.Add(rel);n++)rel=CheckedRelativePath(Path.Combine(group,Path.GetFileNameWithoutExtension(name)+$" ({n})"+Path.GetExtension(name)));
   files.Add(new(source,rel,new FileInfo(source).Length,sha));
  }
  if(files.Count==0)throw new IOException("No hay archivos comprobados para respaldar la operación.");
  // The reserve is 134,217,728 bytes: files totalling 900,000,000 on a 1,000,000,000-byte disk
  // need 1,034,217,728 and are refused.
  if(files.Sum(f=>f.Length)+128L*1024*1024>target.Size)throw new IOException("Los archivos no caben con el margen reservado.");
  // Confirmation keeps its empty default here; only ConfirmationText gives the expected phrase.
  string folder=Safety.CreateOutput(caseFolder,"reutilizacion");var plan=new ReusePlan(Guid.NewGuid().ToString("N"),operation,target,letter,image,currentHash,diagnostic,folder,files,DateTime.UtcNow);
  await ImageAcquirer.AtomicJson(Path.Combine(folder,"plan.json"),plan);return plan;
 }
}
