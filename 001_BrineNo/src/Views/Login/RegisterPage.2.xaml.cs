using Newtonsoft.Json;
using BrineNo.Base;
using BrineNo.Behaviors;
using BrineNo.Models;
using BrineNo.Services;
using BrineNo.ViewModels.Base;
using BrineNo.ViewModels.Login;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Login
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RegisterPage : BaseContentPage
	{

		/// <summary>
		/// InitializeComponent builds the controls declared in the XAML; named elements are null
		/// until it has run.
		/// </summary>
		public RegisterPage()
		{
			InitializeComponent();

		}
	}
}
