/*
 * Slide-in panel for actions on a purse, sharing a PurseActionViewModel as its BindingContext. It
 * starts hidden; Initialize parks the content at the parent's height, ShowView makes it visible
 * and then slides it up over 300 ms, and HideView slides it down before hiding it. SetPurse and
 * the QuickPayView setter pass data into the view model.
 */
using BrineNo.Models.Payments;
using BrineNo.ViewModels.Payments;
using System;
using System.Threading.Tasks;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{ 
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PurseActionView : ContentView
	{
		public static readonly BindableProperty QuickPayViewProperty = BindableProperty.Create(nameof(QuickPayView), typeof(QuickPayView), typeof(QuickPayView), null, BindingMode.TwoWay);
		public QuickPayView QuickPayView
		{
			get => (QuickPayView)GetValue(QuickPayViewProperty);
			set
			{
				SetValue(QuickPayViewProperty, value);
				((PurseActionViewModel)BindingContext).QuickPayView = value;
			}
		}

		public PurseActionView ()
		{
			InitializeComponent ();
			// QuickPayView still holds its null default here, so the view model's copy is
			// refreshed only when the setter runs.
			BindingContext = new PurseActionViewModel() { PurseActionView = this, QuickPayView = QuickPayView };
			IsVisible = false;
		}

		public void SetPurse(PurseListItem purse) => ((PurseActionViewModel)BindingContext).Initialize(purse);

		public void Initialize()
		{
			Device.BeginInvokeOnMainThread(() =>									//Run on main thread when I have to update the UI
			{																		
				// A 1 ms translation moves the content below the parent's height almost at once;
				// Parent must be a View that has been laid out.
				PurseActionViewContent.TranslateTo(0, ((View)this.Parent).Height, 1);	
			});
		}

		public async Task ShowView()
		{
			// Made visible before animating so the slide-in can be seen.
			IsVisible = true;
			await PurseActionViewContent.TranslateTo(0, this.Y + 1, 300, Easing.CubicOut);
		}
	
		public async Task HideView()
		{
			await PurseActionViewContent.TranslateTo(0, this.Y + this.PurseActionViewContent.Height, 300, Easing.CubicOut);
			// Hidden only after the slide-out animation completes.
			IsVisible = false;
		}
    }
}
