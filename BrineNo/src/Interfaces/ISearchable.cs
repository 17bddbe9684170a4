/*
 * Returns the name an item offers for searching.
 */
namespace BrineNo.Interfaces
{
    public interface ISearchable
    {
        string GetSearchableName();
    }
}
