/*
 * Contract for a view that can be initialized, then asynchronously hidden or shown.
 */
using System.Threading.Tasks;

namespace BrineNo.Interfaces
{
    public interface IActionView
    {
        void Initialize();
        Task HideView();
        Task ShowView();
    }
}
