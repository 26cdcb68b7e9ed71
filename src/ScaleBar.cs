using System;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Shapes;

namespace ChizroidM
{
    /// <summary>
    /// The scale bar under the map: a round length, its bar and the map's nominal scale.
    /// </summary>
    internal class ScaleBar
    {
        /// <summary>
        /// CyberJpImageLoader names level 15 V4_LEVEL_18000: 1/18000 at 1:1, halving per level in.
        /// </summary>
        private const int SCALE_AT_LEVEL_18000 = 18000;

        internal string lengthText = "";
        internal string scaleText = "";
        internal double barWidth;

        /// <summary>
        /// Works out, for the view centred on (degCx, degCy) micro-degrees at centerX, centerY on
        /// screen, the longest round length whose bar fits in a quarter of cvWidth. zoomRatio is
        /// the shown size of a tile relative to 1:1.
        /// </summary>
        public void setupCyberJpWithZoomRatio(int degCx, int degCy, int centerX, int centerY, int level, int cvWidth, float zoomRatio)
        {
            // The metres from the centre to the right edge of the view, over its screen pixels.
            int[] pix = new int[2];
            int[] e6xy = new int[2];
            CyberJpImageLoader.degreeToPixel(ref pix, degCx, degCy, level);
            CyberJpImageLoader.pixelToDegree(ref e6xy, pix[0] + centerX / zoomRatio, pix[1], level);
            double meterPerPixel = (double)GeoUtil.CalculateDistance(degCy / 1e6, degCx / 1e6, e6xy[1] / 1e6, e6xy[0] / 1e6) / centerX;

            // 1, 2 or 5 times a power of ten metres.
            double maxLength = meterPerPixel * cvWidth / 4;
            double length = Math.Pow(10, Math.Floor(Math.Log10(maxLength)));
            if (length * 5 <= maxLength)
            {
                length *= 5;
            }
            else if (length * 2 <= maxLength)
            {
                length *= 2;
            }
            barWidth = length / meterPerPixel;
            lengthText = length >= 1000 ? (length / 1000) + " km" : length + " m";
            scaleText = "1/" + Math.Round(SCALE_AT_LEVEL_18000 * Math.Pow(2, CyberJpImageLoader.V4_LEVEL_18000 - level) / zoomRatio);
        }

        public void draw(TextBlock txt1, TextBlock txt2, Rectangle bar)
        {
            bar.Width = barWidth;
            txt1.Text = lengthText;
            txt2.Text = scaleText;
        }
    }
}
