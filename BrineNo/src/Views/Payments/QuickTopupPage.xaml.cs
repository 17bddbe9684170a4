/*
 * Builds its own view model and, while the switch-account view is visible, makes the back button
 * hide that view instead of leaving the page.
 */
using System;

using BrineNo.ViewModels.Payments;
using BrineNo.Views.Base;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class QuickTopupPage : BaseContentPage
	{
		
		public QuickTopupPage()
		{
			InitializeComponent();
			BindingContext = new QuickTopupViewModel();
		}

		protected override bool OnBackButtonPressed()
		{
			if(SwitchAccountView.IsVisible)
			{
				Device.BeginInvokeOnMainThread(async () => await SwitchAccountView.HideView());
				// Returning true consumes the press so the page stays open while the hide runs on
				// the main thread.
				return true;
			}
			return false;
		}
	}
}
