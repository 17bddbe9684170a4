/*
 * A slide-in overlay that displays a link-account confirmation through a view model given a
 * reference to this view. Callers call Initialize to fill the view model and move the content
 * instantly to the parent's height, then ShowView to reveal and animate it. HideView clears the
 * view model's displayed values, animates the content back and hides it, and tapping the
 * background does the same. PreviousView hides the overlay, then runs a retry command or shows the
 * bound manual-link view.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.Models.User;
using BrineNo.ViewModels.Settings;

namespace BrineNo.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfirmLinkAccountView : ContentView
    {
        public ConfirmLinkAccountView()
        {
            InitializeComponent();

            BindingContext = new ConfirmLinkAccountViewModel(this);

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += async (s, a) => await HideView();
            ConfirmLinkAccountViewBackground.GestureRecognizers.Add(tapGestureRecognizer);

            // Starts hidden until ShowView is called.
            IsVisible = false;
        }

        public void Initialize(string siteName, BasicAccountResponse accountResponse, string linkCode, ICommand tryAgainCommand = null)
        {
            (BindingContext as ConfirmLinkAccountViewModel).Initialize(siteName, accountResponse, linkCode, tryAgainCommand);
            // Not awaited, and the 1 ms duration makes the move effectively immediate; Parent must
            // be a View or the cast throws.
            ConfirmLinkContent.TranslateTo(0, ((View)Parent).Height, 1);
        }

        public async Task ShowView()
        {
            IsVisible = true;
            await ConfirmLinkContent.TranslateTo(0, ConfirmLinkContent.Y - ConfirmLinkContent.Height, 300, Easing.CubicOut);
        }

        public async Task HideView()
        {
            (BindingContext as ConfirmLinkAccountViewModel).SiteName = null;
            (BindingContext as ConfirmLinkAccountViewModel).UserInfo = null;
            (BindingContext as ConfirmLinkAccountViewModel).ErrorMessage = null;
            await ConfirmLinkContent.TranslateTo(0, ConfirmLinkContent.Y + ConfirmLinkContent.Height, 300, Easing.CubicOut);
            // Hidden only after the animation finishes, so the slide stays visible.
            IsVisible = false;
        }

        /// <summary>
        /// Bindings to this property default to TwoWay.
        /// </summary>
        public static readonly BindableProperty ManualLinkAccountViewProperty =
            BindableProperty.Create("ManualLinkAccountView", typeof(ManualLinkAccountView), typeof(ManualLinkAccountView), null, BindingMode.TwoWay);

        public ManualLinkAccountView ManualLinkAccountView
        {
            get { return (ManualLinkAccountView)GetValue(ManualLinkAccountViewProperty); }
            set { SetValue(ManualLinkAccountViewProperty, value); }
        }

        public async Task PreviousView(ICommand tryAgainCommand = null)
        {
            await HideView();

            // A runnable retry command wins; the manual-link view is shown only when the command
            // is null or cannot execute.
            if (tryAgainCommand != null && tryAgainCommand.CanExecute(null))
            {
                tryAgainCommand.Execute(null);
            }
            else if (ManualLinkAccountView != null)
            {
                await ManualLinkAccountView.ShowView(false);
            }
        }
    }
}
