using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    /// <summary>
    /// Quantity entry (1 to 10) with minus and plus buttons. It binds to its context's Quantity,
    /// DecreaseQuantityCommand and IncreaseQuantityCommand.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuantitySelector : ContentView
    {
        public QuantitySelector()
        {
            InitializeComponent();
        }
    }
}
