/*
 * Tests a child session and its report against a local agent server supplied by the shared
 * fixture. The first two tests start a ChildSession and check, through the requests the fixture
 * recorded under the session id, how the session talks to the server and when it ends. The third
 * test sends a report after parsing session parameters, and checks the query string the report
 * builds. It captures that request with RecordingRequest instead of reaching a remote host.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using SelvoNia.CCUx;
using SelvoNia.Utils;
using Xunit;

namespace SelvoNia.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, so only one test at a time sets
    /// PendingAction on the shared server.
    /// </summary>
    [Collection("agent")]
    public class SessionTests
    {
        private readonly AgentFixture _fixture;

        public SessionTests(AgentFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void Session_PostsCapabilitiesPollsAndEndsOnQuit()
        {
            ChildSession session = new ChildSession();
            session.Start(120);
            // Wait until the session reaches its polling step, so its earlier requests are already
            // recorded.
            Assert.True(AgentFixture.WaitFor(() => _fixture.Requests(session.SessionId).Any(r => r.StartsWith("GET /svl/state/action/v1")), 30));

            // Relies on the capabilities POST being the first request recorded for this session.
            string capabilities = _fixture.Requests(session.SessionId).First();
            Assert.StartsWith("POST /svl/state/capabilities/v1 SessionId=" + session.SessionId, capabilities);
            Assert.Contains("\"LanguageCode\":\"en\"", capabilities);
            Assert.Contains("\"CountryCode\":\"us\"", capabilities);
            Assert.Contains("\"Source\":\"Tests\",\"Context\":\"Check\"", capabilities);
            Assert.Contains("{\"Id\":0,\"Name\":\"DeviceDiscovery\"", capabilities);
            Assert.Contains("{\"Id\":1,\"Name\":\"PrinterDiagnostics\"", capabilities);
            Assert.Contains("{\"Id\":2,\"Name\":\"WindowsUpdatesDiagnostics\"", capabilities);
            Assert.Contains("{\"Id\":20,\"Name\":\"InstallPrinterDevice\"", capabilities);

            Stopwatch sw = Stopwatch.StartNew();
            // Queues an action for the next poll. The session is then expected to end on its own,
            // well before the 120 passed to Start.
            _fixture.Server.PendingAction = "{\"DiagList\":[{\"Id\":0,\"CheckInterval\":2,\"ActionList\":[{\"Id\":-1}]}]}";
            Assert.True(session.WaitForExit(30));
            // The session must not exit at once: the exit has to come at least five seconds after
            // the action is queued.
            Assert.InRange(sw.Elapsed.TotalSeconds, 5, 20);
            Assert.Contains(_fixture.Requests(session.SessionId), r => r.StartsWith("DELETE /svl/state/action/v1"));
            // A null PendingAction shows the server handed out the queued action.
            Assert.Null(_fixture.Server.PendingAction);
        }

        [Fact]
        public void Session_EndsOnTimeoutWithoutQuit()
        {
            ChildSession session = new ChildSession();
            Stopwatch sw = Stopwatch.StartNew();
            session.Start(3);
            Assert.True(session.WaitForExit(40));
            Assert.InRange(sw.Elapsed.TotalSeconds, 3, 30);
            // A session that times out must end without sending the DELETE that a quit sends.
            Assert.DoesNotContain(_fixture.Requests(session.SessionId), r => r.StartsWith("DELETE"));
        }

        [Fact]
        public void Report_CarriesTheSessionParameters()
        {
            RecordingRequest.Register();
            // Switches are given in mixed case and in an order that differs from the query, so the
            // assertions also check that case is ignored and that the query uses its own fixed
            // order.
            CommandLineParser.Parse(new[] { "/sessionid:r-1", "/SOURCE:Store", "/Context:Help", "/CC:de", "/LC:de-DE" });
            IISReport.SetDiags(new ReceivedNextAction { DiagList = new System.Collections.Generic.List<ReceivedNextAction.Diagnose> { new ReceivedNextAction.Diagnose { Id = 1 }, new ReceivedNextAction.Diagnose { Id = 2 } } });
            IISReport.SetStatus(IISReport.OverallStatus.Quit);

            IISReport.SendReport();

            string query = RecordingRequest.Last.Query;
            Assert.StartsWith("?SessionId=r-1&", query);
            Assert.Contains("&LC=de-DE&CC=de&", query);
            // Diags joins the diagnose ids in list order with ';', so ids 1 and 2 give "1;2".
            Assert.Contains("&Source=Store&Context=Help&Diags=1;2&Status=", query);
            Assert.Contains("&Status=" + (int)IISReport.OverallStatus.Quit, query);
            Assert.EndsWith("&end", query);
        }

        /// <summary>
        /// Takes the report's GET in place of its host, which can't be reached here, and answers as
        /// the report page does (404).
        /// </summary>
        private class RecordingRequest : WebRequest, IWebRequestCreate
        {
            private static bool _registered;
            public static Uri Last;
            private readonly Uri _uri;

            private RecordingRequest(Uri uri)
            {
                _uri = uri;
            }

            public static void Register()
            {
                if (!_registered)
                {
                    // The instance built with a null Uri only acts as the factory. The flag keeps
                    // a second test run from registering the prefix again.
                    _registered = WebRequest.RegisterPrefix("https://support.example/", new RecordingRequest(null));
                }
            }

            public WebRequest Create(Uri uri)
            {
                return new RecordingRequest(uri);
            }

            /// <summary>
            /// The base WebRequest Timeout throws, so it is overridden to let the report set one.
            /// </summary>
            public override int Timeout { get; set; }

            public override WebResponse GetResponse()
            {
                Last = _uri;
                // The URI is stored before the throw, so the test can read it. The test passes
                // only if SendReport handles this exception itself.
                throw new WebException("The remote server returned an error: (404) Not Found.");
            }
        }
    }
}
