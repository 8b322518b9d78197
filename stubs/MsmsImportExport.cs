// Stand-in for the host's MsmsImportExport assembly, written from the plug-in's calls to it.
using System;
using System.Globalization;
using System.Xml.Linq;

namespace MsmsImportExport
{
    public static class XmlExtensions
    {
        public static XElement RequiredElement(this XContainer container, XName name)
        {
            return container.Element(name) ?? throw new InvalidOperationException("Missing element " + name.LocalName);
        }

        public static XAttribute RequiredAttribute(this XElement element, XName name)
        {
            return element.RequiredAttribute(name, "Missing attribute " + name + " of " + element.Name.LocalName);
        }

        public static XAttribute RequiredAttribute(this XElement element, XName name, string message)
        {
            return element.Attribute(name) ?? throw new InvalidOperationException(message);
        }

        public static double RequiredAttributeAsNumber(this XElement element, XName name)
        {
            var value = element.RequiredAttribute(name).Value;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                throw new InvalidOperationException("Attribute " + name + " is not a number: " + value);
            }
            return number;
        }
    }
}
