using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrineNo.Models
{
    /// <summary>
    /// A trip requirement the parent ticks (e.g. "has a passport"). Checked is the stored answer;
    /// Toggled is the switch on screen and is sent as the new answer.
    /// </summary>
    public class TripCheckBox : INotifyPropertyChanged
    {
        private bool _toggled;

        public event PropertyChangedEventHandler PropertyChanged;

        public int CheckBoxId { get; set; }

        public string Name { get; set; }

        public bool Checked { get; set; }

        /// <summary>
        /// Whether the parent may change the answer.
        /// </summary>
        public bool CanEdit { get; set; }

        public bool Toggled
        {
            get => _toggled;
            set
            {
                _toggled = value;
                OnPropertyChanged();
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
