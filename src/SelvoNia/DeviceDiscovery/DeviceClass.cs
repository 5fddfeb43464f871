namespace SelvoNia.DeviceDiscovery
{
    /// <summary>
    /// A printer found by a scan, as it is written under the Devices registry key.
    /// </summary>
    class DeviceClass
    {
        // The first 10 characters of the serial number; it names the device's registry key.
        public string SerialNumber { get; set; }
        public string FullSerialNumber { get; set; }
        public string ModelNumber { get; set; }
        public string ModelName { get; set; }
        public string HostName { get; set; }
        public string DeviceUUID { get; set; }
        public string IpAddress { get; set; }
        public string DetectMethod { get; set; }
        public bool IsDefaultPrinter { get; set; }
        // The USB device's "VID_xxxx&PID_yyyy" key name.
        public string VidPid { get; set; }
    }
}
