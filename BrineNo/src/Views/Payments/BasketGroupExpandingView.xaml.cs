using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    /// <summary>
    /// One basket group of the multiple checkout: a header with the group's name and total, and its
    /// items below while the group is expanded. Tapping the header runs ExpandCommand with the group.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BasketGroupExpandingView : ContentView
    {
        public static readonly BindableProperty ExpandCommandProperty =
            BindableProperty.Create(nameof(ExpandCommand), typeof(ICommand), typeof(BasketGroupExpandingView), null);

        public ICommand ExpandCommand
        {
            get => (ICommand)GetValue(ExpandCommandProperty);
            set => SetValue(ExpandCommandProperty, value);
        }

        public BasketGroupExpandingView()
        {
            InitializeComponent();
        }
    }
}
