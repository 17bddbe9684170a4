/*
 * Code-behind for an account-deletion page: it binds a new view model, moves focus from the email
 * entry to the password entry on return, and runs the view model's delete command when the
 * password entry is completed.
 */
using System;
using BrineNo.ViewModels.Settings;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeleteAccountPage
    {
        public DeleteAccountPage()
        {
            InitializeComponent();
            BindingContext = new DeleteAccountViewModel();

            CurrentEmailEntry.Completed += OnCurrentEmailEntryCompleted;
            CurrentPasswordEntry.Completed += OnCurrentPasswordEntryCompleted;
        }

        void OnCurrentEmailEntryCompleted(object sender, EventArgs e)
        {
            CurrentEmailEntry.Unfocus();
            CurrentPasswordEntry.Focus();
        }

        void OnCurrentPasswordEntryCompleted(object sender, EventArgs e)
        {
            CurrentPasswordEntry.Unfocus();

            // The command runs only if CanExecute allows it, so pressing return cannot bypass the
            // view model's own enabling rules.
            if (((DeleteAccountViewModel)BindingContext).DeleteAccountCommand.CanExecute(null))
            {
                ((DeleteAccountViewModel)BindingContext).DeleteAccountCommand.Execute(null);
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();

            // Behaviors on both entries are removed after the base cleanup runs.
            CurrentEmailEntry.Behaviors.Clear();
            CurrentPasswordEntry.Behaviors.Clear();
        }
    }
}
