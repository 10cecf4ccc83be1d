using Rescate.Core;

namespace Rescate.Tests;

public class ToolRunnerTests
{
    [Fact]
    public void FindNeedsExactlyOneTool()
    {
        var root = Directory.CreateTempSubdirectory("motores-").FullName;
        Assert.Throws<IOException>(() => new ToolRunner(root).Find("fls.exe"));
        foreach (var folder in new[] { "a", "b" }) { Directory.CreateDirectory(Path.Combine(root, folder)); File.WriteAllText(Path.Combine(root, folder, "fls.exe"), ""); }
        // Two copies in different subfolders are as fatal as none.
        Assert.Throws<IOException>(() => new ToolRunner(root).Find("fls.exe"));
    }

    /// <summary>
    /// The tool is a shell script, so this cannot run on Windows.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task RunGivesExitCodeAndLines()
    {
        var root = Directory.CreateTempSubdirectory("motores-").FullName; var tool = Path.Combine(root, "mmls.exe");
        File.WriteAllText(tool, "#!/bin/sh\necho \"$1\"\necho segunda\necho aviso >&2\nexit 3\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var lines = new List<string>();
        var result = await new ToolRunner(root).Run("mmls.exe", ["primera linea"], root, default, null, lines.Add);
        // Standard error comes back as Error along with the script's exit code.
        Assert.Equal((3, "aviso"), (result.ExitCode, result.Error.Trim()));
        // Standard output lines arrive in order, and the quoted argument stays one argument.
        Assert.Equal(new[] { "primera linea", "segunda" }, lines);
    }
}
