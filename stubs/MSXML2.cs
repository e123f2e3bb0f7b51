// Stand-in for MSXML2, Microsoft's XML DOM (a COM library, not on this platform). A small working
// replacement over System.Xml with the members the program calls. One node class serves the
// IXMLDOMNode interfaces of MSXML2, CarExchangeStorageLib and ServiceAPILib.
using System.Xml;

namespace MSXML2
{
    public interface IXMLDOMNode
    {
        string xml { get; }
        IXMLDOMNode firstChild { get; }
        IXMLDOMNode appendChild(IXMLDOMNode child);
    }

    public interface IXMLDOMDocument : IXMLDOMNode
    {
        bool resolveExternals { get; set; }
        IXMLDOMNode documentElement { get; }
        bool load(object source);
        bool loadXML(string xml);
        void save(object destination);
    }

    public interface DOMDocument : IXMLDOMDocument { }

    public class DOMNodeClass : IXMLDOMNode, CarExchangeStorageLib.IXMLDOMNode, ServiceAPILib.IXMLDOMNode
    {
        public DOMNodeClass(XmlNode node) { Node = node; }

        public XmlNode Node { get; }

        public string xml => Node.OuterXml;

        public IXMLDOMNode firstChild => Wrap(Node.FirstChild);

        /// <summary>A node of another document is imported first, as the DOM requires.</summary>
        public IXMLDOMNode appendChild(IXMLDOMNode child)
        {
            XmlNode node = ((DOMNodeClass)child).Node;
            XmlDocument owner = Node as XmlDocument ?? Node.OwnerDocument;
            if (node.OwnerDocument != owner)
                node = owner.ImportNode(node, true);
            return Wrap(Node.AppendChild(node));
        }

        internal static IXMLDOMNode Wrap(XmlNode node) { return node == null ? null : new DOMNodeClass(node); }
    }

    public class DOMDocumentClass : DOMNodeClass, DOMDocument
    {
        public DOMDocumentClass() : base(new XmlDocument { XmlResolver = null }) { }

        public XmlDocument Document => (XmlDocument)Node;

        /// <summary>External entities and DTDs are fetched only when this is set.</summary>
        private bool externals;

        public bool resolveExternals
        {
            get { return externals; }
            set { externals = value; Document.XmlResolver = value ? new XmlUrlResolver() : null; }
        }

        public IXMLDOMNode documentElement => Wrap(Document.DocumentElement);

        public bool load(object source) { Document.Load((string)source); return true; }

        public bool loadXML(string xml)
        {
            try { Document.LoadXml(xml); return true; }
            catch (XmlException) { return false; }
        }

        public void save(object destination) { Document.Save((string)destination); }
    }
}
