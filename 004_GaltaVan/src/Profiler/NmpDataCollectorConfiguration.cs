using System.Xml;
using System.Xml.Serialization;

namespace GaltaVan.Profiler
{
    /// <summary>
    /// The Configuration element of the data collector in run settings, as RunSettingsService
    /// writes it.
    /// </summary>
    [XmlRoot( "Configuration", Namespace = "https://schemas.galtavan.se/profiler" )]
    public class NmpDataCollectorConfiguration
    {
        [XmlElement( "_NmpEnvironment" )]
        public NmpEnvironment Environment { get; set; }

        [XmlElement( "_TestCaseSessionFilePath" )]
        public string TestCaseSessionFilePath { get; set; }

        [XmlElement( "_TestSessionFilePath" )]
        public string TestSessionFilePath { get; set; }

        [XmlElement( "_TestSessionFileEvent" )]
        public string TestSessionFileEvent { get; set; }

        /// <summary>
        /// The environment variables, one element each, named by the variable.
        /// </summary>
        public class NmpEnvironment
        {
            [XmlAnyElement]
            public XmlElement[] Variables { get; set; }
        }
    }
}
