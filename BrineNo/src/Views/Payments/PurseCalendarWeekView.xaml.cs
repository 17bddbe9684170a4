using System;
using System.ComponentModel;
using BrineNo.Models.Payments.Calendar;
using BrineNo.ViewModels.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Payments
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PurseCalendarWeekView : ContentView
	{
		public PurseCalendarWeekView()
		{
			// Builds the XAML tree; SessionDataStack and DayDisabled exist only after this.
			InitializeComponent();
		}

         
        public Page ParentPage { get; set; }
        public bool ReadOnly { get; set; }

        /// <summary>
        /// A tap on a session cell books or changes that session through the calendar page's view
        /// model. The cell's parameter is its day column (0 to 6). Read-only weeks, days that are
        /// disabled or outside the month, and sessions that cannot be changed ignore the tap.
        /// </summary>
        private void OnSessionTapped(object sender, EventArgs e)
        {
            var sessionRow = ((BindableObject)sender).BindingContext as PurseCalendarSessionRow;
            var week = BindingContext as PurseCalendarWeekRow;
            if (ReadOnly || ParentPage == null || sessionRow == null || week == null)
                return;

            int day = int.Parse((string)((TappedEventArgs)e).Parameter);
            PurseCalendarSessionData sessionData = sessionRow.SessionData[day];
            if (!week.DaysEnabled[day] || week.DaysOfTheMonth[day] == null || (sessionData != null && !sessionData.CanChange))
                return;

            var request = new PurseCalendarSessionRequest
            {
                SessionId = sessionRow.SessionId,
                DayOfMonth = (int)week.DaysOfTheMonth[day],
                SessionData = sessionData
            };
            var orderSessionCommand = ((PurseCalendarViewModel)ParentPage.BindingContext).OrderSessionCommand;
            if (orderSessionCommand.CanExecute(request))
                orderSessionCommand.Execute(request);
        }

    }
}
