/*
 * Slide-up panel for a payments calendar key whose state lives in a view model created with the
 * view. At rest the panel sits pushed down so only a 50-unit strip shows. ShowView raises it to
 * fit its content, and HideView lowers it again.
 */
using BrineNo.ViewModels.Payments;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrineNo.Models.Payments.Calendar;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PurseCalendarKeyView : ContentView
    {

        public PurseCalendarKeyView()
        {
            InitializeComponent();

            // Every member below casts BindingContext to this view model, so assigning another
            // context would make them throw.
            BindingContext = new PurseCalendarKeyViewModel(this);


        }

        public bool IsShowing
        {
            get => ((PurseCalendarKeyViewModel)BindingContext).IsShowing;
            set => ((PurseCalendarKeyViewModel)BindingContext).IsShowing = value;
        }

        public void SetKey(PurseCalendarKey key)
        {
            ((PurseCalendarKeyViewModel)BindingContext).Initialize(key);
        }

        public void Initialize()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // A 1 ms move to the parent's height minus 50 leaves only the strip visible; it
                // needs the parent laid out.
                this.TranslateTo(0, ((VisualElement)Parent).Height - 50, 1);
            });
        }

        public void OrientationChanged()
        {
            Device.BeginInvokeOnMainThread(() => {
                this.TranslateTo(0, ((VisualElement)Parent).Height - 50, 1);
                ((PurseCalendarKeyViewModel)BindingContext).IsShowing = false; 
            });
        }

        public async Task ShowView()
        {
            // Reads the first two children, so ScrollContent must hold at least two.
            var keyHeight = ScrollContent.Children[0].Height + ScrollContent.Children[1].Height + 50;

            // With Height 600, keyHeight 300 and parent 600: Max(300, 120) - 50 = 250, so the
            // raised panel never exceeds roughly 80% of the parent.
            var translate = Math.Max(this.Height - keyHeight, this.Height - (((VisualElement)Parent).Height * 0.8)) - 50;

            await this.TranslateTo(0, translate, 300, Easing.CubicOut);


        }

        public async Task HideView()
        {
            await this.TranslateTo(0, ((VisualElement)Parent).Height - 50, 300, Easing.CubicOut);
        }
    }



}
