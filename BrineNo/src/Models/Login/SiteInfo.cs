using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrineNo.Models.Login
{
    /// <summary>
    /// A school's contact details, loaded once per site at sign-in. IsSelected is screen state for
    /// the site switcher and raises PropertyChanged.
    /// </summary>
    public class SiteInfo : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public int SiteID { get; set; }

        public string SiteName { get; set; }

        /// <summary>
        /// The school's postal address.
        /// </summary>
        public string Description { get; set; }

        public string EmailAddress { get; set; }

        public string PhoneNumber { get; set; }

        public string LogoUrl { get; set; }

        public string SiteUrl { get; set; }

        public bool Active { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
