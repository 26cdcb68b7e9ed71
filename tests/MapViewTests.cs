/*
 * Checks CyberJpImageLoader's conversion between micro-degrees and map pixels at two levels, its
 * tile cache path and its licence text by level, and GeoUtil's distance and degree-minute-second
 * formatting.
 */
using System;
using Xunit;

namespace ChizroidM.Tests
{
    public class MapViewTests
    {
        private const int DEFAULT_XE6 = 138730880, DEFAULT_YE6 = 35362858;

        [Fact]
        public void DefaultCentreGoesToAPixelOfLevel15AndBack()
        {
            int[] pix = new int[2];
            CyberJpImageLoader.degreeToPixel(ref pix, DEFAULT_XE6, DEFAULT_YE6, CyberJpImageLoader.V4_LEVEL_18000);
            int[] e6 = new int[2];
            CyberJpImageLoader.pixelToDegree(ref e6, pix[0], pix[1], CyberJpImageLoader.V4_LEVEL_18000);
            // One pixel of level 15 is about 40 micro-degrees here.
            Assert.InRange(e6[0], DEFAULT_XE6 - 40, DEFAULT_XE6 + 40);
            Assert.InRange(e6[1], DEFAULT_YE6 - 40, DEFAULT_YE6 + 40);

            int[] pix16 = new int[2];
            CyberJpImageLoader.degreeToPixel(ref pix16, DEFAULT_XE6, DEFAULT_YE6, CyberJpImageLoader.V4_LEVEL_9000);
            // Pixel coordinates at V4_LEVEL_9000 are twice those at V4_LEVEL_18000, within one
            // pixel for rounding.
            Assert.InRange(pix16[0], pix[0] * 2 - 1, pix[0] * 2 + 1);
            Assert.InRange(pix16[1], pix[1] * 2 - 1, pix[1] * 2 + 1);
        }

        [Fact]
        public void TileFilesAreSpreadByTheLastTwoDigitsOfX()
        {
            // For x 1234 the folder is C34, from the last two digits of x; the file name joins x,
            // y, the level and the last argument with hyphens.
            Assert.Equal("C34\\1234-567-15-0", CyberJpImageLoader.createDiskCacheFilePath(1234, 567, 15, 0));
        }

        [Fact]
        public void LicenceTextCarriesThePermitAtLevel8AndBelowOnly()
        {
            Assert.Equal(CyberJpImageLoader.LICENSE_MAP_NORMAL, CyberJpImageLoader.createLicenseString(9, CyberJpImageLoader.MAPTYPE_NORMAL));
            Assert.Equal(CyberJpImageLoader.LICENSE_MAP_NORMAL_8, CyberJpImageLoader.createLicenseString(8, CyberJpImageLoader.MAPTYPE_NORMAL));
            // An unknown map type such as 7 throws ArgumentException.
            Assert.Throws<ArgumentException>(() => CyberJpImageLoader.createLicenseString(15, 7));
        }

        [Fact]
        public void DistanceAndDegreeFormat()
        {
            // One degree of latitude near 35.5° is about 110950 m, the range asserted here.
            Assert.InRange(GeoUtil.CalculateDistance(35, 139, 36, 139), 110949, 110951);
            // 35.5 gives 35 degrees, 30 minutes and 00.0 seconds; a negative value keeps its sign
            // on the degrees.
            Assert.Equal("35°30'00.0", GeoUtil.formatDMSSdouble(35.5));
            Assert.Equal("-139°15'00.0", GeoUtil.formatDMSSdouble(-139.25));
        }
    }
}
