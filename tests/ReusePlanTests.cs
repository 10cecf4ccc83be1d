using Rescate.Core;

namespace Rescate.Tests;

public class ReusePlanTests
{
    [Fact]
    public void RelativePathsStayInsideTheCopy()
    {
        Assert.Equal("Fotos/a.jpg", ReusePlanner.CheckedRelativePath("Fotos/a.jpg"));
        // Refused: absolute paths, escaping by "..", drive-relative paths and empty segments.
        foreach (var path in new[] { "/Fotos/a.jpg", "Fotos/../../a.jpg", "C:a.jpg", "Fotos//a.jpg" })
            Assert.Throws<IOException>(() => ReusePlanner.CheckedRelativePath(path));
    }

    [Fact]
    public void TargetMustBeAnIdentifiedUsbLetterAndOperation()
    {
        var target = new UsbDisk(2, "Marca USB Device", "S1", "USBSTOR\\1", 16_000_000_000, "USB", "MBR", false, false, "Healthy");
        // Only a usable letter, a non-boot disk and a known operation pass.
        ReusePlanner.ValidateTarget(target, "E", "FormatAndCopy");
        Assert.Throws<IOException>(() => ReusePlanner.ValidateTarget(target with { IsBoot = true }, "E", "FormatOnly"));
        Assert.Throws<IOException>(() => ReusePlanner.ValidateTarget(target, "C", "FormatOnly"));
        Assert.Throws<IOException>(() => ReusePlanner.ValidateTarget(target, "E", "Wipe"));
    }
}
