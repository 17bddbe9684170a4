/*
 * Offers two ways to start linking an account: manual entry through the supplied
 * ManualLinkAccountView, or scanning a QR code with a ZXing scanner page built in advance. A scan
 * stops the scanner, pops its page on the main thread and parses the text as JSON into a
 * LinkCodeRequest. From that it builds a site and account and passes them, with the link code and
 * ShowScanLinkViewCommand, to the manual view's NextView. Before the scanner is shown, camera
 * permission is checked and requested as needed, the scanner page is rebuilt after a newly
 * obtained grant, and denials and errors end in alerts.
 */
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Models.Login;
using BrineNo.Models.User;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views;
using BrineNo.Views.Base;
using BrineNo.Views.Home;
using BrineNo.Views.Login;
using BrineNo.Views.Settings;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;

namespace BrineNo.ViewModels.Settings
{
    public class LinkAccountsViewModel : BaseViewModel
    {
        /// <summary>
        /// Replaced whenever InitializeScanPage runs; ShowScanLinkView pushes whichever page this
        /// field currently holds.
        /// </summary>
        private ZXingScannerPage scanPage;

        public ManualLinkAccountView ManualLinkAccountView { get; set; }

        public LinkAccountsViewModel(ManualLinkAccountView manualLinkAccountView)
        {
            PageTitle = Messages.LinkAccountPageTitle;
            ManualLinkAccountView = manualLinkAccountView;

            ShowManualLinkViewCommand = new Command(async () =>
            {
                await ShowManualLinkView();
            });

            ShowScanLinkViewCommand = new Command(async () =>
            {
                await ShowScanLinkView();
            });

            InitializeScanPage();
        }

        private void InitializeScanPage()
        {
            // The scanner only decodes QR codes.
            scanPage = new ZXingScannerPage(new ZXing.Mobile.MobileBarcodeScanningOptions
            {
                PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE }
            });

            // The handler is attached to each newly built page, so a rebuilt page also reports its
            // scans.
            scanPage.OnScanResult += new ZXingScannerPage.ScanResultDelegate((result) =>
            {
                // Scanning stops first so that the same code is not reported again while the page
                // closes.
                scanPage.IsScanning = false;

                // Navigation, parsing and alerts are marshalled onto the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PopAsync();

                    var parsed = Utility.Utils.DeserializeFromJson<LinkCodeRequest>(result.Text);
                    // A null parse result shows the invalid-QR alert instead of continuing.
                    if (parsed != null)
                    {
                        // Only the school name and the person's names from the code are filled in
                        // for the confirmation step.
                        var site = new SiteAccountResponse
                        {
                            Site = new BasicSiteResponse()
                            {
                                Name = parsed.SchoolName
                            },
                            Account = new BasicAccountResponse()
                            {
                                FirstName = parsed.FirstName,
                                LastName = parsed.LastName
                            }
                        };

                        // ShowScanLinkViewCommand is handed on as the try-again command for the
                        // next step.
                        await ManualLinkAccountView.NextView(site, parsed.LinkCode, ShowScanLinkViewCommand);
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert(
                            "",
                            Messages.InvalidQRCodeWarning,
                            Messages.MiscOk);
                    }
                });
            });
        }

        public ICommand ShowScanLinkViewCommand { get; protected set; }

        public ICommand ShowManualLinkViewCommand { get; protected set; }

        private async Task ShowManualLinkView()
        {
            if (GlobalResources.Instance.IsConnected)
            {
                // Shown only when online; otherwise the connection popup appears.
                await ManualLinkAccountView.ShowView(true);
            }
            else
            {
                IsFailedConnectionPopUpVisible = true;
            }
        }

        private async Task ShowScanLinkView()
        {
            try
            {
                var permission = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
                var recreateScanPage = false;

                // On iOS a denied permission is not requested again here. The method returns at
                // once, without waiting for the alert queued on the main thread.
                if (permission == PermissionStatus.Denied && Device.RuntimePlatform == Device.iOS)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // DisplayAlert returns false for its cancel button, here the settings
                        // button, which opens the app's settings through the app-settings: URI.
                        if (!await Application.Current.MainPage.DisplayAlert(
                             Messages.PermissionCameraMessageHeader,
                             Messages.PermissionCameraMessageBody,
                             Messages.AlertOK,
                             Messages.MiscGoToSettings))
                        {
                            await Launcher.OpenAsync(new Uri("app-settings:"));
                        }
                    });
                    return;
                }

                if (permission != PermissionStatus.Granted)
                {
                    // A page built before permission was granted is replaced by a new one if the
                    // request succeeds.
                    recreateScanPage = true;

                    // A rationale alert is shown first when the plugin reports that one should be.
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Camera))
                    {
                        await Application.Current.MainPage.DisplayAlert(
                            Messages.PermissionCameraMessageHeader,
                            Messages.PermissionCameraMessageBody,
                            Messages.MiscOk);
                    }

                    var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Camera);

                    // If the result lacks a camera entry, permission keeps its earlier non-granted
                    // value and the denied alert follows.
                    if (results.ContainsKey(Permission.Camera))
                    {
                        permission = results[Permission.Camera];
                    }
                }

                if (permission == PermissionStatus.Granted)
                {
                    if (recreateScanPage)
                    {
                        InitializeScanPage();
                    }

                    await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(scanPage);
                    return;
                }

                // Reached whenever permission is still not granted after the request.
                await Application.Current.MainPage.DisplayAlert(
                     "",
                     Messages.CameraPermissionDenied,
                     Messages.MiscOk);
            }
            catch (UnauthorizedAccessException)
            {
                // An UnauthorizedAccessException gets its own message and is not reported.
                await Application.Current.MainPage.DisplayAlert(
                   "",
                   Messages.CameraPermissionUnauthorized,
                   Messages.MiscOk);
            }
            catch (Exception e)
            {
                // Any other error is reported to App Center before the generic camera alert.
                Crashes.TrackError(e);
                await Application.Current.MainPage.DisplayAlert(
                  "",
                  Messages.CameraPermissionGenericError,
                  Messages.MiscOk);
            }
        }
    }
}
