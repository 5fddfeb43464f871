/*
 * Holds a received set of fault items and diagnostic tests, and runs each test as a background
 * task that reports to the state API. A caller starts a Diagnose with RunAsync, which runs
 * ActionTaskHandler on a pool thread. That method picks device discovery, printer diagnostics or
 * Windows update checks by the test Id. Each handler posts a progress record, does its work,
 * uploads a results object and retries every 5 seconds until the upload succeeds or cancellation
 * is seen, then posts final progress. CancelAsync and the handlers share one token source, and
 * IsComplete reads the flag set when the dispatch returns.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Enums;
using SelvoNia.AWS;
using SelvoNia.DeviceDiscovery;
using SelvoNia.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SelvoNia.CCUx
{
    /// <summary>
    /// Groups the fault items and the diagnostic tests that arrived together. Inside this class the
    /// name Action refers to the nested Action type below, not System.Action.
    /// </summary>
    class ReceivedNextAction
    {
        /// <summary>
        /// Included fault items.
        /// </summary>
        public IList<IXVEVO.ProfileService.Models.Fault> FaultItemList
        {
            get;
            set;
        }

        /// <summary>
        /// Included diagnostic test list.
        /// </summary>
        public List<Diagnose> DiagList
        {
            get;
            set;
        }

        public ReceivedNextAction()
        {
        }

        /// <summary>
        /// One diagnostic test with its target device (Sn, Pn) and its requested actions. Each
        /// instance owns its own token source, so cancelling one test does not stop the others. The
        /// Id picks the handler and ActionList narrows what that handler does; what a null or empty
        /// list means differs per handler, as noted at each one.
        /// </summary>
        internal class Diagnose
        {
            /// <summary>
            /// Diagnostic test Id.
            /// </summary>
            public int Id
            {
                get;
                set;
            }

            /// <summary>
            /// Diagnostic test re-check interval.
            /// </summary>
            public int CheckInterval
            {
                get;
                set;
            }

            /// <summary>
            /// Device serial number.
            /// </summary>
            public string Sn
            {
                get;
                set;
            }

            /// <summary>
            /// Device part number.
            /// </summary>
            public string Pn
            {
                get;
                set;
            }

            /// <summary>
            /// Diagnostic action list.
            /// </summary>
            public List<Action> ActionList
            {
                get;
                set;
            }

            /// <summary>
            /// Flag which indicate is task finished execution. 
            /// </summary>
            private bool _isComplete;

            /// <summary>
            /// Cancellation token source.
            /// </summary>
            private CancellationTokenSource _cancelTokenSource;

            /// <summary>
            /// Default ctor.
            /// </summary>
            public Diagnose()
            {
                // Created once per instance and never replaced. After CancelAsync the token stays
                // cancelled, so a later RunAsync on the same instance does not run the handler.
                _cancelTokenSource = new CancellationTokenSource();
            }

            /// <summary>
            /// Check it has quit action.
            /// </summary>
            /// <returns></returns>
            public bool ToQuit()
            {
                // Returns true as soon as any action carries the QuitTest id, and false for a null
                // ActionList. Only the ids are compared; IsCompleted is not looked at.
                if (this.ActionList != null)
                {
                    foreach (Action action in this.ActionList)
                    {
                        if (action.Id == CCUxCommon.DiagnosticAction.QuitTest)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Check it has quit cancel action.
            /// </summary>
            /// <returns></returns>
            public bool ToCancel()
            {
                // Same scan as ToQuit but for CancelTest. The two checks are independent, so a
                // list holding both ids makes both return true.
                if (this.ActionList != null)
                {
                    foreach (Action action in this.ActionList)
                    {
                        if (action.Id == CCUxCommon.DiagnosticAction.CancelTest)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Check is it finish execution. 
            /// </summary>
            /// <returns></returns>
            public bool IsComplete()
            {
                // Becomes true after ActionTaskHandler's dispatch returns normally. That also
                // happens when a handler returns early on cancellation or when the Id matches no
                // handler. It stays false if the token was already cancelled at the start, or if
                // an exception reached ActionTaskHandler's catch.
                return this._isComplete;
            }

            /// <summary>
            /// Run task async.
            /// </summary>
            public void RunAsync()
            {
                // The run is fire-and-forget: the Task is not kept, so the only signals back are
                // IsComplete and the state API posts. Because the token is also passed to
                // Task.Run, a cancellation requested before the task is scheduled skips the
                // handler entirely.
                Task.Run(() =>
                {
                    this.ActionTaskHandler(this._cancelTokenSource.Token);
                }, this._cancelTokenSource.Token);
            }

            /// <summary>
            /// Cancel task async.
            /// </summary>
            public void CancelAsync()
            {
                // Only requests cancellation. The running handler notices it at its next
                // IsCancellationRequested check, or inside a callee that observes the token.
                // Progress or results already posted are not withdrawn.
                this._cancelTokenSource.Cancel();

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("ReceivedNextAction - CancelAsync() - Task cancellation requested.");
                }
            }

            /// <summary>
            /// Handler for action task.
            /// </summary>
            /// <param name="cancelToken"></param>
            private void ActionTaskHandler(CancellationToken cancelToken)
            {
                try
                {
                    // If cancellation arrived between scheduling and start, return before the
                    // completion flag is set, so IsComplete stays false.
                    if (cancelToken.IsCancellationRequested)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("ReceivedNextAction - ActionTaskHandler() - Task for " + this.Id + " was cancelled before it got started.");
                        }

                        return;
                    }

                    // An Id that matches none of the three branches does nothing, but still marks
                    // the test complete below.
                    if (this.Id == (int)CCUxCommon.DiagnosticID.DeviceDiscovery)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("ReceivedNextAction - ActionTaskHandler() - Diag type: " + "DeviceDiscovery");
                        }

                        this.DeviceDiscoveryHandler(cancelToken);
                    }
                    else if (this.Id == (int)CCUxCommon.DiagnosticID.PrinterDiagnostics)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("ReceivedNextAction - ActionTaskHandler() - Diag type: " + "PrinterDiagnostics");
                        }

                        this.PrinterDiagnosticsHandler(cancelToken);
                    }
                    else if (this.Id == (int)CCUxCommon.DiagnosticID.WindowsUpdatesDiagnostics)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("ReceivedNextAction - ActionTaskHandler() - Diag type: " + "WindowsUpdatesDiagnostics");
                        }

                        this.WindowsUpdateDiagnosticHandler(cancelToken);
                    }

                    // Reached after a normal or early-cancel return from a handler; skipped when
                    // an exception jumps to the catch.
                    this._isComplete = true;
                }
                catch (Exception e)
                {
                    // Any exception from the device discovery or printer handlers ends up here,
                    // including one from parsing a PID in GetPID. It is recorded in IISReport, and
                    // the task ends with no further progress or results post.
                    IISReport.SetStatus(IISReport.OverallStatus.UnhandledException);
                    IISReport.SetError(e.Message);
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ReceivedNextAction - ActionTaskHandler() - Exception: " + e.Message);
                    }
                }

            }

            /// <summary>
            /// Handler for action of device discovery.
            /// </summary>
            /// <param name="cancelToken"></param>
            private void DeviceDiscoveryHandler(CancellationToken cancelToken)
            {
                // Stays 0 when ActionList is null or empty, and is then checked against FullScan
                // and CachedList like any received id.
                int actionId = 0;
                if (this.ActionList != null && this.ActionList.Count > 0)
                {
                    // Device discovery only has one action.
                    actionId = this.ActionList[0].Id;

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ReceivedNextAction - DeviceDiscoveryHandler() - The first action ID: " + actionId);
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ReceivedNextAction - DeviceDiscoveryHandler() - ActionList is null. Do Full Scan;");
                    }
                }

                // Any other id ends the task without posting progress or results.
                if (actionId != (int)CCUxCommon.DeviceDiscoveryActionID.FullScan &&
                    actionId != (int)CCUxCommon.DeviceDiscoveryActionID.CachedList)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ReceivedNextAction - DeviceDiscoveryHandler() - The action (" +
                                actionId + ") is not expected. Return.");
                    }

                    return;
                }

                if (cancelToken.IsCancellationRequested)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ReceivedNextAction - DeviceDiscoveryHandler() - Task for " + this.Id +
                            " was canceled before post progress " + "0" + ".");
                    }

                    return;
                }

                // Progress lists just the one requested action. It is later marked 100 under that
                // same id, even when a cached-list request fell back to a full scan.
                List<int> relatedActions = new List<int>();
                relatedActions.Add(actionId);
                DiagnosticProgress taskProgress = new DiagnosticProgress(this.Id, relatedActions);
                // Posted before any scan starts; the same object is updated to 100 at the end.
                StateAPIUtil.SendDiagnosticProgress(taskProgress);

                if (cancelToken.IsCancellationRequested)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ReceivedNextAction - DeviceDiscoveryHandler() - Task for " + this.Id +
                            " was canceled before starting device discovery.");
                    }

                    return;
                }

                DeviceDiscoveryResults deviceDiscoveryResults = null;

                // Full scan: time the detection run only if PrintScanDoctor reports it can run
                // diagnostics. Otherwise report the fixed reason string instead of a duration and
                // model list.
                if (actionId == (int)CCUxCommon.DeviceDiscoveryActionID.FullScan)
                {
                    PrintScanDoctor psdr = new PrintScanDoctor();
                    bool canRun = psdr.CanRunDiagnostics();
                    if (canRun)
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        DeviceDetection detector = new DeviceDetection();
                        // Runs synchronously on this task thread with the token passed in, so the
                        // stopwatch spans exactly this call.
                        detector.StartDeviceDetection(cancelToken);
                        sw.Stop();
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("ReceivedNextAction - DeviceDiscoveryHandler() - time elapsed for device discovery: " + sw.Elapsed);
                        }
                        // The whole scan time in seconds: a scan of 1 minute 5 seconds reports 65.
                        deviceDiscoveryResults =
                            new DeviceDiscoveryResults(CCUxCommon.DeviceDiscoveryActionID.FullScan, (int)sw.Elapsed.TotalSeconds, detector.GetWiFiDetectedPrinterModelNameList());
                    }
                    else
                    {
                        deviceDiscoveryResults = new DeviceDiscoveryResults(CCUxCommon.DeviceDiscoveryActionID.FullScan, "DiagnosticsNotSupported");
                    }
                }
                else
                {
                    // When SysInfo reports devices present, no scan runs, and the CachedList
                    // result carries 0 seconds and a null name list. When it reports none, the
                    // scan below runs and its result is labelled FullScan, not CachedList.
                    if (SysInfo.DevicesPresent == false)
                    {
                        // do a full scan since the cached list is empty
                        PrintScanDoctor psdr = new PrintScanDoctor();
                        bool canRun = psdr.CanRunDiagnostics();
                        if (canRun)
                        {
                            Stopwatch sw = new Stopwatch();
                            sw.Start();
                            DeviceDetection detector = new DeviceDetection();
                            detector.StartDeviceDetection(cancelToken);
                            sw.Stop();
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("ReceivedNextAction - DeviceDiscoveryHandler() - time elapsed for device discovery: " + sw.Elapsed);
                            }
                            // Truncated to whole seconds, as in the full-scan branch: 4.9 s
                            // reports 4.
                            deviceDiscoveryResults =
                                new DeviceDiscoveryResults(CCUxCommon.DeviceDiscoveryActionID.FullScan, (int)sw.Elapsed.TotalSeconds, detector.GetWiFiDetectedPrinterModelNameList());
                        }
                        else
                        {
                            deviceDiscoveryResults = new DeviceDiscoveryResults(CCUxCommon.DeviceDiscoveryActionID.FullScan, "DiagnosticsNotSupported");
                        }
                    }
                    else
                    {
                        deviceDiscoveryResults = new DeviceDiscoveryResults(CCUxCommon.DeviceDiscoveryActionID.CachedList, 0, null);
                    }
                }

                // Checked after the possibly long scan, so a cancel during detection stops before
                // any upload.
                if (cancelToken.IsCancellationRequested)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ReceivedNextAction - DeviceDiscoveryHandler() - Task for " + this.Id +
                            " was canceled before posting results data to AWS.");
                    }

                    return;
                }

                // Upload retry loop. It tries first and checks the token only after a failure,
                // waiting 5 seconds between attempts. It has no attempt limit, so without
                // cancellation it repeats until SendResultsData returns true.
                while (true)
                {
                    if (StateAPIUtil.SendResultsData(deviceDiscoveryResults))
                    {
                        break;
                    }
                    else
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("ReceivedNextAction - DeviceDiscoveryHandler() - Task for " + this.Id +
                                        " was canceled before post results data to AWS successfully.");
                            }

                            return;
                        }

                        Thread.Sleep(5000);
                    }
                }

                if (cancelToken.IsCancellationRequested)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ReceivedNextAction - DeviceDiscoveryHandler() - Task for " + this.Id +
                            " was canceled before post progress " + "100" + ".");
                    }

                    return;
                }

                // The final 100 is sent only after the results were accepted, so the receiver does
                // not see completion before the data.
                taskProgress.UpdateActionStatus(actionId, 100);
                StateAPIUtil.SendDiagnosticProgress(taskProgress);
            }

            /// <summary>
            /// Handler for actions execution.
            /// </summary>
            /// <param name="cancelToken"></param>
            private void PrinterDiagnosticsHandler(CancellationToken cancelToken)
            {
                bool installPrinterDevice = false;
                List<TestId> testIdList = new List<TestId>();
                List<int> fullyActionIdList = new List<int>();
                int completeActions = 0;
                // Turns ActionList into three things: the install flag, the ordered test list and
                // the full id list for progress. The return value is the divisor for every
                // progress percentage below. Example: SetupPrinter plus two tests gives 3, so
                // progress steps are 33, 66 and 100.
                int totalActionCount = IdentifyPSDrDiagnosticActions(ref installPrinterDevice, ref testIdList, ref fullyActionIdList);

                // If nothing was recognised, for example when only ids outside SetupPrinter and
                // TestId were listed, nothing is posted at all, not even progress 0.
                if (totalActionCount <= 0)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ReceivedNextAction - PrinterDiagnosticsHandler() - totalActionCount is 0. Return.");
                    }
                    return;
                }

                if (cancelToken.IsCancellationRequested)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ReceivedNextAction - PrinterDiagnosticsHandler() - Task for " + this.Id +
                            " was canceled before post progress " + "0" + ".");
                    }

                    return;
                }

                // Progress starts with every action that will get a result: SetupPrinter first,
                // then the tests in run order.
                DiagnosticProgress taskProgress = new DiagnosticProgress(this.Id, fullyActionIdList);
                StateAPIUtil.SendDiagnosticProgress(taskProgress);

                bool statusReported = false;
                PSDrUtil psdrUtil = new PSDrUtil();
                PSDrDiagnosticResults psdrDiagnosticResults = new PSDrDiagnosticResults();

                //check if PSDr can run tests
                if (!psdrUtil.CanRunDiagnostics())
                {
                    // A machine that cannot run diagnostics skips all device checks below.
                    // statusReported routes straight to the early upload with this single result.
                    statusReported = true;
                    psdrDiagnosticResults.AddCannotRunDiagnosticsResult();

                }

                HPDevice hpDevice = null;
                // Filled only for a WiFi device; InstallPrinterDevice uses it later.
                string address = String.Empty; //this is connected device IP address

                if (!statusReported)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("ReceivedNextAction - PrinterDiagnosticsHandler() - Task for " + this.Id +
                                " was canceled before check if device is online.");
                        }

                        return;
                    }

                    //check if device is online and capture its ip address
                    string printerOfflineResponse = String.Empty;
                    // A null return leads to the USB fallback. If that also finds nothing, the
                    // offline result carries printerOfflineResponse.
                    hpDevice = psdrUtil.IsPrinterOnline(this.Sn, cancelToken, ref printerOfflineResponse);

                    // check if device supports LEDM
                    DeviceClass device = null;
                    if (hpDevice != null)
                    {
                        // Starts as NotPossible, so a connection that is neither WiFi nor USB is
                        // reported as an LEDM failure with an empty reason.
                        DeviceLedmSupport responseCode = DeviceLedmSupport.DeviceLedmSupport_NotPossible;
                        string responseReason = string.Empty;
                        if (hpDevice.Connection == DeviceConnection.WiFi)
                        {
                            // WiFi devices are probed by their IPv4 address, USB devices by
                            // product id.
                            address = DeviceDetection.GetIPV4Address(hpDevice);
                            responseCode = psdrUtil.IsDeviceSupportsLedm(address, cancelToken, ref responseReason);
                        }
                        else if (hpDevice.Connection == DeviceConnection.USB)
                        {
                            responseCode = psdrUtil.IsDeviceSupportsLedm(hpDevice.ProductId, cancelToken, ref responseReason);
                        }

                        if (responseCode != DeviceLedmSupport.DeviceLedmSupport_Success)
                        {
                            //if call failed, report the status and return
                            statusReported = true;
                            psdrDiagnosticResults.AddIsLEDMSupportResult(responseCode, responseReason);
                        }
                    }
                    else
                    {
                        // Fallback for a device the online check did not return: look for a USB
                        // printer by serial number and probe LEDM with the product id parsed from
                        // its VidPid string. A device found this way that passes continues with
                        // hpDevice still null, so the WiFi install step later is skipped.
                        device = psdrUtil.IsUSBPrinterConnected(Sn);
                        if (device != null)
                        {
                            string resReason = string.Empty;
                            var resCode = psdrUtil.IsDeviceSupportsLedm(GetPID(device.VidPid), cancelToken, ref resReason);
                            if (resCode != DeviceLedmSupport.DeviceLedmSupport_Success)
                            {
                                statusReported = true;
                                psdrDiagnosticResults.AddIsLEDMSupportResult(resCode, resReason);
                            }
                        }
                    }

                    // Both are null only when neither lookup found the printer. A found device
                    // that failed LEDM has already set statusReported and is not also reported
                    // offline.
                    if (hpDevice == null && device == null)
                    {
                        //call failed, report the status and return
                        statusReported = true;
                        psdrDiagnosticResults.AddIsPrinterOnlineResult(false, printerOfflineResponse);
                    }
                }

                // Early exit for the cannot-run, offline and LEDM-failure cases: upload the one
                // result, then mark the whole job 100 through OverallProgress rather than per
                // action. Here the token is checked before every attempt, including the first.
                if (statusReported)
                {
                    while (true)
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("ReceivedNextAction - PrinterDiagnosticsHandler() - Task for " + this.Id +
                          " was canceled before post offline or non-LEDM support diagnostic results data to AWS.");
                            }

                            return;
                        }

                        if (StateAPIUtil.SendResultsData(psdrDiagnosticResults))
                        {
                            break;
                        }
                        else
                        {
                            Thread.Sleep(5000);
                        }
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("ReceivedNextAction - PrinterDiagnosticsHandler() - Task for " + this.Id +
                        " was canceled before posting progress 100 when printer is offline or non-LEDM support");
                        }

                        return;
                    }

                    taskProgress.OverallProgress = 100;
                    StateAPIUtil.SendDiagnosticProgress(taskProgress);
                    return;
                }

                if (cancelToken.IsCancellationRequested)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ReceivedNextAction - PrinterDiagnosticsHandler() - Task for " + this.Id +
                            " was canceled before retrieve print queue name.");
                    }

                    return;
                }

                string printQueueName = string.Empty;
                // The response is handed to the results whether or not it is null; only a non-null
                // one supplies the queue name.
                PsdrRetrievePrintQueueNameResponse retrievePQResponse = psdrUtil.GetPrintQueueName(this.Sn, true, cancelToken);
                if (retrievePQResponse != null)
                {
                    printQueueName = retrievePQResponse.PrintQueueName;
                }
                psdrDiagnosticResults.AddRetrievePrintQueueNameResult(retrievePQResponse);

                if (installPrinterDevice)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("ReceivedNextAction - PrinterDiagnosticsHandler() - Task for " + this.Id +
                                " was canceled before InstallPrinterDevice.");
                        }

                        return;
                    }

                    // Install runs only when no queue exists yet and the device was found over
                    // WiFi, since the call needs its UUId and IP address. Otherwise the action
                    // still counts as done, and no install result is added.
                    if (string.IsNullOrEmpty(printQueueName) && hpDevice != null && hpDevice.Connection == DeviceConnection.WiFi)
                    {
                        PsdrInstallPrinterResponse response = psdrUtil.InstallPrinterDevice(hpDevice.UUId, address, cancelToken);
                        if (response != null)
                        {
                            printQueueName = response.PrintQueueName;
                        }
                        psdrDiagnosticResults.AddInstallPrinterDeviceResult(response);
                    }

                    //complete install printer action
                    completeActions++;
                    // With no queue name after the install step, no tests will run, so progress
                    // jumps to 100 and the results go up now. Otherwise it is the share done: 1 of
                    // 4 actions gives 25, and 1 of 1 gives 100, which also uploads here.
                    int progress = string.IsNullOrEmpty(printQueueName) ? 100 : completeActions * 100 / totalActionCount;
                    if (progress == 100)
                    {
                        while (true)
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("ReceivedNextAction - PrinterDiagnosticsHandler() - Task for " + this.Id +
                                   " was canceled before post diagnostic results data to AWS after install printer device.");
                                }

                                return;
                            }

                            if (StateAPIUtil.SendResultsData(psdrDiagnosticResults))
                            {
                                break;
                            }
                            else
                            {
                                Thread.Sleep(5000);
                            }
                        }
                    }


                    if (cancelToken.IsCancellationRequested)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("ReceivedNextAction - PrinterDiagnosticsHandler() - Task for " + this.Id +
                           " was canceled before posting progress " + progress + " after install printer device");
                        }

                        return;
                    }


                    // Marks SetupPrinter with that percentage. When it is 100, the results were
                    // already accepted above.
                    taskProgress.UpdateActionStatus(CCUxCommon.DiagnosticAction.SetupPrinter, progress);
                    StateAPIUtil.SendDiagnosticProgress(taskProgress);
                }

                // This ends the job. Results were already sent in the install branch when it
                // forced 100; if no install was requested, the queue lookup result is uploaded here
                // and the job ends at 100.
                if (string.IsNullOrEmpty(printQueueName))
                {
                    // Flags the identification failure in IISReport whether or not an install was
                    // tried. No tests run without a queue name.
                    IISReport.SetStatus(IISReport.OverallStatus.IdentifyPrinter_Failed);
                    if (!installPrinterDevice)
                    {
                        // Retries every 5 seconds until the upload succeeds or cancellation is
                        // requested; a cancel skips the final progress post.
                        while (!cancelToken.IsCancellationRequested && !StateAPIUtil.SendResultsData(psdrDiagnosticResults))
                        {
                            Thread.Sleep(5000);
                        }

                        if (!cancelToken.IsCancellationRequested)
                        {
                            taskProgress.OverallProgress = 100;
                            StateAPIUtil.SendDiagnosticProgress(taskProgress);
                        }
                    }
                    return;
                }
                else
                {
                    // Tests run one at a time in testIdList order, so RunAllTests, when requested,
                    // always comes last.
                    if (testIdList.Count > 0)
                    {
                        foreach (TestId testId in testIdList)
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("ReceivedNextAction - PrinterDiagnosticsHandler() - Task for " + this.Id +
                                   " was canceled before running PSDr test " + testId);
                                }

                                return;
                            }

                            // Each test gets the serial number and the queue name found or
                            // installed above. A cancel is honoured only between tests or inside
                            // the call.
                            DiagnosticResult diagnosticResult = psdrUtil.RunPSDrTest(testId, cancelToken, Sn, printQueueName);
                            psdrDiagnosticResults.AddPSDrTestResult(diagnosticResult);

                            completeActions++;
                            // The install action counts too. With install plus 3 tests out of 4,
                            // install reports 25 and the tests report 50, 75 and 100; only the
                            // last one triggers the upload.
                            int progress = completeActions * 100 / totalActionCount;
                            if (progress == 100)
                            {
                                while (true)
                                {
                                    if (cancelToken.IsCancellationRequested)
                                    {
                                        if (DebugLog.IsDebug)
                                        {
                                            DebugLog.LogDebugMessage("ReceivedNextAction - PrinterDiagnosticsHandler() - Task for " + this.Id +
                                            " was canceled before post diagnostic results data to AWS.");
                                        }

                                        return;
                                    }

                                    if (StateAPIUtil.SendResultsData(psdrDiagnosticResults))
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        Thread.Sleep(5000);
                                    }
                                }
                            }

                            if (cancelToken.IsCancellationRequested)
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("ReceivedNextAction - PrinterDiagnosticsHandler() - Task for " + this.Id +
                                            " was canceled before post progress after test " + testId);
                                }

                                return;
                            }

                            // Progress is keyed by the test's numeric id, matching the ids placed
                            // in fullyActionIdList.
                            taskProgress.UpdateActionStatus((int)testId, progress);
                            StateAPIUtil.SendDiagnosticProgress(taskProgress);
                        }
                    }
                }
            }

            private uint GetPID(string VidPid)
            {
                // A null or empty VidPid gives product id 0.
                if (string.IsNullOrEmpty(VidPid))
                {
                    return 0;
                }

                // Takes everything after the first "pid_" (case-insensitive) and parses it as hex,
                // so the id must be the final segment. Example: "VID_ABCD&PID_1234" finds "pid_"
                // at 9, starts at 13 and returns 0x1234, which is 4660. Any non-hex text after the
                // digits makes Convert throw.
                int index = VidPid.ToLowerInvariant().IndexOf("pid_") + 4;
                return Convert.ToUInt32(VidPid.Substring(index), 16);
            }

            private int IdentifyPSDrDiagnosticActions(ref bool installPrinterDevice, ref List<TestId> testIdList,
                ref List<int> fullyActionIdList)
            {
                // Each listed SetupPrinter and each listed TestId other than RunAllTests adds one
                // to taskCount. A repeated test id is kept and run again, while RunAllTests is
                // added once at the end however often it is listed.
                int taskCount = 0;
                bool hasAllTestsAction = false;
                if (this.ActionList != null && this.ActionList.Count > 0)
                {
                    foreach (Action diagAction in this.ActionList)
                    {
                        if (diagAction.Id == CCUxCommon.DiagnosticAction.SetupPrinter)
                        {
                            installPrinterDevice = true;
                            taskCount++;
                        }
                        else
                        {
                            // Ids that are neither SetupPrinter nor a defined TestId are ignored
                            // and not counted.
                            if (Enum.IsDefined(typeof(TestId), diagAction.Id))
                            {
                                if (diagAction.Id == (int)TestId.RunAllTests)
                                {
                                    hasAllTestsAction = true;
                                }
                                else
                                {
                                    testIdList.Add((TestId)diagAction.Id);
                                    taskCount++;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A null or empty list means the full set: install plus every TestId value in
                    // enum order, with RunAllTests moved to the end by the step below.
                    installPrinterDevice = true;
                    taskCount++;

                    foreach (TestId testId in Enum.GetValues(typeof(TestId)))
                    {
                        if (testId != TestId.RunAllTests)
                        {
                            testIdList.Add(testId);
                            taskCount++;
                        }
                        else
                        {
                            hasAllTestsAction = true;
                        }
                    }
                }

                // Appending here keeps RunAllTests after all single tests in both branches.
                // Example: a list of RunAllTests, SetupPrinter and one single test yields tests
                // [single test, RunAllTests] and a count of 3.
                if (hasAllTestsAction)
                {
                    testIdList.Add(TestId.RunAllTests);
                    taskCount++;
                }

                // Needs to post those actions to CCUx App who already have corresponding results,
                // otherwise, CCUx App will display them with Failed status. 
                if (installPrinterDevice)
                {
                    // SetupPrinter goes first, matching the order in which the handler executes
                    // and reports actions.
                    fullyActionIdList.Add(CCUxCommon.DiagnosticAction.SetupPrinter);
                }

                if (testIdList != null && testIdList.Count > 0)
                {
                    foreach (TestId testId in testIdList)
                    {
                        fullyActionIdList.Add((int)testId);
                    }
                }

                return taskCount;
            }

            /// <summary>
            /// Handler for diagnostics actions related to Windows Updates.
            /// </summary>
            /// <param name="cancelToken">Task cancellation token.</param>
            public void WindowsUpdateDiagnosticHandler(CancellationToken cancelToken)
            {
                try
                {
                    // A null ActionList means both default checks. An empty but non-null list
                    // leaves actionIds empty, so only progress 0 is posted and no results are
                    // uploaded.
                    List<int> actionIds = new List<int>();
                    if (this.ActionList == null)
                    {
                        actionIds.Add((int)CCUxCommon.WindowsUpdatesDiagnosticsActionID.CriticalAndImportantDriversCheck);
                        actionIds.Add((int)CCUxCommon.WindowsUpdatesDiagnosticsActionID.PrinterDriverCheck);
                    }
                    else
                    {
                        foreach (Action diagAction in this.ActionList)
                        {
                            // Ids are not validated here; each one is handed to GetUpdates as is.
                            actionIds.Add(diagAction.Id);
                        }
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("ReceivedNextAction - WindowsUpdateDiagnosticHandler() - WindowsUpdatesDiagnostics was cancelled before post progress 0.");
                        }

                        return;
                    }

                    DiagnosticProgress taskProgress = new DiagnosticProgress(this.Id, actionIds);
                    StateAPIUtil.SendDiagnosticProgress(taskProgress);
                    int completedActions = 0;

                    WindowsUpdateDiagnosticResults resultsObj = new WindowsUpdateDiagnosticResults();

                    foreach (int action in actionIds)
                    {
                        // Checks run in list order, each one getting the device serial number and
                        // the token.
                        WUDiagnosticResult result = WindowsUpdateCheck.GetUpdates(action, this.Sn, cancelToken);
                        resultsObj.AddResult(result);

                        completedActions++;
                        // Integer share of checks done: with the two default checks, 50 and then
                        // 100. The count is at least 1 inside the loop, so there is no division by
                        // zero.
                        int progress = completedActions * 100 / actionIds.Count;
                        if (progress == 100)
                        {
                            // Here the token is checked before the first upload attempt, and then
                            // only after each failed one.
                            if (cancelToken.IsCancellationRequested)
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("ReceivedNextAction - WindowsUpdateDiagnosticHandler() - WindowsUpdateDiagnostic was cancelled before posting results data.");
                                }

                                return;
                            }

                            while (true)
                            {
                                if (StateAPIUtil.SendResultsData(resultsObj))
                                {
                                    break;
                                }
                                else
                                {
                                    if (cancelToken.IsCancellationRequested)
                                    {
                                        if (DebugLog.IsDebug)
                                        {
                                            DebugLog.LogDebugMessage("ReceivedNextAction - WindowsUpdateDiagnosticHandler() - WindowsUpdateDiagnostic was cancelled before posting results data.");
                                        }

                                        return;
                                    }

                                    Thread.Sleep(5000);
                                }
                            }
                        }

                        if (cancelToken.IsCancellationRequested)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("ReceivedNextAction - WindowsUpdateDiagnosticHandler() - WindowsUpdateDiagnostic was cancelled before post progress " + progress);
                            }

                            return;
                        }

                        // Each check is marked with its own id. The post that reaches 100 follows
                        // the accepted upload.
                        taskProgress.UpdateActionStatus(action, progress);
                        StateAPIUtil.SendDiagnosticProgress(taskProgress);
                    }
                }
                catch (Exception e)
                {
                    // Errors are handled here, so ActionTaskHandler sees a normal return and marks
                    // the test complete even after a failed check.
                    IISReport.SetStatus(IISReport.OverallStatus.UnhandledException);
                    IISReport.SetError(e.Message);
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ReceivedNextAction - WindowsUpdateDiagnosticHandler() - Exception: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// A single requested step. Handlers in this file read only Id and compare it with
        /// DiagnosticAction, device discovery, TestId or Windows update ids, depending on the test
        /// type.
        /// </summary>
        internal class Action
        {
            /// <summary>
            /// Action Id.
            /// </summary>
            public int Id
            {
                get;
                set;
            }

            /// <summary>
            /// Flag indicate is the action completed.
            /// </summary>
            public bool IsCompleted
            {
                get;
                set;
            }
        }
    }
}
