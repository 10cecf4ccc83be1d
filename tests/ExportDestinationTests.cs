using Rescate.Core;

namespace Rescate.Tests;

public class ExportDestinationTests
{
    static readonly Safety.StorageVolume Usb = new(2, 7, true, "FAT32", 10_000_000_000);
    static readonly UsbDisk Target = new(2, "Otra USB Device", "NUEVA123", "USBSTOR\\NUEVA", 32_000_000_000, "USB", "MBR", false, false, "Healthy");

    [Fact]
    public void FilesNeedAKnownBusRoomAndTheFat32Limit()
    {
        // uint.MaxValue bytes is the largest single file accepted on FAT32; one more is refused.
        ExportDestination.ValidateFiles(Usb, [uint.MaxValue]);
        // Bus type 15 is refused.
        Assert.Throws<IOException>(() => ExportDestination.ValidateFiles(Usb with { BusType = 15 }, [1]));
        Assert.Throws<IOException>(() => ExportDestination.ValidateFiles(Usb, [uint.MaxValue + 1L]));
        // On NTFS, 16 MiB of free space must stay unused.
        Assert.Throws<IOException>(() => ExportDestination.ValidateFiles(Usb with { Format = "NTFS" }, [Usb.FreeBytes - 16L * 1024 * 1024 + 1]));
    }

    [Fact]
    public void OriginalStickIsNeverTheDestination()
    {
        ExportDestination.ValidateOriginal(Target, 16_000_000_000, "ORIGEN99", "USBSTOR\\ORIGEN");
        // Unique ids match regardless of case.
        Assert.Throws<IOException>(() => ExportDestination.ValidateOriginal(Target, 16_000_000_000, "ORIGEN99", "usbstor\\nueva"));
        // Serials match regardless of case.
        Assert.Throws<IOException>(() => ExportDestination.ValidateOriginal(Target, 16_000_000_000, "nueva123", ""));
        // Equal size with an unrelated serial is still refused.
        Assert.Throws<IOException>(() => ExportDestination.ValidateOriginal(Target, Target.Size, "0000", ""));
    }
}
