/*
 * Loads one KML document from a string and, in the constructor, passes each placemark's points,
 * line strings and gx:Track elements to KmlLoader's parsePoint, parseLineString and parseGxTrack,
 * collecting the waypoints and tracks they return. xUnit creates a new instance for each test, so
 * every test sees the two lists filled afresh from the same text.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SharpKml.Dom;
using SharpKml.Engine;
using Xunit;

namespace ChizroidM.Tests
{
    /// <summary>
    /// KmlLoader's steps as its parseKml runs them over each placemark of the loaded file. (parseKml
    /// itself takes a StorageFolder, which cannot be loaded here.)
    /// </summary>
    public class KmlTests
    {
        /// <summary>
        /// Four placemarks: a point with altitude, a line string inside MultiGeometry whose first
        /// tuple has no altitude, a gx:Track with two when values and two coords, and a gx:Track
        /// with one when value but two coords.
        /// </summary>
        private const string KML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<kml xmlns=\"http://www.opengis.net/kml/2.2\" xmlns:gx=\"http://www.google.com/kml/ext/2.2\"><Document><Folder>\n"
            + "<Placemark><name>Summit</name><description>top</description><Point><coordinates> 138.727222,35.360556,3776 </coordinates></Point></Placemark>\n"
            + "<Placemark><name>Route</name><MultiGeometry><LineString><coordinates>139.0,35.0\n 139.1,35.1,10</coordinates></LineString></MultiGeometry></Placemark>\n"
            + "<Placemark><name>Log</name><gx:Track><when>2015-01-01T00:00:00Z</when><when>2015-01-01T00:01:00Z</when>"
            + "<gx:coord>139.0 35.0 5</gx:coord><gx:coord>139.1 35.1 6</gx:coord></gx:Track></Placemark>\n"
            + "<Placemark><name>Uneven</name><gx:Track><when>2015-01-01T00:00:00Z</when>"
            + "<gx:coord>139.0 35.0 5</gx:coord><gx:coord>139.1 35.1 6</gx:coord></gx:Track></Placemark>\n"
            + "</Folder></Document></kml>";

        private readonly List<Waypoint> waypoints = new List<Waypoint>();
        private readonly List<GpxContents> tracks = new List<GpxContents>();

        public KmlTests()
        {
            var kml = (Kml)KmlFile.Load(new MemoryStream(Encoding.UTF8.GetBytes(KML))).Root;
            // Flatten reaches placemarks at any depth under Document and Folder, and within each
            // placemark it reaches geometry nested in MultiGeometry.
            foreach (var placemark in kml.Flatten().OfType<Placemark>())
            {
                foreach (var point in placemark.Flatten().OfType<Point>())
                {
                    waypoints.Add(Private.Call<Waypoint>(typeof(KmlLoader), "parsePoint", placemark, point));
                }
                foreach (var lineString in placemark.Flatten().OfType<LineString>())
                {
                    tracks.AddRange(Private.Call<List<GpxContents>>(typeof(KmlLoader), "parseLineString", placemark, lineString));
                }
                foreach (var gxTrack in placemark.Flatten().OfType<SharpKml.Dom.GX.Track>())
                {
                    tracks.AddRange(Private.Call<List<GpxContents>>(typeof(KmlLoader), "parseGxTrack", placemark, gxTrack));
                }
            }
        }

        [Fact]
        public void PointPlacemarkGivesAWaypoint()
        {
            Waypoint wp = waypoints.Single();
            // The coordinates text has spaces around it and is read as lon,lat,alt; 138.727222
            // becomes xe6 138727222.
            Assert.Equal(new object[] { "Summit", "top", 138727222, 35360556 }, new object[] { wp.name, wp.desc, wp.xe6, wp.ye6 });
        }

        [Fact]
        public void LineStringAndGxTrackGiveTracks()
        {
            // The gx:Track whose when count differs from its coordinates gives none.
            Assert.Equal(new[] { "Route", "Log" }, tracks.Select(t => t.name));
            Assert.Equal(new[] { 139000000, 139100000 }, tracks[0].points.Select(p => p.xe6));
            // The first tuple, "139.0,35.0", has no altitude, which gives elevation 0 in the next
            // assertion.
            Assert.Equal(new[] { 35000000, 35100000 }, tracks[0].points.Select(p => p.ye6));
            // Altitudes in whole metres, as GPX elevations.
            Assert.Equal(new[] { 0, 10 }, tracks[0].points.Select(p => p.ele));
            Assert.Equal(new[] { 5, 6 }, tracks[1].points.Select(p => p.ele));
            // gx:coord values are lon lat alt separated by spaces; the alt values give elevations
            // 5 and 6, and each when value becomes the time of the point with the same index.
            Assert.Equal(new[] { "2015-01-01T00:00:00Z", "2015-01-01T00:01:00Z" }, tracks[1].points.Select(p => p.time));
            Assert.Equal(new[] { 35000000, 35100000 }, tracks[1].points.Select(p => p.ye6));
        }
    }
}
