/*
 * Finds printers attached by USB and printers found on the network, merges them into one list, and
 * records each one under a local-machine Devices registry key named by its formatted serial
 * number. StartDeviceDetection drives the whole flow. It runs USB detection first, then network
 * discovery on a worker task with a bounded wait. It then builds the combined list, marks every
 * existing device key inactive, flags a default printer, writes device values, and finally asks a
 * web service for product information. The caller and the worker share two result fields and a
 * timed-out flag, all guarded by _discoveryLock. A PIDSRetry value in each device key limits how
 * often that product information is requested.
 */
using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Enums;
using IXVEVO.SupportFramework.Common;
using IXVEVO.SupportFramework.Common.Devices;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportAssistant.Engine.Utils;
using SelvoNia.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SelvoNia.DeviceDiscovery.USB;
using System.Globalization;

namespace SelvoNia.DeviceDiscovery
{
    /// <summary>
    /// Instance state is built up by StartDeviceDetection. Nothing here clears
    /// _allDiscoveredDevices, so each call to StartDeviceDetection appends to what earlier calls on
    /// the same instance added.
    /// </summary>
    internal class DeviceDetection
    {
        /// <summary>
        /// Holds the network discovery results. Only the worker writes it, inside _discoveryLock,
        /// and only when discovery returned a response before the timeout flag was set; otherwise
        /// it stays null.
        /// </summary>
        private List<HPDevice> _discoveredOnlineDevices;
        /// <summary>
        /// Model names taken from the same discovery response and published under the same lock and
        /// conditions as _discoveredOnlineDevices.
        /// </summary>
        private List<string> _wifiDetectedPrinterModelNameList;
        /// <summary>
        /// Holds the combined USB and network devices. It is passed by ref to SetDefaultPrinterSN,
        /// so that call can replace the list object itself, not only change its items.
        /// </summary>
        private List<DeviceClass> _allDiscoveredDevices;
        /// <summary>
        /// A larger value makes StartDeviceDetection block its caller longer before it processes
        /// the USB results and saves to the registry.
        /// </summary>
        private int _discoveryTimeout = 150;
        /// <summary>
        /// The caller takes this lock to set the timeout flag, and the worker takes it to check
        /// that flag and publish its results. Because both happen under the same lock, the two
        /// steps cannot interleave.
        /// </summary>
        private readonly object _discoveryLock = new object();
        /// <summary>
        /// Set only by the caller when the wait expires, and never reset in this class; once set,
        /// later discovery results on this instance are dropped.
        /// </summary>
        private bool _discoveryTimedOut;
        /// <summary>
        /// Detect runs before network discovery starts. GetUSBPrinters is read only after the
        /// network wait has ended.
        /// </summary>
        private USBPrinterDetecter _USBPrinterDetecter = new USBPrinterDetecter();

        public DeviceDetection()
        {
            _allDiscoveredDevices = new List<DeviceClass>();
        }

        /// <summary>
        /// Blocks the calling thread for up to the discovery timeout. On cancellation it returns
        /// early, before any device collection, registry write or product-information call. A
        /// timeout or any other failure still continues, using USB devices plus whatever network
        /// results were published.
        /// </summary>
        public void StartDeviceDetection(CancellationToken cancelToken)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage($"DeviceDetection - StartDeviceDetection() - ENTRY", DebugLog.IndentType.None);
            }

            // USB detection runs synchronously and does not depend on the network task, so a USB
            // failure here is not caught by the try block below.
            _USBPrinterDetecter.Detect();

            try
            {
                // The timeout is _discoveryTimeout seconds converted to milliseconds: 150 * 1000 =
                // 150000 ms, which is 2.5 minutes. When the wait times out, the task keeps running
                // in the background, and _discoveryTimedOut makes it drop its late results.
                bool result = Task.Run(() => { DiscoverOnlinePrinters(); }, cancelToken).Wait(_discoveryTimeout * 1000, cancelToken);

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - StartDeviceDetection() - Is device discovery completed within 2.5 min: {result}", DebugLog.IndentType.None);
                }

