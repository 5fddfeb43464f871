namespace SelvoNia.Utils
{
    using System;
    using IXVEVO.SupportFramework.Common.Utilities;
    using Microsoft.Win32;

    /// <summary>
    /// A device's warranty dates (WSD, WED, CED) from the warranty registry key; the host PC has
    /// an empty serial number. Each is empty when absent.
    /// </summary>
    class WarrantyUtil
    {
        public string WSD { get; private set; }
        public string WED { get; private set; }
        public string CED { get; private set; }

        public WarrantyUtil(string serialNumber)
        {
            WSD = string.Empty;
            WED = string.Empty;
            CED = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CommonUtils.WarrantyRegPath + serialNumber))
                {
                    if (key != null)
                    {
                        WSD = key.GetValue("WSD", string.Empty).ToString();
                        WED = key.GetValue("WED", string.Empty).ToString();
                        CED = key.GetValue("CED", string.Empty).ToString();
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("WarrantyUtil - WarrantyUtil() - Exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
        }
    }
}
