/*
 * Sets up a form for changing the email address and binds it to a new view model. Pressing return
 * moves focus from the email entry to the confirmation entry, then to the password entry, and from
 * there runs the view model's change command. Cleanup removes each Completed handler the
 * constructor attached and clears the entries' behaviors.
 */
using System;
using Xamarin.Forms.Xaml;
using BrineNo.Resources;
using BrineNo.Views.Base;
using BrineNo.ViewModels.Settings;

namespace BrineNo.Views.Settings

{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChangeEmailAddressPage : BaseContentPage
	{
		public ChangeEmailAddressPage()
		{
			InitializeComponent();
			// The cast in OnCurrentPasswordEntryCompleted depends on BindingContext still being
			// this view model.
			BindingContext = new ChangeEmailAddressViewModel();

			EmailAddressEntry.Completed += OnEmailAddressCompleted;
			ConfirmEmailAddressEntry.Completed += OnConfirmEmailAddressCompleted;
			CurrentPasswordEntry.Completed += OnCurrentPasswordEntryCompleted;
		}

		public override void Cleanup()
		{
			base.Cleanup();

			EmailAddressEntry.Behaviors.Clear();
			ConfirmEmailAddressEntry.Behaviors.Clear();
			CurrentPasswordEntry.Behaviors.Clear();

			// These removals must match the subscriptions made in the constructor.
			EmailAddressEntry.Completed -= OnEmailAddressCompleted;
			ConfirmEmailAddressEntry.Completed -= OnConfirmEmailAddressCompleted;
			CurrentPasswordEntry.Completed -= OnCurrentPasswordEntryCompleted;
		}

		void OnEmailAddressCompleted(object sender, EventArgs e)
		{
			EmailAddressEntry.Unfocus();
			ConfirmEmailAddressEntry.Focus();
		}

		void OnConfirmEmailAddressCompleted(object sender, EventArgs e)
		{
			ConfirmEmailAddressEntry.Unfocus();
			CurrentPasswordEntry.Focus();
		}

		void OnCurrentPasswordEntryCompleted(object sender, EventArgs e)
		{
			CurrentPasswordEntry.Unfocus();

			var vm = (ChangeEmailAddressViewModel)BindingContext;
			// Checking CanExecute first means pressing return runs the command only when the view
			// model allows it.
			if (vm.ChangeEmailCommand.CanExecute(null))
				vm.ChangeEmailCommand.Execute(null);
		}
	}
}
