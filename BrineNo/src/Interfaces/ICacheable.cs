using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrineNo.Interfaces
{
    /// <summary>
    /// Source of the same list from either the network or a local cache, so callers can show cached
    /// data and then refresh it.
    /// </summary>
    public interface ICacheable<T>
    {
        /// <summary>
        /// Gets the data from the network.
        /// </summary>
        /// <returns>Data fetched from network.</returns>
        Task<IList<T>> LoadDataFromNetworkAsync();

        /// <summary>
        /// Gets the data from the cache.
        /// </summary>
        /// <returns>Data fetched from cache.</returns>
        Task<IList<T>> LoadDataFromCacheAsync();
    }
}
