/*
 * An empty Picker subclass that adds no behaviour of its own.
 */
using Xamarin.Forms;

namespace BrineNo.Views.Base
{
    public class CenteredPicker : Picker
    {
    }
}
