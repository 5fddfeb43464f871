/*
 * Builds a record of printer diagnostic outcomes. A PSDrDiagnosticResults object, tagged with the
 * PrinterDiagnostics id, collects one DiagnosticResult per step. Each entry usually carries either
 * a DiagnoseInformation for a test or a FixInformation for a fix. Every Add method builds its
 * entry from a response, flag or enum value and then appends it, creating ResultList on first use,
 * so an object that never had an entry added keeps a null list. Entries keep the order of the Add
 * calls, and each numeric Result is paired with a ResultName naming the same value.
 */
using System;
using System.Collections.Generic;
using Hp.PrintScanDoctor.Enums;

namespace SelvoNia.CCUx
{
    /// <summary>
    /// This class is for Printer diagnose results
    /// </summary>
    class PSDrDiagnosticResults
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public List<DiagnosticResult> ResultList { get; set; }

        public PSDrDiagnosticResults()
        {
            // Id and Name come from the same enum member, so Name is that member's text, for
            // example "PrinterDiagnostics".
            this.Id = (int)CCUxCommon.DiagnosticID.PrinterDiagnostics;
            this.Name = Enum.GetName(typeof(CCUxCommon.DiagnosticID), CCUxCommon.DiagnosticID.PrinterDiagnostics);
        }

        /// <summary>
        /// Add test result to list
        /// </summary>
        /// <param name="diagResult"></param>
        public void AddPSDrTestResult(DiagnosticResult diagResult)
        {
            // A null test result is dropped silently, so this method never puts a null entry in
            // the list.
            if (diagResult == null)
            {
                return;
            }

            // ResultList starts null and is created here on the first add, and every Add method
            // below repeats this lazy creation.
            if (this.ResultList == null)
            {
                this.ResultList = new List<DiagnosticResult>();
            }
            this.ResultList.Add(diagResult);
        }

        /// <summary>
        /// Add fix [Install printer device result] to list
        /// </summary>
        /// <param name="installDeviceResult"></param>
        public void AddInstallPrinterDeviceResult(PsdrInstallPrinterResponse installDeviceResult)
        {
            DiagnosticResult diagResult = new DiagnosticResult();
            diagResult.Id = (int)CCUxCommon.PrinterDiagnosticActionID.InstallPrinterDevice;
            diagResult.Name = Enum.GetName(typeof(CCUxCommon.PrinterDiagnosticActionID), CCUxCommon.PrinterDiagnosticActionID.InstallPrinterDevice);
            // With a null response the entry is still added, holding only the fixed Id and Name,
            // with no FixInfo and no TimeElapsed.
            if (installDeviceResult != null)
            {
                diagResult.FixInfo = new FixInformation();
                // Result holds the enum's number and ResultName its member name, and Enum.GetName
                // returns null for a value that is not a defined member.
                diagResult.FixInfo.Result = (int)installDeviceResult.Result;
                diagResult.FixInfo.ResultName = Enum.GetName(typeof(PsdrInstallResult), installDeviceResult.Result);
                diagResult.FixInfo.Message = installDeviceResult.Message;
                diagResult.TimeElapsed = installDeviceResult.TimeElapsed;
            }

            if (this.ResultList == null)
            {
                this.ResultList = new List<DiagnosticResult>();
            }
            this.ResultList.Add(diagResult);
        }

        public void AddRetrievePrintQueueNameResult(PsdrRetrievePrintQueueNameResponse retrievePrintQueueNameResponse)
        {
            DiagnosticResult diagResult = new DiagnosticResult();
            // Steps that have no enum member get fixed negative ids, from -1 here to -4 in
            // AddCannotRunDiagnosticsResult, and a literal Name.
            diagResult.Id = -1;
            diagResult.Name = "RetrievePrintQueueName";
            // As with the install fix, a null response still adds the entry but leaves
            // DiagnoseInfo and TimeElapsed unset.
            if (retrievePrintQueueNameResponse != null)
            {
                diagResult.DiagnoseInfo = new DiagnoseInformation();
                diagResult.DiagnoseInfo.Result = (int)retrievePrintQueueNameResponse.Result;
                diagResult.DiagnoseInfo.ResultName = Enum.GetName(typeof(RetrievePrintQueueNameResult), retrievePrintQueueNameResponse.Result);
                diagResult.TimeElapsed = retrievePrintQueueNameResponse.TimeElapsed;
            }

            if (this.ResultList == null)
            {
                this.ResultList = new List<DiagnosticResult>();
            }
            this.ResultList.Add(diagResult);
        }

        public void AddIsPrinterOnlineResult(bool isOnline, string wifiDetectedPrinterModelNames)
        {
            DiagnosticResult diagResult = new DiagnosticResult();
            diagResult.Id = -2;
            diagResult.Name = "DiscoverIfPrinterIsOnline";
            diagResult.DiagnoseInfo = new DiagnoseInformation();
            // Convert.ToInt32 maps true to 1 and false to 0, and ResultName becomes "True" or
            // "False".
            diagResult.DiagnoseInfo.Result = Convert.ToInt32(isOnline);
            diagResult.DiagnoseInfo.ResultName = isOnline.ToString();
            if (!isOnline)
            {
                diagResult.DiagnoseInfo.DiagnoseStr = "Printer is offline or not connected by USB";
            }
            // For example, offline with names "A, B" gives "Printer is offline or not connected by
            // USB. Wi-Fi detected HP printer model name list: A, B", while online with the same
            // names gives only the list sentence, with no leading separator.
            if (!String.IsNullOrEmpty(wifiDetectedPrinterModelNames))
            {
                if (String.IsNullOrEmpty(diagResult.DiagnoseInfo.DiagnoseStr))
                {
                    diagResult.DiagnoseInfo.DiagnoseStr = "Wi-Fi detected HP printer model name list: " + wifiDetectedPrinterModelNames;
                }
                else
                {
                    diagResult.DiagnoseInfo.DiagnoseStr += ". Wi-Fi detected HP printer model name list: " + wifiDetectedPrinterModelNames;
                }
            }

            if (this.ResultList == null)
            {
                this.ResultList = new List<DiagnosticResult>();
            }
            this.ResultList.Add(diagResult);
        }

