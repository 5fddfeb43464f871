/*
 * Gathers facts about the local machine into public static fields that the rest of the program
 * reads once CollectSystemInfo has run. Product values come first from a local registry key, and
 * WMI queries fill only the product number, product line, name, serial and type that are still
 * empty afterwards. UUID, SysID and the version strings come from their own registry keys, with
 * WMI or BIOS registry fallbacks. Each section after the registry read sits in its own try block,
 * so a failure is logged in debug mode and leaves that field as it was. IsHPMachine is computed
 * separately on first read and then cached.
 */
using System;
using System.CodeDom.Compiler;
using System.Management;
using Microsoft.Win32;
using System.Globalization;
using IXVEVO.SupportFramework.Common.Utilities;

namespace SelvoNia.Utils
{
    class SysInfo
    {
        /// <summary>
        /// Holds this default until CollectSystemInfo replaces it with the GetOSVersion result, or
        /// with err on failure.
        /// </summary>
        public static String OSVersion = "1.0.0.0";
        public static String ProductNumber = string.Empty;
        public static String ProductName = string.Empty;
        public static int ProductType = -1;
        public static String SerialNumber = string.Empty;
        public static String ProductLineCode = string.Empty;
        public static String HPSAVersion = string.Empty;
        public static String FrameworkVersion = string.Empty;
        public static String UUID = string.Empty;
        public static String SysID = string.Empty;
        public static bool DevicesPresent = false;
        /// <summary>
        /// Null until the first read of IsHPMachine, then holds the cached answer for the life of
        /// the process.
        /// </summary>
        private static bool? _isHPMachine;

