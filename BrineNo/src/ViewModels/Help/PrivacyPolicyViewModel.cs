/*
 * Supplies the page title and the address of the privacy policy page, made by adding a fixed path
 * to the server location from RequestHandler.
 */
using Newtonsoft.Json;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using BrineNo.Views.Login;
using System;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Help
{
    class PrivacyPolicyViewModel : BaseViewModel
    {
        readonly String url = "/privacyPolicy.html";
        /// <summary>
        /// Built again on every read.
        /// </summary>
        public string FullURL => RequestHandler.GetServerLocationURL() + url;

        public PrivacyPolicyViewModel()
        {
            PageTitle = Messages.PrivacyPolicyTitle;
        }

    }
}
