using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Cluster
{
    /// <summary>
    /// One row of the global-setting catalogue (ClusterManager.DefaultConverters): key, type,
    /// default and the features and editions it belongs to.
    /// </summary>
    public class ConfigSetting
    {
        public string Key { get; init; }
        public string Name { get; init; }
        public string Category { get; init; }
        public string DataType { get; init; }
        public string DefaultValue { get; init; }
        public string Features { get; init; }
        public string Component { get; init; }
        public string Description { get; init; }
        public string Editions { get; init; }
        public bool Advanced { get; init; }
        public string but => Key;
        public string buu => Name;
        public string E => Component;

        /// <summary>
        /// The catalogue as XML (list-globalsettings-xml): one setting element per row, with its
        /// description where describe is set; advanced settings only with advanced.
        /// </summary>
        public static string A(IEnumerable<ConfigSetting> settings, bool advanced, bool describe, string node, string cluster)
        {
            using (var writer = new Policy.Utf8StringWriter())
            {
                using (var xml = XmlWriter.Create(writer))
                {
                    xml.WriteStartElement("globalsettings");
                    xml.WriteAttributeString("node", node);
                    xml.WriteAttributeString("cluster", cluster);
                    foreach (ConfigSetting setting in settings.Where(s => advanced || !s.Advanced))
                    {
                        xml.WriteStartElement("setting");
                        xml.WriteAttributeString("key", setting.Key);
                        xml.WriteAttributeString("name", setting.Name);
                        xml.WriteAttributeString("category", setting.Category);
                        xml.WriteAttributeString("type", setting.DataType);
                        xml.WriteAttributeString("default", setting.DefaultValue);
                        xml.WriteAttributeString("features", setting.Features ?? "");
                        xml.WriteAttributeString("editions", setting.Editions ?? "");
                        xml.WriteAttributeString("advanced", setting.Advanced ? "true" : "false");
                        if (describe) xml.WriteString(setting.Description);
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                return writer.ToString();
            }
        }

        /// <summary>
        /// The catalogue as text (list-globalsettings): one line per row, "key (Name) type
        /// [default]", then its description where describe is set.
        /// </summary>
        public static string a(IEnumerable<ConfigSetting> settings, bool advanced, bool describe, string node, string cluster)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(string.Format("Global settings of {0} ({1}):", node, cluster));
            foreach (ConfigSetting setting in settings.Where(s => advanced || !s.Advanced))
            {
                text.AppendLine(string.Format("{0} ({1}) {2} [{3}]", setting.Key, setting.Name, setting.DataType, setting.DefaultValue));
                if (describe) text.AppendLine("    " + setting.Description);
            }
            return text.ToString();
        }
    }
}
