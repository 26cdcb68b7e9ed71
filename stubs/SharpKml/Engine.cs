// Stand-in for the SharpKml library, which no registry here serves: loading a KML document and
// walking its elements, as KmlLoader calls them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SharpKml.Dom;

namespace SharpKml.Engine
{
    public class KmlFile
    {
        public Element Root { get; private set; }

        public static KmlFile Load(Stream input)
        {
            return new KmlFile { Root = Element.Create(XDocument.Load(input).Root) };
        }
    }

    public static class ElementExtensions
    {
        /// <summary>
        /// The element and all its descendants, in document order.
        /// </summary>
        public static IEnumerable<Element> Flatten(this Element element)
        {
            return new[] { element }.Concat(element.Children.SelectMany(Flatten));
        }
    }
}
