/*
 * Shows a trip item's consent actions in a panel that slides up on ShowView and down on HideView,
 * which a background tap also triggers. The view starts hidden, and Initialize first parks the
 * content below the parent's height.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrineNo.Models;
using BrineNo.ViewModels.Payments;
using BrineNo.Interfaces;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConsentActionView : ContentView, IActionView
    {
        public ConsentActionView()
        {
            InitializeComponent();

            BindingContext = new ConsentActionViewModel(this);

            var tap = new TapGestureRecognizer();
            tap.Tapped += async (s, a) =>
            {
                await HideView();
            };
            ConsentActionViewBackground.GestureRecognizers.Add(tap);

            this.IsVisible = false;
        }

        public void Initialize()
        {
            // The 1 ms animation is an instant move; Parent must be a VisualElement that has
            // already been laid out, or the cast fails.
            ConsentActionViewContent.TranslateTo(0, ((VisualElement)Parent).Height, 1);
        }

        public void SetItem(TripListItem item)
        {
            ((ConsentActionViewModel)this.BindingContext).Initialize(item);
        }

        public async Task ShowView()
        {
            this.IsVisible = true;
            await ConsentActionViewContent.TranslateTo(0, this.Y + 1, 300, Easing.CubicOut);
        }

        public async Task HideView()
        {
            //Just to make sure focus is removed
            ConsentActionViewTripNotes.Unfocus();

            // IsVisible turns false only after the slide-down finishes, so the exit animation
            // stays visible.
            await ConsentActionViewContent.TranslateTo(0, this.Y + ConsentActionViewContent.Height, 300, Easing.CubicOut);
            this.IsVisible = false;
        }
    }
}