        public void AddIsLEDMSupportResult(DeviceLedmSupport ledmSupport, string errorMsg)
        {
            DiagnosticResult diagResult = new DiagnosticResult();
            diagResult.Id = -3;
            diagResult.Name = "CheckDeviceSupportsLedm";
            diagResult.DiagnoseInfo = new DiagnoseInformation();
            diagResult.DiagnoseInfo.Result =(int)ledmSupport;
            diagResult.DiagnoseInfo.ResultName = Enum.GetName(typeof(DeviceLedmSupport), ledmSupport);
            // errorMsg is stored as given, so it may be null or empty.
            diagResult.DiagnoseInfo.DiagnoseStr = errorMsg;
            
            if (this.ResultList == null)
            {
                this.ResultList = new List<DiagnosticResult>();
            }
            this.ResultList.Add(diagResult);
        }

        public void AddCannotRunDiagnosticsResult()
        {
            DiagnosticResult diagResult = new DiagnosticResult();
            diagResult.Id = -4;
            diagResult.Name = "CanRunDiagnostics";
            diagResult.DiagnoseInfo = new DiagnoseInformation();
            // Result is always 0 here, and ResultName is fixed text rather than an enum member
            // name.
            diagResult.DiagnoseInfo.Result = Convert.ToInt32(false);
            diagResult.DiagnoseInfo.ResultName = "DiagnosticsNotSupported";

            if (this.ResultList == null)
            {
                this.ResultList = new List<DiagnosticResult>();
            }
            this.ResultList.Add(diagResult);
        }
    }    

    /// <summary>
    /// Diagnostic result
    /// </summary>
    class DiagnosticResult
    {
        /// <summary>
        /// Test ID or Fix ID
        /// </summary>
        public int Id { get; set; }

        public string Name { get; set; }

        public string TimeElapsed { get; set; }

        /// <summary>
        /// Test result
        /// </summary>
        public DiagnoseInformation DiagnoseInfo { get; set; }

        /// <summary>
        /// Fix result
        /// </summary>
        public FixInformation FixInfo { get; set; }

        /// <summary>
        /// Leaves every property at its default, so the Add methods set Id, Name and the info
        /// objects themselves.
        /// </summary>
        public DiagnosticResult()
        {

        }

        /// <summary>
        /// Builds a test entry from a TestId and its outcome, taking DiagnoseStr from
        /// CCUxCommon.GetDiagnoseStr for that test, while FixInfo stays null.
        /// </summary>
        public DiagnosticResult(TestId testID, DiagnoseResult diagResult) 
        {
            this.Id = (int)testID;
            this.Name = Enum.GetName(typeof(TestId), testID);
            this.DiagnoseInfo = new DiagnoseInformation();
            this.DiagnoseInfo.Result = (int)diagResult;
            this.DiagnoseInfo.ResultName = Enum.GetName(typeof(DiagnoseResult), diagResult);
            this.DiagnoseInfo.DiagnoseStr = CCUxCommon.GetDiagnoseStr(testID);
        }
    }

    /// <summary>
    /// Holds a test outcome as a number with its name, an optional text and an optional list of
    /// problems found.
    /// </summary>
    class DiagnoseInformation
    {
        /// <summary>
        /// Test result ID
        /// </summary>
        public int Result { get; set; }

        /// <summary>
        /// Test result name
        /// </summary>
        public string ResultName { get; set; }

        /// <summary>
        /// Test information
        /// </summary>
        public string DiagnoseStr { get; set; }

        /// <summary>
        /// Detected problem list
        /// </summary>
        public List<DetectedProblem> DetectedProblemList { get; set; }
    }

    /// <summary>
    /// One problem found by a test, given as an id, a name and a text.
    /// </summary>
    class DetectedProblem
    {
        public int ProblemId { get; set; }

        public string ProblemName { get; set; }

        public string ProblemStr { get; set; }
    }

    /// <summary>
    /// Holds a fix outcome, and the install-printer path sets only Result, ResultName and Message,
    /// leaving AttemptedFixActionList null.
    /// </summary>
    class FixInformation
    {
        /// <summary>
        /// Fix action result ID
        /// </summary>
        public int Result { get; set; }

        /// <summary>
        /// Fix action result name
        /// </summary>
        public string ResultName { get; set; }

        public string Message { get; set; }

        public List<FixAction> AttemptedFixActionList { get; set; }
    }

    /// <summary>
    /// One attempted fix action, pairing the problem and action ids and names with a Status number
    /// and its name.
    /// </summary>
    class FixAction
    {
        public int ProblemId { get; set; }

        public string ProblemName { get; set; }

        public int ActionId { get; set; }

        public string ActionName { get; set; }

        public int Status { get; set; }

        public string StatusName { get; set; }

        public string ActionStr { get; set; }
    }
}
