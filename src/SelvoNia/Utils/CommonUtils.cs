/*
 * Detects 64-bit Windows, decides which of two vendor registry subtrees the installed support
 * software uses, and builds registry key paths, a data folder and the Program Files folder from
 * those answers. Each result is cached in a static field on first read. InstallWithHPSA9 is the
 * switch: LocalDevicesRegPath, RemoteDevicesRegPath, DevicesFilePath and WarrantyRegPath each read
 * it once and keep the path they built. Assigning InstallWithHPSA9 after one of those paths has
 * been read does not change that path. The remaining methods trim, clean and validate product and
 * serial numbers against fixed length and character rules.
 */
namespace SelvoNia.Utils
{
    using System;
    using System.Linq;
    using System.Xml.XPath;
    using System.Text.RegularExpressions;
    using System.Management;
    using System.IO;
    using System.Resources;
    using System.Runtime.InteropServices;
    using IXVEVO.SupportFramework.Common.Utilities;
    using Microsoft.Win32;

    class CommonUtils
    {
        /// <summary>
        /// Null means not yet determined; the InstallWithHPSA9 getter fills it on first read, and
        /// the setter can override it at any time.
        /// </summary>
        static bool? _installWithHPSA9 = null;
        /// <summary>
        /// Path caches filled lazily by the matching properties below; a null or empty value means
        /// the path has not been built yet.
        /// </summary>
        static string _localDevicesRegPath;
        static string _remoteDevicesRegPath;
        static string _devicesFilePath;
        static string _warrantyRegPath;
        static string _programFilesPath;

        /// <summary>
        /// Treats the system as 64-bit when the SysWOW64 folder on the system drive holds
        /// notepad.exe; for a system directory of C:\Windows\system32 the checked file is
        /// C:\windows\syswow64\notepad.exe. An empty system directory gives false without touching
        /// the disk.
        /// </summary>
        public static bool Is64BitSystem()
        {
            return !string.IsNullOrEmpty(Environment.SystemDirectory) && File.Exists(System.IO.Path.GetPathRoot(Environment.SystemDirectory) + @"windows\syswow64\notepad.exe");
        }

        public static bool Is64BitProcess
        {
            get
            {
                // Pointers are 8 bytes only in a 64-bit process, so this reports the process and
                // not the system; a 32-bit process on 64-bit Windows gives false here while
                // Is64BitSystem gives true.
                return IntPtr.Size == 8;
            }
        }

        /// <summary>
        /// Returns the segment spliced right after Software\ in the local-machine key paths below,
        /// so on a 64-bit system Software\Wow6432Node\... is opened; the choice follows
        /// Is64BitSystem, not the bitness of the running process.
        /// </summary>
        public static string Set64BitPath()
        {
            if (Is64BitSystem())
            {
                return "Wow6432Node\\";
            }
            else
            {
                return string.Empty;
            }
        }

