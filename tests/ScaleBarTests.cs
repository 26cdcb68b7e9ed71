using Xunit;

namespace ChizroidM.Tests
{
    public class ScaleBarTests
    {
        [Theory]
        // Near 35°N a pixel of level 15 covers 3.90 m: a quarter of 1024 px is 997 m.
        [InlineData(15, 1f, "500 m", 128, "1/18000")]
        [InlineData(16, 1f, "200 m", 103, "1/9000")]
        // Level 15 shown at 0.97, as far out as MapPage shows a level: 4.02 m a pixel.
        [InlineData(15, 0.97f, "1 km", 248, "1/18557")]
        public void LengthBarAndNominalScale(int level, float zoomRatio, string length, int barWidth, string scale)
        {
            var bar = new ScaleBar();
            bar.setupCyberJpWithZoomRatio(138730880, 35362858, 512, 384, level, 1024, zoomRatio);
            Assert.Equal(length, bar.lengthText);
            Assert.Equal(barWidth, (int)System.Math.Round(bar.barWidth));
            Assert.Equal(scale, bar.scaleText);
        }
    }
}
