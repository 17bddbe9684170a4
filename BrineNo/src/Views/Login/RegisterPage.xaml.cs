/*
 * Registration form page that creates its own RegisterViewModel and chains the entries' Completed
 * events, so focus moves through first name, last name, email, password, confirm password and link
 * code. Finishing the link code entry runs the view model's register command. Cleanup runs the
 * base cleanup, then empties the behavior lists of all six entries.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrineNo.Behaviors;
using BrineNo.ViewModels;
using BrineNo.Views;
using BrineNo.Views.Base;

namespace BrineNo.Views.Login
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RegisterPage : BaseContentPage
	{
		public RegisterPage()
		{
			InitializeComponent();

			BindingContext = new RegisterViewModel();

			PasswordEntry.Text = "";
			ConfirmPasswordEntry.Text = "";

			// Completed fires when the keyboard's return key is pressed; each handler drops focus
			// from its entry and focuses the next one in form order.
			FirstNameEntry.Completed += OnFirstNameCompleted;
			LastNameEntry.Completed += OnLastNameCompleted;
			EmailAddressEntry.Completed += OnEmailAddressCompleted;
			PasswordEntry.Completed += OnPasswordCompleted;
			ConfirmPasswordEntry.Completed += OnConfirmPasswordCompleted;
			LinkCodeEntry.Completed += OnLinkCodeCompleted;
		}

		public override void Cleanup()
		{
			base.Cleanup();

			// Completed handlers stay subscribed; only behaviors are removed here.
			FirstNameEntry.Behaviors.Clear();
			LastNameEntry.Behaviors.Clear();
			EmailAddressEntry.Behaviors.Clear();
			PasswordEntry.Behaviors.Clear();
			ConfirmPasswordEntry.Behaviors.Clear();
			LinkCodeEntry.Behaviors.Clear();
		}

		void OnFirstNameCompleted(object sender, EventArgs e)
		{
			FirstNameEntry.Unfocus();
			LastNameEntry.Focus();
		}

		void OnLastNameCompleted(object sender, EventArgs e)
		{
			LastNameEntry.Unfocus();
			EmailAddressEntry.Focus();
		}

		void OnEmailAddressCompleted(object sender, EventArgs e)
		{
			EmailAddressEntry.Unfocus();
			PasswordEntry.Focus();
		}

		void OnPasswordCompleted(object sender, EventArgs e)
		{
			PasswordEntry.Unfocus();
			ConfirmPasswordEntry.Focus();
		}

		void OnConfirmPasswordCompleted(object sender, EventArgs e)
		{
			ConfirmPasswordEntry.Unfocus();
			LinkCodeEntry.Focus();
		}

		void OnLinkCodeCompleted(object sender, EventArgs e)
		{
			LinkCodeEntry.Unfocus();

			// Assumes BindingContext is still the RegisterViewModel set in the constructor; any
			// other object makes this cast throw.
			var viewModel = (RegisterViewModel)BindingContext;

			// If CanExecute refuses, the keypress only drops focus and nothing is submitted.
			if (viewModel.RegisterCommand.CanExecute(null))
			{
				viewModel.RegisterCommand.Execute(null);
			}
		}
	}
}
