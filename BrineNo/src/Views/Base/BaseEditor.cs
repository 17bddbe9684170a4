/*
 * A Xamarin.Forms Editor subclass whose constructor adds no behaviour.
 */
using Xamarin.Forms;

namespace BrineNo.Views.Base
{
    public class BaseEditor : Editor
    {
        public BaseEditor()
        {

        }
    }
}
