/*
 * Builds the capabilities message: a snapshot of command-line context and system information plus
 * the diagnostics this program offers, serialized by SerializeUtil into a string. GetCapabilities
 * fills the scalar fields. It then calls three private builders, for the device discovery, printer
 * and Windows updates diagnostics in that order, and adds each result that is not null. Every
 * diagnostic carries an ActionList of Action objects whose ids come from the constants and enums
 * in CCUxCommon, with Quit and Cancel using fixed negative ids. Any exception while building gives
 * an empty string rather than a partial message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using IXVEVO.SupportAssistant.Engine.Utils;
using IXVEVO.SupportFramework.Common.Utilities;
using SelvoNia.Utils;

namespace SelvoNia.CCUx
{
    /// <summary>
    /// Payload handed to SerializeUtil.Serialize; GetCapabilities fills every property, and the
    /// empty constructor leaves them all null.
    /// </summary>
    class Capabilities
    {
        public string Source { get; set; }
        public string Context { get; set; }
        public string UUID { get; set; }
        public string CountryCode { get; set; }
        public string LanguageCode { get; set; }
        public string OperatingSystem { get; set; }
        public string ProductNumber { get; set; }
        public string PL { get; set; }
        public string Version { get; set; }
        public string Framework { get; set; }
        public string Hpsa { get; set; }

        /// <summary>
        /// Diagnostics offered, in the order device discovery, printer, Windows updates. Among the
        /// three builders, only the printer one has a null return, after an exception, which drops
        /// its entry.
        /// </summary>
        public List<Diagnose> DiagList { get; set; }

        public Capabilities()
        {

        }

        /// <summary>
        /// Returns the serialized capabilities, or an empty string when any step throws; the result
        /// does not say which step failed, and only the debug log records the message.
        /// </summary>
        public static String GetCapabilities()
        {
            try
            {
                Capabilities capabilities = new Capabilities();
                capabilities.Source = CommandLineParser.Source;
                capabilities.Context = CommandLineParser.Context;
                capabilities.UUID = SysInfo.UUID;
                capabilities.CountryCode = CommandLineParser.CC;
                // Keeps only the first two characters, so "en-US" becomes "en"; a code shorter
                // than two characters throws, and the method returns an empty string.
                capabilities.LanguageCode = CommandLineParser.LC.Substring(0, 2);
                capabilities.OperatingSystem = SysInfo.OSVersion;
                capabilities.ProductNumber = CommonUtils.FormatProductNumber(SysInfo.ProductNumber);
                // Non-IXVEVO machines report an empty product line.
                capabilities.PL = SysInfo.IsHPMachine ? SysInfo.ProductLineCode : String.Empty;
                // Version of the assembly containing this code, in Version.ToString() form.
                capabilities.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                capabilities.Framework = SysInfo.FrameworkVersion;
                capabilities.Hpsa = SysInfo.HPSAVersion;
                capabilities.DiagList = new List<Diagnose>();
                // The builders run in a fixed order, and that order sets the order of DiagList in
                // the serialized output.
                Diagnose PCDiagnoses = GetPCDiagnostics();
                if (PCDiagnoses != null)
                {
                    capabilities.DiagList.Add(PCDiagnoses);
                }
                Diagnose printerDiagnoses = GetPrinterDiagnostics();
                if (printerDiagnoses != null)
                {
                    capabilities.DiagList.Add(printerDiagnoses);
                }
                Diagnose windowsUpdateDiagnoses = GetWindowsUpdatesDiagnostics();
                if (windowsUpdateDiagnoses != null)
                {
                    capabilities.DiagList.Add(windowsUpdateDiagnoses);
                }
                // Serialization runs inside the try, so a failure here also yields an empty
                // string.
                return SerializeUtil.Serialize(capabilities);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Capabilities - GetCapabilities() - Exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Device discovery diagnostic with id 0 and actions Quit (-1), FullScan (0) and CachedList
        /// (1), in that order; unlike the other two diagnostics it has no Cancel action.
        /// </summary>
        private static Diagnose GetPCDiagnostics()
        {
            Diagnose pcDiagnostics = new Diagnose();
            pcDiagnostics.Id = (int)CCUxCommon.DiagnosticID.DeviceDiscovery;
            pcDiagnostics.Name = Enum.GetName(typeof(CCUxCommon.DiagnosticID), CCUxCommon.DiagnosticID.DeviceDiscovery);
            pcDiagnostics.Title = "Device discovery";
            pcDiagnostics.ActionList = new List<Action>();
            pcDiagnostics.ActionList.Add(Action.GetQuitAction());
            pcDiagnostics.ActionList.Add(Action.GetFullScanAction());
            pcDiagnostics.ActionList.Add(Action.GetCachedListAction());

            return pcDiagnostics;
        }

        /// <summary>
        /// Printer diagnostic with id 1. It lists Cancel and Quit first, then one action per TestId
        /// value in the order Enum.GetValues gives, and InstallPrinterDevice (20) last. Returns
        /// null if anything throws, and that leaves it out of the capabilities.
        /// </summary>
        private static Diagnose GetPrinterDiagnostics()
        {
            try
            {
                Diagnose printerDiagnoses = new Diagnose();
                printerDiagnoses.Id = (int)CCUxCommon.DiagnosticID.PrinterDiagnostics;
                printerDiagnoses.Name = Enum.GetName(typeof(CCUxCommon.DiagnosticID), CCUxCommon.DiagnosticID.PrinterDiagnostics);
                printerDiagnoses.Title = "Printer diagnostics";
                printerDiagnoses.ActionList = new List<Action>();
                printerDiagnoses.ActionList.Add(Action.GetCancelAction());
                printerDiagnoses.ActionList.Add(Action.GetQuitAction());
                Array printerDiagTestIDs = Enum.GetValues(typeof(Hp.PrintScanDoctor.Enums.TestId));
                if (printerDiagTestIDs != null)
                {
                    foreach (Hp.PrintScanDoctor.Enums.TestId testID in printerDiagTestIDs)
                    {
                        Action action = new Action();
                        // The action id is the enum's numeric value, so these ids follow the
                        // TestId enum directly.
                        action.Id = (int)testID;
                        action.Name = Enum.GetName(typeof(Hp.PrintScanDoctor.Enums.TestId), testID);
                        // TestId values that GetDiagnoseStr does not list get an empty title but
                        // keep their enum name.
                        action.Title = CCUxCommon.GetDiagnoseStr(testID);
                        printerDiagnoses.ActionList.Add(action);
                    }
                }
                printerDiagnoses.ActionList.Add(Action.GetInstallPrinterDeviceAction());
                return printerDiagnoses;
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Capabilities - GetPrinterDiagnose() - Exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
            return null;
        }

        /// <summary>
        /// Windows updates diagnostic with id 2: Cancel, Quit, then
        /// CriticalAndImportantDriversCheck (0) and PrinterDriverCheck (1), the last two with fixed
        /// titles.
        /// </summary>
        private static Diagnose GetWindowsUpdatesDiagnostics()
        {
            Diagnose windowsUpdatesDiagnostics = new Diagnose();
            windowsUpdatesDiagnostics.Id = (int)CCUxCommon.DiagnosticID.WindowsUpdatesDiagnostics;
            windowsUpdatesDiagnostics.Name = Enum.GetName(typeof(CCUxCommon.DiagnosticID), CCUxCommon.DiagnosticID.WindowsUpdatesDiagnostics);
            windowsUpdatesDiagnostics.Title = "Windows updates diagnostics";
            windowsUpdatesDiagnostics.ActionList = new List<Action>();
            windowsUpdatesDiagnostics.ActionList.Add(Action.GetCancelAction());
            windowsUpdatesDiagnostics.ActionList.Add(Action.GetQuitAction());
            windowsUpdatesDiagnostics.ActionList.Add(Action.GetCriticalAndImportantDriversCheckAction());
            windowsUpdatesDiagnostics.ActionList.Add(Action.GetPrinterDriverCheckAction());

            return windowsUpdatesDiagnostics;
        }
    }

    /// <summary>
    /// One diagnostic entry in the capabilities; Id and Name both come from the same
    /// CCUxCommon.DiagnosticID member.
    /// </summary>
    class Diagnose
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public List<Action> ActionList { get; set; }
    }

    /// <summary>
    /// A selectable step inside a Diagnose. Id and Name identify it. Title stays null when the
    /// two-argument constructor is used, as for Quit, Cancel, FullScan and CachedList.
    /// </summary>
    class Action
    {
        public Action(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public Action(int id, string name, string title)
        {
            Id = id;
            Name = name;
            Title = title;
        }

        public Action()
        {

        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }

        public static Action GetQuitAction()
        {
            // Quit has id -1 and appears in all three diagnostics.
            return new Action((int)CCUxCommon.QuitActionID, "Quit");
        }

        public static Action GetCancelAction()
        {
            // Cancel has id -2 and appears in the printer and Windows updates diagnostics, not in
            // device discovery.
            return new Action((int)CCUxCommon.CancelActionID, "Cancel");
        }

        public static Action GetFullScanAction()
        {
            int actionID = (int)CCUxCommon.DeviceDiscoveryActionID.FullScan;
            // The name comes from the enum, so it matches the member exactly, here "FullScan".
            string actionName = Enum.GetName(typeof(CCUxCommon.DeviceDiscoveryActionID), CCUxCommon.DeviceDiscoveryActionID.FullScan);
            return new Action(actionID, actionName);
        }

        public static Action GetCachedListAction()
        {
            int actionID = (int)CCUxCommon.DeviceDiscoveryActionID.CachedList;
            string actionName = Enum.GetName(typeof(CCUxCommon.DeviceDiscoveryActionID), CCUxCommon.DeviceDiscoveryActionID.CachedList);
            return new Action(actionID, actionName);
        }

        public static Action GetInstallPrinterDeviceAction()
        {
            int actionID = (int)CCUxCommon.PrinterDiagnosticActionID.InstallPrinterDevice;
            string actionName = Enum.GetName(typeof(CCUxCommon.PrinterDiagnosticActionID), CCUxCommon.PrinterDiagnosticActionID.InstallPrinterDevice);
            return new Action(actionID, actionName, "Install printer device");
        }

        public static Action GetCriticalAndImportantDriversCheckAction()
        {
            int actionID = (int)CCUxCommon.WindowsUpdatesDiagnosticsActionID.CriticalAndImportantDriversCheck;
            string actionName = Enum.GetName(typeof(CCUxCommon.WindowsUpdatesDiagnosticsActionID), CCUxCommon.WindowsUpdatesDiagnosticsActionID.CriticalAndImportantDriversCheck);
            return new Action(actionID, actionName, "Critical and important drivers check");
        }

        public static Action GetPrinterDriverCheckAction()
        {
            int actionID = (int)CCUxCommon.WindowsUpdatesDiagnosticsActionID.PrinterDriverCheck;
            string actionName = Enum.GetName(typeof(CCUxCommon.WindowsUpdatesDiagnosticsActionID), CCUxCommon.WindowsUpdatesDiagnosticsActionID.PrinterDriverCheck);
            return new Action(actionID, actionName, "Printer specific driver check");
        }
    }

    /// <summary>
    /// Shared ids for diagnostics and actions. Action ids are unique only inside one diagnostic:
    /// FullScan and CriticalAndImportantDriversCheck are both 0, and CachedList and
    /// PrinterDriverCheck are both 1. Quit (-1) and Cancel (-2) keep the same ids everywhere.
    /// </summary>
    class CCUxCommon
    {
        public const int CancelActionID = -2;
        public const int QuitActionID = -1;
        /// <summary>
        /// Plain-int copies of the DeviceDiscoveryActionID values, holding the same numbers 0 and
        /// 1.
        /// </summary>
        public const int FullScan = 0;
        public const int CachedList = 1;

        /// <summary>
        /// Groups the quit, cancel and install-printer action ids under one class; SetupPrinter
        /// resolves to 20.
        /// </summary>
        public class DiagnosticAction
        {
            public const int QuitTest = QuitActionID;
            public const int CancelTest = CancelActionID;
            public const int SetupPrinter = (int)PrinterDiagnosticActionID.InstallPrinterDevice;
        }

        public enum DiagnosticID
        {
            DeviceDiscovery = 0,
            PrinterDiagnostics = 1,
            WindowsUpdatesDiagnostics = 2
        }

        public enum DeviceDiscoveryActionID
        {
            FullScan = 0,
            CachedList = 1
        }

        public enum PrinterDiagnosticActionID
        {
            InstallPrinterDevice = 20
        }

        public enum WindowsUpdatesDiagnosticsActionID
        {
            CriticalAndImportantDriversCheck = 0,
            PrinterDriverCheck = 1
        }

        /// <summary>
        /// Maps a printer test id to its display title; any test id not listed here falls to the
        /// default and gets an empty string.
        /// </summary>
        public static string GetDiagnoseStr(Hp.PrintScanDoctor.Enums.TestId testID)
        {
            switch (testID)
            {
                case Hp.PrintScanDoctor.Enums.TestId.DeviceManager:
                    return "Device manager";
                case Hp.PrintScanDoctor.Enums.TestId.DriverCheck:
                    return "Driver check";
                case Hp.PrintScanDoctor.Enums.TestId.PortCheck:
                    return "Port match";
                case Hp.PrintScanDoctor.Enums.TestId.PrinterOfflineCheck:
                    return "Printer offline";
                case Hp.PrintScanDoctor.Enums.TestId.PrintJobsInQueue:
                    return "Print jobs in queue";
                case Hp.PrintScanDoctor.Enums.TestId.PrintQueueStatus:
                    return "Print queue";
                case Hp.PrintScanDoctor.Enums.TestId.PrintSpoolerStatus:
                    return "Print spooler";
                default:
                    return "";
            }
        }
    }
}
