/*
 * A sliding overlay panel with a text entry: it starts hidden, ShowView reveals it and slides the
 * content up, HideView slides it down and then hides it, and NextView hides it before passing an
 * account and link code to a separate confirmation view.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using BrineNo.Models.User;
using BrineNo.ViewModels.Settings;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManualLinkAccountView : ContentView
    {
        /// <summary>
        /// NextView calls into this view, so it must be assigned before NextView runs.
        /// </summary>
        public static readonly BindableProperty ConfirmLinkAccountViewProperty =
            BindableProperty.Create("ConfirmLinkAccountView", typeof(ConfirmLinkAccountView), typeof(ConfirmLinkAccountView), null, BindingMode.OneWay);

        public ConfirmLinkAccountView ConfirmLinkAccountView
        {
            get { return (ConfirmLinkAccountView)GetValue(ConfirmLinkAccountViewProperty); }
            set { SetValue(ConfirmLinkAccountViewProperty, value); }
        }

        public ManualLinkAccountView()
        {
            InitializeComponent();
            BindingContext = new ManualLinkAccountViewModel(this);

            // Tapping the background behind the panel hides it.
            var backgroundTap = new TapGestureRecognizer();
            backgroundTap.Tapped += async (s, a) =>
            {
                await HideView();
            };
            ManualLinkAccountViewBackground.GestureRecognizers.Add(backgroundTap);

            IsVisible = false;
        }

        public void Initialize()
        {
            // Moves the panel one parent-height down in 1 ms so the first ShowView slides it up
            // from below; the parent must already be laid out.
            LinkAccountViewContent.TranslateTo(0, ((View)Parent).Height, 1, null);
        }

        public async Task ShowView(bool clearText)
        {
            // With clearText false, the previous entry and error stay for a retry.
            if (clearText)
            {
                LinkEntry.Text = string.Empty;
                (BindingContext as ManualLinkAccountViewModel).ErrorMessage = null;
            }

            IsVisible = true;
            await LinkAccountViewContent.TranslateTo(0, Y + 1, 300, Easing.CubicOut);
        }

        public async Task HideView()
        {
            await LinkAccountViewContent.TranslateTo(0, Y + LinkAccountViewContent.Height, 300, Easing.CubicOut);
            // Hidden only after the slide finishes, so the animation can be seen.
            IsVisible = false;
        }

        public async Task NextView(SiteAccountResponse siteAccount, string linkCode, ICommand tryAgainCommand = null)
        {
            await HideView();
            ConfirmLinkAccountView.Initialize(siteAccount.Site.Name, siteAccount.Account, linkCode, tryAgainCommand);
            await ConfirmLinkAccountView.ShowView();
        }
    }
}
