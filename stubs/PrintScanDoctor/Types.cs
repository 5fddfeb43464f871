// Stand-in for the printer diagnostic library's device, request and response types (Hp.PrintScanDoctor).
using System;
using System.Collections.Generic;
using Hp.PrintScanDoctor.Enums;

namespace Hp.PrintScanDoctor
{
    public class HPDevice
    {
        public string SerialNumber { get; set; }
        public string ModelName { get; set; }
        public string ProductNumber { get; set; }
        public string HostName { get; set; }
        public string IpAddress { get; set; }
        public string Ipv4Address { get; set; }
        public string Ipv6Address { get; set; }
        public DeviceConnection Connection { get; set; }
        public uint ProductId { get; set; }
        public uint VendorId { get; set; }
        public string UUId { get; set; }
    }

    public class PsdrDeviceDetectionResponse
    {
        public List<HPDevice> DetectedDeviceList { get; set; }
        public List<string> PrinterModelNameList { get; set; }
    }

    public class PsdrDeviceMatchingSerialNumResponse
    {
        public HPDevice DetectedDevice { get; set; }
        public List<string> PrinterModelNameList { get; set; }
    }

    public class PsdrTestRequest
    {
        public TestId Id { get; set; }
        public RequestType Type { get; set; }
        public string PrintQueueName { get; set; }
        public string SerialNumber { get; set; }
    }

    public class PsdrTestResponse
    {
        public TestId Id { get; set; }
        public string TimeElapsed { get; set; }
        public DiagnoseInfo DiagnoseInfo { get; set; }
        public FixInfo FixInfo { get; set; }
    }

    public class DiagnoseInfo
    {
        public DiagnoseResult Result { get; set; }
        public List<DetectedProblemInfo> DetectedProblemList { get; set; }
    }

    public class DetectedProblemInfo
    {
        public DetectedProblemId ProblemId { get; set; }
        public string ProblemStr { get; set; }
    }

    public class FixInfo
    {
        public FixResult Result { get; set; }
        public string Message { get; set; }
        public List<FixActionInfo> AttemptedFixActionList { get; set; }
    }

    public class FixActionInfo
    {
        public DetectedProblemId ProblemId { get; set; }
        public FixActionId ActionId { get; set; }
        public FixActionStatus Status { get; set; }
        public string ActionStr { get; set; }
    }

    public class PsdrInstallRequest
    {
        public string UUId { get; set; }
        public string IpAddress { get; set; }
        public event Action<PsdrUpdateDriverResponse> UpdateDriverResponse;

        internal void RaiseUpdateDriverResponse(PsdrUpdateDriverResponse response)
        {
            if (UpdateDriverResponse != null)
            {
                UpdateDriverResponse(response);
            }
        }
    }

    public class PsdrUpdateDriverResponse
    {
        public string Message { get; set; }
    }
}
