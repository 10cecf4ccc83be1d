using Rescate.Core;

namespace Rescate.Tests;

public class RecoveryEngineTests
{
    static readonly VolumeCandidate Volume = new(2048, 512, "FAT32");

    [Fact]
    public void BodyLinesGiveExportableFilesOnly()
    {
        // Id is the index padded to seven digits. "(deleted)" is removed from the name and sets
        // the state. The sector offset is the volume's 2048.
        var deleted = RecoveryEngine.ParseBodyLine("0|/DCIM/foto.jpg (deleted)|123-128-1|r/rrwxrwxrwx|0|0|2048|0|0|0|0", Volume, 7)!;
        Assert.Equal(("0000007", "/DCIM/foto.jpg", 2048L, "123-128-1", "Eliminado · sin verificar", 2048L), (deleted.Id, deleted.Name, deleted.Size, deleted.Inode, deleted.State, deleted.SectorOffset));
        // A pipe inside the name survives, so fields are not simply split left to right.
        Assert.Equal("/a|b.txt", RecoveryEngine.ParseBodyLine("0|/a|b.txt|5|r/rrwxrwxrwx|0|0|10|0|0|0|0", Volume, 1)!.Name);
        // Directory entries are dropped.
        Assert.Null(RecoveryEngine.ParseBodyLine("0|/DCIM|4|d/drwxrwxrwx|0|0|0|0|0|0|0", Volume, 1));
        // Inodes with extra characters are rejected.
        Assert.Null(RecoveryEngine.ParseBodyLine("0|/x.txt|4;rm|r/rrwxrwxrwx|0|0|10|0|0|0|0", Volume, 1));
    }
}
