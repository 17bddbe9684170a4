/*
 * Holds a tap-to-refresh message string and a boolean availability flag.
 */
namespace BrineNo.Interfaces
{
    public interface IRefreshable
    {
        string TapToRefreshViewMessage { get; set; }
        bool TapToRefreshAvailable { get; set; }
    }
}
