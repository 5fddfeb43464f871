/*
 * Provides the shared setup for the agent tests. AgentFixture makes a temp root for this run,
 * points Mono's registry at it through MONO_REGISTRY_PATH, writes a one-entry product catalog,
 * starts a StateServer on port 8443, and stores in the registry the host and key the agent reads.
 * Test classes marked with the "agent" collection share one fixture instance. Parallel runs are
 * turned off for the assembly because the registry path, the printers file variable and the
 * agent's CommandLineParser.SessionId are all process-wide. Tests pick the server's recorded
 * requests by session id. RunDiagnose drives one diagnose inside this process, while ChildSession
 * starts the agent executable as a separate process with its own registry folder written in Mono's
 * values.xml layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using StateService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelvoNia.Tests
{
    /// <summary>
    /// One state-service stand-in on https://localhost:8443/svl/ (its certificate comes from
    /// stubs/StateService/make-cert.sh) and a registry of this test process's own, pointed at it.
    /// </summary>
    public class AgentFixture : IDisposable
    {
        /// <summary>
        /// The server is built with this key and the registry gets the same value, both here and in
        /// every ChildSession, so all three must stay equal.
        /// </summary>
        public const string ApiKey = "test-key";
        /// <summary>
        /// This has no scheme or port prefix; port 8443 must match the port given to StateServer
        /// below.
        /// </summary>
        public const string Host = "localhost:8443/svl";
        /// <summary>
        /// This is a new folder for each test run: "N" formats the Guid as 32 hex digits with no
        /// dashes. It is static so UsePrinters and ChildSession can place their files under it
        /// without a fixture instance.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "selvonia-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is the full path with the hive name, as Registry.GetValue and Registry.SetValue
        /// need it. ClearKey and OpenSubKey callers instead use the path relative to LocalMachine.
        /// </summary>
        public static readonly string DevicesKey = @"HKEY_LOCAL_MACHINE\Software\MellaDor\HPActiveSupport\Devices";
        public StateServer Server { get; private set; }

        public AgentFixture()
        {
            // The root must exist before the catalog file and the registry folder are written into
            // it.
            Directory.CreateDirectory(Root);
            // This is set before the Registry.SetValue calls below so that this process's registry
            // writes land under Root rather than in the machine-wide store.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            string products = Path.Combine(Root, "products.json");
            // The catalog is keyed by product number 3UC61B. DeviceDiscoveryTests expects this
            // entry's name and links to show up on the device that carries that product number.
            File.WriteAllText(products, "{\"3UC61B\":{\"ProductName\":\"OfficeJet Pro 8020\",\"ProductLineCode\":\"DL\",\"ImageLink\":\"https://images.example/8020.png\",\"SupportLink\":\"https://support.example/8020\"}}");
            Server = new StateServer(8443, ApiKey, products);
            Server.Start();
            // The agent reads the state service address and key from this test key. ChildSession
            // writes the same two values into each child's own registry.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\MellaDor\HPSATest", "StateApiHost", Host);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\MellaDor\HPSATest", "StateApiKey", ApiKey);
        }

        public void Dispose()
        {
            Server.Stop();
        }

        /// <summary>
        /// The requests of one session, or of all when sessionId is null.
        /// </summary>
        public List<string> Requests(string sessionId)
        {
            // The id is wrapped in spaces so that one session id cannot match as a prefix of a
            // longer one. A null sessionId returns every recorded request, which the lookup tests
            // use because those requests are counted across all sessions.
            return Server.Requests.Where(r => sessionId == null || r.Contains(" SessionId=" + sessionId + " ")).ToList();
        }

        /// <summary>
        /// Writes a printers file for the printer library stand-in and names it in this process.
        /// </summary>
        public static string UsePrinters(string json)
        {
            // Each call gets a new file name, so a file given earlier to a ChildSession is not
            // overwritten. The environment variable is process-wide, so the latest call decides
            // what in-process code reads.
            string file = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, json);
            Environment.SetEnvironmentVariable("PSDR_PRINTERS_FILE", file);
            return file;
        }

        public static void ClearKey(string subKey)
        {
            // Passing false means a key that does not exist is skipped instead of throwing, so
            // test constructors can clear keys on a fresh registry.
            Registry.LocalMachine.DeleteSubKeyTree(subKey, false);
        }

        /// <summary>
        /// Runs the first diagnose of an action batch as CCUxUtil does, in a session of its own,
        /// and returns that session's requests once it is complete.
        /// </summary>
        public List<string> RunDiagnose(string batch)
        {
            // The static SessionId is replaced on every call, for example with "d-1a2b3c4d". It
            // tags this diagnose's requests so that Requests can pick them out after the run.
            SelvoNia.Utils.CommandLineParser.SessionId = "d-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            SelvoNia.Utils.CommandLineParser.LC = "en-US";
            // Only the first entry of DiagList is run; any further entries in the batch are
            // ignored here.
            SelvoNia.CCUx.ReceivedNextAction.Diagnose diag = IXVEVO.SupportAssistant.Engine.Utils.SerializeUtil.Deserialize<SelvoNia.CCUx.ReceivedNextAction>(batch).DiagList[0];
            // RunAsync returns before the work is done, so completion is polled through IsComplete
            // for up to 60 seconds, and the test fails if that time runs out.
            diag.RunAsync();
            Assert.True(WaitFor(diag.IsComplete, 60));
            return Requests(SelvoNia.Utils.CommandLineParser.SessionId);
        }

        /// <summary>
        /// The condition is checked before the clock, so a condition that is already true returns
        /// at once. Otherwise it polls every 100 ms and returns false once more than the given
        /// seconds have passed; with 10 seconds that is about 100 polls.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>
    /// xunit creates one AgentFixture for all classes marked [Collection("agent")] and disposes it
    /// after the last of them.
    /// </summary>
    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }

    /// <summary>
    /// A SelvoNia.exe run in a child process (a session's state is static), with a registry of
    /// its own in Mono's file format, pointed at the fixture's state service.
    /// </summary>
    public class ChildSession
    {
        /// <summary>
        /// The "s-" prefix keeps child session ids apart from the "d-" ids that RunDiagnose uses.
        /// </summary>
        public readonly string SessionId = "s-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Each session gets its own registry folder, so whatever the child writes does not reach
        /// the fixture's registry or another session's.
        /// </summary>
        public readonly string RegistryPath = Path.Combine(AgentFixture.Root, "registry-" + Guid.NewGuid().ToString("N"));
        private Process _process;

        public ChildSession()
        {
            SetValue(@"Software\MellaDor\HPSATest", "StateApiHost", AgentFixture.Host);
            SetValue(@"Software\MellaDor\HPSATest", "StateApiKey", AgentFixture.ApiKey);
        }

        public void SetValue(string key, string name, string value)
        {
            // The folder layout is RegistryPath/LocalMachine followed by each lower-cased segment
            // of the key. For example, Software\A\B becomes .../LocalMachine/software/a/b, and the
            // values are stored in values.xml inside it.
            string dir = Path.Combine(new[] { RegistryPath, "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "values.xml");
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            // Any existing value with the same name is removed first, so a repeated SetValue
            // replaces the value instead of adding a duplicate.
            values.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
            values.Save(file);
        }

        public string GetValue(string key, string name)
        {
            string file = Path.Combine(new[] { RegistryPath, "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).Concat(new[] { "values.xml" }).ToArray());
            // This returns null when the key's file does not exist or when no value has that name.
            return File.Exists(file) ? XElement.Load(file).Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault() : null;
        }

        public void Start(int timeoutSeconds, string printersFile = null)
        {
            // The session id and timeout travel on the command line. The child's requests carry
            // this SessionId, which is how the fixture's Requests finds them.
            ProcessStartInfo info = new ProcessStartInfo("mono", "SelvoNia.exe /SessionId:" + SessionId + " /Source:Tests /Context:Check /CC:us /LC:en-US /Timeout:" + timeoutSeconds);
            info.UseShellExecute = false;
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryPath;
            // When no printers file is given the variable is set to an empty string rather than
            // left as whatever this process has.
            info.EnvironmentVariables["PSDR_PRINTERS_FILE"] = printersFile ?? string.Empty;
            // The debug log is named after the session. The cancel test reads its report line from
            // this file.
            info.EnvironmentVariables["SELVONIA_DEBUG_LOG"] = Path.Combine(AgentFixture.Root, SessionId + ".log");
            // Start must be called before WaitForExit, which uses the process stored here.
            _process = Process.Start(info);
        }

        public bool WaitForExit(int seconds)
        {
            // The timeout is converted to milliseconds. On timeout this returns false and leaves
            // the child running.
            return _process.WaitForExit(seconds * 1000);
        }
    }
}
