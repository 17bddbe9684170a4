/*
 * Loads a list of downloadable attachments from a REST endpoint, shows it, and lets the user
 * download and open one file at a time. Initialize starts the first load on a background task, and
 * RefreshCommand and the various retry commands run the same load again. HandleRequestFailure,
 * HandleFailureNoRetry and HandleFailedConnectivity pick between a full-screen tap-to-refresh
 * message and a popup over the existing list, based on Attachments.Count. A download first checks
 * storage permission, then builds a URL and hands it to the platform downloader. Its result comes
 * back through the OnFileDownloaded event, which clears the Downloading flag that blocks a second
 * download.
 */
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;
using BrineNo.Exceptions;
using BrineNo.Interfaces;
using BrineNo.Models;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Crashes = Microsoft.AppCenter.Crashes.Crashes;

namespace BrineNo.ViewModels.Base
{
    public class AttachmentsListViewModel : BaseViewModel
    {
        private readonly int _siteId;
        private readonly string _attachmentEndpoint;
        private readonly string _downloadFolder;

        private List<AttachmentListEntry> _attachments = new List<AttachmentListEntry>();
        private bool _downloading;
        /// <summary>
        /// The constructor subscribes to this downloader's event and Cleanup unsubscribes, so each
        /// instance must have Cleanup called or its handler stays attached.
        /// </summary>
        private readonly IDownloader downloader = DependencyService.Get<IDownloader>();
        private readonly IOpenFile fileOpener = DependencyService.Get<IOpenFile>();

        public AttachmentsListViewModel(string attachmentEndpoint, int siteId, string downloadFolder)
        {
            PageTitle = Messages.AttachmentListPageTitle;
            _attachmentEndpoint = attachmentEndpoint;
            _siteId = siteId;
            _downloadFolder = downloadFolder;
            // Hooked before any download can start, so the completion event of the first download
            // is not missed.
            downloader.OnFileDownloaded += OnFileDownloaded;

            Attachments = new List<AttachmentListEntry>();
          
            // The command parameter is cast straight to AttachmentListEntry, so the bound item
            // must be of that type.
            DownloadFileCommand = new Command(async o => await DownloadFile((AttachmentListEntry)o));
            RefreshCommand = new Command(async () => await DoLoadAttachmentsAsync());

        }

        /// <summary>
        /// Stops this view model reacting to downloads once its page is gone.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            downloader.OnFileDownloaded -= OnFileDownloaded;
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Runs the first load on a thread-pool task, so Initialize returns before the request
            // finishes.
            Task.Run(async () => await DoLoadAttachmentsAsync());

        }

        private async Task DoLoadAttachmentsAsync()
        {
            // IsBusy guards against overlapping loads; a refresh tapped while a load is running
            // does nothing.
            if (!IsBusy)
            {
                IsBusy = true;
                IsRetryVisible = false;

                // If the call fails, SafeCallHttpFunction returns null and the attachments already
                // shown are kept; the failure handlers below read Attachments.Count to decide
                // between a full-screen message and a popup.
                var attachments = await SafeHttpSender.SafeCallHttpFunction(async () =>
                {
                    return await AttachmentDownloadService.GetAttachmentListAsync(_attachmentEndpoint);
                }, HandleRequestFailure
                 , e =>
                 {
                    // This should only trigger in a true edge case that does not seem to be handled by
                    // anything else and would mean something really is wrong
                    Crashes.TrackError(e);
                    HandleFailureNoRetry(Messages.AttachmentsListPageRetryMessage);
                 }, HandleFailedConnectivity, () =>
                 {
                     // The last callback clears IsBusy, which the guard above checks, so later
                     // refreshes can run again.
                     IsBusy = false;
                 });

                // Runs after every successful load, so an empty list gets the "none available"
                // message and refresh command; a failure keeps the failure handler's message.
                if (attachments != null)
                {
                    Attachments = attachments;
                    ProcessAttachmentsQuantity();
                }


            }


        }

