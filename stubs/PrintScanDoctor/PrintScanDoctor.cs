// Stand-in for the printer diagnostic library's entry point (Hp.PrintScanDoctor.PrintScanDoctor).
// The printers "on the network" come from the JSON file named by PSDR_PRINTERS_FILE: an array of
// printers, each with the HPDevice fields (Connection "WiFi", "USB" or "Network") plus
// PrintQueueName, Ledm (true when it speaks LEDM) and ResponseSeconds (how long each call for it
// waits). With no file there are no printers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Hp.PrintScanDoctor.Enums;

namespace Hp.PrintScanDoctor
{
    public class PrintScanDoctor
    {
        public const string PrintersFileVariable = "PSDR_PRINTERS_FILE";
        private readonly List<Printer> _printers;

        public PrintScanDoctor()
        {
            _printers = new List<Printer>();
            string file = Environment.GetEnvironmentVariable(PrintersFileVariable);
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                _printers = new JavaScriptSerializer().Deserialize<List<Printer>>(File.ReadAllText(file)) ?? _printers;
            }
            foreach (Printer printer in _printers)
            {
                IPAddress address;
                if (string.IsNullOrEmpty(printer.Ipv4Address) && IPAddress.TryParse(printer.IpAddress ?? "", out address) && address.AddressFamily == AddressFamily.InterNetwork)
                {
                    printer.Ipv4Address = printer.IpAddress;
                }
            }
        }

        public bool CanRunDiagnostics()
        {
            return true;
        }

        public PsdrDeviceDetectionResponse DiscoverOnlinePrinters()
        {
            PsdrDeviceDetectionResponse response = new PsdrDeviceDetectionResponse();
            response.DetectedDeviceList = _printers.Where(p => Respond(p)).Cast<HPDevice>().ToList();
            response.PrinterModelNameList = WiFiModelNames();
            return response;
        }

        public PsdrDeviceMatchingSerialNumResponse DiscoverOnlinePrinterMatchingSerialNumber(string serialNumber)
        {
            PsdrDeviceMatchingSerialNumResponse response = new PsdrDeviceMatchingSerialNumResponse();
            response.DetectedDevice = Find(p => string.Equals(p.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase));
            response.PrinterModelNameList = WiFiModelNames();
            return response;
        }

        public DeviceLedmSupport CheckDeviceSupportsLedm(string ipAddress)
        {
            return LedmSupport(Find(p => p.IpAddress == ipAddress || p.Ipv4Address == ipAddress));
        }

        public DeviceLedmSupport CheckDeviceSupportsLedm(uint pid)
        {
            return LedmSupport(Find(p => p.ProductId == pid));
        }

        public PsdrRetrievePrintQueueNameResponse RetrievePrintQueueNamefromSerialNumber(string serialNumber)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Printer printer = Find(p => string.Equals(p.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase));
            PsdrRetrievePrintQueueNameResponse response = new PsdrRetrievePrintQueueNameResponse();
            if (printer != null && !string.IsNullOrEmpty(printer.PrintQueueName))
            {
                response.Result = RetrievePrintQueueNameResult.Success;
                response.PrintQueueName = printer.PrintQueueName;
            }
            else
            {
                response.Result = RetrievePrintQueueNameResult.NotFound;
            }
            response.TimeElapsed = sw.Elapsed.ToString();
            return response;
        }

        public PsdrTestResponse RunSingleTest(PsdrTestRequest request)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Printer printer = Find(p => !string.IsNullOrEmpty(p.PrintQueueName) && string.Equals(p.PrintQueueName, request.PrintQueueName, StringComparison.OrdinalIgnoreCase));
            PsdrTestResponse response = new PsdrTestResponse();
            response.Id = request.Id;
            response.DiagnoseInfo = new DiagnoseInfo();
            if (printer != null)
            {
                response.DiagnoseInfo.Result = DiagnoseResult.NoProblemFound;
            }
            else
            {
                response.DiagnoseInfo.Result = DiagnoseResult.DiagnoseError;
                DetectedProblemInfo problem = new DetectedProblemInfo();
                problem.ProblemId = DetectedProblemId.PrintQueueNotFound;
                problem.ProblemStr = "No printer owns the print queue " + request.PrintQueueName;
                response.DiagnoseInfo.DetectedProblemList = new List<DetectedProblemInfo> { problem };
            }
            response.TimeElapsed = sw.Elapsed.ToString();
            return response;
        }

        public PsdrInstallPrinterResponse InstallPrinterDevice(PsdrInstallRequest request)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Printer printer = Find(p => (!string.IsNullOrEmpty(request.UUId) && string.Equals(p.UUId, request.UUId, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(request.IpAddress) && (p.IpAddress == request.IpAddress || p.Ipv4Address == request.IpAddress)));
            PsdrInstallPrinterResponse response = new PsdrInstallPrinterResponse();
            if (printer == null)
            {
                response.Result = PsdrInstallResult.NotFound;
                response.Message = "No printer with UUID '" + request.UUId + "' or IP address '" + request.IpAddress + "'.";
            }
            else
            {
                if (string.IsNullOrEmpty(printer.PrintQueueName))
                {
                    printer.PrintQueueName = printer.ModelName;
                }
                PsdrUpdateDriverResponse update = new PsdrUpdateDriverResponse();
                update.Message = "Driver installed for " + printer.PrintQueueName;
                request.RaiseUpdateDriverResponse(update);
                response.Result = PsdrInstallResult.Success;
                response.PrintQueueName = printer.PrintQueueName;
                response.Message = "Installed the print queue " + printer.PrintQueueName;
            }
            response.TimeElapsed = sw.Elapsed.ToString();
            return response;
        }

        private List<string> WiFiModelNames()
        {
            return _printers.Where(p => p.Connection == DeviceConnection.WiFi).Select(p => p.ModelName).ToList();
        }

        private Printer Find(Func<Printer, bool> match)
        {
            Printer printer = _printers.FirstOrDefault(match);
            return printer != null && Respond(printer) ? printer : null;
        }

        private static bool Respond(Printer printer)
        {
            if (printer.ResponseSeconds > 0)
            {
                Thread.Sleep(printer.ResponseSeconds * 1000);
            }
            return true;
        }

        private static DeviceLedmSupport LedmSupport(Printer printer)
        {
            if (printer == null)
            {
                return DeviceLedmSupport.Unknown;
            }
            return printer.Ledm ? DeviceLedmSupport.DeviceLedmSupport_Success : DeviceLedmSupport.DeviceLedmSupport_NotPossible;
        }

        private class Printer : HPDevice
        {
            public string PrintQueueName { get; set; }
            public bool Ledm { get; set; }
            public int ResponseSeconds { get; set; }
        }
    }
}
