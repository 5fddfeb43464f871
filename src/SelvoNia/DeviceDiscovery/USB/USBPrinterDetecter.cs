/*
 * Scans the USB enumeration key under HKEY_LOCAL_MACHINE two levels deep: one key per
 * vendor/product, then one key per device instance. It keeps each instance whose Service value is
 * usbprint, compared without case, as a DeviceClass. Detect rebuilds the list on every call, and
 * GetUSBPrinters returns that same list object, so Detect must run first; before it, the getter
 * returns null. Any exception ends the scan early, keeps the printers found so far, and is only
 * written to the debug log.
 */
using System;
using System.Collections.Generic;
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using SelvoNia.Utils;

namespace SelvoNia.DeviceDiscovery.USB
{
    /// <summary>
    /// Finds the USB printers connected now in Windows' device registry:
    /// Enum\USB\VID_xxxx&amp;PID_yyyy\&lt;serial number&gt; with the usbprint service.
    /// </summary>
    class USBPrinterDetecter
    {
        private const string USBEnumPath = @"SYSTEM\CurrentControlSet\Enum\USB";
        private List<DeviceClass> _usbPrinters;

        public void Detect()
        {
            // A new list is made on each call, so a list handed out earlier by GetUSBPrinters is
            // not changed by a later scan.
            _usbPrinters = new List<DeviceClass>();
            try
            {
                using (RegistryKey usbKey = Registry.LocalMachine.OpenSubKey(USBEnumPath))
                {
                    if (usbKey == null)
                    {
                        return;
                    }
                    foreach (string vidPid in usbKey.GetSubKeyNames())
                    {
                        using (RegistryKey vidPidKey = usbKey.OpenSubKey(vidPid))
                        {
                            foreach (string instance in vidPidKey.GetSubKeyNames())
                            {
                                using (RegistryKey instanceKey = vidPidKey.OpenSubKey(instance))
                                {
                                    // When Service is absent, GetValue returns the empty-string
                                    // default, which does not match. A value of another registry
                                    // type makes the cast throw, and the catch below then ends the
                                    // whole scan.
                                    if (string.Compare((string)instanceKey.GetValue("Service", string.Empty), "usbprint", true) != 0)
                                    {
                                        continue;
                                    }
                                    DeviceClass device = new DeviceClass();
                                    device.VidPid = vidPid;
                                    // The instance key name is used as the serial number: it is
                                    // kept whole here and also passed through
                                    // CommonUtils.FormatSerialNumber for SerialNumber.
                                    device.FullSerialNumber = instance;
                                    device.SerialNumber = CommonUtils.FormatSerialNumber(instance);
                                    // FriendlyName is preferred. Without it, DeviceDesc is used,
                                    // and without that, an empty string.
                                    device.ModelName = (string)instanceKey.GetValue("FriendlyName", instanceKey.GetValue("DeviceDesc", string.Empty));
                                    device.DetectMethod = "USB";
                                    _usbPrinters.Add(device);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("USBPrinterDetecter - Detect() - Exception: " + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        public List<DeviceClass> GetUSBPrinters()
        {
            return _usbPrinters;
        }
    }
}
