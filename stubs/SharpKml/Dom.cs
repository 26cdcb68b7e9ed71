// Stand-in for the SharpKml library, which no registry here serves: a small reader of KML 2.2 with
// System.Xml.Linq, holding only what KmlLoader uses. Every KML element becomes an Element; the
// kinds KmlLoader looks for get their own classes with the values it reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SharpKml.Dom
{
    public class Element
    {
        private readonly List<Element> children = new List<Element>();

        public IEnumerable<Element> Children { get { return children; } }

        internal static Element Create(XElement xml)
        {
            Element element;
            switch (xml.Name.LocalName)
            {
                case "kml": element = new Kml(); break;
                case "Placemark": element = new Placemark(xml); break;
                case "Point": element = new Point(xml); break;
                case "LineString": element = new LineString(xml); break;
                case "GroundOverlay": element = new GroundOverlay(xml); break;
                case "Track": element = new GX.Track(xml); break;
                // Document, Folder, MultiGeometry and every other kind not listed become a plain
                // Element in this stub, whereas SharpKml gives Document and Folder their own
                // classes.
                default: element = new Element(); break;
            }
            foreach (XElement child in xml.Elements())
            {
                element.children.Add(Create(child));
            }
            return element;
        }

        /// <summary>
        /// The trimmed text of the first child with that local name, or null.
        /// </summary>
        internal static string ChildText(XElement xml, string localName)
        {
            XElement child = xml.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
            return child == null ? null : child.Value.Trim();
        }

        internal static double ParseDouble(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The text of a coordinates element: whitespace-separated lon,lat[,alt] tuples.
        /// </summary>
        internal static List<Vector> ParseCoordinates(string text)
        {
            var list = new List<Vector>();
            if (text == null)
            {
                return list;
            }
            foreach (string tuple in text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                list.Add(ParseVector(tuple.Split(',')));
            }
            return list;
        }

        /// <summary>
        /// One coordinate from its values in the order lon, lat[, alt].
        /// </summary>
        internal static Vector ParseVector(string[] values)
        {
            return new Vector(ParseDouble(values[1]), ParseDouble(values[0]), values.Length > 2 ? ParseDouble(values[2]) : (double?)null);
        }
    }

    public class Vector
    {
        public Vector(double latitude, double longitude, double? altitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public double? Altitude { get; private set; }
    }

    public class Kml : Element
    {
    }

    public class Description
    {
        public string Text { get; set; }
    }

    public class Placemark : Element
    {
        internal Placemark(XElement xml)
        {
            Name = ChildText(xml, "name");
            string description = ChildText(xml, "description");
            if (description != null)
            {
                Description = new Description { Text = description };
            }
        }

        public string Name { get; private set; }
        public Description Description { get; private set; }
    }

    public class Point : Element
    {
        internal Point(XElement xml)
        {
            Coordinate = ParseCoordinates(ChildText(xml, "coordinates")).FirstOrDefault();
        }

        public Vector Coordinate { get; private set; }
    }

    public class LineString : Element
    {
        internal LineString(XElement xml)
        {
            Coordinates = ParseCoordinates(ChildText(xml, "coordinates"));
        }

        public IEnumerable<Vector> Coordinates { get; private set; }
    }

    public class Icon
    {
        public Uri Href { get; set; }
    }

    public class LatLonBox
    {
        public double North { get; set; }
        public double South { get; set; }
        public double West { get; set; }
        public double East { get; set; }
    }

    public class GroundOverlay : Element
    {
        internal GroundOverlay(XElement xml)
        {
            Name = ChildText(xml, "name");
            XElement icon = xml.Elements().FirstOrDefault(e => e.Name.LocalName == "Icon");
            if (icon != null)
            {
                Icon = new Icon { Href = new Uri(ChildText(icon, "href"), UriKind.RelativeOrAbsolute) };
            }
            XElement box = xml.Elements().FirstOrDefault(e => e.Name.LocalName == "LatLonBox");
            if (box != null)
            {
                Bounds = new LatLonBox
                {
                    North = ParseDouble(ChildText(box, "north")),
                    South = ParseDouble(ChildText(box, "south")),
                    West = ParseDouble(ChildText(box, "west")),
                    East = ParseDouble(ChildText(box, "east"))
                };
            }
        }

        public string Name { get; private set; }
        public Icon Icon { get; private set; }
        public LatLonBox Bounds { get; private set; }
    }
}

namespace SharpKml.Dom.GX
{
    /// <summary>
    /// gx:Track: its gx:coord values, "lon lat alt", and its when values, paired by index.
    /// </summary>
    public class Track : Element
    {
        internal Track(XElement xml)
        {
            var coordinates = new List<Vector>();
            var when = new List<string>();
            foreach (XElement child in xml.Elements())
            {
                if (child.Name.LocalName == "coord")
                {
                    coordinates.Add(ParseVector(child.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)));
                }
                else if (child.Name.LocalName == "when")
                {
                    when.Add(child.Value.Trim());
                }
            }
            Coordinates = coordinates;
            When = when;
        }

        public IEnumerable<Vector> Coordinates { get; private set; }
        public IEnumerable<string> When { get; private set; }
    }
}
