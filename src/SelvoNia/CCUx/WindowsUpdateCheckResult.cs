/*
 * Data contract types that carry Windows Updates diagnostic output for serialization. One
 * WindowsUpdateDiagnosticResults holds a list of WUDiagnosticResult, one per action run, and each
 * of those lists WindowsUpdate entries. Ids and names are set in constructors, and the names are
 * taken from enum member names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WUAPI = WUApiLib;

namespace SelvoNia.CCUx
{
    [DataContract]
    class WindowsUpdateDiagnosticResults
    {
        //integer code for the type of diagnostic
        [DataMember(IsRequired = true)]
        public int Id { get; set; }

        //descriptive name of the diagnostic ran
        [DataMember(IsRequired = true)]
        public string Name { get; set; }

        //results of diagnostic. Array is for diagnostics 
        //with multiple parts
        [DataMember]
        public List<WUDiagnosticResult> ResultList { get; set; }

        /// <summary>
        /// Id and Name are fixed to the WindowsUpdatesDiagnostics member, so every instance
        /// describes the same diagnostic.
        /// </summary>
        public WindowsUpdateDiagnosticResults()
        {
            Id = (int)CCUxCommon.DiagnosticID.WindowsUpdatesDiagnostics;
            Name = Enum.GetName(typeof(CCUxCommon.DiagnosticID), CCUxCommon.DiagnosticID.WindowsUpdatesDiagnostics);
        }

        /// <summary>
        /// Null results, which GetUpdates returns for an invalid action id, are skipped. The list
        /// is created on the first add, so it stays null until then.
        /// </summary>
        public void AddResult(WUDiagnosticResult result)
        {
            if (result == null) return;
            if (ResultList == null)
            {
                ResultList = new List<WUDiagnosticResult>();
            }
            ResultList.Add(result);
        }

    }

    [DataContract]
    class WUDiagnosticResult
    {
        //integer code for the type of Windows Updates diagnostic
        [DataMember(IsRequired = true)]
        public int Id { get; set; }

        //descriptive name of the type Windows Updates diagnostic
        [DataMember(IsRequired = true)]
        public string Name { get; set; }

        [DataMember(IsRequired = false)]
        public List<WindowsUpdate> AvailableUpdates { get; set; }

        /// <summary>
        /// Name is null when id is not a defined action id.
        /// </summary>
        public WUDiagnosticResult(int id)
        {
            Id = id;
            Name = Enum.GetName(typeof(CCUxCommon.WindowsUpdatesDiagnosticsActionID), id);
        }
    }

    [DataContract]
    class WindowsUpdate
    {
        [DataMember(IsRequired = true)]
        public string Title { get; set; }

        [DataMember(IsRequired = true)]
        public string Type { get; set; }

        [DataMember(IsRequired = false)]
        public string MsrcSeverity { get; set; }

        /// <summary>
        /// Type is stored as the UpdateType member name, not its number, so serialized output shows
        /// the member name as text.
        /// </summary>
        public WindowsUpdate(string title, WUAPI.UpdateType type, string severity)
        {
            Title = title;
            Type = Enum.GetName(typeof(WUAPI.UpdateType), type);
            MsrcSeverity = severity;
        }

    }
}
