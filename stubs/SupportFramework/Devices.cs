// Stand-in for the support framework's product-information types (IXVEVO.SupportFramework.Common
// and .Common.Devices): the request and the answer of the GetDeviceListInformation call.
using System.Collections.Generic;
using IXVEVO.SupportFramework.Common.Devices;

namespace IXVEVO.SupportFramework.Common
{
    public class GetDeviceListInformationRequest
    {
        public string LanguageCode { get; set; }
        public List<DeviceInformation> DeviceList { get; set; }
    }

    public class GetDeviceListInformationResponse
    {
        public List<object> FaultItemList { get; set; }
        public List<DeviceInfoProperties> DeviceList { get; set; }
    }
}

namespace IXVEVO.SupportFramework.Common.Devices
{
    public class DeviceInformation
    {
        public bool IsSamsung { get; set; }
        public string ProductNumber { get; set; }
        public string ProductName { get; set; }
    }

    public class DeviceInfoProperties
    {
        public string FaqLink { get; set; }
        public string ImageLink { get; set; }
        public string ManualLink { get; set; }
        public string SupportLink { get; set; }
        public string SecondarySerialNumber { get; set; }
        public string ProductNumber { get; set; }
        public string ProductName { get; set; }
        public string ProductLineCode { get; set; }
        public string DetectMethod { get; set; }
        public string ProductAudience { get; set; }
        public bool? Identified { get; set; }
    }
}