        /// <summary>
        /// Example: a 403 with ShouldRetry set and an empty list shows FunctionalityUnavailable
        /// full-screen with a tap-to-retry command; with three entries shown it shows the same text
        /// as a popup with retry enabled. Without ShouldRetry the message goes through
        /// HandleFailureNoRetry instead.
        /// </summary>
        public void HandleRequestFailure(HttpCodeException e)
        {

            if (e.ShouldRetry)
            {
                if (Attachments.Count == 0)
                {
                    //Attachments in list 0, display try again screen
                    TapToRefreshAvailable = true;
                    TapToRefreshViewMessage = e.StatusCode.Equals(System.Net.HttpStatusCode.Forbidden) ?
                                                Messages.FunctionalityUnavailable : Messages.AttachmentsListPageFailure;
                    TapToRefreshViewCommand = new Command(async () => await DoLoadAttachmentsAsync());
                }
                else
                {
                    //Attachments in list larger than 0, display error popup, with option to refresh via error command
                    IsRetryVisible = true;
                    RetryEnabled = true;
                    RetryMessage = e.StatusCode.Equals(System.Net.HttpStatusCode.Forbidden) ? Messages.FunctionalityUnavailable :
                        Messages.AttachmentsListPageFailure;
                    RetryPopupCommand = new Command(async () => await DoLoadAttachmentsAsync());
                }
            }
            else
            {
                HandleFailureNoRetry(e.StatusCode.Equals(System.Net.HttpStatusCode.Forbidden) ?
                    Messages.FunctionalityUnavailable : Messages.AttachmentsListPageRetryMessage);

            }

        }

        private void HandleFailureNoRetry(string message)
        {
            // Cleared so that the full-screen message has nothing to run when tapped; it only
            // informs.
            TapToRefreshViewCommand = null;
            if (Attachments.Count == 0)
            {
                //Attachments in list 0, display message screen
                TapToRefreshAvailable = true;
                TapToRefreshViewMessage = message;
                // The popup is hidden here because the full-screen message takes its place when
                // nothing is listed.
                IsRetryVisible = false;
            }
            else
            {
                //Attachments in list larger than 0, display error popup without retry
                IsRetryVisible = true;
                // The popup still shows over the existing list, but its retry is disabled.
                RetryEnabled = false;
                RetryMessage = message;
            }
        }

        /// <summary>
        /// Sets both the connection popup and the full-screen retry view, whatever the list holds,
        /// and each retry reruns the full load.
        /// </summary>
        private void HandleFailedConnectivity()
        {
            IsFailedConnectionPopUpVisible = true;
            TapToRefreshAvailable = true;
            TapToRefreshViewMessage = Messages.AttachmentsListPageConnectionFailed;
            TapToRefreshViewCommand = new Command(async () => await DoLoadAttachmentsAsync());
        }


        public void ProcessAttachmentsQuantity()
        {
            // A non-empty list hides the full-screen view; a popup set by an earlier failure is
            // left as it was.
            if (Attachments.Count > 0)
            {
                TapToRefreshAvailable = false;
            }
            else
            {
                // An empty list shows a "none available" message whose tap reloads, so the user
                // can check again later.
                RetryEnabled = true;
                TapToRefreshAvailable = true;
                TapToRefreshViewMessage = Messages.AttachmentssListPageNoneAvailable;
                TapToRefreshViewCommand = new Command(async () => await DoLoadAttachmentsAsync());

            }
        }

        /// <summary>
        /// Nothing happens when permission is refused or a download is already in progress; no
        /// message is shown for the latter.
        /// </summary>
        private async Task DownloadFile(AttachmentListEntry entry)
        {
            if (await HasPermission(Permission.Storage, Messages.PermissionStorageMessageHeading,
              Messages.PermissionStorageMessageBody))
            {
                if (!Downloading)
                {
                    string url;
                    // ItemID is checked before CatererID, so an entry with both uses the item
                    // path; an entry with neither falls back to the customer path, which has no ID
                    // variable.
                    if (entry.ItemID != null)
                    {
                        url = new OnlinePathBuilder(AttachmentDownloadService.ITEM_PUBLIC_FILESTORE_DOWNLOAD)
                            .SetSiteID(_siteId)
                            .SetPathVariable("fileName", entry.FileName)
                            .SetPathVariable("itemID", entry.ItemID.GetValueOrDefault())
                            .Build();
                    }
                    else if (entry.CatererID != null)
                    {
                        url = new OnlinePathBuilder(AttachmentDownloadService.CATERER_PUBLIC_FILESTORE_DOWNLOAD)
                        .SetSiteID(_siteId)
                        .SetPathVariable("fileName", entry.FileName)
                        .SetPathVariable("catererID", entry.CatererID.GetValueOrDefault())
                        .Build();
                    }
                    else
                    {
                        url = new OnlinePathBuilder(AttachmentDownloadService.CUSTOMER_PUBLIC_FILESTORE_DOWNLOAD)
                            .SetSiteID(_siteId)
                            .SetPathVariable("fileName", entry.FileName)
                            .Build();
                    }

                    // Set before the awaited ping so that a second tap during the ping is rejected
                    // by the check above.
                    Downloading = true;
                    try
                    {
                        // Checked before downloading, so a failed ping skips the download and goes
                        // to the failure path.
                        await UtilityService.CheckAuthenticatedPing();
                        downloader.DownloadFile(RequestHandler.GetServerLocationURL() + url, _downloadFolder,entry.DisplayName);
                    }
                    catch
                    {
                        // Failures are routed through the same handler as the downloader's own
                        // events, so Downloading is reset and the user sees the failure alert.
                        OnFileDownloaded(null, new DownloadEventArgs(DownloadEventArgs.DownloadStatus.Fail, string.Empty, 0L));
                    }

                }
            }
        }

