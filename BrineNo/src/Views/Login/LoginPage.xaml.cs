/*
 * Login screen that moves focus from the email field to the password field on completion, then
 * runs the view model's login command when the password entry completes.
 */
using BrineNo.ViewModels;
using BrineNo.Views.Base;
using System;

namespace BrineNo.Views.Login
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class LoginPage : BaseContentPage
    {
        public LoginPage()
        {
            InitializeComponent();
            // OnPasswordCompleted casts BindingContext back to LoginViewModel, so assigning any
            // other type here would make that cast throw.
            BindingContext = new LoginViewModel();

            EmailAddressEntry.Completed += OnEmailAddressCompleted;
            PasswordEntry.Completed += OnPasswordCompleted;
        }

        public override void Cleanup()
        {
            base.Cleanup();

            // Runs after the base cleanup and removes every behavior attached to the email entry.
            EmailAddressEntry.Behaviors.Clear();
        }

        void OnEmailAddressCompleted(object sender, EventArgs e)
        {
            EmailAddressEntry.Unfocus();
            PasswordEntry.Focus();
        }

        void OnPasswordCompleted(object sender, EventArgs e)
        {
            PasswordEntry.Unfocus();
            ((LoginViewModel)BindingContext).LoginCommand.Execute(null);
        }
    }
}
