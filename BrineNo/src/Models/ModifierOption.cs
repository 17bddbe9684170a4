using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrineNo.Models
{
    /// <summary>
    /// A variant of a shop item. PriceDifference (pence) is added to the item's price.
    /// IsSelected is screen state and raises PropertyChanged.
    /// </summary>
    public class ModifierOption : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public int ModifierOptionID { get; set; }

        public string Name { get; set; }

        public int PriceDifference { get; set; }

        public bool OutOfStock { get; set; }

        public bool LowStock { get; set; }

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
