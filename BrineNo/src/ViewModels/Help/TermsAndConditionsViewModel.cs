/*
 * Supplies the title and address of the terms and conditions page by adding a fixed path to the
 * server location that RequestHandler returns on each read.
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
    class TermsAndConditionsViewModel : BaseViewModel
    {
        readonly String url = "/termsAndConditions.html";
        public string FullURL => RequestHandler.GetServerLocationURL() + url;

        public TermsAndConditionsViewModel()
        {
            PageTitle = Messages.TermsAndConditionsTitle;
        }
    }
}
