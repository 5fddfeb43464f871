/*
 * Checks the printer diagnostics (DiagList Id 1) and the update checks (Id 2) against a
 * five-printer list, by reading the action list, progress percentages and result JSON the agent
 * posts. The printers differ in what they lack: a queue name, Ledm support, or a network address,
 * and one has ResponseSeconds set. Each test picks the serial that leads to one branch. Progress
 * and Results parse the posted bodies with regular expressions. One test calls PSDrUtil directly,
 * and the cancel test uses a ChildSession so that the running agent picks up the next actions from
 * the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Hp.PrintScanDoctor.Enums;
using Microsoft.Win32;
using SelvoNia.CCUx;
using Xunit;

namespace SelvoNia.Tests
{
    [Collection("agent")]
    public class PrinterDiagnosticsTests
    {
        private const string Printers = "[" +
            "{\"SerialNumber\":\"CN12345678AB\",\"ModelName\":\"OfficeJet Pro 8020\",\"IpAddress\":\"192.0.2.10\",\"Connection\":\"WiFi\",\"ProductId\":1,\"UUId\":\"u-8020\",\"PrintQueueName\":\"OfficeJet Pro 8020\",\"Ledm\":true}," +
            "{\"SerialNumber\":\"NOQUEUE123\",\"ModelName\":\"Envy 6000\",\"IpAddress\":\"192.0.2.12\",\"Connection\":\"WiFi\",\"ProductId\":2,\"UUId\":\"u-6000\",\"Ledm\":true}," +
            "{\"SerialNumber\":\"NOLEDM1234\",\"ModelName\":\"Smart Tank\",\"IpAddress\":\"192.0.2.13\",\"Connection\":\"WiFi\",\"ProductId\":3,\"PrintQueueName\":\"Smart Tank\"}," +
            "{\"SerialNumber\":\"OTHERSN123\",\"ModelName\":\"DeskJet 2700\",\"Connection\":\"USB\",\"ProductId\":4660}," +
            "{\"SerialNumber\":\"SLOWPRN123\",\"ModelName\":\"Slow Jet\",\"IpAddress\":\"192.0.2.14\",\"Connection\":\"WiFi\",\"ProductId\":5,\"PrintQueueName\":\"Slow Jet\",\"Ledm\":true,\"ResponseSeconds\":2}]";
        private readonly AgentFixture _fixture;

        public PrinterDiagnosticsTests(AgentFixture fixture)
        {
            _fixture = fixture;
            // Only the USB-only test adds a USB key, so clearing it before each test keeps that
            // printer out of the others.
            AgentFixture.ClearKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            AgentFixture.UsePrinters(Printers);
        }

        private static List<int> Progress(List<string> requests)
        {
            // This takes the OverallProgress of each progress post, in posting order. The pattern
            // also accepts a negative value.
            return requests.Where(r => r.StartsWith("POST /svl/state/progress/v1?DiagId=")).Select(r => int.Parse(Regex.Match(r, "\"OverallProgress\":(-?\\d+)").Groups[1].Value)).ToList();
        }

        private static string Results(List<string> requests)
        {
            // The trailing space stops DiagId=1 from matching a longer id such as DiagId=10.
            // Single requires exactly one data post.
            return requests.Single(r => r.StartsWith("POST /svl/state/data/v1?DiagId=1 "));
        }

        [Fact]
        public void LedmPrinterWithAQueue_RunsEveryTestAndPostsTheResults()
        {
            List<string> requests = _fixture.RunDiagnose("{\"DiagList\":[{\"Id\":1,\"CheckInterval\":2,\"Sn\":\"CN12345678AB\"}]}");

            // With no ActionList every test is run, and the first post lists Id 20 followed by 1
            // to 8.
            Assert.Equal(new[] { 20, 1, 2, 3, 4, 5, 6, 7, 8 }, Regex.Matches(requests[0], "\\{\"Id\":(\\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)));
            // The values match i*100/9 with integer division for i from 1 to 8, for example 100/9
            // = 11 and 800/9 = 88, followed by 100.
            Assert.Equal(new[] { 0, 11, 22, 33, 44, 55, 66, 77, 88, 100 }, Progress(requests));
            string results = Results(requests);
            // The queue lookup comes first and RunAllTests comes last. InstallPrinterDevice is
            // absent because this printer already has a queue.
            Assert.Equal(new[] { "RetrievePrintQueueName", "DeviceManager", "DriverCheck", "PortCheck", "PrinterOfflineCheck", "PrintJobsInQueue", "PrintQueueStatus", "PrintSpoolerStatus", "RunAllTests" },
                Regex.Matches(results, "\"Name\":\"(\\w+)\",\"TimeElapsed\"").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.Contains("\"ResultName\":\"NoProblemFound\",\"DiagnoseStr\":\"Port match\"", results);
            Assert.DoesNotContain("InstallPrinterDevice", results);
            // The final request reports action Id 8 with StatusId 1.
            Assert.Contains("\"Id\":8,\"StatusId\":1", requests.Last());
        }

        [Fact]
        public void InstallAction_GivesAPrinterWithoutAQueueOne()
        {
            List<string> requests = _fixture.RunDiagnose("{\"DiagList\":[{\"Id\":1,\"CheckInterval\":2,\"Sn\":\"NOQUEUE123\",\"ActionList\":[{\"Id\":20}]}]}");

            string results = Results(requests);
            Assert.Contains("\"Name\":\"RetrievePrintQueueName\"", results);
            // The queue lookup reports NotFound, and the install then succeeds with a message that
            // names the queue after the model.
            Assert.Contains("\"DiagnoseInfo\":{\"Result\":1,\"ResultName\":\"NotFound\"}", results);
            Assert.Contains("\"Id\":20,\"Name\":\"InstallPrinterDevice\"", results);
            Assert.Contains("\"ResultName\":\"Success\",\"Message\":\"Installed the print queue Envy 6000\"", results);
            // Only the start and end progress values are posted.
            Assert.Equal(new[] { 0, 100 }, Progress(requests));
        }

        [Fact]
        public void TestsOnlyForAPrinterWithoutAQueue_PostTheQueueLookupAndEnd()
        {
            // Only test 3 is asked for. For a printer with no queue, only the queue lookup appears
            // in the results.
            List<string> requests = _fixture.RunDiagnose("{\"DiagList\":[{\"Id\":1,\"CheckInterval\":2,\"Sn\":\"NOQUEUE123\",\"ActionList\":[{\"Id\":3}]}]}");

            Assert.Contains("\"Name\":\"RetrievePrintQueueName\"", Results(requests));
            Assert.Equal(new[] { 0, 100 }, Progress(requests));
        }

        [Fact]
        public void UnknownSerialNumber_IsReportedOffline()
        {
            List<string> requests = _fixture.RunDiagnose("{\"DiagList\":[{\"Id\":1,\"CheckInterval\":2,\"Sn\":\"NOSUCHSN12\"}]}");

            string results = Results(requests);
            // An unknown serial gives result Id -2. Its message lists the model of every Wi-Fi
            // entry in list order, each followed by "; ".
            Assert.Contains("{\"Id\":-2,\"Name\":\"DiscoverIfPrinterIsOnline\",\"DiagnoseInfo\":{\"Result\":0,\"ResultName\":\"False\",\"DiagnoseStr\":\"Printer is offline or not connected by USB. Wi-Fi detected HP printer model name list: OfficeJet Pro 8020; Envy 6000; Smart Tank; Slow Jet; \"}", results);
            Assert.Equal(new[] { 0, 100 }, Progress(requests));
        }

        [Fact]
        public void PrinterWithoutLedm_IsReportedByTheLedmCheck()
        {
            // The serial is given in lower case and still matches NOLEDM1234. That printer has no
            // Ledm flag and gets result Id -3 with Result 2.
            List<string> requests = _fixture.RunDiagnose("{\"DiagList\":[{\"Id\":1,\"CheckInterval\":2,\"Sn\":\"noledm1234\"}]}");

            Assert.Contains("{\"Id\":-3,\"Name\":\"CheckDeviceSupportsLedm\",\"DiagnoseInfo\":{\"Result\":2,\"ResultName\":\"DeviceLedmSupport_NotPossible\",\"DiagnoseStr\":\"\"}}", Results(requests));
            Assert.Equal(new[] { 0, 100 }, Progress(requests));
        }

        [Fact]
        public void PrinterKnownOnlyOnUsb_IsCheckedByItsProductId()
        {
            // This printer exists only in the USB enumeration. The USB entry in Printers has
            // ProductId 4660, which is hexadecimal 1234 as in PID_1234.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\USB\VID_03F0&PID_1234\USBONLY123", "Service", "usbprint");

            List<string> requests = _fixture.RunDiagnose("{\"DiagList\":[{\"Id\":1,\"CheckInterval\":2,\"Sn\":\"USBONLY123\"}]}");

            string results = Results(requests);
            Assert.Contains("\"Name\":\"CheckDeviceSupportsLedm\",\"DiagnoseInfo\":{\"Result\":2,\"ResultName\":\"DeviceLedmSupport_NotPossible\"", results);
            // The online check is skipped, and the Ledm check reports the printer as not
            // supporting Ledm.
            Assert.DoesNotContain("DiscoverIfPrinterIsOnline", results);
        }

        [Fact]
        public void ActionList_KeepsKnownTestsWithRunAllTestsLastAndInstallFirst()
        {
            List<string> requests = _fixture.RunDiagnose("{\"DiagList\":[{\"Id\":1,\"CheckInterval\":2,\"Sn\":\"NOSUCHSN12\",\"ActionList\":[{\"Id\":8},{\"Id\":3},{\"Id\":99},{\"Id\":20},{\"Id\":-4}]}]}");

            // The unknown Id 99 is dropped, Id 20 comes first, and Id 8 comes last.
            Assert.Equal(new[] { 20, 3, 8 }, Regex.Matches(requests[0], "\\{\"Id\":(\\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)));
        }

        [Fact]
        public void TestWithoutItsQueue_ConvertsTheLibrarysProblemList()
        {
            // PortCheck is run directly for a queue name that does not exist, which yields
            // DiagnoseError with a single PrintQueueNotFound problem and no FixInfo.
            DiagnosticResult result = new PSDrUtil().RunPSDrTest(TestId.PortCheck, new CancellationToken(), "CN12345678AB", "No Such Queue");

            Assert.Equal((int)TestId.PortCheck, result.Id);
            Assert.Equal("PortCheck", result.Name);
            Assert.Equal("DiagnoseError", result.DiagnoseInfo.ResultName);
            Assert.Equal("Port match", result.DiagnoseInfo.DiagnoseStr);
            Assert.Equal("PrintQueueNotFound", result.DiagnoseInfo.DetectedProblemList.Single().ProblemName);
            Assert.Null(result.FixInfo);
        }

        [Fact]
        public void WindowsUpdates_PostBothChecksAsTheSearchCannotStart()
        {
            List<string> requests = _fixture.RunDiagnose("{\"DiagList\":[{\"Id\":2,\"CheckInterval\":2,\"Sn\":\"CN12345678AB\"}]}");

            // Two checks give progress 0, 50 and 100, and both results are posted with only their
            // Id and Name.
            Assert.Equal(new[] { 0, 50, 100 }, Progress(requests));
            Assert.Contains(requests, r => r.StartsWith("POST /svl/state/data/v1?DiagId=2 ") &&
                r.Contains("\"ResultList\":[{\"Id\":0,\"Name\":\"CriticalAndImportantDriversCheck\"},{\"Id\":1,\"Name\":\"PrinterDriverCheck\"}]"));
        }

        [Fact]
        public void Cancel_StopsRunningDiagnosticsWithoutResults()
        {
            // The child session's debug log and requests are read after it exits.
            ChildSession session = new ChildSession();
            session.Start(120, AgentFixture.UsePrinters(Printers));
            // The first GET shows that the child is polling the server for actions.
            Assert.True(AgentFixture.WaitFor(() => _fixture.Requests(session.SessionId).Any(r => r.StartsWith("GET")), 30));
            // The child's next GET receives this diagnose for the printer with ResponseSeconds
            // set.
            _fixture.Server.PendingAction = "{\"DiagList\":[{\"Id\":1,\"CheckInterval\":1,\"Sn\":\"SLOWPRN123\"}]}";
            Assert.True(AgentFixture.WaitFor(() => _fixture.Requests(session.SessionId).Any(r => r.StartsWith("POST /svl/state/progress/v1?DiagId=1")), 30));
            // Once the diagnose has posted progress, action Id -2 is sent for DiagId 1, and the
            // test waits for two DELETE requests from the session.
            _fixture.Server.PendingAction = "{\"DiagList\":[{\"Id\":1,\"ActionList\":[{\"Id\":-2}]}]}";
            Assert.True(AgentFixture.WaitFor(() => _fixture.Requests(session.SessionId).Count(r => r.StartsWith("DELETE")) == 2, 30));
            Thread.Sleep(8000);
            // Action Id -1 for DiagId 0 is sent, and the child is then expected to exit within 30
            // seconds.
            _fixture.Server.PendingAction = "{\"DiagList\":[{\"Id\":0,\"ActionList\":[{\"Id\":-1}]}]}";
            Assert.True(session.WaitForExit(30));

            List<string> requests = _fixture.Requests(session.SessionId);
            // The stopped diagnose posts no data and only its first progress value.
            Assert.DoesNotContain(requests, r => r.StartsWith("POST /svl/state/data/v1"));
            Assert.Single(requests, r => r.StartsWith("POST /svl/state/progress/v1"));
            // The report line in the session's debug log must have bit 1024 set in Status and must
            // contain "Diags=1;1;0".
            string report = File.ReadAllLines(Path.Combine(AgentFixture.Root, session.SessionId + ".log")).Single(l => l.Contains("IIS online report:"));
            int status = int.Parse(Regex.Match(report, "&Status=(\\d+)&").Groups[1].Value);
            Assert.Equal(1024, status & 1024);
            Assert.Contains("&Diags=1;1;0&", report);
        }
    }
}
