using Rescate.Core;

namespace Rescate.Tests;

public class StructureEvaluationTests
{
    [Fact]
    public void CandidatesKeepFileSystemRowsOnce()
    {
        var log = "Disk usb.img - 16 GB\n 1 P FAT32 LBA    0  32 33  1023 254 63   31260672\n" +
                  " 1 P FAT32 LBA    0  32 33  1023 254 63   31260672\n  D NTFS 0 1 1 100 254 63 1606500\n" +
                  "exFAT 0 1 1 200 254 63 3000000\n  P Linux 0 1 1 100 254 63 1606500\nNTFS sin números";
        // The duplicate row appears once, the Linux row and the row without numbers are dropped,
        // and spacing and leading markers are removed.
        Assert.Equal(new[] { "FAT32 LBA 0 32 33 1023 254 63 31260672", "NTFS 0 1 1 100 254 63 1606500", "exFAT 0 1 1 200 254 63 3000000" },
            StructureEvaluation.ParseCandidates(log));
    }
}
