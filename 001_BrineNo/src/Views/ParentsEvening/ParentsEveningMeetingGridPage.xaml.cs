using BrineNo.ViewModels.ParentsEvening;
using BrineNo.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.ParentsEvening
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ParentsEveningMeetingGridPage : BaseContentPage
    {
        /// <summary>
        /// Each page instance owns a new view model for exactly one site and meeting.
        /// </summary>
        public ParentsEveningMeetingGridPage(int siteId, int meetingId)
        {
            InitializeComponent();

            // Set after InitializeComponent so the XAML-created bindings exist and resolve against
            // this site's meeting view model.
            BindingContext = new ParentsEveningMeetingGridViewModel(siteId, meetingId);
        }
    }
}
