/*
 * Queries the Windows Update Agent COM API for driver updates and packs the findings into a
 * WUDiagnosticResult. GetUpdates first checks the action id. For a printer driver check it
 * resolves the printer's device instance through GetDeviceInstance, which maps a serial number to
 * a print queue and then reads that queue's PnP data from the registry. The search runs on a
 * worker task bounded by a timeout and the caller's token. Failure, timeout, cancellation and
 * no-driver outcomes go to IISReport.SetStatus, and for any valid action id a result object is
 * still returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using PSD = SelvoNia.CCUx.PSDrUtil;
using WUAPI = WUApiLib;

namespace SelvoNia.CCUx
{
    class WindowsUpdateCheck
    {
        /// <summary>
        /// Milliseconds the search task is waited for: 90000 is 90 seconds, and a slower search is
        /// reported as a timeout.
        /// </summary>
        private static int _wuCheckTimeout = 90000;

        /// <summary>
        /// Returns null only for an action id that WindowsUpdatesDiagnosticsActionID does not
        /// define. Otherwise the result's AvailableUpdates stays null when no device instance or no
        /// update is found, and is a list once updates come back; that list can be empty under the
        /// severity filter.
        /// </summary>
        internal static WUDiagnosticResult GetUpdates(int wuActionID, string serialNumber, CancellationToken cancelToken)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("WindowsUpdateCheck - GetUpdates() - ENTRY : " + wuActionID, DebugLog.IndentType.None);
            }
            // Checking this first keeps the result's Name from being null, since Enum.GetName
            // yields null for an undefined value.
            if (!Enum.IsDefined(typeof(CCUxCommon.WindowsUpdatesDiagnosticsActionID), wuActionID))
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("WindowsUpdateCheck - GetUpdates() - action id is invalid. Return.", DebugLog.IndentType.None);
                }
                return null;
            }

            WUDiagnosticResult wuResult = new WUDiagnosticResult(wuActionID);

            try
            {
                bool isWindowsUpdatesTaskCompleted;
                WUAPI.ISearchResult searchResult = null;
                // With no IsInstalled clause, these default criteria take driver updates whatever
                // their installed state; only the printer check narrows them.
                string searchCriteria = "Type='Driver'";
                if (wuActionID == (int)CCUxCommon.WindowsUpdatesDiagnosticsActionID.PrinterDriverCheck)
                {
                    //Get DeviceInstance
                    string deviceInstanceId = GetDeviceInstance(serialNumber, cancelToken);
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("WindowsUpdateCheck - GetUpdates() - DeviceInstanceId: " + deviceInstanceId, DebugLog.IndentType.None);
                    }

                    // Without a device instance there is nothing to search for, so the empty
                    // result returns without setting any IISReport status.
                    if (string.IsNullOrEmpty(deviceInstanceId))
                    {
                        return wuResult;
                    }
                    // Narrows the search to the best-matching driver not yet installed for this
                    // one device; the id read from the registry is placed between single quotes as
                    // it is.
                    searchCriteria = "IsInstalled=0 and Type='Driver' and DriverMatch='Best' and DeviceInstance='" + deviceInstanceId + "'";
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("WindowsUpdateCheck - GetUpdates() - Search Criteria: "
                    + searchCriteria, DebugLog.IndentType.None);
                }
                // The search runs on a pool task so it can be abandoned: Wait returns false after
                // the timeout and throws OperationCanceledException if the token is cancelled,
                // which the outer catch handles. The task sets the captured local searchResult.
                isWindowsUpdatesTaskCompleted = Task.Run(() =>
                {

                    try
                    {
                        // The session is created from a COM CLSID, and the searcher is built and
                        // run inside the task, so a slow search only blocks the worker.
                        WUAPI.UpdateSession wuSession = (WUAPI.UpdateSession)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE")));
                        WUAPI.IUpdateSearcher searcher = wuSession.CreateUpdateSearcher();
                        searchResult = searcher.Search(searchCriteria);
                    }
                    catch (Exception exTask)
                    {
                        // Errors inside the task are caught here after marking failure, which
                        // leaves searchResult null, so the code after the wait also reports
                        // NoDrivers.
                        SelvoNia.Utils.IISReport.SetStatus(SelvoNia.Utils.IISReport.OverallStatus.WindowsUpdatesDiagnostics_Failed);
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("WindowsUpdateCheck - GetWindowsUpdates() - Exception from task: " + exTask.Message, DebugLog.IndentType.None);
                        }
                    }
                }, cancelToken).Wait(_wuCheckTimeout, cancelToken);

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("WindowsUpdateCheck - " + nameof(GetUpdates) + "() - Is updates check complete： " +
                        isWindowsUpdatesTaskCompleted, DebugLog.IndentType.None);
                }

                // The timed-out task is not stopped; searchResult is read as it stands, normally
                // still null, which leads into the no-updates branch below.
                if (!isWindowsUpdatesTaskCompleted)
                {
                    SelvoNia.Utils.IISReport.SetStatus(SelvoNia.Utils.IISReport.OverallStatus.WindowsUpdatesDiagnostics_Timeout);
                }

                // Covers a failed or timed-out search as well as a truly empty one; each returns
                // the result with AvailableUpdates still null.
                if (searchResult == null || searchResult.Updates == null || searchResult.Updates.Count <= 0)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("WindowsUpdateCheck - " + nameof(GetUpdates) + "() - No pending updates detected.", DebugLog.IndentType.None);
                    }
                    SelvoNia.Utils.IISReport.SetStatus(SelvoNia.Utils.IISReport.OverallStatus.WindowsUpdatesDiagnostics_NoDrivers);
                    return wuResult;
                }

                // The list is created only once updates exist, so null means nothing was found,
                // while an empty list means updates were found but none passed the severity
                // filter.
                wuResult.AvailableUpdates = new List<WindowsUpdate>();

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("--------------------- Windows Update details ---------------------", DebugLog.IndentType.None);
                }
                if (wuActionID == (int)CCUxCommon.WindowsUpdatesDiagnosticsActionID.CriticalAndImportantDriversCheck)
                {
                    foreach (WUAPI.IUpdate update in searchResult.Updates)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(String.Format("Title = {0}\n\tType = {1} | Severity = {2} | Mandatory = {3}\n",
                            update.Title, update.Type.ToString(), update.MsrcSeverity, update.IsMandatory), DebugLog.IndentType.None);
                        }
                        // The comparison ignores case, so "critical" or "IMPORTANT" also pass; a
                        // null severity compares unequal and the update is dropped.
                        if (string.Compare(update.MsrcSeverity, "Critical", true) == 0 ||
                            string.Compare(update.MsrcSeverity, "Important", true) == 0)
                        {
                            WindowsUpdate winUpdate = new WindowsUpdate(update.Title, update.Type, update.MsrcSeverity);
                            wuResult.AvailableUpdates.Add(winUpdate);
                        }
                    }
                }
                else
                {
                    // Any other valid action, the printer driver check included, keeps every
                    // returned update.
                    foreach (WUAPI.IUpdate update in searchResult.Updates)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(String.Format("Title = {0}\n\tType = {1} | Severity = {2} | Mandatory = {3}\n",
                            update.Title, update.Type.ToString(), update.MsrcSeverity, update.IsMandatory), DebugLog.IndentType.None);
                        }
                        WindowsUpdate winUpdate = new WindowsUpdate(update.Title, update.Type, update.MsrcSeverity);
                        wuResult.AvailableUpdates.Add(winUpdate);
                    }
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("---------------------------- end -----------------------------", DebugLog.IndentType.None);
                }
            }
            catch (OperationCanceledException ex)
            {
                // Either way the result is returned below with whatever updates were added before
                // cancellation.
                if (CCUxUtil.Timeout == false && CCUxUtil.ReceivedQuit == false)
                    SelvoNia.Utils.IISReport.SetStatus(SelvoNia.Utils.IISReport.OverallStatus.WindowsUpdatesDiagnostics_Canceled);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("WindowsUpdateCheck - GetWindowsUpdates() - OperationCanceledException ("
                        + wuActionID + "): " + ex.Message, DebugLog.IndentType.None);
                }
            }
            catch (Exception ex)
            {
                // Any other exception, for example from the registry lookup or reading the update
                // collection, marks failure; the returned result keeps the updates added before
                // the throw.
                SelvoNia.Utils.IISReport.SetStatus(SelvoNia.Utils.IISReport.OverallStatus.WindowsUpdatesDiagnostics_Failed);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("WindowsUpdateCheck - GetWindowsUpdates() - Exception (" + wuActionID
                        + "): " + ex.Message, DebugLog.IndentType.None);
                }
            }
            return wuResult;
        }



        /// <summary>
        /// Maps a printer serial number to its PnP device instance id. It returns an empty string
        /// when there is no response, no queue name, no PnPData key or no value.
        /// </summary>
        private static string GetDeviceInstance(string serialNumber, CancellationToken cancelToken)
        {
            string printQueueName = string.Empty;
            // PSDrUtil resolves the Windows print queue name that belongs to the serial number.
            Hp.PrintScanDoctor.Enums.PsdrRetrievePrintQueueNameResponse response = new SelvoNia.CCUx.PSDrUtil().GetPrintQueueName(serialNumber, false, cancelToken);
            if (response != null)
            {
                printQueueName = response.PrintQueueName;
            }
            if (string.IsNullOrEmpty(printQueueName))
            {
                return string.Empty;
            }
            // The queue name becomes a path segment under the HKLM Print\Printers key, and the key
            // is opened read-only and disposed by the using block.
            using (RegistryKey rKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\" +
                printQueueName + "\\PnPData", false))
            {
                if (rKey != null)
                {
                    // The cast expects a string value; any other registry type would throw, and
                    // GetUpdates' general catch reports that as failure.
                    return (string)rKey.GetValue("DeviceInstanceId", string.Empty);
                }
            }
            return string.Empty;
        }

        private static void OutputLog()
        {
        }
    }
}