                if (result) // task completed
                {
                    // The scan date is recorded only when network discovery finished in time.
                    // After a timeout or a failure, the DevicesScanned value from an earlier run
                    // stays in place.
                    SetDevicesScanned();
                }
                else // task timed out
                {
                    // Setting the flag under the lock stops a worker that finishes later from
                    // writing its results into the fields that are read below.
                    lock (_discoveryLock)
                    {
                        _discoveryTimedOut = true;
                    }
                    SelvoNia.Utils.IISReport.SetStatus(SelvoNia.Utils.IISReport.OverallStatus.DeviceDiscovery_Timeout);
                }
            }
            catch (OperationCanceledException)
            {
                // The canceled status is set only when neither CCUxUtil.Timeout nor
                // CCUxUtil.ReceivedQuit is set; otherwise cancellation is returned silently apart
                // from the debug log.
                if (!SelvoNia.CCUx.CCUxUtil.Timeout && !SelvoNia.CCUx.CCUxUtil.ReceivedQuit)
                {
                    SelvoNia.Utils.IISReport.SetStatus(SelvoNia.Utils.IISReport.OverallStatus.DeviceDiscovery_Canceled);
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - StartDeviceDetection() - OperationCanceledException: Device discovery was canceled. Return.", DebugLog.IndentType.None);
                }
                // Returning here skips SetExistingActiveToFalse and all saving, so existing device
                // keys keep the Active values from the previous run.
                return;
            }
            catch (Exception ex)
            {
                // The failure is reported, but processing continues below with the USB devices and
                // any network results the worker already published.
                SelvoNia.Utils.IISReport.SetStatus(SelvoNia.Utils.IISReport.OverallStatus.DeviceDiscovery_Failed);

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - StartDeviceDetection() - Exception for DiscoverOnlinePrinters task: {ex.Message}", DebugLog.IndentType.None);
                }
            }

            List<string> newDeviceList = new List<string>();

            #region Get devices

            // get USB printers

            List<DeviceClass> usbDeviceList = _USBPrinterDetecter.GetUSBPrinters();

            // USB serial numbers are reformatted in place so that the subkey name used when saving
            // has the same format as network devices, whose serials CreateDeviceClass formats.
            if (usbDeviceList != null && usbDeviceList.Count > 0)
            {
                foreach (DeviceClass device in usbDeviceList)
                {
                    // make sure all SN will have the same format
                    device.SerialNumber = CommonUtils.FormatSerialNumber(device.SerialNumber);
                    newDeviceList.Add(device.FullSerialNumber);
                }
                _allDiscoveredDevices.AddRange(usbDeviceList);
            }

            // get other printers from discovery
            if (_discoveredOnlineDevices != null && _discoveredOnlineDevices.Count > 0)
            {
                foreach (HPDevice device in _discoveredOnlineDevices)
                {
                    // Network devices with a null or empty serial number are left out, because the
                    // formatted serial number becomes the device's registry subkey name.
                    if (!string.IsNullOrEmpty(device.SerialNumber))
                    {
                        _allDiscoveredDevices.Add(CreateDeviceClass(device));
                        newDeviceList.Add(device.SerialNumber);
                    }
                }
            }

            #endregion Get devices

            // update existing devices
            SetExistingActiveToFalse();

            // Every existing device key has just been set to Active False. Saving sets Active back
            // to True for each device found in this run that has a valid serial, so devices not
            // seen this time stay False.
            if (_allDiscoveredDevices != null && _allDiscoveredDevices.Count > 0)
            {
                // Runs before saving so that any IsDefaultPrinter flag it sets on the list is
                // written by SaveDiscoveryValuesToRegistry.
                new DefaultPrinterUtil().SetDefaultPrinterSN(ref _allDiscoveredDevices);

                SaveDiscoveryValuesToRegistry();
            }
            else
            {
                // With no devices at all, every existing key stays marked inactive and no device
                // values are written.
                SelvoNia.Utils.IISReport.SetStatus(SelvoNia.Utils.IISReport.OverallStatus.DeviceDiscovery_NoPrinterDetected);
            }

            // Runs even when no printer was found, because the host PC itself can still be added
            // to the product-information request.
            GetAndSavePIDValuesToRegistry();
        }

        /// <summary>
        /// Returns the field itself, so the result is null when discovery failed, timed out,
        /// returned no response or has not run yet, and callers share the same list instance.
        /// </summary>
        public List<string> GetWiFiDetectedPrinterModelNameList()
        {
            return _wifiDetectedPrinterModelNameList;
        }

        /// <summary>
        /// This runs on a worker thread. It publishes its results only through the two fields,
        /// which stay null when the call returns null or throws, or ends after the timeout.
        /// </summary>
        private void DiscoverOnlinePrinters()
        {
            try
            {
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                PrintScanDoctor printScanDoctor = new PrintScanDoctor();
                // This blocking call is the work that the caller's Wait bounds; after a timeout it
                // keeps running on the worker thread until it returns.
                PsdrDeviceDetectionResponse result = printScanDoctor.DiscoverOnlinePrinters();

                // The check of the flag and the publishing happen inside the same lock the caller
                // uses to set the flag, so results are published only if the timeout has not yet
                // been recorded.
                lock (_discoveryLock)
                {
                    if (result != null && !_discoveryTimedOut)
                    {
                        _discoveredOnlineDevices = result.DetectedDeviceList;
                        _wifiDetectedPrinterModelNameList = result.PrinterModelNameList;
                    }
                }

                stopWatch.Stop();
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - DiscoverOnlinePrinters() - Time span for device discovery: {stopWatch.Elapsed}", DebugLog.IndentType.None);
                }

                if (DebugLog.IsDebug)
                {
                    // Reads the fields rather than the local response, so after a timeout this
                    // logs that no devices were detected even when the late response contained
                    // devices.
                    if (_discoveredOnlineDevices != null && _discoveredOnlineDevices.Count > 0)
                    {
                        foreach (HPDevice hpDevice in _discoveredOnlineDevices)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine("DeviceDetection - DiscoverOnlinePrinters() ------------------------- device detail -----------------------");
                            sb.AppendLine($"DeviceDetection - DiscoverOnlinePrinters() device.HostName:      {hpDevice.HostName}");
                            sb.AppendLine($"DeviceDetection - DiscoverOnlinePrinters() device.IpAddress:     {hpDevice.IpAddress}");
                            sb.AppendLine($"DeviceDetection - DiscoverOnlinePrinters() device.Ipv4Address:   {hpDevice.Ipv4Address}");
                            sb.AppendLine($"DeviceDetection - DiscoverOnlinePrinters() device.Ipv6Address:   {hpDevice.Ipv6Address}");
                            sb.AppendLine($"DeviceDetection - DiscoverOnlinePrinters() device.ModelName:     {hpDevice.ModelName}");
                            sb.AppendLine($"DeviceDetection - DiscoverOnlinePrinters() device.ProductId:     {hpDevice.ProductId}");
                            sb.AppendLine($"DeviceDetection - DiscoverOnlinePrinters() device.SerialNumber:  {hpDevice.SerialNumber}");
                            sb.AppendLine($"DeviceDetection - DiscoverOnlinePrinters() device.ProductNumber: {hpDevice.ProductNumber}");
                            sb.AppendLine($"DeviceDetection - DiscoverOnlinePrinters() device.UUId:          {hpDevice.UUId}");
                            sb.AppendLine($"DeviceDetection - DiscoverOnlinePrinters() device.VendorId:      {hpDevice.VendorId}");
                            sb.AppendLine($"DeviceDetection - DiscoverOnlinePrinters() device.Connection:    {hpDevice.Connection}");
                            sb.AppendLine($"DeviceDetection - DiscoverOnlinePrinters() ------------------------- end -----------------------");
                            DebugLog.LogDebugMessage(sb.ToString(), DebugLog.IndentType.None);
                        }
                    }
                    else
                    {
                        DebugLog.LogDebugMessage("DeviceDetection - DiscoverOnlinePrinters() - No devices are detected.", DebugLog.IndentType.None);
                    }

                    if (_wifiDetectedPrinterModelNameList != null)
                    {
                        foreach (string modelName in _wifiDetectedPrinterModelNameList)
                        {
                            DebugLog.LogDebugMessage($"DeviceDetection - DiscoverOnlinePrinters() - Wi-Fi detected printer model name: {modelName}", DebugLog.IndentType.None);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Because this runs on the worker thread, after a timeout it can set the failure
                // status while the caller has already moved on.
                SelvoNia.Utils.IISReport.SetStatus(SelvoNia.Utils.IISReport.OverallStatus.DeviceDiscovery_Failed);

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - DiscoverOnlinePrinters() - Exception: {e.Message}", DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Stores the current local date as an eight-digit year-month-day string using invariant
        /// culture digits. It opens the Devices key with write access or creates it, and logs and
        /// swallows any failure.
        /// </summary>
        private void SetDevicesScanned()
        {
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - SetDevicesScanned() - Set DevicesScanned to current date", DebugLog.IndentType.None);
                }

                // open key
                RegistryKey hkLM = Registry.LocalMachine;
                // Passing true to OpenSubKey requests write access; CreateSubKey is the fallback
                // when the key does not exist yet.
                RegistryKey hkSubKey = hkLM.OpenSubKey(CommonUtils.LocalDevicesRegPath, true);
                if (hkSubKey == null)
                {
                    hkSubKey = hkLM.CreateSubKey(CommonUtils.LocalDevicesRegPath);
                    if (hkSubKey == null)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage($"DeviceDetection - SetDevicesScanned() - Can't create Devices registry key. Return.", DebugLog.IndentType.None);
                        }
                        return;
                    }
                }

                hkSubKey.SetValue("DevicesScanned", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                hkSubKey.Close();
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - SetDevicesScanned() - Exception: {e.Message}", DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Converts a discovery result into the common device type. SerialNumber holds the
        /// formatted value used as the registry subkey name, while FullSerialNumber keeps the raw
        /// value from discovery.
        /// </summary>
        private DeviceClass CreateDeviceClass(HPDevice hpDevice)
        {
            DeviceClass device = new DeviceClass();
            device.SerialNumber = CommonUtils.FormatSerialNumber(hpDevice.SerialNumber);
            device.FullSerialNumber = hpDevice.SerialNumber;
            device.ModelNumber = hpDevice.ProductNumber;
            device.ModelName = hpDevice.ModelName;
            device.HostName = hpDevice.HostName;
            device.DeviceUUID = hpDevice.UUId;
            // Prefers an IPv4 address and falls back to the raw address (see GetIPV4Address).
            device.IpAddress = GetIPV4Address(hpDevice);
            // Any connection value other than Network is labelled "USB" here.
            device.DetectMethod = hpDevice.Connection == DeviceConnection.Network ? "WSD" : "USB";

            return device;
        }

        /// <summary>
        /// Writes one subkey per device under the Devices key. Each device has its own try block,
        /// so an exception for one device is logged and the loop moves on to the next device.
        /// </summary>
        internal void SaveDiscoveryValuesToRegistry()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage($"DeviceDetection - SaveDiscoveryValuesToRegistry() - ENTRY", DebugLog.IndentType.None);
            }

            // open key
            RegistryKey hkLM = Registry.LocalMachine;
            RegistryKey hkSubKey = hkLM.OpenSubKey(CommonUtils.LocalDevicesRegPath, true);
            if (hkSubKey == null)
            {
                hkSubKey = hkLM.CreateSubKey(CommonUtils.LocalDevicesRegPath);
                if (hkSubKey == null)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage($"DeviceDetection - SaveDiscoveryValuesToRegistry() - Can't create Devices registry key. Return.", DebugLog.IndentType.None);
                    }
                    return;
                }
            }

            foreach (DeviceClass device in _allDiscoveredDevices)
            {
                try
                {
                    // if SN is invalid, don't save to registry
                    if (!CommonUtils.IsSNValid(device.FullSerialNumber))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage($"DeviceDetection - SaveDiscoveryValuesToRegistry() - SN : {device.FullSerialNumber} is invalid. Don't save device to registry.", DebugLog.IndentType.None);
                        }
                        continue;
                    }

                    // open sub key
                    RegistryKey hkDevice = hkSubKey.OpenSubKey(device.SerialNumber, true);
                    if (hkDevice == null)
                    {
                        hkDevice = hkSubKey.CreateSubKey(device.SerialNumber);
                    }

                    hkDevice.SetValue("Active", "True");
                    hkDevice.SetValue("ProductNumber", device.ModelNumber == null ? "" : device.ModelNumber);
                    hkDevice.SetValue("ProductName", device.ModelName == null ? "" : device.ModelName);
                    hkDevice.SetValue("FullSerialNumber", device.FullSerialNumber == null ? "" : device.FullSerialNumber);
                    hkDevice.SetValue("DetectMethod", device.DetectMethod == null ? "" : device.DetectMethod);
                    // Location is written only when it is missing or empty, so a Location stored
                    // by an earlier run is kept even if the device's IP address has since changed.
                    if (string.IsNullOrEmpty((string)hkDevice.GetValue("Location", "")))
                    {
                        hkDevice.SetValue("Location", device.IpAddress == null ? "" : device.IpAddress);
                    }
                    // Always writes an explicit True or False, so a device that is no longer the
                    // default has its old True replaced.
                    if (device.IsDefaultPrinter)
                    {
                        hkDevice.SetValue("IsDefaultPrinter", "True");
                    }
                    else
                    {
                        hkDevice.SetValue("IsDefaultPrinter", "False");
                    }

                    // remove these values if the devices becomes visible again
                    hkDevice.DeleteValue("IsRemovedProfile", false);
                    hkDevice.DeleteValue("IsRemoved", false);
                    hkDevice.Close();
                }
                catch (Exception e)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage($"DeviceDetection - SaveDiscoveryValuesToRegistry() - Exception: {e.Message}", DebugLog.IndentType.None);
                    }
                }
            }
            hkSubKey.Close();

        }

        /// <summary>
        /// Builds one GetDeviceListInformation request. It includes the host PC when it is an HP
        /// machine with a valid product number and retries left, plus each discovered device with a
        /// valid product number and retries left. It posts the request and saves each returned
        /// entry under the matching device key. serialNumberListForPID is filled in the same order
        /// as the request's DeviceList, so index i in the response maps back to the right serial.
        /// </summary>
        internal void GetAndSavePIDValuesToRegistry()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage($"DeviceDetection - GetAndSavePIDValuesToRegistry() - ENTRY", DebugLog.IndentType.None);
            }

            List<string> serialNumberListForPID = new List<string>();

            // Create request message
            GetDeviceListInformationRequest pidGetDeviceListInformation = new GetDeviceListInformationRequest();
            pidGetDeviceListInformation.LanguageCode = CommandLineParser.LC;
            pidGetDeviceListInformation.DeviceList = new List<DeviceInformation>();

            if (SysInfo.IsHPMachine && CommonUtils.IsPNValid(SysInfo.ProductNumber) && IfNeedToCallPID(string.Empty))
            {
                // The host PC is listed with an empty serial number. IfNeedToCallPID and
                // SavePIDValueToRegistry both receive that empty value, and SavePIDValueToRegistry
                // checks for it to write host-specific values.
                serialNumberListForPID.Add(string.Empty);

                DeviceInformation pidDeviceInfo = new DeviceInformation();
                pidDeviceInfo.IsSamsung = false;
                pidDeviceInfo.ProductNumber = SysInfo.ProductNumber;
                pidDeviceInfo.ProductName = SysInfo.ProductName;

                pidGetDeviceListInformation.DeviceList.Add(pidDeviceInfo);

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - GetAndSavePIDValuesToRegistry() - Add local host PC to device list for PID call.", DebugLog.IndentType.None);
                }
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - GetAndSavePIDValuesToRegistry() - Don't add local host PC to device list for PID call.", DebugLog.IndentType.None);
                }
            }

            if (_allDiscoveredDevices.Count > 0)
            {
                foreach (DeviceClass device in _allDiscoveredDevices)
                {
                    // Devices with invalid product numbers are added to neither list, which keeps
                    // the request list and the serial list aligned.
                    if (!CommonUtils.IsPNValid(device.ModelNumber))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage($"DeviceDetection - GetAndSavePIDValuesToRegistry() - for device {device.SerialNumber}, PN {device.ModelNumber} is invalid. Don't add it to device list for PID call.", DebugLog.IndentType.None);
                        }
                        continue;
                    }

                    // if PIDS retry is -1 or 3, don't add it to the device list
                    if (IfNeedToCallPID(device.SerialNumber))
                    {
                        DeviceInformation pidDeviceInfo = new DeviceInformation();
                        pidDeviceInfo.IsSamsung = false;
                        pidDeviceInfo.ProductNumber = device.ModelNumber;
                        pidDeviceInfo.ProductName = device.ModelName;

                        pidGetDeviceListInformation.DeviceList.Add(pidDeviceInfo);
                        serialNumberListForPID.Add(device.SerialNumber);
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage($"DeviceDetection - GetAndSavePIDValuesToRegistry() - No need to call PID for device  {device.SerialNumber}. Don't add it to device list for PID call.", DebugLog.IndentType.None);
                        }
                    }
                }
            }

            // With nothing to ask for, no web request is made; for example, a non-HP host with no
            // discovered printers returns here.
            if (pidGetDeviceListInformation.DeviceList.Count == 0)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - GetAndSavePIDValuesToRegistry() - DeviceList doesn't contain any value. No need to call GetDeviceListInformation. Return.", DebugLog.IndentType.None);
                }
                return;
            }

            string getDeviceInfoRequest = SerializeUtil.Serialize(pidGetDeviceListInformation);

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage($"DeviceDetection - GetAndSavePIDValuesToRegistry() - GetDeviceListInformation request: {getDeviceInfoRequest}", DebugLog.IndentType.None);
            }

            // Get response from GetDeviceListInformation
            string getDeviceInfoResponse = SelvoNia.AWS.AWS.WebPost(getDeviceInfoRequest, "GetDeviceListInformation", false, SelvoNia.AWS.AWS.WebHost);

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage($"DeviceDetection - GetAndSavePIDValuesToRegistry() - GetDeviceListInformation response: {getDeviceInfoResponse}", DebugLog.IndentType.None);
            }

            // A null or empty response, or one that fails to deserialize, ends the method without
            // touching any key, so no PIDSRetry value is advanced for that run.
            if (string.IsNullOrEmpty(getDeviceInfoResponse))
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - GetAndSavePIDValuesToRegistry() - GetDeviceListInformation return is null or empty. Return.", DebugLog.IndentType.None);
                }
                return;
            }

            GetDeviceListInformationResponse pidGetDeviceListInformationResponse = JsonHelper.JsonDeserialize<GetDeviceListInformationResponse>(getDeviceInfoResponse);

            if (pidGetDeviceListInformationResponse == null)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - GetAndSavePIDValuesToRegistry() - Failed to Deserialize GetDeviceListInformation response to object. Return.", DebugLog.IndentType.None);
                }
                return;
            }

            // Values are saved only when FaultItemList is present and empty. A null list or any
            // fault item skips saving for every requested device.
            if (pidGetDeviceListInformationResponse.FaultItemList != null && pidGetDeviceListInformationResponse.FaultItemList.Count == 0)
            {
                for (int i = 0; i < serialNumberListForPID.Count; i++)
                {
                    // Pairs the response by position: with the host plus two printers, response
                    // entries 0, 1 and 2 go to the empty serial, then the first and second printer
                    // serials.
                    SavePIDValueToRegistry(serialNumberListForPID[i], pidGetDeviceListInformationResponse.DeviceList[i]);
                }
            }
        }

        /// <summary>
        /// Returns false only when the stored value is exactly -1 or exactly 3. Any other value
        /// allows a call, including 0 for a missing key or value, and values above 3.
        /// </summary>
        private bool IfNeedToCallPID(string serialNumber)
        {
            int PIDSRetry = GetPIDSRetry(serialNumber);
            if (PIDSRetry == -1 || PIDSRetry == 3)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads PIDSRetry as a string from the device subkey. A missing Devices key, missing
        /// device key, missing or empty value, a non-numeric string or a non-string value all
        /// produce 0, the last two through the catch block.
        /// </summary>
        private int GetPIDSRetry(string serialNumber)
        {
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - GetPIDSRetry() - Get PIDSRetry from: {CommonUtils.LocalDevicesRegPath + "\\" + serialNumber}", DebugLog.IndentType.None);
                }

                // open key
                RegistryKey hkLM = Registry.LocalMachine;
                RegistryKey hkSubKey = hkLM.OpenSubKey(CommonUtils.LocalDevicesRegPath);

                if (hkSubKey == null)
                {
                    return 0;
                }

                // The parent key is closed as soon as the child is opened, because only the child
                // is read afterward.
                RegistryKey hkDevice = hkSubKey.OpenSubKey(serialNumber);
                hkSubKey.Close();

                if (hkDevice == null)
                {
                    return 0;
                }

                string PIDSRetry = (string)hkDevice.GetValue("PIDSRetry", string.Empty);
                hkDevice.Close();

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - GetPIDSRetry() - PIDSRetry = {PIDSRetry}", DebugLog.IndentType.None);
                }

                if (string.IsNullOrEmpty(PIDSRetry))
                {
                    return 0;
                }

                return Convert.ToInt32(PIDSRetry);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - GetPIDSRetry() - Exception: {e.Message}", DebugLog.IndentType.None);
                }
            }

            return 0;
        }

        /// <summary>
        /// Copies every readable, non-null string property of the response entry into the device
        /// key, applying the filters and renames below. It then advances or finalizes PIDSRetry and
        /// writes the product type and line group. An entry of null is ignored entirely, which also
        /// leaves PIDSRetry unchanged.
        /// </summary>
        private void SavePIDValueToRegistry(string serialNumber, DeviceInfoProperties pidDeviceInfo)
        {
            if (pidDeviceInfo == null)
            {
                return;
            }

            try
            {
                // open reg key
                RegistryKey hkLM = Registry.LocalMachine;
                RegistryKey hkSubKey = hkLM.OpenSubKey(CommonUtils.LocalDevicesRegPath, true);
                if (hkSubKey == null)
                {
                    hkSubKey = hkLM.CreateSubKey(CommonUtils.LocalDevicesRegPath);
                    if (hkSubKey == null)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage($"DeviceDetection - SavePIDValueToRegistry() - Can't create Devices registry key. Return.", DebugLog.IndentType.None);
                        }
                        return;
                    }
                }

                // create or open the registry key for the device
                RegistryKey hkDevice = hkSubKey.OpenSubKey(serialNumber, true);
                if (hkDevice == null)
                {
                    hkDevice = hkSubKey.CreateSubKey(serialNumber);
                }
                hkSubKey.Close();

                // Get and save PID values

                PropertyInfo[] props = pidDeviceInfo.GetType().GetProperties();

                foreach (PropertyInfo prop in props)
                {
                    // Process only readable and String properties
                    if (prop.CanRead && prop.PropertyType == typeof(string))
                    {
                        object propValue = prop.GetValue(pidDeviceInfo, null);

                        if (propValue == null)
                        {
                            continue;
                        }

                        // DetectMethod from the response is never written, so the value stored
                        // during discovery is kept.
                        if (prop.Name == "DetectMethod")
                        {
                            continue;
                        }

                        // save the links only if they are valid http link
                        if (prop.Name == "FaqLink" || prop.Name == "ImageLink" || prop.Name == "ManualLink" || prop.Name == "SupportLink")
                        {
                            if (!(propValue.ToString().ToLowerInvariant().StartsWith("http://") || propValue.ToString().ToLowerInvariant().StartsWith("https://")))
                            {
                                continue;
                            }
                        }

                        // These two properties are stored under different value names; every other
                        // accepted property is stored under its own property name.
                        if (prop.Name == "SecondarySerialNumber")
                        {
                            hkDevice.SetValue("SamsungSerial", propValue.ToString());
                        }
                        else if (prop.Name == "ImageLink")
                        {
                            hkDevice.SetValue("LgImgUri", propValue.ToString());
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage($"DeviceDetection - SavePIDValueToRegistry() - {hkDevice.Name}\\LgImgUri = {propValue.ToString()}", DebugLog.IndentType.None);
                            }
                        }
                        else
                        {
                            // overwrite PN, product name and PLC of local host
                            if (string.IsNullOrEmpty(serialNumber))
                            {
                                if (prop.Name == "ProductNumber")
                                {
                                    hkDevice.SetValue(prop.Name, SysInfo.ProductNumber);
                                    continue;
                                }
                                if (prop.Name == "ProductName")
                                {
                                    hkDevice.SetValue(prop.Name, SysInfo.ProductName);
                                    continue;
                                }
                                if (prop.Name == "ProductLineCode")
                                {
                                    hkDevice.SetValue(prop.Name, SysInfo.ProductLineCode);
                                    continue;
                                }
                            }

                            hkDevice.SetValue(prop.Name, propValue.ToString());
                        }
                    }
                }

                // check the identified flag to set pidsretry value
                // -1 will indicate we should not check the device again
                // 0 will indicate we should check again
                // increasing xx till 3 times

                if (pidDeviceInfo.Identified ?? false)
                {
                    hkDevice.SetValue("PIDSRetry", "-1");
                }
                else
                {
                    // The stored count is read before the new value is written: 0 becomes 1, and 2
                    // becomes 3. At 3 or above nothing is written, and IfNeedToCallPID then stops
                    // requesting a device whose value is 3.
                    int PIDSRetry = GetPIDSRetry(serialNumber);   
                    if (PIDSRetry < 3)
                    {
                        hkDevice.SetValue("PIDSRetry", (PIDSRetry + 1).ToString());
                    }   
                }

                // The host PC key gets its serial number, its product type and a derived line
                // group; printer keys always get product type "1" and line group "PRN".
                if (string.IsNullOrEmpty(serialNumber))
                {
                    hkDevice.SetValue("SerialNumber", SysInfo.SerialNumber);
                    hkDevice.SetValue("ProductType", SysInfo.ProductType.ToString());
                    hkDevice.SetValue("ProductLineGroup", GetHostPCProductLineGroup(pidDeviceInfo.ProductAudience, SysInfo.ProductType.ToString()));
                }
                else
                {
                    hkDevice.SetValue("ProductType", "1");
                    hkDevice.SetValue("ProductLineGroup", "PRN");
                }

                if (!string.IsNullOrEmpty(pidDeviceInfo.SupportLink))
                {
                    if (pidDeviceInfo.SupportLink.ToLowerInvariant().StartsWith("http://") || pidDeviceInfo.SupportLink.ToLowerInvariant().StartsWith("https://"))
                    {
                        hkDevice.SetValue("SoftwareLink", pidDeviceInfo.SupportLink);
                    }                    
                }
                hkDevice.Close();
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage($"DeviceDetection - SavePIDValueToRegistry() - Exception: {e.Message}", DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Worked example: with an empty audience and product line code "5U", the audience becomes
        /// "cons", and product type "3" then gives "NPC". An audience of "com" with type "5" gives
        /// "BPC". Any audience other than "com" takes the non-"com" branch. Types outside 2 to 5
        /// give an empty string.
        /// </summary>
        private string GetHostPCProductLineGroup(string audience, string productType)
        {
            if (string.IsNullOrEmpty(audience))
            {
                // When the audience is missing, line codes in this list map to "cons" and every
                // other line code maps to "com".
                List<string> consumerPLC = new List<string> { "5U", "5X", "6U", "6X", "7F", "8J", "AN", "FD", "TA", "FF", "TB" };

                if (consumerPLC.Contains(SysInfo.ProductLineCode))
                {
                    audience = "cons";
                }
                else
                {
                    audience = "com";
                }
            }

            if (productType == "2" || productType == "3" || productType == "4") // desktop or notebook or workstation desktop
            {
                if (audience == "com")
                {
                    return "BNB";
                }
                else
                {
                    return "NPC";
                }
            }
            else if (productType == "5") // printer or scanner
            {
                if (audience == "com")
                {
                    return "BPC";
                }
                else
                {
                    return "CPC";
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Sets Active to False on every existing device subkey before the current devices are
        /// saved. Any exception, including a child key that cannot be opened, ends the loop
        /// silently, and keys after that point keep their old Active value.
        /// </summary>
        private void SetExistingActiveToFalse()
        {
            try
            {
                RegistryKey hkLM = Registry.LocalMachine;
                // The parent key is opened read-only; only each child key is opened with write
                // access.
                using (RegistryKey hkSubKey = hkLM.OpenSubKey(CommonUtils.LocalDevicesRegPath))
                {
                    if (hkSubKey == null)
                    {
                        return;
                    }

                    string[] allSubKeyNames = hkSubKey.GetSubKeyNames();

                    if (allSubKeyNames == null || allSubKeyNames.Length == 0)
                    {
                        return;
                    }

                    foreach (string subKeyName in allSubKeyNames)
                    {
                        using (RegistryKey hkDevice = hkSubKey.OpenSubKey(subKeyName, true))
                        {
                            hkDevice.SetValue("Active", "False");
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Prefers Ipv4Address, then an IPv4 address resolved from IpAddress through DNS. If
        /// neither gives a value, it returns IpAddress unchanged, which can be empty or non-IPv4. A
        /// null device gives an empty string.
        /// </summary>
        internal static string GetIPV4Address(HPDevice device)
        {
            if (device == null)
            {
                return String.Empty;
            }

            String ipAddress = string.Empty;

            if (!string.IsNullOrEmpty(device.Ipv4Address))
            {
                ipAddress = device.Ipv4Address;
            }
            else
            {
                ipAddress = ConvertToIPv4(device.IpAddress);
            }

            if (String.IsNullOrEmpty(ipAddress))
            {
                ipAddress = device.IpAddress; // fall back to default IP
            }

            return ipAddress;
        }

        /// <summary>
        /// Resolves through Dns.GetHostEntry and keeps the last IPv4 entry in AddressList, not the
        /// first. Any lookup exception is logged and gives an empty string, which makes
        /// GetIPV4Address fall back to the raw address.
        /// </summary>
        private static String ConvertToIPv4(string printerIPAddress)
        {
            if (String.IsNullOrEmpty(printerIPAddress))
            {
                return String.Empty;
            }

            String ipv4Address = String.Empty;
            try
            {
                IPHostEntry ipHostEntry = Dns.GetHostEntry(printerIPAddress);
                if (ipHostEntry != null)
                {
                    if (ipHostEntry.AddressList?.Length > 0)
                    {
                        foreach (IPAddress ipAddress in ipHostEntry.AddressList)
                        {
                            if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ipv4Address = ipAddress.ToString();
                            }
                        }
                    }
                }
            }
            // throws when no IP found
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in ConvertToIPv4() => " + e.Message, DebugLog.IndentType.None);
                }
            }
            return ipv4Address;
        }
    }
}
