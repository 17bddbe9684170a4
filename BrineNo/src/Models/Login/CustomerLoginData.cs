using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrineNo.Models.Login
{
    /// <summary>
    /// The signed-in parent and the pupil accounts joined to them. Pages bind Activated and
    /// JoinedAccountData through GlobalResources, so both raise PropertyChanged.
    /// </summary>
    public class CustomerLoginData : INotifyPropertyChanged
    {
        private bool _activated;
        private ObservableCollection<JoinedAccountData> _joinedAccountData = new ObservableCollection<JoinedAccountData>();

        public event PropertyChangedEventHandler PropertyChanged;

        public int UserID { get; set; }

        public string Title { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        /// <summary>
        /// False until the parent has verified their e-mail address; payments are blocked until
        /// then.
        /// </summary>
        public bool Activated
        {
            get => _activated;
            set
            {
                _activated = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<JoinedAccountData> JoinedAccountData
        {
            get => _joinedAccountData;
            set
            {
                _joinedAccountData = value;
                OnPropertyChanged();
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
