using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models
{
    /// <summary>
    /// Every member is nullable, so an unset field stays null and can be left out of the payload.
    /// </summary>
    public class CacheInterchange
    {
        public CacheInterchange()
        {
        }

        /// <summary>
        /// Each argument defaults to null, so callers can name only the fields they need.
        /// </summary>
        public CacheInterchange(string sessionId = null, string source = null, string context = null, string uUID = null, string countryCode = null, string languageCode = null, string operatingSystem = null, string productNumber = null, string pl = null, string version = null, string framework = null, string hpsa = null, int? progress = null, int? timeOut = null, string stateData = null, string pIData = null, bool? append = null)
        {
            this.SessionId = sessionId;
            this.Source = source;
            this.Context = context;
            this.UUID = uUID;
            this.CountryCode = countryCode;
            this.LanguageCode = languageCode;
            this.OperatingSystem = operatingSystem;
            this.ProductNumber = productNumber;
            this.PL = pl;
            this.Version = version;
            this.Framework = framework;
            this.Hpsa = hpsa;
            this.Progress = progress;
            this.TimeOut = timeOut;
            this.StateData = stateData;
            this.PIData = pIData;
            this.Append = append;
        }

        /// <summary>
        /// UUID of the session being set
        /// </summary>
        [DataMember(Name = "SessionId")]
        public string SessionId { get; set; }
        /// <summary>
        /// Source of the profile item being stored  Options are PaperJam, Insight, Diagnostics, or Framework
        /// </summary>
        [DataMember(Name = "Source")]
        public string Source { get; set; }
        /// <summary>
        /// Context of the profile item being stored Options are Cache, State, or Log
        /// </summary>
        [DataMember(Name = "Context")]
        public string Context { get; set; }
        /// <summary>
        /// printer UUID
        /// </summary>
        [DataMember(Name = "UUID")]
        public string UUID { get; set; }
        /// <summary>
        /// country code the printer is registered in
        /// </summary>
        [DataMember(Name = "CountryCode")]
        public string CountryCode { get; set; }
        /// <summary>
        /// language code for the country
        /// </summary>
        [DataMember(Name = "LanguageCode")]
        public string LanguageCode { get; set; }
        /// <summary>
        /// the printers operating system on the host
        /// </summary>
        [DataMember(Name = "OperatingSystem")]
        public string OperatingSystem { get; set; }
        /// <summary>
        /// model number of the printer
        /// </summary>
        [DataMember(Name = "ProductNumber")]
        public string ProductNumber { get; set; }
        /// <summary>
        /// printer platform number
        /// </summary>
        [DataMember(Name = "PL")]
        public string PL { get; set; }
        /// <summary>
        /// the version of the currently executing component
        /// </summary>
        [DataMember(Name = "Version")]
        public string Version { get; set; }
        /// <summary>
        /// the version of the framework that is currently being used
        /// </summary>
        [DataMember(Name = "Framework")]
        public string Framework { get; set; }
        /// <summary>
        /// the version of hpsa that is currently being used
        /// </summary>
        [DataMember(Name = "Hpsa")]
        public string Hpsa { get; set; }
        /// <summary>
        /// the progress of the current operation
        /// </summary>
        [DataMember(Name = "Progress")]
        public int? Progress { get; set; }
        /// <summary>
        /// the amount of time provided before the operation should be considered timed out
        /// </summary>
        [DataMember(Name = "TimeOut")]
        public int? TimeOut { get; set; }
        /// <summary>
        /// the State Data to profile
        /// </summary>
        [DataMember(Name = "StateData")]
        public string StateData { get; set; }
        /// <summary>
        /// the PrinterInsight data to profile
        /// </summary>
        [DataMember(Name = "PIData")]
        public string PIData { get; set; }
        /// <summary>
        /// specify if the data should be appended to the end of any stored data for the session
        /// </summary>
        [DataMember(Name = "Append")]
        public bool? Append { get; set; }
    }
}
