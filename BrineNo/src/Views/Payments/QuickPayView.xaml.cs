using System;
using System.Threading.Tasks;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.ViewModels.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuickPayView : ContentView
    {
        /// <summary>
        /// All visibility, enabling and commands come from the bound view model, none from
        /// code-behind.
        /// </summary>
        public QuickPayView()
        {
            // Loads the compiled XAML layout; named elements exist only after this call.
            InitializeComponent();
            BindingContext = new QuickPayViewModel(this);
            // Hidden until ShowView, which makes it visible and slides the panel up.
            IsVisible = false;
        }

        /// <summary>
        /// Shown after an item is added to the basket; without one the items are reloaded instead.
        /// </summary>
        public QuickPayConfirmationView QuickPayConfirmationView { get; set; }

        public void Initialize()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Parks the panel one parent height down in 1 ms, so it starts off-screen.
                QuickPayContent.TranslateTo(0, ((View)Parent).Height, 1);
            });
        }

        public void SetItem(ItemDetails item)
        {
            ((QuickPayViewModel)BindingContext).Initialize(item);
        }

        public void SetReloadItems(Func<Task> reloadItems)
        {
            ((QuickPayViewModel)BindingContext).ReloadItemsAsync = reloadItems;
        }

        public async Task ShowView()
        {
            IsVisible = true;
            await QuickPayContent.TranslateTo(0, Y + 1, 300, Easing.CubicOut);
        }

        public async Task HideView()
        {
            await QuickPayContent.TranslateTo(0, Y + QuickPayContent.Height, 300, Easing.CubicOut);
            // Hidden only after the slide-down finishes.
            IsVisible = false;
        }

        /// <summary>
        /// After a clean add to the basket: hides this panel, then shows the confirmation view if
        /// there is one, else reloads the items.
        /// </summary>
        public async Task NextView()
        {
            await HideView();

            if (QuickPayConfirmationView != null)
            {
                await QuickPayConfirmationView.ShowView();
            }
            else if (((QuickPayViewModel)BindingContext).ReloadItemsAsync != null)
            {
                await ((QuickPayViewModel)BindingContext).ReloadItemsAsync();
            }
        }
    }
}
