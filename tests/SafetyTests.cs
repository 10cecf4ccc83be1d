using Rescate.Core;

namespace Rescate.Tests;

public class SafetyTests
{
    [Fact]
    public void StorageRefusesTheSourceFat32AndTooLittleSpace()
    {
        // Free space is 1,000,000,000 bytes plus a 256 MiB reserve.
        var volume = new Safety.StorageVolume(1, 11, false, "NTFS", 1_000_000_000 + 256L * 1024 * 1024);
        Safety.ValidateStorage(volume, 2, 1_000_000_000);
        // Refused when the volume is on disk 1, the same disk number as the volume.
        Assert.Throws<IOException>(() => Safety.ValidateStorage(volume, 1, 0));
        Assert.Throws<IOException>(() => Safety.ValidateStorage(volume with { Format = "FAT32" }));
        // One byte more would eat into the reserve.
        Assert.Throws<IOException>(() => Safety.ValidateStorage(volume, 2, 1_000_000_001));
    }

    [Fact]
    public void SafeNameKeepsOnlyAPlainFileName()
    {
        // Folders are dropped, the tab becomes '_', and the trailing dot and space are trimmed.
        Assert.Equal("fo_to.jpg", Safety.SafeName("../DCIM\\100\\fo\tto.jpg. "));
        Assert.Equal("archivo", Safety.SafeName("carpeta/.."));
        // The stem is cut to 100 characters; the extension is kept.
        var cut = Safety.SafeName(new string('a', 125) + ".jpeg");
        Assert.Equal(new string('a', 100) + ".jpeg", cut);
    }
}
