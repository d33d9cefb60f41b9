/*
 * Tests how RunSettingsService.AddRunSettings rewrites a run settings XmlDocument, depending on
 * the profiler's test session. Each test sets that session through
 * OutOfProcVsService.UpdateTestRunnerEnvironment with inline sync contexts. The constructor routes
 * the service's NLog errors into a memory target so read failures can be checked. Dispose clears
 * the session and restores the earlier NLog configuration, which is global.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using GaltaVan.Threading;
using Xunit;

namespace GaltaVan.Tests
{
    /// <summary>
    /// RunSettingsService.AddRunSettings, with the test session set as the profiler sets it,
    /// through OutOfProcVsService.UpdateTestRunnerEnvironment.
    /// </summary>
    public class RunSettingsServiceTests : IDisposable
    {
        /// <summary>
        /// The exact text the service logs when an existing collector configuration cannot be read.
        /// It is matched whole against the memory target's entries.
        /// </summary>
        private const string ReadFailure = "Failed to read Nmp test configuration.";

        private sealed class InlineSyncContext : ISyncContextEx
        {
            public bool InvokeRequired => false;

            public void BeginInvokeAlways(Action action) => action();

            public void BeginInvokeIfRequired(Action action) => action();

            public void Invoke(Action action) => action();
        }

        private readonly NLog.Config.LoggingConfiguration previousLogConfiguration = NLog.LogManager.Configuration;
        /// <summary>
        /// The layout keeps only the message, so each log entry equals the plain message text.
        /// </summary>
        private readonly NLog.Targets.MemoryTarget errorLog = new NLog.Targets.MemoryTarget { Layout = "${message}" };

        public RunSettingsServiceTests()
        {
            var config = new NLog.Config.LoggingConfiguration();
            // Only Error and Fatal entries from the logger named by RunSettingsService's full type
            // name are captured.
            config.AddRule(NLog.LogLevel.Error, NLog.LogLevel.Fatal, this.errorLog, typeof(RunSettingsService).FullName);
            NLog.LogManager.Configuration = config;
        }

        public void Dispose()
        {
            SetTestSession(null);
            NLog.LogManager.Configuration = this.previousLogConfiguration;
        }

        private static void SetTestSession(OutOfProcSessionInformation session)
        {
            VsProfilerTestRunner.Init();
            var context = new InlineSyncContext();
            // The same inline context fills both context parameters, so the update finishes on the
            // test thread before AddRunSettings runs.
            new OutOfProcVsService(null, null, context, context).UpdateTestRunnerEnvironment(session);
        }

        /// <summary>
        /// Builds a new session object on every access, so no test can change another's.
        /// </summary>
        private static OutOfProcSessionInformation Session => new OutOfProcSessionInformation
        {
            EnvironmentVariables = new Dictionary<string, string> { { "NMP_MODE", "test" } },
            TestCaseSessionFilePath = @"C:\s\case.prfsession",
            TestSessionFilePath = @"C:\s\run.prfsession",
            TestSessionFileEvent = "NmpSessionEvent",
        };

        private static XmlDocument AddRunSettings(XmlDocument document)
        {
            // AddRunSettings edits the document in place. The same document is returned so calls
            // can be chained.
            new RunSettingsService().AddRunSettings(document, null, null);
            return document;
        }

        private static XmlDocument Load(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }

        [Fact]
        public void ActiveSessionAddsCollectorOnceWithSessionAndAdapterPath()
        {
            SetTestSession(Session);
            var document = AddRunSettings(Load(@"<RunSettings><RunConfiguration><TestAdaptersPaths>D:\a</TestAdaptersPaths></RunConfiguration></RunSettings>"));

            string location = Path.GetDirectoryName(typeof(RunSettingsService).Assembly.Location);
            // The service's own folder is put in front of the existing adapter path, joined with a
            // semicolon.
            Assert.Equal(location + @";D:\a", document.SelectSingleNode("RunSettings/RunConfiguration/TestAdaptersPaths").InnerText);
            // The collector is found by its friendly name. Session variables become child elements
            // of _NmpEnvironment named after each variable, and the two file paths and the event
            // name get underscore elements of their own.
            var configuration = document.SelectSingleNode("RunSettings/DataCollectionRunSettings/DataCollectors/DataCollector[@friendlyName='NMP Data Collector']/Configuration");
            Assert.Equal("test", configuration.SelectSingleNode("_NmpEnvironment/NMP_MODE").InnerText);
            Assert.Equal(@"C:\s\case.prfsession", configuration.SelectSingleNode("_TestCaseSessionFilePath").InnerText);
            Assert.Equal(@"C:\s\run.prfsession", configuration.SelectSingleNode("_TestSessionFilePath").InnerText);
            Assert.Equal("NmpSessionEvent", configuration.SelectSingleNode("_TestSessionFileEvent").InnerText);

            // A second call on the same document must not add a second collector or log an error.
            AddRunSettings(document);

            Assert.Single(document.SelectNodes("RunSettings/DataCollectionRunSettings/DataCollectors/DataCollector"));
            Assert.Empty(this.errorLog.Logs);
        }

        [Fact]
        public void WithoutSessionDocumentIsUnchanged()
        {
            SetTestSession(null);
            const string xml = "<RunSettings><RunConfiguration /></RunSettings>";

            // Comparing OuterXml with the input text requires that, with no session, not even
            // formatting changes.
            Assert.Equal(xml, AddRunSettings(Load(xml)).OuterXml);
        }

        /// <summary>
        /// Both cases still get the environment added. An unrelated Other element gives no log
        /// entry, but a _TestSessionFilePath holding an element instead of text logs the read
        /// failure.
        /// </summary>
        [Theory]
        [InlineData("<Configuration><Other>kept</Other></Configuration>", false)]
        [InlineData("<Configuration><_TestSessionFilePath><Path /></_TestSessionFilePath></Configuration>", true)]
        public void ExistingConfigurationIsCheckedAndExtended(string configuration, bool logged)
        {
            SetTestSession(Session);
            var document = AddRunSettings(Load("<RunSettings><DataCollectionRunSettings><DataCollectors><DataCollector friendlyName=\"NMP Data Collector\">"
                + configuration + "</DataCollector></DataCollectors></DataCollectionRunSettings></RunSettings>"));

            Assert.Equal(logged, this.errorLog.Logs.Contains(ReadFailure));
            Assert.Equal("test", document.SelectSingleNode("//DataCollector/Configuration/_NmpEnvironment/NMP_MODE").InnerText);
        }
    }
}
