using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Encore.BL
{
    /// <summary>
    /// The device catalogue (Encore/DeviceCatalogue.xml beside the assembly): what each device offers, the
    /// serial-number formats, and the display name of every code. Codes are compared ignoring case.
    /// </summary>
    internal static class DeviceCatalogue
    {
        private static readonly Lazy<XElement> _root = new Lazy<XElement>(() => XElement.Load(Path.Combine(AppContext.BaseDirectory, "Encore", "DeviceCatalogue.xml")));

        public static XElement Root
        {
            get { return _root.Value; }
        }

        public static IEnumerable<XElement> Devices()
        {
            return Root.Elements("device");
        }

        /// <summary>
        /// The device with this code, or null.
        /// </summary>
        public static XElement Device(string code)
        {
            return Devices().FirstOrDefault(d => Is(d, "code", code));
        }

        /// <summary>
        /// The modes of a device that serve the circuit type; with no circuit type, all of them.
        /// </summary>
        public static IEnumerable<XElement> Modes(XElement device, string circuitType)
        {
            return device == null ? Enumerable.Empty<XElement>() : device.Elements("mode").Where(m =>
                string.IsNullOrEmpty(circuitType) || m.Attribute("circuit") == null || Is(m, "circuit", circuitType));
        }

        /// <summary>
        /// The codes an attribute lists, separated by spaces.
        /// </summary>
        public static string[] Codes(XElement element, string attribute)
        {
            string codes = element == null ? null : (string)element.Attribute(attribute);
            return (codes ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static bool Is(XElement element, string attribute, string code)
        {
            return Codes(element, attribute).Contains(code ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        }
    }
}
