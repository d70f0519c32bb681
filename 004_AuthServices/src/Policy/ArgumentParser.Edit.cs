using System.Xml;

namespace Policy
{
    public static partial class ArgumentParser
    {
        /// <summary>
        /// Applies an XML edit request (update-dxvhost) to the configuration: a document whose root
        /// holds the edits, each selecting elements by an XPath from the configuration's root:
        /// set-attribute (select, name, value), delete-attribute (select, name), replace-contents
        /// (select; its children become the selected elements' children), delete (path) and create
        /// (path; the selected nodes are replaced by its children). changed tells whether the
        /// document changed; edits before one that fails stay applied.
        /// </summary>
        public static void A(XmlDocument document, string update, out bool changed)
        {
            changed = false;
            XmlDocument request = new XmlDocument();
            request.LoadXml(update);
            XmlElement root = document.DocumentElement;
            foreach (XmlNode node in request.DocumentElement.ChildNodes)
            {
                if (!(node is XmlElement edit)) continue;
                string before = root.OuterXml;
                string select = edit.HasAttribute("select") ? edit.GetAttribute("select") : edit.GetAttribute("path");
                XmlNodeList targets = root.SelectNodes(select);
                switch (edit.Name)
                {
                    case "set-attribute":
                        foreach (XmlElement target in targets) target.SetAttribute(edit.GetAttribute("name"), edit.GetAttribute("value"));
                        break;
                    case "delete-attribute":
                        foreach (XmlElement target in targets) target.RemoveAttribute(edit.GetAttribute("name"));
                        break;
                    case "replace-contents":
                        foreach (XmlElement target in targets)
                        {
                            target.IsEmpty = true;
                            foreach (XmlNode child in edit.ChildNodes) target.AppendChild(document.ImportNode(child, true));
                        }
                        break;
                    case "delete":
                        foreach (XmlNode target in targets) target.ParentNode.RemoveChild(target);
                        break;
                    case "create":
                        int slash = select.LastIndexOf('/');
                        XmlNode parent = slash < 0 ? root : root.SelectSingleNode(select.Substring(0, slash));
                        if (parent == null) throw new XmlException("No element " + select.Substring(0, slash));
                        foreach (XmlNode target in targets) target.ParentNode.RemoveChild(target);
                        foreach (XmlNode child in edit.ChildNodes) parent.AppendChild(document.ImportNode(child, true));
                        break;
                    default:
                        throw new XmlException("Unknown configuration edit " + edit.Name);
                }
                changed |= root.OuterXml != before;
            }
        }
    }
}
