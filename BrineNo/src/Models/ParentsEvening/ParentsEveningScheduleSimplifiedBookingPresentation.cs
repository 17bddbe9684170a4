using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrineNo.Models.ParentsEvening
{
    /// <summary>
    /// One of the parent's booked appointments on their schedule. Expanded is screen state (the
    /// row shows its details) and raises PropertyChanged.
    /// </summary>
    public class ParentsEveningScheduleSimplifiedBookingPresentation : INotifyPropertyChanged
    {
        private bool _expanded;

        public event PropertyChangedEventHandler PropertyChanged;

        public DateTime FromTime { get; set; }

        public DateTime ToTime { get; set; }

        public string TeacherName { get; set; }

        public string PupilName { get; set; }

        public string Location { get; set; }

        public bool Expanded
        {
            get => _expanded;
            set
            {
                _expanded = value;
                OnPropertyChanged();
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
