/*
 * List kinds, with None as the default value 0, then Purse, Trip and Product.
 */
namespace BrineNo.ViewModels.Payments
{
    public enum ItemListType
    {
        None,
        Purse,
        Trip,
        Product
    }
}
