/*
 * Checks the coordinate texts the app shows. A map-centre pixel at a zoom level becomes
 * micro-degrees, then decimal degrees, degrees-minutes-seconds, a UTM string and an MGRS-style
 * grid string, and each is compared exactly. Other tests pass latitude and longitude straight to
 * the UTM conversion, at reference points and at zone and band edges.
 */
using Xunit;

namespace ChizroidM.Tests
{
    public class MyLocationTests
    {
        /// <summary>
        /// The four texts that MyLocDialog.UpdateDialog builds for the map's centre.
        /// </summary>
        private static string[] texts(double pixCx, double pixCy, int level)
        {
            int[] e6xy = new int[2];
            // Fills e6xy in place in millionths of a degree, with longitude at index 0 and
            // latitude at index 1.
            CyberJpImageLoader.pixelToDegree(ref e6xy, pixCx, pixCy, level);
            // Dividing by a million gives degrees, so 35681236 becomes 35.681236.
            double lat = e6xy[1] / 1000000.0;
            double lon = e6xy[0] / 1000000.0;
            return new[] { lat + "," + lon, GeoUtil.formatDMSSdouble(lat) + "," + GeoUtil.formatDMSSdouble(lon),
                UtmConversion.latLon2UTM(lat, lon), UtmConversion.latLon2MGRUTM(lat, lon) };
        }

        [Fact]
        public void MapCentreNearTokyoStationInEveryForm()
        {
            // Tokyo Station, 35.681236 139.767125, is 54S 388435 3949293 (54SUE 88435 49293); its
            // pixel of level 18 comes back 27 micro-degrees, 2.4 m, east of it.
            Assert.Equal(new[] { "35.681236,139.767152", "35°40'52.4,139°46'01.7", "54S 388438 3949293", "54SUE 88438 49293" },
                texts(59608913, 26425995, 18));
        }

        [Fact]
        public void UtmOfReferencePoints()
        {
            Assert.Equal("54S 388435 3949293", UtmConversion.latLon2UTM(35.681236, 139.767125));
            Assert.Equal("54SUE 88435 49293", UtmConversion.latLon2MGRUTM(35.681236, 139.767125));
            // On zone 54's central meridian at the equator.
            Assert.Equal("54N 500000 0", UtmConversion.latLon2UTM(0, 141));
            // At the equator the northing is 0, and on the central meridian the easting is 500000,
            // so the digits inside the square are all zeros.
            Assert.Equal("54NWF 00000 00000", UtmConversion.latLon2MGRUTM(0, 141));
            // South of the equator, with the false northing: Sydney.
            Assert.Equal("56H 334368 6250948", UtmConversion.latLon2UTM(-33.8688, 151.2093));
            Assert.Equal("56HLH 34368 50948", UtmConversion.latLon2MGRUTM(-33.8688, 151.2093));
        }

        [Fact]
        public void ZonesAndBandsAtTheirEdges()
        {
            Assert.StartsWith("53S ", UtmConversion.latLon2UTM(35, 137.999));
            // Under six-degree zones counted from 180°W, (138 + 180) / 6 is exactly 53, so zone 54
            // starts at 138°E while 137.999 stays in zone 53.
            Assert.StartsWith("54S ", UtmConversion.latLon2UTM(35, 138));
            // 180°E would open a 61st zone, so the conversion has to keep it in zone 60.
            Assert.StartsWith("60N ", UtmConversion.latLon2UTM(0, 180));
            Assert.StartsWith("1M ", UtmConversion.latLon2UTM(-0.001, -180));
            Assert.StartsWith("33W ", UtmConversion.latLon2UTM(71.999, 15));
            Assert.StartsWith("33X ", UtmConversion.latLon2UTM(72, 15));
            Assert.StartsWith("33X ", UtmConversion.latLon2UTM(84, 15));
            // Southwest Norway and Svalbard.
            Assert.StartsWith("32V ", UtmConversion.latLon2UTM(60, 5));
            Assert.StartsWith("31V ", UtmConversion.latLon2UTM(60, 2.999));
            Assert.StartsWith("35X ", UtmConversion.latLon2UTM(78, 25));
        }
    }
}