        /// <summary>
        /// async void because it is an event handler. Only Success and Fail clear Downloading; any
        /// other status leaves it set.
        /// </summary>
        private async void OnFileDownloaded(object sender, DownloadEventArgs eventArgs)
        {
            if (eventArgs.FileSaved == DownloadEventArgs.DownloadStatus.Success)
            {
                // Opens the saved file from the event data before clearing the flag.
                fileOpener.OpenFile(eventArgs);
                Downloading = false;
            }
            else if (eventArgs.FileSaved == DownloadEventArgs.DownloadStatus.Fail)
            {
                // Downloading stays true until the alert is dismissed, so no new download can
                // start while it is open.
                await Application.Current.MainPage.DisplayAlert("Download failure", Messages.ParentsEveningAttachmentDownloadProblem,
                    Messages.MiscOk);
                Downloading = false;
            }
        }

        /// <summary>
        /// The list is replaced whole instead of changed in place, and the change notification
        /// tells bindings to read it again.
        /// </summary>
        public List<AttachmentListEntry> Attachments
        {
            get => _attachments;
            set
            {
                _attachments = value;
                OnPropertyChanged(nameof(Attachments));
            }
        }

        public ICommand DownloadFileCommand { protected set; get; }

        public ICommand RefreshCommand { protected set; get; }

        /// <summary>
        /// Raises a change notification, so bound views can react when a download starts or ends.
        /// </summary>
        public bool Downloading
        {
            get
            {
                return _downloading;
            }
            set
            {
                _downloading = value;
                OnPropertyChanged(nameof(Downloading));
            }
        }

        /// <summary>
        /// Returns true only when the final status is Granted.
        /// </summary>
        public static async Task<bool> HasPermission(Permission permission,
      string messageTitle, string messageDescription)
        {
            PermissionStatus status = await CrossPermissions.Current.CheckPermissionStatusAsync(permission);

            // On iOS a denied permission is not requested again; the settings prompt is queued on
            // the main thread without being awaited, so the method returns false right away.
            if (status == PermissionStatus.Denied && Device.RuntimePlatform == Device.iOS)
            {
                // Prompt the user to turn on in settings
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // DisplayAlert returns false when the cancel button, here "go to settings", is
                    // chosen, and that choice opens the app's settings page.
                    if (!await Application.Current.MainPage.DisplayAlert(messageTitle,
                        messageDescription, Messages.AlertOK,
                        Messages.MiscGoToSettings))
                    {
                        await Launcher.OpenAsync(new Uri("app-settings:"));
                    }
                });
            }
            else if (status != PermissionStatus.Granted)
            {
                // Shows the explanation first only when the platform says a rationale should be
                // shown, then asks for the permission.
                if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(permission))
                {
                    await Application.Current.MainPage.DisplayAlert(messageTitle,
                        messageDescription, Messages.MiscOk);
                }

                // If the result has no entry for this permission, status keeps the value from the
                // first check and the method returns false.
                var results = await CrossPermissions.Current.RequestPermissionsAsync(permission);
                //Best practice to always check that the key exists
                if (results.ContainsKey(permission))
                    status = results[permission];
            }

            return status == PermissionStatus.Granted;
        }
    }
}