        public static bool IsHPMachine
        {
            get
            {
                if (!_isHPMachine.HasValue)
                {
                    // check EHTools virtual registry key to see if this is an HP PC
                    RegistryKey isHPKey = Registry.LocalMachine.OpenSubKey("Software\\" + CommonUtils.Set64BitPath() + "Velvito-Packard\\HPSATest");
                    // An IsHPPC value equal to "false" in any letter case forces false and skips
                    // the WMI lookup; any other value, or a missing key, falls through to the
                    // manufacturer check.
                    if (null != isHPKey && null != isHPKey.GetValue("IsHPPC") &&
                        0 == string.Compare(isHPKey.GetValue("IsHPPC").ToString(), "false", true))
                    {
                        _isHPMachine = false;
                        return false;
                    }

                    // Set false before querying, so an empty or unmatched manufacturer is still
                    // cached as false, including one lost to an exception inside GetManufacturer.
                    _isHPMachine = false;
                    String Manufacturer = GetManufacturer();
                    if (!string.IsNullOrEmpty(Manufacturer))
                    {
                        Manufacturer = Manufacturer.ToLower();
                        // The spaced token must sit past index 0, since a match at the start is
                        // covered by the StartsWith test. All checks run on the lowercased string,
                        // so letter case in the WMI value does not matter.
                        if (Manufacturer.IndexOf(" hp ", 0, Manufacturer.Length) > 0 ||
                        Manufacturer.IndexOf("velvito-packard") > -1 ||
                        Manufacturer.IndexOf("velvito packard") > -1 ||
                        Manufacturer.StartsWith("hp") ||
                        Manufacturer.IndexOf("compaq") > -1)
                        {
                            _isHPMachine = true;
                        }
                    }
                }
                return _isHPMachine.Value;
            }
        }
        internal static String GetManufacturer()
        {
            ManagementObjectSearcher moSystem = new ManagementObjectSearcher("Select Manufacturer from Win32_ComputerSystem");
            String ret = string.Empty;
            try
            {
                // Takes the first Win32_ComputerSystem instance only; with no instance, or on an
                // exception, the empty string is returned.
                foreach (ManagementObject wmiSystem in moSystem.Get())
                {
                    ret = (String)wmiSystem["Manufacturer"];
                    break;
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("exception trying to get GetManufacturer: " + e.Message);
            }
            finally
            {
                moSystem.Dispose();
            }
            return ret;
        }
        public static void CollectSystemInfo()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("CollectSystemInfo entered");
            // Runs first so that registry values win; the WMI blocks below only fill fields the
            // registry left empty.
            GetSystemInfoRegistry();
            OSVersion = GetOSVersion();

            // product info
            if (string.IsNullOrEmpty(ProductNumber) || string.IsNullOrEmpty(ProductLineCode))
            {
                try
                {
                    // get info from BIOS FIRST
                    using (ManagementObjectCollection wmiObjects = WmiCall("wmi", "Select * from MS_SystemInformation"))
                    {
                        // Every returned instance is visited, but each field is set only while it
                        // is still empty, so the first instance with a value supplies it.
                        foreach (ManagementObject wmiObj in wmiObjects)
                        {
                            // get PN
                            if (string.IsNullOrEmpty(ProductNumber))
                            {
                                ProductNumber = wmiObj["SystemSKU"].ToString();
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("product: " + ProductNumber);
                            }
                            // get PL
                            if (string.IsNullOrEmpty(ProductLineCode))
                            {
                                String sysFamily = wmiObj["SystemFamily"].ToString();
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("SystemFamily: " + sysFamily);
                                // Worked case: a SystemFamily of 12 characters yields the two
                                // characters at indexes 9 and 10; anything shorter than 11
                                // characters leaves ProductLineCode empty.
                                if (!string.IsNullOrEmpty(sysFamily))
                                {
                                    // SystemFamily template "ccccccccccName"
                                    // Where, ccccccccccc is the model number, Name is the Model String
                                    // Extract PL from SystemFamily
                                    if (sysFamily.Length >= 11)
                                        ProductLineCode = sysFamily.Substring(9, 2);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception getting pn/pl: " + e.Message);
                }
            }
            // product name
            if (string.IsNullOrEmpty(ProductName))
            {
                try
                {
                    using (ManagementObjectSearcher myObjectSearch = new ManagementObjectSearcher("root\\CIMV2", "Select * from Win32_ComputerSystemProduct"))
                    using (ManagementObjectCollection wmiObjects = myObjectSearch.Get())
                    {
                        // There is no break here, so with several instances the last Name wins.
                        foreach (ManagementObject wmiObj in wmiObjects)
                        {
                            ProductName = wmiObj["Name"].ToString();
                        }
                    }

                }
                catch (Exception e)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception getting pname: " + e.Message);
                }
            }

            // serial number
            // OLD MODELS ONLY - New Models should use MS_SystemInformation
            if (string.IsNullOrEmpty(SerialNumber))
            {
                try
                {
                    using (ManagementObjectCollection wmiObjects = WmiCall("cimv2", "Select * from Win32_BIOS"))
                    {
                        // As with the name, the serial number of the last instance is kept.
                        foreach (ManagementObject wmiObj in wmiObjects)
                        {
                            SerialNumber = wmiObj["SerialNumber"].ToString();
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("serial: " + SerialNumber);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception getting sn: " + e.Message);
                }
            }

            // UUId
            try
            {
                // A UUID value under this key overrides WMI. When the key exists but has no value,
                // UUID becomes empty and the WMI lookup runs; when the key is missing, UUID keeps
                // its prior value, which is empty on a first call.
                RegistryKey overrideID = Registry.LocalMachine.OpenSubKey("Software\\" + CommonUtils.Set64BitPath() + "Velvito-Packard\\System Properties");
                if (overrideID != null)
                {
                    object uuid = overrideID.GetValue("UUID");
                    overrideID.Close();
                    UUID = null == uuid ? "" : uuid.ToString();
                }
                if (UUID == "")
                {
                    using (ManagementObjectCollection wmiObjects = WmiCall("cimv2", "Select * from Win32_ComputerSystemProduct"))
                    {
                        foreach (ManagementObject wmiObj in wmiObjects)
                        {
                            UUID = wmiObj["UUID"].ToString();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception getting OS version: " + ex.Message);
            }
            
            // framework version
            try
            {
                // A missing key or Version value leaves FrameworkVersion unchanged.
                using (RegistryKey fwKey = Registry.LocalMachine.OpenSubKey("Software\\" + CommonUtils.Set64BitPath() + "Velvito-Packard\\HPSSF"))
                {
                    if (null != fwKey)
                        FrameworkVersion = (String) fwKey.GetValue("Version", string.Empty);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception getting framework version: " + ex.Message);
            }

            //hpsa version
            try
            {
                // Which of the two keys supplies the version depends on
                // CommonUtils.HPSADesktopIsInstalled; a missing key leaves HPSAVersion unchanged.
                using (RegistryKey hpsaKey = CommonUtils.HPSADesktopIsInstalled() ?
                    Registry.LocalMachine.OpenSubKey("Software\\" + CommonUtils.Set64BitPath() + "Velvito-Packard\\HPActiveSupport"):
                    Registry.LocalMachine.OpenSubKey("Software\\" + CommonUtils.Set64BitPath() + "HP\\HPActiveSupport"))
                {
                    if (null != hpsaKey)
                        HPSAVersion = (String)hpsaKey.GetValue("Version", string.Empty);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception getting HPSA version: " + ex.Message);
            }

            // product type
            if (ProductType == -1)
            {
                try
                {
                    short chassisType = 0;
                    using (ManagementObjectSearcher enclosureSearcher = new ManagementObjectSearcher(new ObjectQuery("Select ChassisTypes from Win32_SystemEnclosure")))
                    using (ManagementObjectCollection enclosures = enclosureSearcher.Get())
                    {
                        foreach (ManagementObject enclosure in enclosures)
                        {
                            // Keeps the first entry of the ChassisTypes array of the last
                            // enclosure. With no enclosures, chassisType stays 0, which is in the
                            // list below and so gives ProductType 5.
                            chassisType = (enclosure.Properties["ChassisTypes"].Value as short[])[0];
                        }
                    }
                    // The listed chassis values give 5; any other value, or an exception above,
                    // leaves -1, and the default of 2 is then applied.
                    switch (chassisType)
                    {
                        case 0:
                        case 3:
                        case 4:
                        case 5:
                        case 6:
                        case 7:
                        case 13:
                        case 15:
                        case 35:
                        case 36:
                            ProductType = 5;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception getting ProductType: " + ex.Message);
                }
                if (ProductType == -1)
                    ProductType = 2; //set default
            }

            //Check for devices in registry
            try
            {
                using (RegistryKey cdKey = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath, false))
                {
                    if (null != cdKey)
                    {
                        //check for subkeys
                        String[] devices = cdKey.GetSubKeyNames();
                        // Any subkey under the local devices path counts as devices being present.
                        if (null != devices && devices.Length > 0)
                            DevicesPresent = true;
                    }
                }
                // registry caching is not done on OA - scan for devices anyway
                if(!DevicesPresent)
                {
                    // Fallback when there is no subkey: a DevicesScanned stamp whose age in whole
                    // days is at most 30 counts as present. A missing, empty or unparsable stamp
                    // returns DateTime.MinValue and leaves the flag false.
                    DateTime d = GetDevicesScanned();
                    if (d != DateTime.MinValue)
                    {
                        if ((DateTime.Now - d).Days <= 30)
                            DevicesPresent = true;
                    }
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception getting Devices key: " + ex.Message);
            }

            // Try to get SysID
            try
            {
                // Both keys are read in order and each key found overwrites SysID. When both
                // exist, the SysID value wins over SimulateSysID, even when SysID is absent and
                // reads as empty.
                foreach (string keyName in new string[] { "HPSATest", "HPActiveSupport" })
                {
                    using (RegistryKey sysIDKey = Registry.LocalMachine.OpenSubKey("Software\\" + CommonUtils.Set64BitPath() + "Velvito-Packard\\" + keyName, false))
                    {
                        if (sysIDKey != null)
                        {
                            SysID = (String)sysIDKey.GetValue(keyName == "HPSATest" ? "SimulateSysID" : "SysID", String.Empty);
                        }
                    }
                }

                // With SysID still empty, the BIOS BaseBoardProduct value is used instead.
                if (SysID == string.Empty)
                {
                    // collect Mobo ID as another possible SysID
                    using (RegistryKey sysIDKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false))
                    {
                        if (sysIDKey != null)
                        {
                            SysID = (String)sysIDKey.GetValue("BaseBoardProduct", String.Empty);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception getting SysId: " + ex.Message);
            }
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("SysInfo collected");
        }
        // get OS version and 64/32bit stuff as well
        private static String GetOSVersion()
        {
            // Builds a four-part dotted string: an OS bucket from the version number, then
            // OperatingSystemSKU, then the first two characters of OSArchitecture, then the
            // service pack major version or, for bucket 5, ReleaseId. Worked case: Version
            // 6.1.7601, SKU 48, architecture 64-bit and service pack 1 give 2.48.64.1. Version
            // 10.0 with the same SKU and a ReleaseId of R gives 5.48.64.R. Any exception, such as
            // a null WMI property, returns err.
            ManagementObjectSearcher mosOs = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_OperatingSystem"));
            try
            {
                String osSKU = "";
                String osArchitecture = "";
                String osServicePackMajorVersion = "";
                String osVersion = "";
                // os information
                foreach (ManagementObject moOs in mosOs.Get())
                {
                    osSKU = moOs["OperatingSystemSKU"].ToString() + ".";
                    osArchitecture = moOs["OSArchitecture"].ToString();
                    osServicePackMajorVersion = moOs["ServicePackMajorVersion"].ToString();
                    osVersion = moOs["Version"].ToString();
                }
                String os = "";
                // Get the OS Version as a number
                int osMajorVersion = Environment.OSVersion.Version.Major;
                int osMinorVersion = Environment.OSVersion.Version.Minor;
                // If the WMI version string is empty or malformed, the Environment.OSVersion
                // values read above are kept.
                try
                {
                    String[] splitString = osVersion.Split('.');
                    osMajorVersion = Convert.ToInt32(splitString[0]);
                    osMinorVersion = Convert.ToInt32(splitString[1]);
                }
                catch
                {
                }

                // Check for the OS and append the appropriate information depending on the OS version.
                if (osMajorVersion < 6)
                    os = "0.";
                else if (osMajorVersion == 6 && osMinorVersion == 0)
                    os = "1.";
                else if (osMajorVersion == 6 && osMinorVersion == 1)
                    os = "2.";
                else if (osMajorVersion == 6 && osMinorVersion == 2)
                    os = "3.";
                else if (osMajorVersion == 6 && osMinorVersion == 3)
                    os = "4.";
                else
                    os = "5.";
                os += osSKU;
                // Trims a value such as 64-bit to 64; strings of two characters or fewer are used
                // whole.
                if (osArchitecture != null && osArchitecture.Length > 2)
                    osArchitecture = osArchitecture.Substring(0, 2);
                os += osArchitecture + ".";

                // for Windows 10 and above, we need to get the version number out of registry. so exclusive code is added below.
                if (os.Substring(0, 2) == "5.")
                {
                    // ReleaseId defaults to 0 when the key or the value is missing.
                    string value = "0";
                    using (var ntKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + CommonUtils.Set64BitPath() + "Microsoft\\Windows NT\\CurrentVersion"))
                    {
                        if (ntKey != null)
                        {
                            value = ntKey.GetValue("ReleaseId", "0").ToString();
                        }
                        os += value;
                    }
                }
                else
                {
                    os += osServicePackMajorVersion;
                }
                return os;

            }
            catch
            {
                return "err";
            }
            finally
            {
                mosOs.Dispose();
            }
        }
        /// <summary>
        /// The caller enumerates and disposes the returned collection. The namespace is appended
        /// under \\localhost\root\.
        /// </summary>
        public static ManagementObjectCollection WmiCall(String nSpace, String query)
        {
            // For example, nSpace cimv2 gives the scope \\localhost\root\cimv2.
            ManagementScope s = new ManagementScope(@"\\localhost\root\" + nSpace);
            ObjectQuery q = new ObjectQuery(query);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(s, q))
            {
                return searcher.Get();
            }
        }

        private static void GetSystemInfoRegistry()
        {
            // Nothing changes when the key is absent. When it is present, every product field is
            // overwritten, with missing values read as empty and ProductType read as -1.
            using (RegistryKey itKey = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath))
            {
                if (null == itKey) return;
                ProductNumber = (String)itKey.GetValue("ProductNumber", string.Empty);
                ProductName = (String)itKey.GetValue("ProductName", string.Empty);
                ProductType = Convert.ToInt32((String)itKey.GetValue("ProductType", "-1"));
                SerialNumber = (String)itKey.GetValue("SerialNumber", string.Empty);
                ProductLineCode = (String)itKey.GetValue("ProductLineCode", string.Empty);
            }
        }

        internal static DateTime GetDevicesScanned()
        {
            try
            {
                RegistryKey doneKey = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath);
                if (null == doneKey)
                    return DateTime.MinValue;
                String doneValue = (String)doneKey.GetValue("DevicesScanned", string.Empty);
                doneKey.Close();
                if (string.IsNullOrEmpty(doneValue))
                    return DateTime.MinValue;
                // The stamp must be exactly in yyyyMMdd form; any parse failure falls to the catch
                // and returns DateTime.MinValue, the same as a missing value.
                return DateTime.ParseExact(doneValue, "yyyyMMdd", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
            }
            return DateTime.MinValue;

        }

    }

}
