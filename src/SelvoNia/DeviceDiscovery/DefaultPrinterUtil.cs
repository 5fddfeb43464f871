/*
 * Finds which discovered device is the current user's Windows default printer and sets that
 * device's IsDefaultPrinter flag. SetDefaultPrinterSN reads the default printer name from the
 * user's registry and looks up its port through WMI. It then tries a fixed cascade of matches
 * against the device list: port or name against IP and host name, an address stored in the
 * printer's driver data, the address of its TCP/IP port, the model name, and finally the digits in
 * the model name. Each stage returns as soon as one device is flagged, so at most one device is
 * marked per call. The helpers log and swallow the errors they catch, reporting them as an empty
 * string or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using IXVEVO.SupportFramework.Common.Utilities;

namespace SelvoNia.DeviceDiscovery
{
    /// <summary>
    /// Holds no state; each call rereads the registry and WMI, so results follow any change of
    /// default printer between calls.
    /// </summary>
    internal class DefaultPrinterUtil
    {
        /// <summary>
        /// Marks the default printer inside discoveredDevices in place: the list itself is not
        /// replaced, and flags already set on other devices are not cleared. Nothing is marked when
        /// no default printer name can be read or when no stage matches.
        /// </summary>
        internal void SetDefaultPrinterSN(ref List<DeviceClass> discoveredDevices)
        {
            string defaultPrinterName = GetDefaultPrinterName();
            if (string.IsNullOrEmpty(defaultPrinterName))
            {
                return;
            }
            // An empty port does not stop the search. It only skips the first stage and makes the
            // port-address stage below yield nothing.
            string defaultPrinterPort = GetDefaultPrinterPort(defaultPrinterName);
            if (!string.IsNullOrEmpty(defaultPrinterPort))
            {
                foreach (DeviceClass device in discoveredDevices)
                {
                    // Matches when the port name equals the device IP, ignoring case, or when the
                    // device host name appears inside the printer name. For example, host 'prn-12'
                    // matches printer 'prn-12 on server'.
                    if (string.Compare(defaultPrinterPort, device.IpAddress, true) == 0 || (!string.IsNullOrEmpty(device.HostName) && defaultPrinterName.ToLowerInvariant().Contains(device.HostName.ToLowerInvariant())))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(string.Concat("DefaultPrinterUtil - GetDefaultPrinterSN() - Default printer SN:  ", device.SerialNumber), DebugLog.IndentType.None);
                        }
                        device.IsDefaultPrinter = true;
                        return;
                    }
                }
            }
            // Second stage reads an address value from the printer's PrinterDriverData key under
            // HKLM. A missing key or value just moves on to the next stage.
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Concat("SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\", defaultPrinterName, "\\PrinterDriverData"));
            if (key != null)
            {
                // A missing value gives null, which the cast passes through and the IsNullOrEmpty
                // check below rejects.
                string HPEWSIPAddress = (string)key.GetValue("HPEWSIPAddress");
                key.Close();
                if (!string.IsNullOrEmpty(HPEWSIPAddress))
                {
                    foreach (DeviceClass device in discoveredDevices)
                    {
                        // The value matches either as an exact, case-insensitive IP or, failing
                        // that for this device, by containing the device host name. This lets a
                        // value that holds a host name rather than an address still match.
                        if (string.Compare(HPEWSIPAddress, device.IpAddress, true) == 0)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(string.Concat("DefaultPrinterUtil - GetDefaultPrinterSN() - By compare IP in HPEWSIPAddress, default printer SN: ", device.SerialNumber), DebugLog.IndentType.None);
                            }
                            device.IsDefaultPrinter = true;
                            return;
                        }
                        else if (!(string.IsNullOrEmpty(device.HostName) || !HPEWSIPAddress.ToLowerInvariant().Contains(device.HostName.ToLowerInvariant())))
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(string.Concat("DefaultPrinterUtil - GetDefaultPrinterSN() - By compare IP in HPEWSIPAddress, default printer SN: ", device.SerialNumber), DebugLog.IndentType.None);
                            }
                            device.IsDefaultPrinter = true;
                            return;
                        }
                    }
                }
            }
            // Third stage resolves the port to the address configured for its TCP/IP port monitor.
            // It gets null when the port is empty or when no such port key exists.
            HardAddressInfo hardAddressInfo = GetDefaultPrinterAddress(defaultPrinterPort);
            if (hardAddressInfo != null)
            {
                foreach (DeviceClass device in discoveredDevices)
                {
                    // When the port has an IP address, only the IP comparison is tried for every
                    // device. The host-name comparison below is used only when the stored
                    // IPAddress is empty.
                    if (!string.IsNullOrEmpty(hardAddressInfo.IPAddress))
                    {
                        if (string.Compare(hardAddressInfo.IPAddress, device.IpAddress, true) != 0)
                        {
                            continue;
                        }
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(string.Concat("DefaultPrinterUtil - GetDefaultPrinterSN() - By compare IP, default printer SN: ", device.SerialNumber), DebugLog.IndentType.None);
                        }
                        device.IsDefaultPrinter = true;
                        return;
                    }
                    else if (!(string.IsNullOrEmpty(hardAddressInfo.HostName) || string.IsNullOrEmpty(device.HostName) || !hardAddressInfo.HostName.ToLowerInvariant().Contains(device.HostName.ToLowerInvariant())))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(string.Concat("DefaultPrinterUtil - GetDefaultPrinterSN() - By compare host name, default printer SN: ", device.SerialNumber), DebugLog.IndentType.None);
                        }
                        device.IsDefaultPrinter = true;
                        return;
                    }
                }
            }
            // Fourth stage is a substring match in either direction between the lowercased model
            // name and printer name. For example, model 'Office M402' matches printer 'Office M402
            // (copy 1)', and a printer named just 'M402' matches that model too.
            foreach (DeviceClass device in discoveredDevices)
            {
                string modelName = device.ModelName;
                if (!string.IsNullOrEmpty(modelName))
                {
                    modelName = modelName.ToLowerInvariant();
                    if (defaultPrinterName.ToLowerInvariant().Contains(modelName) || modelName.Contains(defaultPrinterName.ToLowerInvariant()))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(string.Concat("DefaultPrinterUtil - GetDefaultPrinterSN() - By compare model name, default printer SN: ", device.SerialNumber), DebugLog.IndentType.None);
                        }
                        device.IsDefaultPrinter = true;
                        return;
                    }
                }
            }
            // The last two stages work on the first space-separated word that holds a digit. A
            // printer name with no such word skips both stages.
            string numberPartFromModelName = GetNumberPartFromModelName(defaultPrinterName);
            if (!string.IsNullOrEmpty(numberPartFromModelName))
            {
                foreach (DeviceClass deviceClass in discoveredDevices)
                {
                    string numberPart = GetNumberPartFromModelName(deviceClass.ModelName);
                    // Compares the words for exact equality, ignoring case. Printer 'Office
                    // M402dn' and device model 'Series M402dn' both yield 'M402dn' and match. A
                    // device without a digit word yields an empty string, which never equals the
                    // non-empty printer word.
                    if (string.Compare(numberPartFromModelName, numberPart, true) == 0)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(string.Concat("DefaultPrinterUtil - GetDefaultPrinterSN() - By compare number part in model name, default printer SN: ", deviceClass.SerialNumber), DebugLog.IndentType.None);
                        }
                        deviceClass.IsDefaultPrinter = true;
                        return;
                    }
                }
                // Last stage treats the word as a numeric range. For 'M400-M450', numberString is
                // '400'; the search resumes after it at '-M450', so numberString2 is '450'. Any
                // device whose first model number lies between them inclusive, in either order,
                // matches, e.g. 'M426'. A word with only one number leaves numberString2 empty,
                // Convert.ToInt32 throws a FormatException, and the outer catch ends the search
                // with nothing marked.
                try
                {
                    string numberString = Regex.Match(numberPartFromModelName, "\\d+").Value;
                    int end = numberPartFromModelName.IndexOf(numberString) + numberString.Length;
                    string numberString2 = Regex.Match(numberPartFromModelName.Substring(end), "\\d+").Value;
                    int num1 = Convert.ToInt32(numberString);
                    int num2 = Convert.ToInt32(numberString2);
                    foreach (DeviceClass deviceClass in discoveredDevices)
                    {
                        try
                        {
                            // A device whose model has no digit word, or whose number cannot be
                            // parsed, throws here. The empty catch skips just that device and the
                            // loop goes on.
                            int currentNumber = Convert.ToInt32(Regex.Match(GetNumberPartFromModelName(deviceClass.ModelName), "\\d+").Value);
                            if ((num1 <= currentNumber && currentNumber <= num2) || (num2 <= currentNumber && currentNumber <= num1))
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage(string.Concat("DefaultPrinterUtil - GetDefaultPrinterSN() - By compare number range, default printer SN: ", deviceClass.SerialNumber), DebugLog.IndentType.None);
                                }
                                deviceClass.IsDefaultPrinter = true;
                                return;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(string.Concat("DefaultPrinterUtil - GetDefaultPrinterSN() - Exception: ", ex.Message), DebugLog.IndentType.None);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first space-delimited word containing any digit, e.g. 'Office M402dn Pro'
        /// gives 'M402dn'. It returns an empty string, never null, for null, empty or digit-free
        /// input. Because it splits only on spaces, 'M402dn-series' stays one word.
        /// </summary>
        private static string GetNumberPartFromModelName(string modelName)
        {
            if (string.IsNullOrEmpty(modelName))
            {
                return string.Empty;
            }
            string[] words = modelName.Split(' ');
            foreach (string word in words)
            {
                if (word.ToCharArray().Any(char.IsDigit))
                {
                    return word;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the IPAddress and HostName values of the named port from the standard TCP/IP port
        /// monitor's Ports key, falling back to a second port-monitor key with the same layout.
        /// Returns null for an empty port, for a port found under neither key, or on any exception.
        /// Otherwise the returned object's fields may still be null when the values are absent.
        /// </summary>
        private HardAddressInfo GetDefaultPrinterAddress(string defaultPrinterPort)
        {
            if (string.IsNullOrEmpty(defaultPrinterPort))
            {
                return null;
            }
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Standard TCP/IP Port\\Ports\\" + defaultPrinterPort);
                if (key == null)
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\IXVEVO Standard TCP/IP Port\\Ports\\" + defaultPrinterPort);
                    if (key == null)
                    {
                        return null;
                    }
                }
                HardAddressInfo result = new HardAddressInfo();
                result.IPAddress = (string)key.GetValue("IPAddress");
                result.HostName = (string)key.GetValue("HostName");
                key.Close();
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("DeviceDetectionProxy - GetDefaultPrinterAddressAsync() - IPAddress : " + result.IPAddress, DebugLog.IndentType.None);
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("DeviceDetectionProxy - GetDefaultPrinterAddressAsync() - HostName : " + result.HostName, DebugLog.IndentType.None);
                }
                return result;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("DeviceDetectionProxy - GetDefaultPrinterAddressAsync() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            return null;
        }

        /// <summary>
        /// Queries WMI Win32_Printer for the printer's port name and returns an empty string when
        /// no printer matches.
        /// </summary>
        private string GetDefaultPrinterPort(string defaultPrinterName)
        {
            string port = string.Empty;
            // Backslashes and single quotes are escaped so the name can sit inside the
            // single-quoted WQL literal; a network name such as \\server\queue has each backslash
            // doubled. The leading % makes LIKE match any printer name that ends with the given
            // name.
            string escapedName = (defaultPrinterName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(string.Format("SELECT * from Win32_Printer WHERE Name LIKE '%{0}'", escapedName)))
            {
                using (ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get())
                {
                    try
                    {
                        // If several printers match, the loop keeps the PortName of the last one
                        // enumerated.
                        foreach (ManagementBaseObject managementBaseObject in managementObjectCollection)
                        {
                            port = ((ManagementObject)managementBaseObject)["PortName"].ToString();
                        }
                    }
                    catch (ManagementException ex)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("DefaultPrinterUtil - GetDefaultPrinterPort() - Exception: " + ex.Message, DebugLog.IndentType.None);
                        }
                    }
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("DefaultPrinterUtil - GetDefaultPrinterPort() - port: " + port, DebugLog.IndentType.None);
            }
            return port;
        }

        /// <summary>
        /// Reads the Device value of the current user's Windows key, which holds the printer name
        /// followed by comma-separated driver and port fields. For example, 'Office
        /// Printer,winspool,Ne01:' gives 'Office Printer'. Returns an empty string when the key or
        /// value is missing or reading fails.
        /// </summary>
        private string GetDefaultPrinterName()
        {
            string printerName = string.Empty;
            try
            {
                string deviceValue = string.Empty;
                Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows");
                if (registryKey != null)
                {
                    deviceValue = (string)registryKey.GetValue("Device");
                    registryKey.Close();
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("DefaultPrinterUtil - GetDefaultPrinterName() - Device: " + deviceValue, DebugLog.IndentType.None);
                }
                if (!string.IsNullOrEmpty(deviceValue))
                {
                    int commaIndex = deviceValue.IndexOf(",");
                    // A comma at index 0, or no comma at all, keeps the whole value, so the result
                    // is never empty when the value is non-empty.
                    if (commaIndex > 0)
                    {
                        printerName = deviceValue.Substring(0, commaIndex);
                    }
                    else
                    {
                        printerName = deviceValue;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("DefaultPrinterUtil - GetDefaultPrinterName() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("DefaultPrinterUtil - GetDefaultPrinterName() - default printer name: " + printerName, DebugLog.IndentType.None);
            }
            return printerName;
        }

        /// <summary>
        /// Holds the two values read from a TCP/IP port key; either may be null.
        /// </summary>
        private class HardAddressInfo
        {
            public string IPAddress { get; set; }
            public string HostName { get; set; }
        }
    }
}
