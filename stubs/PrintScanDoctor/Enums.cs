// Stand-in for the printer diagnostic library's enums and result types (Hp.PrintScanDoctor.Enums).
namespace Hp.PrintScanDoctor.Enums
{
    public enum TestId
    {
        DeviceManager = 1,
        DriverCheck = 2,
        PortCheck = 3,
        PrinterOfflineCheck = 4,
        PrintJobsInQueue = 5,
        PrintQueueStatus = 6,
        PrintSpoolerStatus = 7,
        RunAllTests = 8
    }

    public enum RequestType
    {
        Default
    }

    public enum DeviceConnection
    {
        Network,
        WiFi,
        USB
    }

    public enum DeviceLedmSupport
    {
        Unknown,
        DeviceLedmSupport_Success,
        DeviceLedmSupport_NotPossible
    }

    public enum DiagnoseResult
    {
        NoProblemFound,
        DiagnoseError,
        DiagnoseTimeout
    }

    public enum DetectedProblemId
    {
        PrintQueueNotFound
    }

    public enum FixResult
    {
    }

    public enum FixActionId
    {
    }

    public enum FixActionStatus
    {
    }

    public enum RetrievePrintQueueNameResult
    {
        Success,
        NotFound,
        RetrieveInfoError
    }

    public enum PsdrInstallResult
    {
        Success,
        NotFound,
        InvalidParameters,
        Error,
        Timeout
    }

    public class PsdrRetrievePrintQueueNameResponse
    {
        public RetrievePrintQueueNameResult Result { get; set; }
        public string PrintQueueName { get; set; }
        public string TimeElapsed { get; set; }
    }

    public class PsdrInstallPrinterResponse
    {
        public PsdrInstallResult Result { get; set; }
        public string Message { get; set; }
        public string PrintQueueName { get; set; }
        public string TimeElapsed { get; set; }
    }
}
