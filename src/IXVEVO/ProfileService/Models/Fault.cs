using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models
{
    /// <summary>
    /// Its ErrorCategory is an int?, whereas FaultItem in StateAPIUtil declares it as a string.
    /// </summary>
    public class Fault
    {
        public Fault()
        {
        }
        /// <summary>
        /// Every parameter is optional; unset fields stay null.
        /// </summary>
        public Fault(string origin = null, string returnCode = null, int? errorCategory = null, string debugStatusText = null, string statusText = null, string debugMessage = null, string debugStackTrace = null)
        {
            this.Origin = origin;
            this.ReturnCode = returnCode;
            this.ErrorCategory = errorCategory;
            this.DebugStatusText = debugStatusText;
            this.StatusText = statusText;
            this.DebugMessage = debugMessage;
            this.DebugStackTrace = debugStackTrace;
        }

        /// <summary>
        /// section or child service that encountered the fault
        /// </summary>
        [DataMember(Name = "Origin")]
        public string Origin { get; set; }
        /// <summary>
        /// the return code related to the fault
        /// </summary>
        [DataMember(Name = "ReturnCode")]
        public string ReturnCode { get; set; }
        /// <summary>
        /// the type of error encountered
        /// </summary>
        [DataMember(Name = "ErrorCategory")]
        public int? ErrorCategory { get; set; }
        /// <summary>
        /// additional debug verbose information about the fault
        /// </summary>
        [DataMember(Name = "DebugStatusText")]
        public string DebugStatusText { get; set; }
        /// <summary>
        /// additional information about the fault
        /// </summary>
        [DataMember(Name = "StatusText")]
        public string StatusText { get; set; }
        /// <summary>
        /// more information useful for debugging the fault response
        /// </summary>
        [DataMember(Name = "DebugMessage")]
        public string DebugMessage { get; set; }
        /// <summary>
        /// the stack trace of the fault for debugging purposes
        /// </summary>
        [DataMember(Name = "DebugStackTrace")]
        public string DebugStackTrace { get; set; }
    }
}
