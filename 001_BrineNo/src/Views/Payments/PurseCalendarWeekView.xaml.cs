using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PurseCalendarWeekView : ContentView
	{
		public PurseCalendarWeekView()
		{
			// Builds the XAML tree; SessionDataStack and DayDisabled exist only after this.
			InitializeComponent();
		}

         
        public Page ParentPage { get; set; }
        public bool ReadOnly { get; set; }

    }
}
