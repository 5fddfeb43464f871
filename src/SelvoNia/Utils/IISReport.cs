/*
 * Collects the outcome of a support run in static fields and sends it as one GET request. The
 * query string combines those results with session values from CommandLineParser, product data
 * from SysInfo, version values read from the registry and an encoded OS code. Callers record
 * results through SetDiags, SetStatus and SetError, and SendReport reads whatever those have
 * stored when it runs, so they must be called first. Failures are logged when debugging is on and
 * not passed to the caller: registry readers return an empty string, the OS code becomes err, and
 * a failed parameter build sends the address with no query.
 */
namespace SelvoNia.Utils
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Net;
    using System.Management;
    using System.Reflection;
    using Microsoft.Win32;
    using SelvoNia.CCUx;
    using IXVEVO.SupportFramework.Common.Utilities;

    class IISReport
    {
        /// <summary>
        /// Diagnostic ids, each followed by a semicolon; GetDiags strips the final one.
        /// </summary>
        private static string _diags = "";
        
        /// <summary>
        /// Values other than NotStart and Success are single bits, so several outcomes combine in
        /// one int: Timeout and PrinterDiagnostics_Failed together give 2 | 128 = 130.
        /// </summary>
        internal enum OverallStatus
        {
            NotStart = -1,
            Success = 0,
            UnhandledException = 1,
            Timeout = 2,
            Quit = 4,
            DeviceDiscovery_Failed = 8,
            DeviceDiscovery_NoPrinterDetected = 16,
            DeviceDiscovery_Timeout = 32,
            DeviceDiscovery_Canceled = 64,
            PrinterDiagnostics_Failed = 128,
            IdentifyPrinter_Failed = 256,
            PrinterDiagnostics_Timeout = 512,
            PrinterDiagnostics_Canceled = 1024,
            WindowsUpdatesDiagnostics_Failed = 2048,
            WindowsUpdatesDiagnostics_NoDrivers = 8192,
            WindowsUpdatesDiagnostics_Timeout = 16384,
            WindowsUpdatesDiagnostics_Canceled = 32768,
        }

        /// <summary>
        /// Holds the OR of every status passed to SetStatus; it starts at 0, the Success value.
        /// </summary>
        private static int _status = 0;
        
        private static string _error = "";
        
        /// <summary>
        /// Cached OS code; it stays null after a failed computation, so the next read tries again.
        /// </summary>
        private static string _osVersionString = null;

        public static void SendReport()
        {
            string reportApiUrl = "https://support.example/helpandsupport/DeviceCheckReport.html"; // url to update utility online report ASP

            // add parameters
             string parameters = GetReportParameters();

             if (DebugLog.IsDebug)
             {
                 DebugLog.LogDebugMessage("IISReport-SendReport() - IIS online report: " + reportApiUrl + parameters);
             }
             
             try
             {
                 // All parameters go in the query string of a GET request. Each text value is
                 // URL-encoded, so an '&', '#' or space stays part of its value.
                 WebRequest request = WebRequest.Create(reportApiUrl + parameters);
                 // Ten seconds, in milliseconds, to get the response; the body is never read, and
                 // closing the response at once releases the connection.
                 request.Timeout = 10000;
                 request.GetResponse().Close();
             }
             catch (Exception ex)
             {
                 // A 404 or Not Found in the exception message is logged as a successful send;
                 // every other exception is logged in full, and none leaves this method.
                 if (ex.Message.Contains("404") || ex.Message.Contains("Not Found"))
                 {
                     if (DebugLog.IsDebug)
                     {
                         DebugLog.LogDebugMessage("IISReport - SendReport() - Send IIS online report successfully: " + reportApiUrl);
                     }
                 }
                 else
                 {
                     if (DebugLog.IsDebug)
                     {
                         DebugLog.LogDebugMessage("IISReport - SendReport() - Send IIS online report returns following value: " + ex.ToString());
                     }
                 }
             }
        }

        #region Report Items

        /// <summary>
        /// Diagnostics
        /// </summary>
        internal static void SetDiags(SelvoNia.CCUx.ReceivedNextAction nextAction)
        {
            // Appends rather than replaces, so calling SetDiags twice adds the ids again; ids 3
            // and 7 leave 3;7; in the field.
            foreach (ReceivedNextAction.Diagnose diag in nextAction.DiagList)
            {
                _diags += diag.Id + ";";
            }
        }

        private static string GetDiags()
        {
            if (!string.IsNullOrEmpty(_diags))
            {
                // Drops the trailing separator, so 3;7; becomes 3;7; an empty field means SetDiags
                // added nothing.
                return _diags.Substring(0, _diags.Length - 1);
            }

            return string.Empty;
        }

        /// <summary>
        /// Overall Status
        /// </summary>
        internal static void SetStatus(OverallStatus status)
        {
            // Bitwise OR keeps earlier flags: Success (0) changes nothing, and NotStart (-1) sets
            // every bit, leaving -1 from then on.
            _status |= (int)status;
        }

        /// <summary>
        /// Error
        /// </summary>
        internal static void SetError(string error)
        {
            // Keeps at most the first 200 characters; a null error throws here because Length is
            // read first.
            if (error.Length > 200)
            {
                _error = error.Substring(0, 200);
            }
            else
            {
                _error = error;
            }
        }

        /// <summary>
        /// Report Parameters
        /// </summary>
        private static string GetReportParameters()
        {
            try
            {
                StringBuilder reportParameters = new StringBuilder();
                // Parameters follow a fixed order starting with ?; Version is the executing
                // assembly's version and OS is the cached code from OSVersionString.
                reportParameters.Append("?SessionId="+WebUtility.UrlEncode(CommandLineParser.SessionId));
                reportParameters.Append("&Version=" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                reportParameters.Append("&OS=" + IISReport.OSVersionString);
                reportParameters.Append("&UUID=" + WebUtility.UrlEncode(IISReport.GetUUID()));

                string product = SysInfo.ProductNumber;
                // Only the part before the first # is sent, so ABC12A#ABA is reported as ABC12A; a
                // null product number throws here and the whole build falls to the catch.
                if (product.Contains(@"#"))
                {
                    product = product.Substring(0, product.IndexOf(@"#"));
                }
                reportParameters.Append("&Product=" + WebUtility.UrlEncode(product));
                reportParameters.Append("&IsHP=" + (SysInfo.IsHPMachine ? "1" : "0"));
                reportParameters.Append("&LC=" + WebUtility.UrlEncode(CommandLineParser.LC));
                reportParameters.Append("&CC=" + WebUtility.UrlEncode(CommandLineParser.CC));
                reportParameters.Append("&SSF=" + WebUtility.UrlEncode(IISReport.GetSSFVersion()));
                reportParameters.Append("&HPSA=" + WebUtility.UrlEncode(IISReport.GetHPSAVersion()));
                reportParameters.Append("&Source=" + WebUtility.UrlEncode(CommandLineParser.Source));
                reportParameters.Append("&Context=" + WebUtility.UrlEncode(CommandLineParser.Context));
                reportParameters.Append("&Diags=" + IISReport.GetDiags());
                // The combined bit value, for example 130.
                reportParameters.Append("&Status=" + IISReport._status);
                // The Error parameter is left out entirely when SetError was never called or
                // stored an empty string.
                if (!string.IsNullOrEmpty(_error))
                {
                    reportParameters.Append("&Error=" + WebUtility.UrlEncode(IISReport._error));
                }
                // Fixed end marker after the last parameter.
                reportParameters.Append("&end");
                return reportParameters.ToString();
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("IISReport - GetReportParameters() - Exception: " + ex.Message);
                }
            }

          // Reached only after an exception; SendReport then requests the address with no query
          // string.
          return string.Empty;
        }
        private static string GetUUID()
        {
            try
            {
                // Reads the System Properties key, with Wow6432Node on 64-bit systems and
                // regardless of InstallWithHPSA9; a missing key or value gives an empty string.
                using (RegistryKey hpsaKey = Registry.LocalMachine.OpenSubKey(@"Software\" + CommonUtils.Set64BitPath() + @"MellaDor\System Properties"))
                {
                    if (null != hpsaKey)
                    {
                        return hpsaKey.GetValue("UUID", "").ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("IISReport - GetUUID() - Exception: " + ex.Message);
                }

            }

            return string.Empty;
        }

        private static string GetHPSAVersion()
        {
            try
            {
                // Starts from one vendor subtree and switches to the other when InstallWithHPSA9
                // is true, so this reads the same key that property inspected.
                string registryEntry = @"Software\" + CommonUtils.Set64BitPath() + @"MellaDor\HPActiveSupport";
                if (CommonUtils.InstallWithHPSA9)
                {
                    registryEntry = @"Software\" + CommonUtils.Set64BitPath() + @"IXVEVO\HPActiveSupport";
                }
                using (RegistryKey hpsaKey = Registry.LocalMachine.OpenSubKey(registryEntry))
                {
                    if (null != hpsaKey)
                    {
                        return hpsaKey.GetValue("Version", "").ToString();
                    }
                }

            }
            catch(Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("IISReport - GetHPSAVersion() - Exception: " + ex.Message);
                }

            }

            return string.Empty;
        }

        private static string GetSSFVersion()
        {
            try
            {
                // Same pattern as GetUUID, reading Version from its own key; a missing key or
                // value gives an empty string.
                using (RegistryKey hpssfKey = Registry.LocalMachine.OpenSubKey(@"Software\" + CommonUtils.Set64BitPath() + @"MellaDor\HPSSF"))
                {
                    if (null != hpssfKey)
                    {
                        return hpssfKey.GetValue("Version", "").ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("IISReport - GetUUID() - Exception: " + ex.Message);
                }
            }

            return string.Empty;
        }

        #endregion

        /// <summary>
        /// Gets the OS name
        /// </summary>
        public static string OSVersionString
        {
            get
            {
                // Returns the cached code after the first success; the code has the four
                // dot-separated parts described below.
                if (_osVersionString != null) return _osVersionString;

                /*
                The OS code is <OS.SKU.Architecture.ReleaseId> on Windows 10 and later
                and <OS.SKU.Architecture.ServicePackMajorVersion> on earlier versions, for example:
                5.48.64.1511
                2.1.64.1
                OS: 0 unsupported, 1 Vista, 2 Windows 7, 3 Windows 8, 4 Windows 8.1, 5 Windows 10

                SKUs
                Windows Vista: http://msdn.microsoft.com/en-us/library/cc429973.aspx
                Windows 7      http://msdn.microsoft.com/en-us/library/dd407089.aspx
                Windows 8.1    https://msdn.microsoft.com/en-us/library/windows/desktop/dn481241.aspx
                Windows 10     https://msdn.microsoft.com/en-us/library/windows/desktop/dn481241.aspx
                */
                

                ManagementObjectSearcher MOS = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_OperatingSystem"));
                
                try
                {
                    string OsVersionEdition = "";
                    string OsArchitecture = "";
                    string OsServicePack = "";
                    string OsVersion = "";
                    // Each returned instance overwrites the four values, so the last one wins; if
                    // none is returned the strings stay empty, and the Environment version
                    // fallback below is used.
                    foreach (ManagementObject operatingSystem in MOS.Get())
                    {
                        // The SKU number gets its trailing dot here so it can follow the OS number
                        // directly.
                        OsVersionEdition = operatingSystem["OperatingSystemSKU"].ToString() + ".";  //I(L)
                        OsArchitecture = operatingSystem["OSArchitecture"].ToString();   //G
                        OsServicePack = operatingSystem["ServicePackMajorVersion"].ToString();  //H
                        OsVersion = operatingSystem["Version"].ToString();
                    }

                    string OsVName = "";

                    // Environment values are only the fallback; the WMI Version string, such as
                    // 6.3.9600, replaces them when it splits and parses.
                    int versionMajor = System.Environment.OSVersion.Version.Major;
                    int versionMinor = System.Environment.OSVersion.Version.Minor;

                    try
                    {
                        string[] vers = OsVersion.Split(new char[] { '.' });
                        versionMajor = Convert.ToInt32(vers[0]);
                        versionMinor = Convert.ToInt32(vers[1]);
                    }
                    catch (Exception)
                    {

                    }

                    // Any major version above 6, or 6 with a minor above 3, maps to 5.
                    if (versionMajor < 6) OsVName = "0.";   // unsupported
                    else if (versionMajor == 6 && versionMinor == 0) OsVName = "1.";    // Vista
                    else if (versionMajor == 6 && versionMinor == 1) OsVName = "2.";    // Win7
                    else if (versionMajor == 6 && versionMinor == 2) OsVName = "3.";    // Win8
                    else if (versionMajor == 6 && versionMinor == 3) OsVName = "4.";    // Win8.1
                    else OsVName = "5.";    // Win10

                    OsVName += OsVersionEdition;

                    if (OsArchitecture != null)
                    {
                        // Only the first two characters are kept, so 64-bit becomes 64 and 32-bit
                        // becomes 32.
                        if (OsArchitecture.Length > 2)
                        {
                            OsArchitecture = OsArchitecture.Substring(0, 2);
                        }

                        OsVName += OsArchitecture + ".";
                    }

                    // Code 5 takes the ReleaseId from the registry as its last part, or 0 when the
                    // key or value is absent. All other codes take the service pack major version,
                    // so Windows 8.1 with SKU 4, 32-bit and no service pack gives 4.4.32.0.
                    if (OsVName.Substring(0, 2) == "5.")
                    {
                        string OSReleaseId = "0";
                        using (RegistryKey windowsVerMajorKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + CommonUtils.Set64BitPath() + @"Microsoft\Windows NT\CurrentVersion"))
                        {
                            if (null != windowsVerMajorKey)
                            {
                                OSReleaseId = windowsVerMajorKey.GetValue("ReleaseId", "0").ToString();
                            }

                            OsVName += OSReleaseId;
                            return (_osVersionString = OsVName);
                        }
                    }

                    OsVName += OsServicePack;
                    return (_osVersionString = OsVName);
                }
                catch
                {
                    // Any failure, including a missing WMI property, yields err, which is not
                    // cached.
                    return "err";
                }
                finally
                {
                    // Runs on every path, including the returns inside try.
                    MOS.Dispose();
                }
            }
        }

    }
}    
