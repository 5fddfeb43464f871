using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models
{
    /// <summary>
    /// The request to set data into the storage cache for a given channel
    /// </summary>
    public class SetCacheRequest
    {
        public SetCacheRequest()
        {
        }
        /// <summary>
        /// Passing null leaves CacheDetails null.
        /// </summary>
        public SetCacheRequest(CacheInterchange cacheDetails = null)
        {
            this.CacheDetails = cacheDetails;
        }
 
        /// <summary>
        /// the details to store in the cache
        /// </summary>
        [DataMember(Name = "CacheDetails")]
        public CacheInterchange CacheDetails { get; set; }
    }
}
