using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrineNo.Models.Settings.PayAgreements
{
    /// <summary>
    /// A card saved for later payments (a pay agreement). PayAgreementID is positive for a stored
    /// card; the "new card" choice uses -1. IsSelected is screen state and raises
    /// PropertyChanged.
    /// </summary>
    public class SavedCardDetails : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public int PayAgreementID { get; set; }

        public int SiteID { get; set; }

        public string SiteName { get; set; }

        public int SiteCustomerID { get; set; }

        /// <summary>
        /// The transaction the card was saved with.
        /// </summary>
        public int TransactionID { get; set; }

        /// <summary>
        /// The school bank account the card pays into; -1 for any VMS account.
        /// </summary>
        public int BankAccountID { get; set; }

        /// <summary>
        /// The parent's own name for the card.
        /// </summary>
        public string CustomerRef { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime? LastUsed { get; set; }

        /// <summary>
        /// False until a payment with the card has succeeded.
        /// </summary>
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
