using BrineNo.Exceptions;
using System;
using System.Threading.Tasks;

namespace BrineNo.Interfaces
{
    /// <summary>
    /// Reacts to a failed HTTP request. The retry function is passed in so that, once the failure
    /// has been handled, the original request can be re-run.
    /// </summary>
    public interface IHandleRequestFailure
    {
        /// <summary>
        /// Handles a request the server answered with an error status.
        /// </summary>
        /// <param name="e">Http code exception.</param>
        /// <param name="retryFunction">Retry function to call after errors handled.</param>
        void HandleRequestFailure(HttpCodeException e, Func<Task> retryFunction);

    }
}
