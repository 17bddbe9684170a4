/*
 * Drives the toolbar of a carousel of alert detail pages. The page supplies navigation callbacks
 * and sets SelectedPage. The view model reads the alert from that page's binding context. Read and
 * delete actions call AlertService through SafeHttpSender. Only after a call succeeds does the
 * view model change the alert locally and broadcast the change through MessagingCenter, so a
 * failed call leaves both the alert and the lists untouched. IsBusy keeps a second toggle or
 * delete from starting while one is in flight. Previous and next are enabled by HasPreviousAlert
 * and HasNextAlert, which the page keeps up to date.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Resources;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Alerts;
using Xamarin.Forms;
using Messages = BrineNo.Resources.Messages.Messages;

namespace BrineNo.ViewModels.Alerts
{
    /// <summary>
    /// Toolbar actions of the alert carousel: previous/next, mark read or unread, delete. Every
    /// change of an alert is sent through MessagingCenter ("MessageMarkedRead",
    /// "MessageMarkedUnread", "MessageMarkedDeleted") so the alert lists can follow it.
    /// </summary>
    public class AlertCarouselViewModel : BaseViewModel
    {
        private string _readStatusActionText;
        private bool _hasPreviousAlert;
        private bool _hasNextAlert;

        /// <summary>
        /// These are held as Command rather than ICommand so that ChangeCanExecute can be called
        /// when the Has…Alert flags change.
        /// </summary>
        private readonly Command _previousAlertCommand;
        private readonly Command _nextAlertCommand;

        public AlertCarouselViewModel()
        {
            // Each CanExecute lambda reads the current flag. A tap before the page has set
            // PreviousPage or NextPage does nothing.
            _previousAlertCommand = new Command(() => PreviousPage?.Invoke(), () => HasPreviousAlert);
            _nextAlertCommand = new Command(() => NextPage?.Invoke(), () => HasNextAlert);
            ChangeReadAlertStatusCommand = new Command(async () => await ChangeReadAlertStatusAsync());
            DeleteAlertCommand = new Command(async () => await DeleteAlertAsync());
        }

        #region Set by the page

        /// <summary>
        /// Removes the current page from the carousel, or leaves the carousel when it was the
        /// last one.
        /// </summary>
        public Func<Task> RemoveCurrentAlert { get; set; }

        public Action PreviousPage { get; set; }

        public Action NextPage { get; set; }

        /// <summary>
        /// The page on screen; the toolbar actions work on its alert.
        /// </summary>
        public AlertDetailsPage SelectedPage { get; set; }

        #endregion

        /// <summary>
        /// These are exposed as ICommand for binding, backed by the Command fields that the
        /// Has…Alert setters refresh.
        /// </summary>
        public ICommand PreviousAlertCommand => _previousAlertCommand;

        public ICommand NextAlertCommand => _nextAlertCommand;

        public ICommand ChangeReadAlertStatusCommand { get; }

        public ICommand DeleteAlertCommand { get; }

        public string ReadStatusActionText
        {
            get => _readStatusActionText;
            set
            {
                _readStatusActionText = value;
                OnPropertyChanged(nameof(ReadStatusActionText));
            }
        }

        public bool HasPreviousAlert
        {
            get => _hasPreviousAlert;
            set
            {
                _hasPreviousAlert = value;
                OnPropertyChanged(nameof(HasPreviousAlert));
                // Without ChangeCanExecute, a bound button would keep the enabled state it had
                // when it first queried the command.
                _previousAlertCommand.ChangeCanExecute();
            }
        }

        public bool HasNextAlert
        {
            get => _hasNextAlert;
            set
            {
                _hasNextAlert = value;
                OnPropertyChanged(nameof(HasNextAlert));
                _nextAlertCommand.ChangeCanExecute();
            }
        }

        /// <summary>
        /// This is null when no page is selected or when the page's binding context is not an
        /// AlertDetailsViewModel. Every action returns early in that case.
        /// </summary>
        private Alert SelectedAlert => (SelectedPage?.BindingContext as AlertDetailsViewModel)?.Alert;

        /// <summary>
        /// The toolbar offers the opposite of the alert's current state.
        /// </summary>
        public void UpdateReadStatusActionText(Alert alert)
        {
            ReadStatusActionText = alert.IsRead ? Messages.AlertToolBarMarkUnread : Messages.AlertToolBarMarkRead;
        }

        /// <summary>
        /// Runs when an alert comes on screen. A failure leaves the alert unread and shows
        /// nothing: the next viewing tries again.
        /// </summary>
        public async Task MarkAsReadAsync()
        {
            Alert alert = SelectedAlert;
            if (alert == null)
            {
                return;
            }

            // IGNORED is the status that means read here, as the toggle below shows. The call
            // passes showFailure as false, so the parent sees no popup.
            if (await SendStatusAsync(alert, Alert.AlertMessageStatus.IGNORED, false))
            {
                // The local status changes only after the gateway call reports true, so a failed
                // call leaves the alert unread for the next attempt.
                alert.MessageStatus = Alert.AlertMessageStatus.IGNORED;
                MessagingCenter.Send(this, AppConstants.MESSAGE_MARKED_READ, alert);
            }
        }

        private async Task ChangeReadAlertStatusAsync()
        {
            Alert alert = SelectedAlert;
            if (alert == null || IsBusy)
            {
                return;
            }

            IsBusy = true;

            // For example, a read alert gets NEW and is announced as MESSAGE_MARKED_UNREAD, and an
            // unread alert gets IGNORED and is announced as MESSAGE_MARKED_READ.
            Alert.AlertMessageStatus newStatus = alert.IsRead ? Alert.AlertMessageStatus.NEW : Alert.AlertMessageStatus.IGNORED;
            if (await SendStatusAsync(alert, newStatus, true))
            {
                alert.MessageStatus = newStatus;
                MessagingCenter.Send(this, newStatus == Alert.AlertMessageStatus.NEW ? AppConstants.MESSAGE_MARKED_UNREAD : AppConstants.MESSAGE_MARKED_READ, alert);
            }

            // This runs whether or not the call succeeded. After a failure the status is
            // unchanged, so the toolbar keeps offering the same action.
            UpdateReadStatusActionText(alert);
            IsBusy = false;
        }

        private async Task DeleteAlertAsync()
        {
            Alert alert = SelectedAlert;
            if (alert == null || IsBusy)
            {
                return;
            }

            // The parent confirms first; Cancel keeps the alert.
            if (!await Application.Current.MainPage.DisplayAlert(Messages.AlertToolBarDelete, Messages.AlertDeleteConfirmation, Messages.AlertToolBarDelete, Messages.MiscCancel))
            {
                return;
            }

            // IsBusy is raised only after the confirmation, so a cancelled dialog has nothing to
            // reset.
            IsBusy = true;

            // The four callbacks handle an HttpCodeException, any other exception (which is also
            // tracked in App Center), a lost connection, and a last case that does nothing. Only
            // the first three show a popup.
            bool deleted = await SafeHttpSender.SafeCallHttpFunction(async () =>
                {
                    await AlertService.DeleteAlertAsync(alert.AlertMessageID);
                    return true;
                },
                e => ShowFailure(Messages.GenericError),
                e =>
                {
                    Crashes.TrackError(e);
                    ShowFailure(Messages.GenericError);
                },
                () => ShowFailure(Messages.FailedConnection),
                () => { });

            if (deleted)
            {
                // The broadcast is sent before the page is removed, so listeners still receive the
                // alert that was deleted.
                MessagingCenter.Send(this, AppConstants.MESSAGE_MARKED_DELETED, alert);
                if (RemoveCurrentAlert != null)
                {
                    await RemoveCurrentAlert();
                }
            }

            IsBusy = false;
        }

        /// <summary>
        /// True once the gateway holds the new status. Failures are shown only when the parent
        /// asked for the change.
        /// </summary>
        private async Task<bool> SendStatusAsync(Alert alert, Alert.AlertMessageStatus status, bool showFailure)
        {
            // The same callback structure as in DeleteAlertAsync, but every popup is gated by
            // showFailure. Unexpected exceptions are tracked even when they are silent.
            return await SafeHttpSender.SafeCallHttpFunction(async () =>
                {
                    await AlertService.UpdateAlertStatusAsync(alert.AlertMessageID, (int)status);
                    return true;
                },
                (HttpCodeException e) =>
                {
                    if (showFailure)
                    {
                        ShowFailure(Messages.GenericError);
                    }
                },
                e =>
                {
                    Crashes.TrackError(e);
                    if (showFailure)
                    {
                        ShowFailure(Messages.GenericError);
                    }
                },
                () =>
                {
                    if (showFailure)
                    {
                        ShowFailure(Messages.FailedConnection);
                    }
                },
                () => { });
        }

        private void ShowFailure(string message)
        {
            // The dialog is queued on the main thread and not awaited, so ShowFailure returns
            // before the dialog is shown.
            Device.BeginInvokeOnMainThread(async () =>
                await Application.Current.MainPage.DisplayAlert("", message, Messages.AlertOK));
        }
    }
}
