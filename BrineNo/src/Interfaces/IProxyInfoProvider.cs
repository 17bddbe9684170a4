/*
 * Exposes proxy settings as a read-only System.Net WebProxy property.
 */
using System.Net;

namespace BrineNo.Interfaces
{
    public interface IProxyInfoProvider
    {
        WebProxy ProxySettings { get; }
    }
}
