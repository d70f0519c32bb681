using System.Xml;

namespace Policy
{
    /// <summary>
    /// A named address filter of the addressfilters section, kept as the element it was read from.
    /// </summary>
    public class AddressFilter
    {
        public string aft;
        private XmlElement element;

        public string Key => aft;

        public string Name => aft;

        public static bool TryParse(XmlElement source, out AddressFilter filter) => A(source, out filter);

        public void WriteTo(XmlWriter writer) => A(writer);

        public static bool A(XmlElement source, out AddressFilter filter)
        {
            string name = source.GetAttribute("name");
            filter = string.IsNullOrEmpty(name) ? null : new AddressFilter { aft = name, element = (XmlElement)source.CloneNode(true) };
            return filter != null;
        }

        public static bool A(XmlReader reader, out AddressFilter filter) => A((XmlElement)new XmlDocument().ReadNode(reader), out filter);

        /// <summary>A filter with nothing but its name stands for a deletion.</summary>
        public bool IsEmpty() => !element.HasChildNodes && element.Attributes.Count <= 1;

        public void A(XmlWriter writer) => element.WriteTo(writer);
    }
}
