using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models
{
    /// <summary>
    /// list of faults encountered
    /// </summary>
    public class SetCacheResponse
    {
        public SetCacheResponse()
        {
        }
        /// <summary>
        /// A null list is kept as null, so readers must check it for null before looking at Count.
        /// </summary>
        public SetCacheResponse(IList<Fault> faultItemList = null)
        {
            this.FaultItemList = faultItemList;
        }
     
        /// <summary>
        /// encounted fault list
        /// </summary>
        [DataMember(Name = "FaultItemList")]
        public IList<Fault> FaultItemList { get; set; }
    }
}
