using System.Xml;

namespace GaltaVan.Profiler.Serialization
{
    /// <summary>
    /// Reads an XML fragment of the given node type. Elements without a namespace are read as
    /// elements of the profiler namespace, so the serializer accepts profiler XML written without
    /// one.
    /// </summary>
    public class ProfilerXmlTextReader : XmlTextReader
    {
        private const string ProfilerNamespace = "https://schemas.galtavan.se/profiler";

        private readonly string profilerNamespace;

        public ProfilerXmlTextReader( string xmlFragment, XmlNodeType fragmentType )
            : base( xmlFragment, fragmentType, null )
        {
            // The serializer compares namespaces by reference with strings of this name table.
            this.profilerNamespace = this.NameTable.Add( ProfilerNamespace );
        }

        public override string NamespaceURI
        {
            get
            {
                string namespaceUri = base.NamespaceURI;
                if( namespaceUri.Length == 0 && ( this.NodeType == XmlNodeType.Element || this.NodeType == XmlNodeType.EndElement ) )
                    return this.profilerNamespace;
                return namespaceUri;
            }
        }
    }
}
