using BrineNo.ViewModels.ParentsEvening;
using BrineNo.Views.Base;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.ParentsEvening
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ParentsEveningSchedulePage : BaseContentPage
    {
        /// <summary>
        /// The parent's own appointments at one parents' evening, by day, and the PDF download.
        /// </summary>
        public ParentsEveningSchedulePage(int siteId, int meetingId, string meetingName)
        {
            InitializeComponent();

            BindingContext = new ParentsEveningScheduleViewModel(siteId, meetingId, meetingName);
        }
    }
}
