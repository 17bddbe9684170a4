/*
 * Declares a public view model based on BaseViewModel that adds no state or commands; its empty
 * constructor runs only the base constructor.
 */
using Microsoft.AppCenter.Crashes;
using BrineNo.Models;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
	public class SwitchAccountViewModel : BaseViewModel
	{
		public SwitchAccountViewModel()
		{
		}
	}
}
