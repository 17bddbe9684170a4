/*
 * Declares a payments view model with only an empty constructor, so all its behaviour comes from
 * BaseViewModel.
 */
using Microsoft.AppCenter.Crashes;
using BrineNo;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    public class SelectedAccountViewModel : BaseViewModel
    {      
        public SelectedAccountViewModel()
        {
            
        }
    }
}
