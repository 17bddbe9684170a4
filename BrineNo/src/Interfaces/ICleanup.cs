/*
 * Contract for objects exposing a single parameterless Cleanup method.
 */
namespace BrineNo.Interfaces
{
    public interface ICleanup
    {
        void Cleanup();
    }
}
