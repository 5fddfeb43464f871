/*
 * Builds the device discovery result, which reports the devices recorded in the registry after a
 * discovery run. The main constructor wraps one DeviceDiscoveryResult holding the run's action id,
 * its elapsed time, the Wi-Fi model names passed in and a product list read from the registry. The
 * second constructor records only an error. GetProductListFromRegistry reads remote devices under
 * the current user, then the local machine root and its device subkeys, and turns each key into a
 * Product through GetDeviceFromRegKey. That method drops removed and inactive devices using
 * DeviceIsRemoved and IsLoggedIn, then reads product fields, a serial number and warranty dates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using IXVEVO.SupportFramework.Common.Utilities;
using SelvoNia.Utils;
using SelvoNia.DeviceDiscovery;

namespace SelvoNia.CCUx
{
    /// <summary>
    /// Top-level result; Id and Name are always those of the device discovery diagnostic, and
    /// either constructor puts exactly one entry in ResultList.
    /// </summary>
    class DeviceDiscoveryResults
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<DeviceDiscoveryResult> ResultList { get; set; }

        /// <summary>
        /// timeElapsed is stored as its decimal string, so 12 becomes "12". ProductsList is null,
        /// not empty, when reading the registry threw.
        /// </summary>
        public DeviceDiscoveryResults(CCUxCommon.DeviceDiscoveryActionID discoveryActionID, int timeElapsed, List<string> wifiDetectedPrinterModelNameList)
        {
            Id = (int)CCUxCommon.DiagnosticID.DeviceDiscovery;
            Name = Enum.GetName(typeof(CCUxCommon.DiagnosticID), CCUxCommon.DiagnosticID.DeviceDiscovery);
            ResultList = new List<DeviceDiscoveryResult>();
            DeviceDiscoveryResult result = new DeviceDiscoveryResult();
            result.Id = (int)discoveryActionID;
            result.Name = Enum.GetName(typeof(CCUxCommon.DeviceDiscoveryActionID), discoveryActionID);
            result.TimeElapsed = timeElapsed.ToString();
            result.WiFiDetectedPrinterModelNameList = wifiDetectedPrinterModelNameList;
            result.ProductsList = GetProductListFromRegistry();
            ResultList.Add(result);
        }

        /// <summary>
        /// Error form: TimeElapsed is "0", ErrorDetail is set, and both lists stay null because the
        /// registry is not read.
        /// </summary>
        public DeviceDiscoveryResults(CCUxCommon.DeviceDiscoveryActionID discoveryActionID, string errorDetail)
        {
            Id = (int)CCUxCommon.DiagnosticID.DeviceDiscovery;
            Name = Enum.GetName(typeof(CCUxCommon.DiagnosticID), CCUxCommon.DiagnosticID.DeviceDiscovery);
            ResultList = new List<DeviceDiscoveryResult>();
            DeviceDiscoveryResult result = new DeviceDiscoveryResult();
            result.Id = (int)discoveryActionID;
            result.Name = Enum.GetName(typeof(CCUxCommon.DeviceDiscoveryActionID), discoveryActionID);
            result.TimeElapsed = "0";
            result.ErrorDetail = errorDetail;
            ResultList.Add(result);
        }

        /// <summary>
        /// Order is remote devices from the current user, then the local IXVEVO machine, then
        /// local devices not already listed. A device under both roots is taken from the remote
        /// entry. Any exception returns null instead of a partial list.
        /// </summary>
        private List<Product> GetProductListFromRegistry()
        {
            List<Product> productList = new List<Product>();
            // Subkey names already turned into products, kept so a local device is not listed
            // again after its remote entry; matching is an exact string comparison.
            var listedURLList = new List<string>();
            try
            {
                // When the remote root is missing, OpenSubKey returns null and the remote pass is
                // skipped without error.
                using (RegistryKey remoteDevicesRoot = Registry.CurrentUser.OpenSubKey(CommonUtils.RemoteDevicesRegPath))
                {
                    if (remoteDevicesRoot != null)
                    {
                        string[] remoteDevices = remoteDevicesRoot.GetSubKeyNames();
                        foreach (string remoteURL in remoteDevices)
                        {
                            using (RegistryKey remoteDeviceKey = remoteDevicesRoot.OpenSubKey(remoteURL))
                            {
                                // A key rejected here is not recorded as listed, so a removed or
                                // inactive remote device can still appear from its local entry.
                                Product device = GetDeviceFromRegKey(remoteDeviceKey, true);
                                if (device != null)
                                {
                                    productList.Add(device);
                                    listedURLList.Add(remoteURL);
                                }
                            }
                        }
                    }
                }

                // The local root is used twice: the root key itself becomes the entry for this
                // machine, and each of its subkeys is a local device. The root entry adds no name
                // to listedURLList.
                using (RegistryKey localDevicesRoot = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath))
                {
                    if (localDevicesRoot != null)
                    {
                        //Add hp local machine
                        Product localHPMachine = GetDeviceFromRegKey(localDevicesRoot, false);
                        if (localHPMachine != null)
                        {
                            productList.Add(localHPMachine);
                        }

                        //Go through Local\Devices
                        string[] localDevices = localDevicesRoot.GetSubKeyNames();
                        foreach (string localURL in localDevices)
                        {
                            // Skips names already listed in the remote pass; subkey names within
                            // one key cannot repeat.
                            if (!listedURLList.Contains(localURL))
                            {
                                using (RegistryKey localDeviceKey = localDevicesRoot.OpenSubKey(localURL))
                                {
                                    Product device = GetDeviceFromRegKey(localDeviceKey, false);
                                    if (device != null)
                                    {
                                        productList.Add(device);
                                        listedURLList.Add(localURL);
                                    }
                                }
                            }
                        }
                    }
                }
                return productList;
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("DeviceDiscoveryResults - GetProductListFromRegistry() - Exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
            // Reached only from the catch. For example, a device whose ProductType is "abc" makes
            // Convert.ToInt32 throw in GetDeviceFromRegKey, and the caller then gets null for
            // every device.
            return null;
        }

        /// <summary>
        /// Returns null for a removed or inactive device, and for the local root on a non-IXVEVO
        /// machine.
        /// </summary>
        private Product GetDeviceFromRegKey(RegistryKey deviceKey, bool isRemote)
        {
            Boolean isHPLocalMachine = false;
            // Last segment of the full key path: a key ending in "\Devices\ABC" gives "ABC", and a
            // key ending in "\Devices" gives "Devices".
            string deviceURL = deviceKey.Name.Substring(deviceKey.Name.LastIndexOf("\\") + 1);

            // A key whose last segment is "Devices", as the local root passed in by
            // GetProductListFromRegistry is taken to be, stands for this machine rather than an
            // attached device.
            if(deviceURL == "Devices")
            {
                if (SysInfo.IsHPMachine)
                {
                    isHPLocalMachine = true;
                }
                else
                {
                    return null;
                }
            }

            // Profile-file check, read once here and used by both the removal test and the
            // management test.
            bool isLoggedIn = IsLoggedIn();
            // Removal is checked before activity, so a removed device is dropped even when its
            // Active value is "True".
            if (DeviceIsRemoved(deviceKey, isRemote, isLoggedIn))
            {
                return null;
            }

            //Check active
            string activeStr = (string)deviceKey.GetValue("Active", string.Empty);
            // A remote entry can be revived by its local counterpart. When the local key of the
            // same name has Active "True" in any case, the remote key's own Active value is
            // overridden. A missing local key, or one without "True", leaves the remote value as
            // it is.
            if (isRemote)
            {
                //If local data shows that the device is now by LC,  RC data should be corrected, in case it is not updated due to no opening the RC application anymore
                RegistryKey localDeviceRoot = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath + deviceURL);
                if (localDeviceRoot != null)
                {
                    string localLCRemovedStr = (string)localDeviceRoot.GetValue("Active", "False");
                    localDeviceRoot.Close();
                    if (string.Compare(localLCRemovedStr, "True", true) == 0)
                    {
                        activeStr = "True";
                    }
                }
            }
            else if (isHPLocalMachine)
            {
                // This machine's own entry always counts as active.
                activeStr = "True";
            }

            // A missing Active value means inactive.
            if (string.IsNullOrEmpty(activeStr))
            {
                activeStr = "False";
            }

            // Only a value equal to "False" is dropped here; further down, Product.Active is true
            // only for "True" compared without case.
            if (string.Compare(activeStr, "False") == 0)
            {
                return null;
            }

            //Check management
            Boolean managed = false;
            //Remote client
            if (isRemote)
            {
                // Remote entries count as managed when NickName is non-empty.
                if(!String.IsNullOrEmpty((string)deviceKey.GetValue("NickName", string.Empty)))
                {
                    managed = true;
                }
            }
            //Local client
            else
            {
                // Local entries read NickProfile when the profile file exists and NickName
                // otherwise. When logged in, the fallback checks for this machine further down are
                // never reached, so its entry is managed only through NickProfile.
                if (isLoggedIn)
                {
                    if(!String.IsNullOrEmpty((string)deviceKey.GetValue("NickProfile", string.Empty)))
                    {
                        managed = true;
                    }
                }
                else if (!String.IsNullOrEmpty((string)deviceKey.GetValue("NickName", string.Empty)))
                {
                    managed = true;
                }
                else if (isHPLocalMachine)
                {
                    //The Nickname value for IXVEVO Local machines gets cleard when log out
                    if(CommonUtils.HPSADesktopIsInstalled())
                    {
                        managed = true;
                    }
                    else if(CommonUtils.InstallWithHPSA9 == true)
                    {
                        managed = true;
                    }
                }
            }

            //Field SimulateSKU uses only on Dev, never see it using on ED or SP
            Product product = new Product();
            // SimulateSKU wins when present; otherwise the inner GetValue supplies ProductNumber,
            // or an empty string when both are missing.
            string pn = (string)deviceKey.GetValue("SimulateSKU", deviceKey.GetValue("ProductNumber", string.Empty));
            product.Pn = CommonUtils.FormatProductNumber(pn);
            product.PName = (string)deviceKey.GetValue("ProductName", string.Empty);
            product.Pl = (string)deviceKey.GetValue("ProductLineCode", string.Empty);
            product.sOid = (string)deviceKey.GetValue("ProductSeriesOid", string.Empty);
            product.pOid = (string)deviceKey.GetValue("ProductNameOid", string.Empty);
            // A missing ProductType counts as 1. Non-numeric text, or a value stored as a
            // non-string registry type, throws here and makes the caller return null for the whole
            // list.
            product.Type = Convert.ToInt32((string)deviceKey.GetValue("ProductType", "1"));
            product.DetectMethod = FormatDetectMethod((string)deviceKey.GetValue("DetectMethod", string.Empty));
            // No default here, so Location is null when the value is missing.
            product.Location = (string)deviceKey.GetValue("Location");
            product.Image = (string)deviceKey.GetValue("LgImgUri", String.Empty);
            product.Managed = managed;
            product.Active = string.Compare(activeStr, "True", true) == 0;

            //Add serial number
            string sn = string.Empty;
            // Serial number fallback: the IXVEVO machine uses SysInfo. Other devices use the
            // key's FullSerialNumber, then for remote devices the local key's value, then the key
            // name itself.
            if (isHPLocalMachine)
            {
                sn = SysInfo.SerialNumber;
            }
            else
            {
                // Example: a remote key without FullSerialNumber, whose local counterpart also
                // lacks one, ends with Sn equal to the key's own name.
                sn = (string)deviceKey.GetValue("FullSerialNumber", string.Empty);
                if (string.IsNullOrEmpty(sn) && isRemote)
                {
                    // This second open of the same local key is separate from the one in the
                    // active check, and it is closed after one read.
                    RegistryKey localDeviceRoot = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath + deviceURL);
                    if (localDeviceRoot != null)
                    {
                        sn = (string)localDeviceRoot.GetValue("FullSerialNumber", string.Empty);
                        localDeviceRoot.Close();
                    }
                }

                if (string.IsNullOrEmpty(sn))
                {
                    sn = deviceURL;
                }
            }
            product.Sn = sn;

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("DeviceDiscoveryResults - GetDeviceFromRegKey() - " + deviceKey.Name + "\\LgImgUri = " + product.Image, DebugLog.IndentType.None);
            }

            if (isHPLocalMachine)
            {
                // Only the local IXVEVO machine carries a SysId.
                product.SysId = SysInfo.SysID;
            }

            //Warranty
            WarrantyUtil warrantyUtil = new WarrantyUtil(isHPLocalMachine ? string.Empty : deviceURL);
            // WarrantyUtil is given an empty string for this machine and the key name for any
            // other device.
            product.WSD = warrantyUtil.WSD;
            product.WED = warrantyUtil.WED;
            product.CED = warrantyUtil.CED;

            return product;
        }

        //SSW profile will be created only after log in
        private static bool IsLoggedIn()
        {
            // The test is only whether the profile file exists; its content is not read. Which
            // path under LocalApplicationData is checked depends on the install flag in
            // CommonUtils.
            string profilePath = string.Empty;
            if (CommonUtils.InstallWithHPSA9)
            {
                profilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\AD2F1837.HPSupportAssistant_v10z8vjag6ke6\LocalCache\Profile\Profile.json";
            }
            else
            {
                profilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\MellaDor\IXVEVO Support Framework\Profile\Profile.json";
            }
            return File.Exists(profilePath);
        }

        /// <summary>
        /// Remote keys are removed only through IsRemoved. Local keys use IsRemovedProfile and
        /// NickProfile when logged in, and IsRemoved and NickName otherwise. A local key also
        /// counts as removed when its Active is "False" in any case and its nickname is empty.
        /// </summary>
        private static bool DeviceIsRemoved(RegistryKey deviceKey, bool isRemote, bool isLoggedIn)
        {
            if (isRemote)
            {
                string isRemovedRC = (string)deviceKey.GetValue("IsRemoved", string.Empty);
                if (string.Compare(isRemovedRC, "True", true) == 0)
                {
                    return true;
                }
            }
            else
            {
                string nickName = string.Empty;
                string isRemovedLocal = string.Empty;
                if (isLoggedIn)
                {
                    isRemovedLocal = (string)deviceKey.GetValue("IsRemovedProfile", string.Empty);
                    nickName = (string)deviceKey.GetValue("NickProfile", string.Empty);
                }
                else
                {
                    isRemovedLocal = (string)deviceKey.GetValue("IsRemoved", string.Empty);
                    nickName = (string)deviceKey.GetValue("NickName", string.Empty);
                }

                if (string.Compare(isRemovedLocal, "True", true) == 0)
                {
                    return true;
                }

                // For this machine's root key this test matters: the caller forces the root
                // active, but Active "False" with an empty nickname still removes it here.
                if (string.Compare((string)deviceKey.GetValue("Active", string.Empty), "False", true) == 0 && string.IsNullOrEmpty(nickName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps the stored method onto three labels. Any value containing "USB" in any case gives
        /// "USB", exactly "INP" in any case gives "INP", and any other non-empty value, such as
        /// "WiFi", gives "LAN".
        /// </summary>
        private string FormatDetectMethod(string detectMethod)
        {
            if (String.IsNullOrEmpty(detectMethod))
            {
                return String.Empty;
            }
            else if (detectMethod.ToUpper().Contains("USB"))
            {
                return "USB";
            }
            else if (detectMethod.ToUpper() == "INP")
            {
                return "INP";
            }
            else
            {
                return "LAN";
            }
        }
    }

    /// <summary>
    /// Outcome of one discovery run; the success constructor fills the two lists and the error
    /// constructor fills ErrorDetail.
    /// </summary>
    class DeviceDiscoveryResult
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string TimeElapsed { get; set; }
        public string ErrorDetail { get; set; }
        public List<string> WiFiDetectedPrinterModelNameList { get; set; }
        public List<Product> ProductsList { get; set; }
    }

    /// <summary>
    /// One listed device. Its values are strings read from the registry, SysInfo or WarrantyUtil,
    /// and Type is 1 when the registry has no ProductType.
    /// </summary>
    class Product
    {
        public string Pn { get; set; }
        public string Sn { get; set; }
        public string Pl { get; set; }
        public string PName { get; set; }
        public string sOid { get; set; }
        public string pOid { get; set; }
        public string SysId { get; set; }
        public string Image { get; set; }
        public Boolean Managed { get; set; }
        public int Type { get; set; }
        public Boolean Active { get; set; }
        public string DetectMethod { get; set; }
        public string WSD { get; set; }
        public string WED { get; set; }
        public string CED { get; set; }
        public string Location { get; set; }
    }
}
