/*
 * Builds a password-change page with three text entries chained by their Completed events.
 * Finishing the current password moves focus to the new password, and finishing that moves it to
 * the confirmation. Finishing the confirmation runs the page's own change-password command if that
 * command allows it. Cleanup undoes the wiring the constructor set up.
 */
using BrineNo.ViewModels.Settings;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePasswordPage : Base.BaseContentPage
    {
        public ChangePasswordPage()
        {
            InitializeComponent();

            // OnConfirmPasswordCompleted casts BindingContext back to this type, so replacing it
            // with another object would make that cast throw.
            BindingContext = new ChangePasswordViewModel();

            CurrentPasswordEntry.Completed += OnCurrentPasswordCompleted;

            NewPasswordEntry.Completed += OnNewPasswordCompleted;

            ConfirmPasswordEntry.Completed += OnConfirmPasswordCompleted;
        }

        void OnNewPasswordCompleted(object sender, EventArgs e)
        {
            {
                ConfirmPasswordEntry.Focus();
                NewPasswordEntry.Unfocus();
            }
        }

        void OnCurrentPasswordCompleted(object sender, EventArgs e)
        {
            {
                CurrentPasswordEntry.Unfocus();
                NewPasswordEntry.Focus();
            }
        }

        void OnConfirmPasswordCompleted(object sender, EventArgs e)
        {
            {
                ConfirmPasswordEntry.Unfocus();

                var viewModel = (ChangePasswordViewModel)BindingContext;
                // Checking CanExecute first means the keyboard's completion key only runs the
                // command when the view model's own rules accept it.
                if (viewModel.ChangePasswordCommand.CanExecute(null))
                {
                    viewModel.ChangePasswordCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Each Completed handler attached in the constructor is detached here, and the behaviors
        /// of all three entries are cleared.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();

            NewPasswordEntry.Behaviors.Clear();
            CurrentPasswordEntry.Behaviors.Clear();

            CurrentPasswordEntry.Completed -= OnCurrentPasswordCompleted;
            NewPasswordEntry.Completed -= OnNewPasswordCompleted;
            ConfirmPasswordEntry.Behaviors.Clear();
            ConfirmPasswordEntry.Completed -= OnConfirmPasswordCompleted;
        }
    }
}
