/*
 * Checks that the static GameDataDisplayService methods update a DashboardViewModel created
 * beforehand. A connect sets the connected text and leaves the data blank. Game data fills the
 * fields, with coordinates to three decimals and other values as whole numbers. A disconnect
 * clears them again. The culture is set to invariant first, so the expected strings do not depend
 * on the machine's decimal separator.
 */
using System.Globalization;
using FenvaTia.NET.Models.DTO;
using FenvaTia.NET.Services;
using FenvaTia.NET.ViewModels;

namespace FenvaTia.NET.Tests;

public class DashboardTests
{
    [Fact]
    public void DisplayServiceShowsConnectionAndDataOnTheDashboard()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        DashboardViewModel dashboard = new();

        GameDataDisplayService.DisplayConnect("MSFS");
        Assert.Equal("Connected to MSFS", dashboard.ConnectedGame);
        Assert.Equal(string.Empty, dashboard.SimDataLatitude);

        GameDataDisplayService.DisplayGameData("MSFS", new GameData
        {
            Software = "MSFS",
            AircraftType = "H145",
            Latitude = 48.12345,
            Longitude = -11.5,
            AltitudeAMSL = 2000.4,
            AltitudeAGL = 1500.6,
            Heading = 270.2,
            Speed = 120,
        });
        Assert.Equal("H145", dashboard.SimDataAircraft);
        Assert.Equal("48.123", dashboard.SimDataLatitude);
        Assert.Equal("-11.500", dashboard.SimDataLongitude);
        // 2000.4 becomes 2000 and 1500.6 becomes 1501, so the values are rounded, not cut off.
        Assert.Equal("2000", dashboard.SimDataAltAMSL);
        Assert.Equal("1501", dashboard.SimDataAltAGL);
        Assert.Equal("270", dashboard.SimDataHeading);
        Assert.Equal("120", dashboard.SimDataSpeed);
        Assert.Equal("MSFS", dashboard.SimDataSimulator);

        GameDataDisplayService.DisplayDisconnect();
        Assert.Equal("Not connected", dashboard.ConnectedGame);
        Assert.Equal(string.Empty, dashboard.SimDataAircraft);

        dashboard.Dispose();
    }
}
