/*
 * Copies a disk image to a local work file while hashing it, confirms the copy matches, runs
 * TestDisk's analyze and search on that copy, then rehashes it to prove the engine left it
 * unchanged. Partition-like lines from the TestDisk log become candidates in a StructureReport,
 * saved as JSON plus a text summary beside the work copy. Any failure inside the output folder
 * writes an incomplete-status JSON and rethrows.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace Rescate.Core;
public sealed record StructureReport(string Status,string OriginalImage,string WorkImage,string OriginalSha256,string WorkSha256,int ExitCode,string[] Candidates,string LogPath,DateTime DateUtc){
 /// <summary>
 /// An empty candidate list is worded so it does not rule out recovery by file signatures.
 /// </summary>
 public string Summary=>"EVALUACIÓN DE ESTRUCTURA · TestDisk 7.2\n"+Status+"\n\n"+(Candidates.Length==0?"No se identificaron candidatos en el registro. Esto no descarta archivos recuperables por firmas.":"Estructuras candidatas (aún no prueban que sean reparables):\n"+string.Join("\n",Candidates))+"\n\nSe analizó una copia local verificada. No se reparó ni modificó la USB ni la imagen original. El siguiente paso es revisar los candidatos; no se aplican cambios automáticamente.\n\nRegistro: "+LogPath;
}
public sealed class StructureEvaluation{
 private readonly string root; public StructureEvaluation(string engineRoot){root=engineRoot;}
 public async Task<StructureReport> Run(string imagePath,string destination,IProgress<ScanProgress>? progress,CancellationToken token){
  token.ThrowIfCancellationRequested();
  var original=Safety.ImagePath(imagePath); Safety.RequireLocalDisk(destination);
  using(var guard=File.Open(original,FileMode.Open,FileAccess.Read,FileShare.Read)){
   // Needs room for a full copy plus a 256 MiB margin for the log; a 4 GiB image needs just over
   // 4.25 GiB free.
   if(new DriveInfo(Path.GetPathRoot(destination)!).AvailableFreeSpace<guard.Length+256L*1024*1024)throw new IOException("Se necesita espacio para otra copia completa de la imagen y su registro.");
   string folder=Safety.CreateOutput(destination,"evaluacion-estructura"); string work=Path.Combine(folder,"copia-trabajo.img"); string log=Path.Combine(folder,"testdisk.log");
   try{using(var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256)){
      // CreateNew throws if a work copy already exists instead of overwriting it.
      await using(var output=new FileStream(work,FileMode.CreateNew,FileAccess.Write,FileShare.None,1024*1024,true)){var buffer=new byte[1024*1024];long copied=0;
      // The original's hash is built from exactly the bytes written, so it describes what was
      // copied.
      while(true){int count=await guard.ReadAsync(buffer,token);if(count<=0)break;await output.WriteAsync(buffer.AsMemory(0,count),token);hash.AppendData(buffer,0,count);copied+=count;progress?.Report(new("Preparando copia local para evaluar la estructura…",(int)(copied*100/guard.Length)));}
      // Flush(true) pushes the data to disk before the work file is reread for hashing.
      await output.FlushAsync(token);output.Flush(true);}
      string originalHash=Convert.ToHexString(hash.GetHashAndReset());
      // The work file is hashed separately from disk; any mismatch with the streamed hash blocks
      // the evaluation.
      Safety.CheckAcquisition(original,originalHash);string workHash=await RecoveryEngine.HashFile(work,token);if(originalHash!=workHash)throw new IOException("La copia de trabajo no coincide con la imagen. Evaluación bloqueada.");
      progress?.Report(new("TestDisk busca estructuras en la copia local. Puede tardar; puedes detenerlo.",null));
      // The output folder is the working directory, which is where testdisk.log is then looked
      // for.
      var result=await new ToolRunner(root).Run("testdisk_win.exe",["/debug","/log","/cmd",work,"analyze,search"],folder,token);
      string text=File.Exists(log)?await File.ReadAllTextAsync(log,token):"";
      // A second hash after the run catches any write the engine made to the work copy.
      workHash=await RecoveryEngine.HashFile(work,token);if(workHash!=originalHash)throw new IOException("El motor modificó la copia de trabajo inesperadamente; evaluación no válida. El original permanece protegido.");
      // Completion needs both a zero exit code and the normal-exit line in the log.
      var ok=result.ExitCode==0&&text.Contains("TestDisk exited normally.",StringComparison.Ordinal);
      var report=new StructureReport(ok?"Evaluación terminada; reparabilidad no confirmada":"Evaluación incompleta; no permite concluir reparabilidad",original,work,originalHash,workHash,result.ExitCode,ParseCandidates(text),log,DateTime.UtcNow);
      await ImageAcquirer.AtomicJson(Path.Combine(folder,"evaluacion.json"),report);await File.WriteAllTextAsync(Path.Combine(folder,"resumen.txt"),report.Summary,token);return report;
   }}catch(Exception ex){await ImageAcquirer.AtomicJson(Path.Combine(folder,"evaluacion-incompleta.json"),new{Status="Incompleta",Error=ex.Message,Original=original,Copia=work});throw;}
  }
 }
 /// <summary>
 /// Keeps lines naming FAT, NTFS or exFAT followed by at least seven numbers, optionally led by an
 /// index and a one-letter flag. That prefix is removed only when the flag is present. The code
 /// then collapses whitespace, drops duplicates and keeps at most 100. For example, "1 * FAT32 LBA
 /// 0 1 1  100 254 63  1606437" becomes "FAT32 LBA 0 1 1 100 254 63 1606437".
 /// </summary>
 public static string[] ParseCandidates(string text)=>text.Split('\n').Select(s=>s.Trim()).Where(s=>Regex.IsMatch(s,@"^(?:\d+\s+)?(?:[PLED*]\s+)?(?:FAT(?:12|16|32)(?:\s+LBA)?|NTFS|HPFS - NTFS|exFAT)\s+\d+\s+\d+\s+\d+\s+\d+\s+\d+\s+\d+\s+\d+",RegexOptions.IgnoreCase)).Select(s=>Regex.Replace(s,@"^(?:\d+\s+)?[PLED*]\s+","")).Select(s=>Regex.Replace(s,@"\s+"," ")).Distinct().Take(100).ToArray();
}
