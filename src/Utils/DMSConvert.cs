using Serilog;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace FenvaTia.NET.Utils;

internal class DMSConvert
{
    /// <summary>
    /// Converts decimal latitude longitude to longform DMS, coordinates with seconds in decimals (17'').
    /// </summary>
    public static (string DMSLatitude, string DMSLongitude) ConvertToLongDMS(double lat, double lng)
    {
        // Latitude:
        char latDir = (lat > 0) ? 'N' : 'S';                  // Determine if latitude is N or S
        lat = Math.Abs(lat);                                  // Convert lat to positive if negative
        double latDeg = Math.Floor(lat);                      // Latitude degree (whole number)
        // Rounding before the minute split removes float noise, so 494.99999… becomes 495.00 and
        // not 8' 14.99''.
        double latSec = Math.Round((lat - latDeg) * 3600.0, 2); // Latitude seconds by multiplying latitude decimal by 3600, rounded to two decimals.
        double latMin = Math.Floor(latSec / 60.0);            // convert extra seconds above 60 into full minutes. should result in seconds less than 60 and minutes by themselves
        latSec = Math.Round(latSec - (60.0 * latMin), 2); // Seconds are remainder after truncating seconds extra that are above 60 and converting to minutes

        // Longitude
        char lngDir = (lng > 0) ? 'E' : 'W';                    // Determine if longtitude is E or W
        lng = Math.Abs(lng);                                    // convert to positive if negative
        double lngDeg = Math.Floor(lng);                        // Longitude degree (whole number)
        double lngSec = Math.Round((lng - lngDeg) * 3600.0, 2); // Longitude seconds, rounded to two decimals
        double lngMin = Math.Floor(lngSec / 60.0);              // convert extra seconds above 60 into full minutes
        lngSec = Math.Round(lngSec - (60.0 * lngMin), 2);   // Seconds are remainder after truncating seconds extra

        string latDegS = latDeg.ToString("0", CultureInfo.InvariantCulture);
        string latMinS = latMin.ToString("0", CultureInfo.InvariantCulture);
        // Invariant culture keeps the decimal point whatever the user's locale is.
        string latSecS = latSec.ToString("0.00", CultureInfo.InvariantCulture);
        string lngDegS = lngDeg.ToString("0", CultureInfo.InvariantCulture);
        string lngMinS = lngMin.ToString("0", CultureInfo.InvariantCulture);
        string lngSecS = lngSec.ToString("0.00", CultureInfo.InvariantCulture);

        return (
            $"{latDir}{latDegS}° {latMinS}' {latSecS}''",
            $"{lngDir}{lngDegS}° {lngMinS}' {lngSecS}''"
        );
    }

    /// <summary>
    /// Converts decimal latitude longitude to shortform DMS, seconds as whole numbers (ie. 1703')
    /// </summary>
    public static (string DMSLatitude, string DMSLongitude) ConvertToShortDMS(double lat, double lng)
    {
        // Decimal latitude to DMS
        char latDir = (lat > 0) ? 'N' : 'S';                  // Determine if latitude is N or S
        lat = Math.Abs(lat);                                  // Convert lat to positive if negative
        double latDeg = Math.Floor(lat);                      // Latitude degree (whole number)
        // Floor truncates the seconds. Because the fraction is not rounded first, float error can
        // drop one second, for example on 48.1375.
        double latSec = Math.Floor((lat - latDeg) * 3600.0);  // Latitude seconds by multiplying latitude decimal by 3600 and returning the whole number.
        double latMin = Math.Floor(latSec / 60.0);            // convert extra seconds above 60 into full minutes. should result in seconds less than 60 and minutes by themselves
        latSec = Math.Round(latSec - (60.0 * latMin), 2); // Seconds are remainder after truncating seconds extra that are above 60 and converting to minutes

        // Decimal longitude to DMS
        char lngDir = (lng > 0) ? 'E' : 'W';                    // Determine if longtitude is E or W
        lng = Math.Abs(lng);                                    // convert to positive if negative
        double lngDeg = Math.Floor(lng);                        // Longitude degree (whole number)
        double lngSec = Math.Floor((lng - lngDeg) * 3600.0);    // Longitude seconds
        double lngMin = Math.Floor(lngSec / 60.0);              // convert extra seconds above 60 into full minutes
        lngSec = Math.Round(lngSec - (60.0 * lngMin), 0);   // Seconds are remainder after truncating seconds extra

        return (
            $"{latDir}{latDeg.ToString().PadLeft(2, '0')}{latMin.ToString().PadLeft(2, '0')}{latSec.ToString().PadLeft(2, '0')}",
            $"{lngDir}{lngDeg.ToString().PadLeft(3, '0')}{lngMin.ToString().PadLeft(2, '0')}{lngSec.ToString().PadLeft(2, '0')}"
        );
    }

    /// <summary>
    /// Debug command that needs exactly two invariant-culture numbers. If either one fails to
    /// parse, nothing is logged.
    /// </summary>
    internal static void DBG_Decimal_To_Long_DMS(string name, bool help, string[] args)
    {
        void PrintUsage()
        {
            Log.Information("{command} {args}" + Environment.NewLine + "{usage}", name, "<latitude> <longitude>", "" +
                "- latitude:  " + "degrees" + " | latitude of proposed accident location" + Environment.NewLine +
                "- longitude: " + "degrees" + " | longitude of proposed accident location"
            );
        }

        if (help || args.Length != 2)
        {
            PrintUsage();
            return;
        }

        if (double.TryParse(args[0], CultureInfo.InvariantCulture, out double lat) &&
            double.TryParse(args[1], CultureInfo.InvariantCulture, out double lng))
        {
            (string dmsLatitude, string dmsLongitude) = ConvertToLongDMS(lat, lng);

            Log.Information("DMS: {lat}, {lng}", dmsLatitude, dmsLongitude);
        }
    }

    internal static void DBG_Decimal_To_Short_DMS(string name, bool help, string[] args)
    {
        void PrintUsage()
        {
            Log.Information("{command} {args}" + Environment.NewLine + "{usage}", name, "<latitude> <longitude>", "" +
                "- latitude:  " + "degrees" + " | latitude of proposed accident location" + Environment.NewLine +
                "- longitude: " + "degrees" + " | longitude of proposed accident location"
            );
        }

        if (help || args.Length != 2)
        {
            PrintUsage();
            return;
        }

        if (double.TryParse(args[0], CultureInfo.InvariantCulture, out double lat) &&
            double.TryParse(args[1], CultureInfo.InvariantCulture, out double lng))
        {
            (string dmsLatitude, string dmsLongitude) = ConvertToShortDMS(lat, lng);

            Log.Information("DMS: {lat}, {lng}", dmsLatitude, dmsLongitude);
        }
    }
}
