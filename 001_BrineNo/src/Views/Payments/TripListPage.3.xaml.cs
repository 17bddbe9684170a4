using Newtonsoft.Json;
using BrineNo.Helpers;
using BrineNo.Models;
using BrineNo.Models.Enums;
using BrineNo.Models.Objects;
using BrineNo.Models.Objects.Trips;
using BrineNo.Services.API;
using BrineNo.ViewModels;
using BrineNo.Views.Base;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TripListPage : BaseContentPage
    {
    }
}
