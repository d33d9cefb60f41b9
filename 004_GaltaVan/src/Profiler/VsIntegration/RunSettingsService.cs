/*
 * Adds profiler settings to a test run's settings XML while a profiling test session is active.
 * VsProfilerTestRunner holds one process-wide instance whose ActiveTestSession is read by
 * RunSettingsService, which is exported through MEF as IRunSettingsService. When a session is
 * present, AddRunSettings does three things. It makes sure a data collector entry exists under
 * RunSettings/DataCollectionRunSettings/DataCollectors. It appends the session's environment
 * variables and session file paths to that entry's Configuration. It puts this assembly's
 * directory first in TestAdaptersPaths. Without a session, the same document object is returned
 * untouched.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using Microsoft.VisualStudio.Shell;
using GaltaVan.Diagnostics;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using GaltaVan.Profiler.Serialization;
using Microsoft.VisualStudio.TestWindow.Extensibility;

namespace GaltaVan.Profiler.VsIntegration
{
	internal class VsProfilerTestRunner
	{
        /// <summary>
        /// Volatile, so a thread reading Default sees the instance once Init has published it;
        /// Default is null until then.
        /// </summary>
        private static volatile VsProfilerTestRunner? @default;

        internal static VsProfilerTestRunner Default
        {
            get { return @default; }
        }

        internal static void Init()
        {
            // CompareExchange stores the new instance only while the field is still null, so
            // repeated or concurrent Init calls keep the first instance and drop the others.
            System.Threading.Interlocked.CompareExchange(ref @default, new VsProfilerTestRunner(), null);
        }

        internal OutOfProcSessionInformation? ActiveTestSession { get; set; }
	}

    [Export(typeof(IRunSettingsService))]
    public class RunSettingsService : IRunSettingsService
    {
        private static GaltaVan.Diagnostics.ILogger DbgLogger = LoggerManager.GetLogger(typeof(RunSettingsService));

        public RunSettingsService()
        {
            DbgLogger.Info("Creating RunSettingsService");
        }

        /// <summary>
        /// Reads the collector's Configuration element in the given XML namespace; it is used only
        /// to test-read a configuration that already exists.
        /// </summary>
        static readonly XmlSerializer ConfigSerializer = new XmlSerializer(typeof(NmpDataCollectorConfiguration), "https://schemas.galtavan.se/profiler");

        public string Name => "NMP Run settings";

        public IXPathNavigable AddRunSettings(IXPathNavigable inputRunSettingDocument, IRunSettingsConfigurationInfo configurationInfo, Microsoft.VisualStudio.TestWindow.Extensibility.ILogger log)
        {
            DbgLogger.Info("AddRunSettings");
            // Before Init runs, Default is null, so the session is null and the document passes
            // through unchanged.
            var activeSession = VsProfilerTestRunner.Default?.ActiveTestSession;
            if (activeSession is not null)
            {
                DbgLogger.Info("AddRunSettings with activeSession");
                XPathNavigator navigator = inputRunSettingDocument.CreateNavigator();
                // Any missing level of this path is created, so a bare run-settings document gains
                // the whole chain.
                var collectorsNode = SelectOrCreateNode(navigator, "RunSettings/DataCollectionRunSettings/DataCollectors");
                if (collectorsNode is not null)
                {
                    // An entry counts as the collector when either its uri or its friendlyName
                    // matches, ignoring case.
                    XPathNavigator dataCollectorsNode = FindDataNmpDataCollector(collectorsNode);
                    if (dataCollectorsNode is null)
                    {
                        DbgLogger.Info("Adding NMP Data Collector node.");
                        collectorsNode.AppendChild("<DataCollector uri=\"datacollector://galtavan.se/nmpdatacollector/5.7\" assemblyQualifiedName=\"GaltaVan.Profiler.NmpDataCollector, NmpDataCollector, Version=5.7.1.0, Culture=neutral, PublicKeyToken=2dc3dfad160eda83\" friendlyName=\"NMP Data Collector\"></DataCollector>");
                        // AppendChild with markup does not return a navigator to the new element,
                        // so the collector is selected again.
                        dataCollectorsNode = FindDataNmpDataCollector(collectorsNode);
                    }
                    else
                    {
                        try
                        {
                            // The existing configuration is deserialized only as a check; a
                            // failure is logged and the settings below are still appended.
                            var existingConfig = dataCollectorsNode.SelectSingleNode("Configuration");
                            if (existingConfig is not null)
                            {
                                using var xmlReader = new ProfilerXmlTextReader(existingConfig.OuterXml, XmlNodeType.Element);
                                ConfigSerializer.Deserialize(xmlReader);
                            }
                        }
                        catch (Exception ex)
                        {
                            DbgLogger.Error("Failed to read Nmp test configuration.", ex);
                        }
                    }

                    if (dataCollectorsNode is not null)
                    {
                        // Configuration is created if absent; the elements below are added after
                        // any children it already has.
                        var configurationNode = SelectOrCreateNode(dataCollectorsNode, "Configuration");
                        if (configurationNode is not null)
                        {
                            using (var writer = configurationNode.AppendChild())
                            {
                                // Each variable becomes an element named by its key and holding
                                // its value; for example, key FOO with value 1 is written as
                                // <FOO>1</FOO>.
                                writer.WriteStartElement("_NmpEnvironment");
                                foreach (var kv in activeSession.EnvironmentVariables)
                                    writer.WriteElementString(kv.Key, kv.Value);
                                writer.WriteEndElement();
                            }

                            // Each path element is written only when its value is non-empty.
                            if (!string.IsNullOrEmpty(activeSession.TestCaseSessionFilePath))
                                configurationNode.AppendChildElement(null, "_TestCaseSessionFilePath", null, activeSession.TestCaseSessionFilePath);

                            if (!string.IsNullOrEmpty(activeSession.TestSessionFilePath))
                                configurationNode.AppendChildElement(null, "_TestSessionFilePath", null, activeSession.TestSessionFilePath);

                            if (!string.IsNullOrEmpty(activeSession.TestSessionFileEvent))
                                configurationNode.AppendChildElement(null, "_TestSessionFileEvent", null, activeSession.TestSessionFileEvent);
                        }
                    }

                    DbgLogger.Info("Adding NMP Data Collector node.");

                    var location = Path.GetDirectoryName(GetType().Assembly.Location);

                    var runConfiguration = SelectOrCreateNode(navigator, "RunSettings/RunConfiguration");
                    if (runConfiguration is not null)
                    {
                        var testAdapterNode = runConfiguration.SelectSingleNode("TestAdaptersPaths");
                        if (testAdapterNode is not null)
                        {
                            // An existing value keeps its entries behind this directory, separated
                            // by ';'; for example, "C:\a" becomes location + ";C:\a".
                            if (!string.IsNullOrEmpty(testAdapterNode.Value))
                                testAdapterNode.SetValue(location + ";" + testAdapterNode.Value);
                            else
                                testAdapterNode.SetValue(location);
                        }
                        else
                        {
                            // Escaping is needed here because the path is joined into raw markup,
                            // whereas SetValue above takes plain text.
                            var escaped = SecurityElement.Escape(location);
                            runConfiguration.AppendChild("<TestAdaptersPaths>" + escaped + "</TestAdaptersPaths>");
                        }
                    }

                    DbgLogger.Info(navigator.OuterXml.ToString());
                }
            }

            return inputRunSettingDocument;
        }

        private static XPathNavigator? FindDataNmpDataCollector(XPathNavigator collectorsNode)
        {
            // Only direct DataCollector children are searched, and the first match wins; null
            // means none matched.
            foreach (XPathNavigator child in collectorsNode.Select("DataCollector"))
            {
                if (string.Equals(child.GetAttribute("uri", ""), "datacollector://galtavan.se/nmpdatacollector/5.7", StringComparison.OrdinalIgnoreCase)
                    ||string.Equals(child.GetAttribute("friendlyName", ""), "NMP Data Collector", StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
            }

            return null;
        }

        private static XPathNavigator? SelectOrCreateNode(XPathNavigator rootNode, string nodePath)
        {
            // Each segment is selected relative to the previous node. For example,
            // "RunSettings/RunConfiguration" on a document without RunConfiguration appends an
            // empty RunConfiguration element under RunSettings and moves into it.
            var parts = nodePath.Split('/');
            var currentNode = rootNode;
            foreach (var part in parts)
            {
                var node = currentNode.SelectSingleNode(part);
                if (node is null)
                {
                    currentNode.AppendChild("<" + part + "></" + part + ">");
                    node = currentNode.SelectSingleNode(part);
                }
                currentNode = node;
                // If a segment still cannot be selected after appending, the walk stops and null
                // is returned.
                if (currentNode is null)
                    break;
            }

            return currentNode;
        }
    }
}
