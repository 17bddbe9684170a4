using System.ComponentModel;
using BrineNo.Resources;

namespace BrineNo.Models.Login
{
    /// <summary>
    /// One pupil account joined to the parent, at one site. An account is identified by
    /// AccountID and SiteID together.
    /// </summary>
    public class JoinedAccountData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public int AccountID { get; set; }

        public int SiteID { get; set; }

        public int SiteUserID { get; set; }

        public int SiteCustomerID { get; set; }

        /// <summary>
        /// The pupil's display name.
        /// </summary>
        public string FormattedName { get; set; }

        public string SchoolName { get; set; }

        /// <summary>
        /// The school line shown under the pupil's name.
        /// </summary>
        public string FormattedSchoolName { get; set; }

        /// <summary>
        /// Why the account cannot be used (e.g. awaiting approval); empty for a usable account.
        /// </summary>
        public string StatusText { get; set; }

        /// <summary>
        /// Whether the account can be chosen as the selected account.
        /// </summary>
        public bool AvailableForSelection { get; set; }

        public bool Disabled { get; set; }

        /// <summary>
        /// Whether this is GlobalResources' selected account (same AccountID and SiteID). It is
        /// read live, so a row shows the current selection whenever it is drawn.
        /// </summary>
        public bool IsSelectedAccount
        {
            get
            {
                JoinedAccountData selected = GlobalResources.Instance.SelectedAccount;
                return selected != null && selected.AccountID == AccountID && selected.SiteID == SiteID;
            }
        }

        /// <summary>
        /// Raises PropertyChanged for the named property, e.g. nameof(IsSelectedAccount) when the
        /// selected account changes.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