        internal static bool InstallWithHPSA9
        {
            get
            {
                if (_installWithHPSA9 != null)
                {
                    return (bool)_installWithHPSA9;
                }
                else
                {
                    // The cache is set to false before the registry is read, so a missing key or
                    // an empty Version leaves false for every later read; an exception from
                    // parsing a malformed Version still reaches this first caller, but later reads
                    // get the cached false.
                    _installWithHPSA9 = false;
                    RegistryKey hpsaKey = Registry.LocalMachine.OpenSubKey(@"Software\" + Set64BitPath() + @"IXVEVO\HPActiveSupport");
                    if (hpsaKey != null)
                    {
                        // The default empty string is returned when the value is absent; the cast
                        // expects a string-typed registry value.
                        string hpsaVersion = (string)hpsaKey.GetValue("Version", "");
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("CommonUtils - InstallWithHPSA9 - " + hpsaKey.Name + "\\Version = " + hpsaVersion);
                        }
                        hpsaKey.Close();

                        if (!string.IsNullOrEmpty(hpsaVersion))
                        {
                            Version verHpsa = new Version(hpsaVersion);
                            Version ver9 = new Version("9.0.0.0");
                            if (verHpsa.CompareTo(ver9) >= 0)
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("CommonUtils - InstallWithHPSA9 - SelvoNia is installed with HPSA9");
                                }

                                _installWithHPSA9 = true;
                            }

                        }
                    }

                    return (bool)_installWithHPSA9;
                }
            }
            // Replaces the cached answer; it affects later reads of this property and of any path
            // property not yet built.
            set
            {
                _installWithHPSA9 = value;
            }
        }

        /// <summary>
        /// Checks the other vendor subtree, independent of InstallWithHPSA9, and returns true only
        /// when the key exists, its Path value names a folder containing the executable checked
        /// below, and its Version value is not empty.
        /// </summary>
        internal static bool HPSADesktopIsInstalled()
        {
            RegistryKey hpsaKey = Registry.LocalMachine.OpenSubKey(@"Software\" + Set64BitPath() + @"MellaDor\HPActiveSupport");
            if (null == hpsaKey)
            {
                return false;
            }

            // Both values are read before Close, because the key handle cannot be used once it is
            // closed.
            string hpsaVersion = (string)hpsaKey.GetValue(@"Version", string.Empty);
            string hpsaPath = (string)hpsaKey.GetValue(@"Path", string.Empty);
            hpsaKey.Close();
            if (!string.IsNullOrEmpty(hpsaPath))
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(hpsaPath, "HPSF.exe")))
                {
                    if (!string.IsNullOrEmpty(hpsaVersion))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        internal static string LocalDevicesRegPath
        {
            get
            {
                // Built once: the subtree is chosen by InstallWithHPSA9 at first read, and the
                // trailing backslash lets callers append a device subkey name directly.
                if (string.IsNullOrEmpty(_localDevicesRegPath))
                {
                   if (CommonUtils.InstallWithHPSA9)
                   {
                       _localDevicesRegPath = @"Software\" + Set64BitPath() + @"IXVEVO\HPActiveSupport\Devices\";
                   }
                   else
                   {
                       _localDevicesRegPath = @"Software\" + Set64BitPath() + @"MellaDor\HPActiveSupport\Devices\";
                   }
                }
                return _localDevicesRegPath;
            }
        }

        internal static string RemoteDevicesRegPath
        {
            get
            {
                // Unlike the local path, no Wow6432Node segment is inserted here, whatever the
                // system bitness.
                if (string.IsNullOrEmpty(_remoteDevicesRegPath))
                {
                    if (CommonUtils.InstallWithHPSA9)
                    {
                        _remoteDevicesRegPath = @"Software\IXVEVO\HPSF\Devices\";
                    }
                    else
                    {
                        _remoteDevicesRegPath = @"Software\MellaDor\HPSF\Devices\";
                    }
                }

                return _remoteDevicesRegPath;
            }
        }

        internal static string DevicesFilePath
        {
            get
            {
                // Lives under the machine-wide application data folder and ends with a backslash
                // so file names can be appended directly.
                if (string.IsNullOrEmpty(_devicesFilePath))
                {
                    if (CommonUtils.InstallWithHPSA9)
                    {
                        _devicesFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\IXVEVO\IXVEVO Support Framework\Devices\";
                    }
                    else
                    {
                        _devicesFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\IXVEVO Support Framework\Devices\";
                    }
                }

                return _devicesFilePath;
            }
        }

        internal static string WarrantyRegPath
        {
            get
            {
                // Same lazy pattern as LocalDevicesRegPath, including the Wow6432Node segment on
                // 64-bit systems.
                if (string.IsNullOrEmpty(_warrantyRegPath))
                {
                    if (CommonUtils.InstallWithHPSA9)
                    {
                        _warrantyRegPath = @"Software\" + Set64BitPath() + @"IXVEVO\HPActiveSupport\HPSF\Warranty\";
                    }
                    else
                    {
                        _warrantyRegPath = @"Software\" + Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF\Warranty\";
                    }
                }
                return _warrantyRegPath;
            }
        }

        internal static string ProgramFilesPath
        {
            get
            {
                // Computed once; later reads return the stored folder.
                if (!string.IsNullOrEmpty(_programFilesPath))
                {
                    return _programFilesPath;
                }

                string rootProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string progFilesPath;

                if (Is64BitSystem())
                {
                    // A 32-bit process on 64-bit Windows already gets the (x86) folder from
                    // GetFolderPath, so it is kept unchanged.
                    if (rootProgramFiles.EndsWith("(x86)"))
                    {
                        progFilesPath = rootProgramFiles;
                    }
                    else
                    {
                        // Reached for a folder without (x86): a 64-bit process turns C:\Program
                        // Files into C:\Program Files (x86); a 32-bit process keeps the folder
                        // unchanged.
                        progFilesPath = string.Format("{0}{1}", rootProgramFiles, (Is64BitProcess ? " (x86)" : String.Empty));
                    }
                }
                else
                {
                    progFilesPath = rootProgramFiles;
                }

                _programFilesPath = progFilesPath;
                return _programFilesPath;
            }
        }

        /// <summary>
        /// Fixed assembly and type names returned as plain strings; nothing here loads them.
        /// </summary>
        internal static string ServiceManagerDll
        {
            get
            {
                return @"IXVEVO.SupportFramework.ServiceManager";
            }
        }

        internal static string ServiceInterfaceClass
        {
            get
            {
                return @"IXVEVO.SupportFramework.ServiceManager.Interfaces.ServiceInterface";
            }
        }

        /// <summary>
        /// Returns string.Empty for null or empty input and keeps at most the first 15 characters.
        /// Every character that is not a letter, digit, underscore, # or space becomes an
        /// underscore, so AB-12/3#XYZ becomes AB_12_3#XYZ. IsLetterOrDigit also accepts non-ASCII
        /// letters.
        /// </summary>
        public static string FormatProductNumber(string productNumber)
        {
            if (string.IsNullOrEmpty(productNumber))
                return string.Empty;

            char[] ps;
            if (productNumber.Length > 15)
            {
                ps = (productNumber.Substring(0, 15)).ToCharArray();
            }
            else
            {
                ps = productNumber.ToCharArray();
            }

            for (int i = 0; i < ps.Length; i++)
            {
                if (!char.IsLetterOrDigit(ps[i]) && ps[i] != '_' && ps[i] != '#' && ps[i] != ' ')
                    ps[i] = '_';
            }

            return new String(ps);
        }

        /// <summary>
        /// Null and empty input are returned unchanged, so null stays null; longer values are cut
        /// to their first 10 characters, for example ABCDEFGHIJKL gives ABCDEFGHIJ.
        /// </summary>
        public static string FormatSerialNumber(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
                return serialNumber;

            if (serialNumber.Length > 10)
            {
                return serialNumber.Substring(0, 10);
            }
            return serialNumber;
        }

        internal static bool IsSNValid(string serialNumber)
        {
            bool isSNValid = false;
            try
            {
                // The whole string must be 10 to 14 ASCII letters, digits, whitespace or commas;
                // 5CG1234XYZ (10 characters) matches, 5CG12 does not.
                Regex reg = new Regex(@"^[a-zA-Z0-9\s,]{10,14}$");
                // When IsSamsungIntegration is true, the upper length bound rises to 15.
                if (IsSamsungIntegration())
                {
                    reg = new Regex(@"^[a-zA-Z0-9\s,]{10,15}$");
                }
                isSNValid = reg.IsMatch(serialNumber);
            }
            catch
            {
                // A null serial makes IsMatch throw, which lands here and is reported as invalid.
                isSNValid = false;
            }

            return isSNValid;
        }

        internal static bool IsPNValid(string productNumber)
        {
            bool isPNValid = false;
            try
            {
                // With a #, the part before the first # must be 5 to 8 letters, digits or
                // whitespace and the whole string 9 to 12 characters: ABC12A#ABA (prefix 6, total
                // 10) passes, and AB#1234567 fails on its 2-character prefix.
                if (productNumber.Contains("#"))
                {
                    int tmpPos = productNumber.IndexOf("#");
                    string tmpPN = productNumber.Substring(0, tmpPos);

                    Regex reg = new Regex(@"^[a-zA-Z0-9\s]{5,8}$"); // the length of product number 5~8
                    isPNValid = reg.IsMatch(tmpPN);

                    if (isPNValid && (productNumber.Length < 9 || productNumber.Length > 12))
                    {
                        isPNValid = false;
                    }
                }
                else if (productNumber.Contains("-") && IsSamsungIntegration())
                {
                    // Reached only when IsSamsungIntegration is true and the value has a dash but
                    // no #.
                    if (productNumber.Length < 10 || productNumber.Length > 16) // the length of product number 10~16
                    {
                        isPNValid = false;
                    }
                    else
                    {
                        // allow - / alphabet number
                        Regex reg = new Regex(@"^[a-zA-Z0-9/-]+$");
                        isPNValid = reg.IsMatch(productNumber);
                    }
                }
                else
                {
                    // Numbers without #, and dashed numbers when the branch above is not taken,
                    // must be 5 to 8 characters; a dash itself fails this pattern.
                    Regex reg = new Regex(@"^[a-zA-Z0-9\s]{5,8}$"); // the length of product number 5~8
                    isPNValid = reg.IsMatch(productNumber);
                }

            }
            catch
            {
                // A null product number throws on Contains and is reported as invalid; the debug
                // message below still prints.
                isPNValid = false;
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("CommonUtils - IsPNValid() - Is product number " + productNumber + " valid? " + isPNValid.ToString());
            }

            return isPNValid;
        }

        /// <summary>
        /// Returns a fixed false, which keeps the narrower serial range and sends dashed product
        /// numbers to the plain pattern.
        /// </summary>
        internal static bool IsSamsungIntegration()
        {
            return false;
        }

    }
}
