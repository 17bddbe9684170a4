/*
 * Builds the web address of a form-completion page for one trip item, or leaves the page with an
 * alert when it can't. When the view appears, it checks the trip item's form ID and asks the form
 * service whether that form was already submitted. It then fetches a short-lived access token and
 * the site's web app base address, and adds query parameters built from the selected account and
 * site user. The finished address is published through a change-notifying property for the view to
 * bind to. On leaving, the trip item is broadcast so listeners can react to a possible submission
 * change.
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Models.User;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Forms;
using BrineNo.Views.Home;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Forms
{
    public class FormCompletionViewModel : BaseViewModel
    {
        /// <summary>
        /// Set once at construction; its FormId and HasMultipleFormsToComplete drive the whole
        /// load, and it is the payload of the message sent on disappearing.
        /// </summary>
        private TripListItem _tripListItem;

        public FormCompletionViewModel(TripListItem tripListItem)
        {
            _tripListItem = tripListItem;
            PageTitle = Messages.FormCompletionTitle;
        }

        private string _formCompletionUrl;
        public string FormCompletionUrl
        {
            get => _formCompletionUrl;
            set
            {
                _formCompletionUrl = value;
                OnPropertyChanged(nameof(FormCompletionUrl));
            }
        }

        protected override async void OnAppearing()
        {
            // A missing ID and an ID of 0 both count as no form, so the page alerts and pops
            // itself before setting the busy state or calling any service.
            if (!_tripListItem.FormId.HasValue || _tripListItem.FormId.GetValueOrDefault() == 0)
            {
                await Application.Current.MainPage.DisplayAlert(string.Empty,
                    Messages.FormCompletionUnavailable, Messages.MiscOk);
                await ((RootMasterDetailPage) Application.Current.MainPage).Detail.Navigation.PopAsync();
                return;
            }

            IsBusy = true;

            try
            {
                // FormId is known to be non-null here, so the fallback to 0 is not reached.
                var submittedCheck = await FormService.IsFormSubmitted(_tripListItem.FormId ?? default(int));
                if (submittedCheck)
                {
                    // Busy is cleared before the alert because the early return below skips the
                    // reset at the end of the method.
                    IsBusy = false;
                    await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.FormCompletionAlreadySubmitted,
                        Messages.MiscOk);
                    await ((RootMasterDetailPage) Application.Current.MainPage).Detail.Navigation.PopAsync();
                    return;
                }

                var tokenResponse = await UserService.GetShortLivedAccessToken();
                var urlDto = await SiteAccountService.GetSiteWebapp();

                // Items with several forms open the list page and others open the submit page
                // directly; both addresses get the same query parameters.
                var pageUrl = _tripListItem.HasMultipleFormsToComplete ? 
                    urlDto.BrinenoNgWebappUrl + "/mobile/forms"
                    : urlDto.BrinenoNgWebappUrl + "/mobile/submit-form";

                var urlBuilder = new OnlinePathBuilder(pageUrl)
                    .AddRequestParameter("siteId", GlobalResources.Instance.SelectedAccount.SiteID)
                    .AddRequestParameter("accountId",
                        GlobalResources.Instance.SelectedAccount.AccountID.ToString())
                    .AddRequestParameter("formId", _tripListItem.FormId.GetValueOrDefault().ToString())
                    .AddRequestParameter("siteUserId",
                        GlobalResources.Instance.GetSiteUserIDFromSiteId(GlobalResources.Instance.SelectedAccount.SiteID)
                            .ToString())
                    .AddRequestParameter("accessToken", tokenResponse.AccessToken);

                FormCompletionUrl = urlBuilder.Build();
            }
            catch (HttpCodeException e)
            {
                // ShouldRetry only chooses between the retry and no-retry wording; in both cases
                // the page is popped afterwards.
                await Application.Current.MainPage.DisplayAlert(
                    string.Empty,
                    e.ShouldRetry
                        ? Messages.FormCompletionFailedToLoadRetry
                        : Messages.FormCompletionFailedToLoadNoRetry,
                    Messages.MiscOk);
                await ((RootMasterDetailPage) Application.Current.MainPage).Detail.Navigation.PopAsync();
            }
            catch (Exception e)
            {
                // Any other failure is reported to App Center Crashes and shown with the no-retry
                // wording before the page is popped.
                Crashes.TrackError(e);
                await Application.Current.MainPage.DisplayAlert(
                    string.Empty,
                    Messages.FormCompletionFailedToLoadNoRetry,
                    Messages.MiscOk);
                await ((RootMasterDetailPage) Application.Current.MainPage).Detail.Navigation.PopAsync();
            }

            // Reached after success or after either catch block, clearing the busy flag set before
            // the try.
            IsBusy = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Sent every time the page disappears, whether or not a form was submitted, with this
            // view model as the sender.
            MessagingCenter.Send<Object, TripListItem>(this, AppConstants.FORM_SUBMISSION_CHANGED, _tripListItem);
        }
    }
}
