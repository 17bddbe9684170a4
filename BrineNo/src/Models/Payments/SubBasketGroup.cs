using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BrineNo.Models.Payments
{
    /// <summary>
    /// One transaction of the basket: the items of one site customer that are paid together.
    /// Transactions checked out in one go share a TransactionGroupID. Amounts are in pence.
    /// Two groups are equal when they stand for the same transaction, so a clone matches its
    /// original.
    /// </summary>
    public class SubBasketGroup : Group<TransactionItem>, ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// The transaction's state, numbered like <see cref="TransactionStatus"/>.
        /// </summary>
        public enum Status
        {
            BASKET = 0,
            PENDING = 1,
            COMPLETE = 2,
            FUTUREPAY_TEMPLATE = 3,
            FAILED = 4
        }

        private bool _isExpanded;

        public event PropertyChangedEventHandler PropertyChanged;

        public int SiteID { get; set; }

        public int SiteCustomerID { get; set; }

        public int TransactionID { get; set; }

        public int TransactionGroupID { get; set; }

        /// <summary>
        /// A <see cref="PaymentProcessorType"/> or <see cref="PaymentMethodType"/> number.
        /// </summary>
        public int? PaymentProcessorID { get; set; }

        /// <summary>
        /// For VMS payments, a <see cref="VmsSubProviderType"/> number.
        /// </summary>
        public int? VmsSubProviderID { get; set; }

        /// <summary>
        /// The school bank account the payment goes to.
        /// </summary>
        public int? BankAccountID { get; set; }

        /// <summary>
        /// A <see cref="Status"/> number.
        /// </summary>
        public int StatusID { get; set; }

        /// <summary>
        /// Set once checkout has been started for the group and it has left the basket.
        /// </summary>
        public bool Actioned { get; set; }

        /// <summary>
        /// Whether the group's items are shown; screen state.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The total of the group's items, so it stays right when items are merged or removed.
        /// </summary>
        public int BasketTotal => ItemDetails?.Sum(i => i.PaymentAmount) ?? 0;

        /// <summary>
        /// A copy with its own item list (the items themselves are shared), so items can be added
        /// to or reordered in the copy without changing the original.
        /// </summary>
        public object Clone()
        {
            var clone = (SubBasketGroup)MemberwiseClone();
            clone.PropertyChanged = null;
            clone.ItemDetails = ItemDetails != null ? new List<TransactionItem>(ItemDetails) : null;
            return clone;
        }

        public override bool Equals(object obj)
        {
            return obj is SubBasketGroup other
                && other.SiteID == SiteID
                && other.SiteCustomerID == SiteCustomerID
                && other.TransactionID == TransactionID;
        }

        public override int GetHashCode()
        {
            return (SiteID, SiteCustomerID, TransactionID).GetHashCode();
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
