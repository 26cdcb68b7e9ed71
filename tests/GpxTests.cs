/*
 * Tests GpxLoader's parsing by passing GPX text first through convertRte and then into
 * parseGpxContents for tracks or parseGpxAsWpt for waypoints. The assertions check names,
 * coordinates as integer millionths of a degree, elevations in whole metres, and times. Further
 * cases join segments with unionGpxList, reverse points whose times run backwards, expect
 * GpxFileException on broken input, parse numbers under a comma-decimal culture, and check
 * GpxContents.parseGpxTime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace ChizroidM.Tests
{
    /// <summary>
    /// GpxLoader's steps in the order startLoad runs them on the file's text.
    /// </summary>
    public class GpxTests
    {
        private static List<GpxContents> tracks(string gpx)
        {
            // convertRte runs first here, so rte and rtept elements reach parseGpxContents as
            // track data.
            string text = Private.Call<string>(typeof(GpxLoader), "convertRte", gpx);
            return Private.Call<List<GpxContents>>(typeof(GpxLoader), "parseGpxContents", text, false, "file.gpx");
        }

        private static List<Waypoint> waypoints(string gpx)
        {
            string text = Private.Call<string>(typeof(GpxLoader), "convertRte", gpx);
            return Private.Call<List<Waypoint>>(typeof(GpxLoader), "parseGpxAsWpt", text);
        }

        private static string trkpt(string lat, string lon, string time)
        {
            // Every point gets elevation 12.7; the tests expect 12, so elevations are truncated
            // toward zero, not rounded.
            return "<trkpt lat=\"" + lat + "\" lon=\"" + lon + "\"><ele>12.7</ele><time>" + time + "</time></trkpt>\n";
        }

        /// <summary>
        /// One track named walk with two segments of two points each; times increase within each
        /// segment, so no reversal applies.
        /// </summary>
        private const string TWO_SEGMENTS = "<?xml version=\"1.0\"?>\n<gpx version=\"1.1\" creator=\"test\">\n<trk><name>walk</name>\n"
            + "<trkseg>\n" + "<trkpt lat=\"35.5\" lon=\"139.25\"><ele>12.7</ele><time>2015-03-08T22:37:33Z</time></trkpt>\n"
            + "<trkpt lat=\"35.6\" lon=\"139.35\"><ele>20</ele><time>2015-03-08T22:38:33Z</time></trkpt>\n</trkseg>\n"
            + "<trkseg>\n" + "<trkpt lat=\"36\" lon=\"140\"><time>2015-03-08T23:00:00Z</time></trkpt>\n"
            + "<trkpt lat=\"36.1\" lon=\"140.1\"><time>2015-03-08T23:01:00Z</time></trkpt>\n</trkseg>\n</trk>\n</gpx>\n";

        [Fact]
        public void SegmentsBecomeNumberedTracksAndJoinBackIntoOne()
        {
            List<GpxContents> list = tracks(TWO_SEGMENTS);

            // Each segment becomes its own GpxContents, named by the track name followed by a
            // segment number in brackets, counted from 1.
            Assert.Equal(new[] { "walk(1)", "walk(2)" }, list.Select(gc => gc.name));
            Assert.Equal("test", list[0].creator);
            TrkPoint first = list[0].points[0];
            // lon 139.25 gives xe6 139250000 and lat 35.5 gives ye6 35500000; the time string is
            // kept exactly as written.
            Assert.Equal(new object[] { 139250000, 35500000, 12, "2015-03-08T22:37:33Z" }, new object[] { first.xe6, first.ye6, first.ele, first.time });
            Assert.Equal(new[] { 36000000, 36100000 }, list[1].points.Select(p => p.ye6));

            // Joining concatenates the points in list order and restores the bare track name.
            GpxContents joined = Private.Call<GpxContents>(typeof(GpxLoader), "unionGpxList", list);
            Assert.Equal("walk", joined.name);
            Assert.Equal(new[] { 35500000, 35600000, 36000000, 36100000 }, joined.points.Select(p => p.ye6));
        }

        [Fact]
        public void RoutePointsBecomeATrack()
        {
            string gpx = "<gpx creator=\"test\"><rte><name>route</name><rtept lat=\"35\" lon=\"139\"></rtept><rtept lat=\"35.1\" lon=\"139.1\"></rtept></rte></gpx>";
            GpxContents track = tracks(gpx).Single();
            Assert.Equal("route", track.name);
            Assert.Equal(new[] { 139000000, 139100000 }, track.points.Select(p => p.xe6));
        }

        [Fact]
        public void BackwardTimesAreReversedAndOnePointSegmentsDropped()
        {
            // The first segment has only one point and is dropped; the second runs 12:00, 11:00,
            // 10:00, so its points come back reversed into increasing time, giving latitudes 35.2,
            // 35.1, 35.0.
            string gpx = "<gpx creator=\"test\"><trk><name>t</name>"
                + "<trkseg>" + trkpt("34", "138", "2015-03-08T10:00:00Z") + "</trkseg>"
                + "<trkseg>" + trkpt("35", "139", "2015-03-08T12:00:00Z") + trkpt("35.1", "139.1", "2015-03-08T11:00:00Z")
                + trkpt("35.2", "139.2", "2015-03-08T10:00:00Z") + "</trkseg></trk></gpx>";
            GpxContents track = tracks(gpx).Single();
            Assert.Equal("t", track.name);
            Assert.Equal(new[] { 35200000, 35100000, 35000000 }, track.points.Select(p => p.ye6));
        }

        [Fact]
        public void WaypointFieldsComeThrough()
        {
            string gpx = "<gpx creator=\"test\"><wpt lat=\"35.1\" lon=\"139.2\"><ele>123.9</ele><time>2015-01-01T00:00:00Z</time>"
                + "<name><![CDATA[Peak &amp; Hut]]></name><desc>summit\tarea</desc></wpt></gpx>";
            Waypoint wp = waypoints(gpx).Single();
            // The &amp; inside CDATA still comes out as &, the tab in desc becomes a space, and
            // elevation 123.9 becomes 123.
            Assert.Equal(new object[] { "Peak & Hut", "summit area", "2015-01-01T00:00:00Z", 123, 139200000, 35100000 },
                new object[] { wp.name, wp.desc, wp.time, wp.ele, wp.xe6, wp.ye6 });
            // A file holding only waypoints yields an empty track list, not an error.
            Assert.Empty(tracks(gpx));
        }

        [Fact]
        public void BrokenPointsThrowGpxFileException()
        {
            // A trkpt that lacks its closing tag and a time, a latitude that is not a number, and
            // a wpt that is never closed each raise GpxFileException.
            Assert.Throws<GpxFileException>(() => tracks("<gpx creator=\"test\"><trk><trkseg><trkpt lat=\"35\" lon=\"139\"><ele>1</ele></trkseg></trk></gpx>"));
            Assert.Throws<GpxFileException>(() => tracks("<gpx creator=\"test\"><trk><trkseg>" + trkpt("north", "139", "") + "</trkseg></trk></gpx>"));
            Assert.Throws<GpxFileException>(() => waypoints("<gpx creator=\"test\"><wpt lat=\"35\" lon=\"139\"><name>open</name></gpx>"));
            // Files cut off inside a start tag.
            Assert.Throws<GpxFileException>(() => tracks("<gpx creator=\"test\"><trk><trkseg><trkpt lat=\"35\""));
            Assert.Throws<GpxFileException>(() => waypoints("<gpx creator=\"test\"><wpt lat=\"35\""));
        }

        [Fact]
        public void NumbersKeepTheirDecimalPointUnderACommaCulture()
        {
            CultureInfo saved = CultureInfo.CurrentCulture;
            // With a comma as the decimal separator and a point as the group separator, "35.5"
            // read under the current culture would not give 35.5, so the expected values show that
            // the parser fixes its own culture.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;
            try
            {
                TrkPoint first = tracks(TWO_SEGMENTS)[0].points[0];
                Assert.Equal(new[] { 139250000, 35500000, 12 }, new[] { first.xe6, first.ye6, first.ele });
                Waypoint wp = waypoints("<gpx creator=\"test\"><wpt lat=\"35.1\" lon=\"139.2\"><ele>123.9</ele></wpt></gpx>").Single();
                Assert.Equal(new[] { 139200000, 35100000, 123 }, new[] { wp.xe6, wp.ye6, wp.ele });
                // toXmlString also writes decimal points back out, not commas.
                Assert.StartsWith("<trkpt lat=\"35.5\" lon=\"139.25\">", first.toXmlString());
            }
            finally
            {
                // The culture is restored in finally so that later tests on the same thread run
                // under the original one.
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void GpxTimeParsing()
        {
            // A blank time gives a DateTime of zero ticks instead of an exception, while
            // unreadable text throws.
            Assert.Equal(new DateTime(0), GpxContents.parseGpxTime(" "));
            Assert.Equal(new DateTime(2015, 3, 8, 22, 37, 33, DateTimeKind.Utc), GpxContents.parseGpxTime("2015-03-08T22:37:33Z").ToUniversalTime());
            Assert.Throws<GpxFileException>(() => GpxContents.parseGpxTime("yesterday"));
        }
    }
}
