/*
 * Exchanges diagnostic state with a remote service through the AWS helper class. It posts the
 * capability list, fetches and deletes the pending action, posts progress, and posts results for
 * three kinds of diagnostic results. Request bodies come from SerializeUtil, except the capability
 * string, which is posted as returned. Responses are parsed as DefaultResponse, where a non-empty
 * FaultItemList means failure. Each method catches its own exceptions, logs them when debug
 * logging is on, and returns false, an empty string or nothing.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportAssistant.Engine.Utils;
using SelvoNia.CCUx;
using System;
using System.Collections.Generic;

namespace SelvoNia.AWS
{
    /// <summary>
    /// Has only static methods and keeps no state between calls, so each request stands on its own.
    /// </summary>
    class StateAPIUtil
    {
        #region interfaces--Send and Receive functions call AWS

        /// <summary>
        /// Posts the capability string to the capabilities endpoint. Returns true when a non-empty
        /// response comes back that either fails to parse or parses without fault items.
        /// </summary>
        internal static bool SendAvailableDiags()
        {
            try
            {
                // The string from GetCapabilities is posted as it is, without going through
                // SerializeUtil.
                string strCap = SelvoNia.CCUx.Capabilities.GetCapabilities();
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendAvailableDiags() - AWS request: " + strCap);
                }
                string sReturn = AWS.WebPost(strCap, "state/capabilities/v1");
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendAvailableDiags() - AWS response: " + sReturn);
                }
                if (string.IsNullOrEmpty(sReturn)) //not valid response, use default behavior
                {
                    return false;
                }
                else
                {
                    DefaultResponse res = SerializeUtil.Deserialize<DefaultResponse>(sReturn);
                    // A response that parses to null, or that has no fault list, still counts as
                    // success; only a list with at least one item fails the call.
                    if (res != null && res.FaultItemList != null && res.FaultItemList.Count > 0) //there is a fault in response, use default behavior
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendAvailableDiags() - Exception: " + ex.Message);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the raw body from the action endpoint for the caller to interpret, or the empty
        /// string if the call throws.
        /// </summary>
        internal static string ReceiveNextAction()
        {
            try
            {
                string sReturn = AWS.WebGet(null, "state/action/v1");
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - ReceiveNextAction() - AWS response: " + sReturn);
                }
                return sReturn;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - ReceiveNextAction() - Exception: " + ex.Message);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends a delete for the current action and returns the raw response, or the empty string
        /// if the call throws.
        /// </summary>
        internal static string DeleteAction()
        {
            try //regardless success or fail, the state should clear the action, otherwise the POD could run the diag forever
            {
                string sReturn = AWS.WebDelete("state/action/v1");
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - DeleteAction() - AWS response: " + sReturn);
                }
                return sReturn;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - DeleteAction() - Exception: " + ex.Message);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Posts serialized progress to the progress endpoint, with the Diag value as the DiagId
        /// query parameter. The response is only logged, never checked.
        /// </summary>
        internal static void SendDiagnosticProgress(DiagnosticProgress diagProgress)
        {
            try
            {
                if (diagProgress == null) //null object from payload, unlikely
                {
                    return;
                }
                // A serialization failure gives an empty string here rather than an exception, and
                // that empty string is still posted.
                string sProgress = SerializeUtil.Serialize(diagProgress);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendDiagnosticProgress() - AWS request: " + sProgress);
                }
                // The Diag value is appended as text; for example, a Diag of 7 gives
                // state/progress/v1?DiagId=7.
                string sReturn = AWS.WebPost(sProgress, "state/progress/v1?DiagId=" + diagProgress.Diag);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendDiagnosticProgress() - AWS response: " + sReturn);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendDiagnosticProgress() - Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Posts PSDrDiagnosticResults to the data endpoint, keyed by its Id. Returns false on null
        /// input, an empty response, any fault item, or an exception, and true otherwise.
        /// </summary>
        internal static bool SendResultsData(PSDrDiagnosticResults results)
        {
            try
            {
                if (results == null) //assume object not null, simple designed action
                {
                    return false;
                }
                string sResults = SerializeUtil.Serialize(results);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendResultsData(PSDrDiagnosticResults) - AWS request: " + sResults);
                }
                string sReturn = AWS.WebPost(sResults, "state/data/v1?DiagId=" + results.Id);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendResultsData(PSDrDiagnosticResults) - AWS response: " + sReturn);
                }
                if (string.IsNullOrEmpty(sReturn)) //unlikely for triggered action
                {
                    return false;
                }
                else
                {
                    DefaultResponse res = SerializeUtil.Deserialize<DefaultResponse>(sReturn);
                    if (res != null && res.FaultItemList != null && res.FaultItemList.Count > 0) //there is a fault in response
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendResultsData(PSDrDiagnosticResults) - Exception: " + ex.Message);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same flow as the PSDrDiagnosticResults overload, for WindowsUpdateDiagnosticResults. The
        /// compiler picks the overload from the argument's static type.
        /// </summary>
        internal static bool SendResultsData(WindowsUpdateDiagnosticResults results)
        {
            try
            {
                if (results == null) //assume object not null
                {
                    return false;
                }
                string sResults = SerializeUtil.Serialize(results);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendResultsData(WindowsUpdateDiagnosticResults) - AWS request: " + sResults);
                }
                string sReturn = AWS.WebPost(sResults, "state/data/v1?DiagId=" + results.Id);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendResultsData(WindowsUpdateDiagnosticResults) - AWS response: " + sReturn);
                }
                if (string.IsNullOrEmpty(sReturn)) //unlikely for triggered action
                {
                    return false;
                }
                else
                {
                    DefaultResponse res = SerializeUtil.Deserialize<DefaultResponse>(sReturn);
                    if (res != null && res.FaultItemList != null && res.FaultItemList.Count > 0) //there is a fault in response
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendResultsData(WindowsUpdateDiagnosticResults) - Exception: " + ex.Message);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same flow again, for DeviceDiscoveryResults. The three overloads differ only in type and
        /// log text, so a change to the success rule has to be made in all three.
        /// </summary>
        internal static bool SendResultsData(DeviceDiscoveryResults results)
        {
            try
            {
                if (results == null) //assume object not null, simple designed action
                {
                    return false;
                }
                string sResults = SerializeUtil.Serialize(results);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendResultsData(DeviceDiscoveryResults) - AWS request: " + sResults);
                }
                string sReturn = AWS.WebPost(sResults, "state/data/v1?DiagId=" + results.Id);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendResultsData(DeviceDiscoveryResults) - AWS response: " + sReturn);
                }
                if (string.IsNullOrEmpty(sReturn)) //unlikely for triggered action
                {
                    return false;
                }
                else
                {
                    DefaultResponse res = SerializeUtil.Deserialize<DefaultResponse>(sReturn);
                    if (res != null && res.FaultItemList != null && res.FaultItemList.Count > 0) //there is a fault in response
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StateAPIUtil - SendResultsData(DeviceDiscoveryResults) - Exception: " + ex.Message);
                }
                return false;
            }
            return true;
        }

        #endregion
    }

    /// <summary>
    /// Payload data
    /// failItemList is a global data structure defined in framework, represents payload data
    /// </summary>
    class DefaultResponse
    {
        /// <summary>
        /// Only the fault list is read from a response; any other field the service returns has no
        /// property here to land in.
        /// </summary>
        public List<FaultItem> FaultItemList
        {
            get; set;
        }
    }

    /// <summary>
    /// faultItem is a global data structure defined in framework, represents payload data
    /// </summary>
    class FaultItem
    {
        /// <summary>
        /// This file uses only the count of fault items and reads none of these fields.
        /// </summary>
        public string Origin
        {
            get; set;
        }
        public string ReturnCode
        {
            get; set;
        }
        public string DebugStatusText
        {
            get; set;
        }
        public string ErrorCategory
        {
            get; set;
        }
    }


}
