using Rescate.Core;

namespace Rescate.Tests;

public class InitialDiagnosticTests
{
    /// <summary>
    /// Three 1 MiB ranges, one per time in milliseconds; null means no recorded time.
    /// </summary>
    static AcquisitionMap Map(params double?[] times) => new("PhysicalDrive1|USB|M|P|S|3145728|512", 3145728, DateTime.UtcNow, "Completa", true, 3145728, 0, 0,
        "AB", null, null, null, null, times.Select((t, i) => new AcquisitionRange(i * 1048576L, 1048576, "Leído", t)).ToList());

    [Fact]
    public void SummaryCountsOnlyTimedBlocks()
    {
        Assert.Contains("Esta copia antigua no registró tiempos de lectura.", InitialDiagnostic.From(Map(null, null, null)).Summary);
        var timed = InitialDiagnostic.From(Map(500, 2500, 3000));
        // 2500 and 3000 exceed 2000 ms; 500 does not.
        Assert.Contains("Bloques medidos: 3 · mayores de 2 segundos: 2", timed.Summary);
        Assert.Equal(("Lectura y copia completas", 3000d), (timed.Status, timed.MaximumReadMilliseconds));
    }
}
