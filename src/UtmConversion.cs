using System;

namespace ChizroidM
{
    /// <summary>
    /// WGS84 latitude and longitude to UTM and MGRS, for the My location panel.
    /// </summary>
    internal static class UtmConversion
    {
        private const double A = 6378137.0;
        private const double F = 1 / 298.257223563;
        private const double K0 = 0.9996;
        private const double FALSE_EASTING = 500000;
        private const double FALSE_NORTHING_SOUTH = 10000000;
        private const string LATITUDE_BANDS = "CDEFGHJKLMNPQRSTUVWX";
        // The letters of the 100 km squares: columns in three sets by zone, rows from A (odd
        // zones) or F (even zones).
        private static readonly string[] COLUMN_LETTERS = { "STUVWXYZ", "ABCDEFGH", "JKLMNPQR" };
        private const string ROW_LETTERS = "ABCDEFGHJKLMNPQRSTUV";

        /// <summary>
        /// Zone number and latitude band, easting and northing in whole metres, e.g. "54S 388435 3949293".
        /// </summary>
        public static string latLon2UTM(double lat, double lon)
        {
            int zone;
            char band;
            int easting, northing;
            toUtm(lat, lon, out zone, out band, out easting, out northing);
            return zone + "" + band + " " + easting + " " + northing;
        }

        /// <summary>
        /// The MGRS reference with 1 m digits, e.g. "54SUE 88435 49293".
        /// </summary>
        public static string latLon2MGRUTM(double lat, double lon)
        {
            int zone;
            char band;
            int easting, northing;
            toUtm(lat, lon, out zone, out band, out easting, out northing);
            char column = COLUMN_LETTERS[zone % 3][easting / 100000 - 1];
            char row = ROW_LETTERS[(northing / 100000 + (zone % 2 == 0 ? 5 : 0)) % 20];
            return zone + "" + band + column + row + " " + (easting % 100000).ToString("D5") + " " + (northing % 100000).ToString("D5");
        }

        private static void toUtm(double lat, double lon, out int zone, out char band, out int easting, out int northing)
        {
            zone = Math.Min((int)Math.Floor((lon + 180) / 6) + 1, 60);
            // Southwest Norway and Svalbard have zones of other widths.
            if (lat >= 56 && lat < 64 && lon >= 3 && lon < 12)
            {
                zone = 32;
            }
            else if (lat >= 72 && lon >= 0 && lon < 42)
            {
                zone = lon < 9 ? 31 : lon < 21 ? 33 : lon < 33 ? 35 : 37;
            }
            // Bands are 8° from C at 80°S; X spans 72°N to 84°N.
            band = LATITUDE_BANDS[Math.Max(0, Math.Min((int)Math.Floor((lat + 80) / 8), LATITUDE_BANDS.Length - 1))];

            // Transverse Mercator on the WGS84 ellipsoid, in the series of Snyder's "Map
            // Projections: A Working Manual" (USGS, 1987).
            double e2 = F * (2 - F);
            double ep2 = e2 / (1 - e2);
            double phi = lat * Math.PI / 180;
            double sin = Math.Sin(phi), cos = Math.Cos(phi), tan = Math.Tan(phi);
            double n = A / Math.Sqrt(1 - e2 * sin * sin);
            double t = tan * tan;
            double c = ep2 * cos * cos;
            double a = cos * (lon - (zone * 6 - 183)) * Math.PI / 180;
            double m = A * ((1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256) * phi
                - (3 * e2 / 8 + 3 * e2 * e2 / 32 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(2 * phi)
                + (15 * e2 * e2 / 256 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(4 * phi)
                - (35 * e2 * e2 * e2 / 3072) * Math.Sin(6 * phi));
            double x = K0 * n * (a + (1 - t + c) * Math.Pow(a, 3) / 6
                + (5 - 18 * t + t * t + 72 * c - 58 * ep2) * Math.Pow(a, 5) / 120);
            double y = K0 * (m + n * tan * (a * a / 2 + (5 - t + 9 * c + 4 * c * c) * Math.Pow(a, 4) / 24
                + (61 - 58 * t + t * t + 600 * c - 330 * ep2) * Math.Pow(a, 6) / 720));
            easting = (int)(x + FALSE_EASTING);
            northing = (int)(lat < 0 ? y + FALSE_NORTHING_SOUTH : y);
        }
    }
}
