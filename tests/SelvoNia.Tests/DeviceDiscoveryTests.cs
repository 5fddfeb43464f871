/*
 * Tests the agent's printer discovery against the shared fixture. It checks both the values
 * written for each device under the devices registry key and what is posted to the state service.
 * Each test starts with the devices key and the USB enumeration key deleted, and the printer
 * library reads its printers from the JSON file named by UsePrinters. The full-scan and
 * cached-list actions run through RunDiagnose. The retry and validation tests call DeviceDetection
 * directly, and the products-list test builds results straight from registry values it writes
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using SelvoNia.CCUx;
using SelvoNia.Utils;
using Xunit;

namespace SelvoNia.Tests
{
    [Collection("agent")]
    public class DeviceDiscoveryTests
    {
        /// <summary>
        /// There are two network printers: one whose product number 3UC61B is in the fixture's
        /// catalog, and one whose product number is not.
        /// </summary>
        public const string Printers = "[" +
            "{\"SerialNumber\":\"CN12345678AB\",\"ModelName\":\"OfficeJet Pro 8020\",\"ProductNumber\":\"3UC61B\",\"IpAddress\":\"192.0.2.10\",\"Connection\":\"WiFi\",\"ProductId\":4660,\"UUId\":\"u-8020\",\"PrintQueueName\":\"OfficeJet Pro 8020\",\"Ledm\":true}," +
            "{\"SerialNumber\":\"VNB3K01234\",\"ModelName\":\"LaserJet M404\",\"ProductNumber\":\"W1A52A\",\"IpAddress\":\"192.0.2.11\",\"Connection\":\"Network\",\"ProductId\":4661,\"UUId\":\"u-m404\"}]";
        private const string Devices = @"Software\MellaDor\HPActiveSupport\Devices";
        private const string Usb = @"SYSTEM\CurrentControlSet\Enum\USB";
        private readonly AgentFixture _fixture;

        public DeviceDiscoveryTests(AgentFixture fixture)
        {
            _fixture = fixture;
            // xunit builds a new instance of the class for each test, so these deletions run
            // before every test and device keys from one test do not reach the next.
            AgentFixture.ClearKey(Devices);
            AgentFixture.ClearKey(Usb);
        }

        private static string Value(string device, string name)
        {
            // This returns null when the device key is absent as well as when the value is absent.
            return (string)Registry.GetValue(AgentFixture.DevicesKey + "\\" + device, name, null);
        }

        /// <summary>
        /// Read through the key as the agent opens it (with its trailing backslash), whose values
        /// Mono keeps apart from those of the same key opened without it.
        /// </summary>
        private static string DevicesScanned()
        {
            return (string)Registry.LocalMachine.OpenSubKey(Devices + "\\").GetValue("DevicesScanned", null);
        }

        [Fact]
        public void FullScan_WritesThePrintersAndPostsThem()
        {
            AgentFixture.UsePrinters(Printers);
            // This adds a third printer that appears only in the USB enumeration. Its subkey name
            // TH98765432 becomes its serial, and it carries a friendly name.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + Usb + @"\VID_03F0&PID_1234\TH98765432", "Service", "usbprint");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + Usb + @"\VID_03F0&PID_1234\TH98765432", "FriendlyName", "DeskJet 2700");
            // This is a device that is already registered as active but is not in this scan. It is
            // expected to be set inactive and left out of the posted list.
            Registry.SetValue(AgentFixture.DevicesKey + @"\OLDPRN0001", "Active", "True");
            // Warranty data is stored under the 10-character serial, and the scan is expected to
            // post it as WED for the matching printer.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\MellaDor\HPActiveSupport\HPSF\Warranty\CN12345678", "WED", "2027-01-31");

            // Action Id 0 asks for the full scan, and its result is posted under the name
            // FullScan.
            List<string> requests = _fixture.RunDiagnose("{\"DiagList\":[{\"Id\":0,\"CheckInterval\":2,\"ActionList\":[{\"Id\":0}]}]}");

            // Device keys use at most 10 characters of the serial, so CN12345678AB is saved under
            // CN12345678 while FullSerialNumber keeps all 12 characters.
            foreach (string device in new[] { "CN12345678", "VNB3K01234", "TH98765432" })
            {
                Assert.Equal("True", Value(device, "Active"));
                Assert.Equal("False", Value(device, "IsDefaultPrinter"));
                Assert.NotNull(Value(device, "ProductNumber"));
                Assert.NotNull(Value(device, "Location"));
            }
            Assert.Equal("CN12345678AB", Value("CN12345678", "FullSerialNumber"));
            Assert.Equal("OfficeJet Pro 8020", Value("CN12345678", "ProductName"));
            // The network printer gets its IpAddress as Location and is marked WSD, even though
            // its Connection in the list is Network.
            Assert.Equal("192.0.2.11", Value("VNB3K01234", "Location"));
            Assert.Equal("WSD", Value("VNB3K01234", "DetectMethod"));
            Assert.Equal("USB", Value("TH98765432", "DetectMethod"));
            Assert.Equal("DeskJet 2700", Value("TH98765432", "ProductName"));
            Assert.Equal("False", Value("OLDPRN0001", "Active"));
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), DevicesScanned());
            // These three values come from the catalog entry for 3UC61B.
            Assert.Equal("https://images.example/8020.png", Value("CN12345678", "LgImgUri"));
            Assert.Equal("https://support.example/8020", Value("CN12345678", "SoftwareLink"));
            Assert.Equal("PRN", Value("CN12345678", "ProductLineGroup"));
            // The device found in the catalog gets PIDSRetry -1. The one missing from the catalog
            // has been looked up once, which gives 1.
            Assert.Equal("-1", Value("CN12345678", "PIDSRetry"));
            Assert.Equal("1", Value("VNB3K01234", "PIDSRetry"));

            // This session shows exactly three requests, in order: progress 0, the data post, then
            // progress 100. The product lookup is searched among all requests, not this session's.
            Assert.Equal(3, requests.Count);
            Assert.StartsWith("POST /svl/state/progress/v1?DiagId=0 ", requests[0]);
            Assert.Contains("\"OverallProgress\":0", requests[0]);
            Assert.StartsWith("POST /svl/state/data/v1?DiagId=0 ", requests[1]);
            Assert.Contains("\"Name\":\"FullScan\"", requests[1]);
            Assert.Contains("\"WiFiDetectedPrinterModelNameList\":[\"OfficeJet Pro 8020\"]", requests[1]);
            Assert.Contains("\"Sn\":\"CN12345678AB\"", requests[1]);
            Assert.Contains("\"WED\":\"2027-01-31\"", requests[1]);
            Assert.Contains("\"Sn\":\"VNB3K01234\"", requests[1]);
            // The device that was deactivated is left out of the posted data.
            Assert.DoesNotContain("OLDPRN0001", requests[1]);
            Assert.Contains("\"OverallProgress\":100", requests[2]);
            Assert.Contains(_fixture.Requests(null), r => r.StartsWith("POST /svl/GetDeviceListInformation") && r.Contains("\"ProductNumber\":\"W1A52A\""));
        }

        [Fact]
        public void CachedList_PostsTheKnownDevicesWithoutAScan()
        {
            // The printer list is empty, so any device in the post must come from the registry
            // values set below.
            AgentFixture.UsePrinters("[]");
            Registry.SetValue(AgentFixture.DevicesKey + @"\CN12345678", "Active", "True");
            Registry.SetValue(AgentFixture.DevicesKey + @"\CN12345678", "ProductNumber", "3UC61B");
            Registry.SetValue(AgentFixture.DevicesKey + @"\CN12345678", "FullSerialNumber", "CN12345678AB");
            // SysInfo is collected after the device is registered. The next test instead sets
            // SysInfo.DevicesPresent to false and gets a full scan for the same action.
            SysInfo.CollectSystemInfo();

            List<string> requests = _fixture.RunDiagnose("{\"DiagList\":[{\"Id\":0,\"CheckInterval\":2,\"ActionList\":[{\"Id\":1}]}]}");

            string data = requests.Single(r => r.StartsWith("POST /svl/state/data/v1"));
            // The cached list is posted as result Id 1 with TimeElapsed "0", using the stored
            // product number and full serial.
            Assert.Contains("{\"Id\":1,\"Name\":\"CachedList\",\"TimeElapsed\":\"0\",\"ProductsList\":[{\"Pn\":\"3UC61B\",\"Sn\":\"CN12345678AB\"", data);
            Assert.Equal("True", Value("CN12345678", "Active"));
            // No DevicesScanned date means no scan ran.
            Assert.Null(DevicesScanned());
        }

        [Fact]
        public void CachedList_WithNoDeviceKnownRunsAFullScan()
        {
            AgentFixture.UsePrinters(Printers);
            // With no devices present, action 1 falls back to a full scan. The data post carries a
            // FullScan result (Id 0), and the last request reports Id 1 with StatusId 1.
            SysInfo.DevicesPresent = false;

            List<string> requests = _fixture.RunDiagnose("{\"DiagList\":[{\"Id\":0,\"CheckInterval\":2,\"ActionList\":[{\"Id\":1}]}]}");

            string data = requests.Single(r => r.StartsWith("POST /svl/state/data/v1"));
            Assert.Contains("{\"Id\":0,\"Name\":\"FullScan\"", data);
            Assert.Contains("\"Sn\":\"VNB3K01234\"", data);
            Assert.Contains("\"Id\":1,\"StatusId\":1", requests.Last());
        }

        [Fact]
        public void UnidentifiedPrinter_IsLookedUpThreeTimesAtMost()
        {
            AgentFixture.UsePrinters("[{\"SerialNumber\":\"VNB3K01234\",\"ModelName\":\"LaserJet M404\",\"ProductNumber\":\"W1A52A\",\"Connection\":\"Network\"}]");
            for (int scan = 1; scan <= 4; scan++)
            {
                // The lookup count is taken before each scan because the server keeps requests
                // from every test. Only the difference shows what this scan added.
                int lookups = _fixture.Requests(null).Count(r => r.StartsWith("POST /svl/GetDeviceListInformation"));
                // DeviceDetection is called directly with a default CancellationToken, which is
                // never cancelled.
                new SelvoNia.DeviceDiscovery.DeviceDetection().StartDeviceDetection(new System.Threading.CancellationToken());
                int added = _fixture.Requests(null).Count(r => r.StartsWith("POST /svl/GetDeviceListInformation")) - lookups;
                // Scans 1 to 3 each send one lookup and scan 4 sends none. PIDSRetry goes 1, 2, 3,
                // then stays at 3, since Math.Min(4, 3) is 3.
                Assert.Equal(scan <= 3 ? 1 : 0, added);
                Assert.Equal(Math.Min(scan, 3).ToString(), Value("VNB3K01234", "PIDSRetry"));
            }
        }

        [Fact]
        public void InvalidSerialOrProductNumbers_AreNotSavedOrLookedUp()
        {
            // The entries are a 6-character serial, a 15-character serial, a valid serial whose
            // product number has a "#ABA" suffix, and a valid serial whose product number contains
            // a hyphen.
            AgentFixture.UsePrinters("[{\"SerialNumber\":\"SHORT1\",\"ProductNumber\":\"3UC61B\",\"Connection\":\"Network\"}," +
                "{\"SerialNumber\":\"LONGSERIAL12345\",\"ProductNumber\":\"3UC61B\",\"Connection\":\"Network\"}," +
                "{\"SerialNumber\":\"GOODSN0001\",\"ProductNumber\":\"3UC61B#ABA\",\"Connection\":\"Network\"}," +
                "{\"SerialNumber\":\"GOODSN0002\",\"ProductNumber\":\"3UC-61B\",\"Connection\":\"Network\"}]");
            int lookups = _fixture.Requests(null).Count(r => r.StartsWith("POST /svl/GetDeviceListInformation"));

            new SelvoNia.DeviceDiscovery.DeviceDetection().StartDeviceDetection(new System.Threading.CancellationToken());

            Assert.Null(Value("SHORT1", "Active"));
            // The long serial is checked under its first 10 characters, which is the key it would
            // have been saved under.
            Assert.Null(Value("LONGSERIAL", "Active"));
            Assert.Equal("True", Value("GOODSN0001", "Active"));
            Assert.Equal("True", Value("GOODSN0002", "Active"));
            // Skip(lookups) followed by Single requires that this scan sent exactly one new
            // lookup.
            string lookup = _fixture.Requests(null).Where(r => r.StartsWith("POST /svl/GetDeviceListInformation")).Skip(lookups).Single();
            // The product number with the "#" suffix is sent whole. The hyphenated one is saved as
            // a device but is not looked up and gets no PIDSRetry.
            Assert.Contains("\"ProductNumber\":\"3UC61B#ABA\"", lookup);
            Assert.DoesNotContain("3UC-61B", lookup);
            Assert.Equal("1", Value("GOODSN0001", "PIDSRetry"));
            Assert.Null(Value("GOODSN0002", "PIDSRetry"));
        }

        [Fact]
        public void ProductsList_LeavesOutRemovedAndInactiveDevicesAndNamesDetectMethods()
        {
            // Only registry values are set up here: one device flagged removed, inactive devices
            // with and without a nickname, one with no Active value, and three active devices with
            // detect methods usb2, inp and WSD.
            Registry.SetValue(AgentFixture.DevicesKey + @"\REMOVED001", "Active", "True");
            Registry.SetValue(AgentFixture.DevicesKey + @"\REMOVED001", "IsRemoved", "True");
            Registry.SetValue(AgentFixture.DevicesKey + @"\INACTIVE01", "Active", "False");
            Registry.SetValue(AgentFixture.DevicesKey + @"\NAMEDOFF01", "Active", "False");
            Registry.SetValue(AgentFixture.DevicesKey + @"\NAMEDOFF01", "NickName", "Office");
            Registry.SetValue(AgentFixture.DevicesKey + @"\NOACTIVE01", "ProductNumber", "3UC61B");
            Registry.SetValue(AgentFixture.DevicesKey + @"\USBPRN0001", "Active", "True");
            Registry.SetValue(AgentFixture.DevicesKey + @"\USBPRN0001", "DetectMethod", "usb2");
            Registry.SetValue(AgentFixture.DevicesKey + @"\INPPRN0001", "Active", "True");
            Registry.SetValue(AgentFixture.DevicesKey + @"\INPPRN0001", "DetectMethod", "inp");
            // Active is written in lower case here, and the device is still expected in the list.
            Registry.SetValue(AgentFixture.DevicesKey + @"\LANPRN0001", "Active", "true");
            Registry.SetValue(AgentFixture.DevicesKey + @"\LANPRN0001", "DetectMethod", "WSD");
            Registry.SetValue(AgentFixture.DevicesKey + @"\LANPRN0001", "NickName", "Desk");

            // DeviceDiscoveryResults is built directly for CachedList, and the products of its
            // first result are read.
            List<Product> products = new DeviceDiscoveryResults(CCUxCommon.DeviceDiscoveryActionID.CachedList, 0, null).ResultList[0].ProductsList;

            // Serials are lower-cased and sorted on both sides, so neither their case nor their
            // order in the list is asserted.
            Assert.Equal(new[] { "usbprn0001", "inpprn0001", "lanprn0001" }.OrderBy(s => s), products.Select(p => p.Sn.ToLowerInvariant()).OrderBy(s => s));
            // The stored detect methods are reported as follows: usb2 as USB, inp as INP, and WSD
            // as LAN.
            Assert.Equal("USB", products.Single(p => p.Sn.ToLowerInvariant() == "usbprn0001").DetectMethod);
            Assert.Equal("INP", products.Single(p => p.Sn.ToLowerInvariant() == "inpprn0001").DetectMethod);
            Product lan = products.Single(p => p.Sn.ToLowerInvariant() == "lanprn0001");
            Assert.Equal("LAN", lan.DetectMethod);
            // The LAN device, which has a NickName, is reported both Managed and Active.
            Assert.True(lan.Managed);
            Assert.True(lan.Active);
        }
    }
}
