/*
 * Finds one executable under the engine root and runs it with redirected streams, returning its
 * exit code and captured output. Standard error is always read as text. Standard output is either
 * read as lines, with an optional callback, or copied raw into a caller's stream. Cancellation
 * kills the process tree, but the token is only rechecked after both streams drain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Rescate.Core;
public sealed record ToolResult(int ExitCode,string Output,string Error);
public sealed class ToolRunner{
 private readonly string root; public ToolRunner(string engineRoot){root=engineRoot;}
 /// <summary>
 /// Searches all subdirectories; zero or several matches both throw, so the name must be unique
 /// under the root.
 /// </summary>
 public string Find(string name){var matches=Directory.GetFiles(root,name,SearchOption.AllDirectories);if(matches.Length!=1)throw new IOException("Motor no disponible o ambiguo: "+name);return matches[0];}
 public async Task<ToolResult> Run(string name,IEnumerable<string> args,string working,CancellationToken token,Stream? binaryOutput=null,Action<string>? lineOutput=null)
 {
  var start=new ProcessStartInfo(Find(name)){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=working,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true};
  foreach(var arg in args)start.ArgumentList.Add(arg);
  // Asks Windows to run these two tools with the caller's privileges instead of prompting for
  // elevation.
  if(name is "photorec_win.exe" or "testdisk_win.exe")start.Environment["__COMPAT_LAYER"]="RunAsInvoker";
  token.ThrowIfCancellationRequested();
  using var process=Process.Start(start)??throw new IOException("No se pudo iniciar el motor.");
  // Closing input right away gives the tool end-of-input, so it cannot wait on the keyboard.
  process.StandardInput.Close();
  using var cancel=token.Register(()=>{try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}});
  // Both readers start before the wait so neither pipe fills and stalls the process. They ignore
  // the token so reading finishes even after a kill.
  var error=Collect(process.StandardError,null,CancellationToken.None);
  var output=binaryOutput==null?Collect(process.StandardOutput,lineOutput,CancellationToken.None):Copy(process.StandardOutput.BaseStream,binaryOutput);
  await process.WaitForExitAsync(CancellationToken.None);
  // A cancelled run still throws here, after its output has been collected.
  var code=process.ExitCode;var outputText=await output;var errorText=await error;token.ThrowIfCancellationRequested();
  return new(code,outputText,errorText);
 }
 private static async Task<string> Copy(Stream source,Stream destination){await source.CopyToAsync(destination);return "";}
 private static async Task<string> Collect(StreamReader reader,Action<string>? callback,CancellationToken token)
 {
  var builder=new StringBuilder();string? line;
  // Text capture stops growing at 256,000 characters, but the callback still receives every line.
  while((line=await reader.ReadLineAsync(token))!=null){callback?.Invoke(line);if(builder.Length<256_000)builder.AppendLine(line);}
  return builder.ToString();
 }
}
