/*
 * Checks DMSConvert's long and short degree-minute-second formats in both hemisphere pairs. For
 * example, 48.125 gives 48° 7' 30'' (0.125 × 60 = 7.5 minutes), and short longitudes take three
 * degree digits.
 */
using FenvaTia.NET.Utils;

namespace FenvaTia.NET.Tests;

public class DMSConvertTests
{
    [Fact]
    public void ConvertsPointsInEachHemisphere()
    {
        Assert.Equal(("N48° 7' 30.00''", "E11° 30' 0.00''"), DMSConvert.ConvertToLongDMS(48.125, 11.5));
        Assert.Equal(("S33° 52' 30.00''", "W151° 15' 0.00''"), DMSConvert.ConvertToLongDMS(-33.875, -151.25));

        Assert.Equal(("N480730", "E0113000"), DMSConvert.ConvertToShortDMS(48.125, 11.5));
        Assert.Equal(("S335230", "W1511500"), DMSConvert.ConvertToShortDMS(-33.875, -151.25));
    }
}
