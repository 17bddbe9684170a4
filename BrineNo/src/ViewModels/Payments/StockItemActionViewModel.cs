using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Payments;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
    /// <summary>
    /// Backs the shop item panel: the chosen modifier, the quantity (1 to 10) or the entered price,
    /// the resulting total, and adding the item to the basket. Amounts are in minor units.
    /// </summary>
    public class StockItemActionViewModel : BaseViewModel
    {
        private const int MinimumQuantity = 1;
        private const int MaximumQuantity = 10;

        private readonly StockItemActionView stockItemActionView;
        private ProductListItem _productDetails;
        private ModifierOption _selectedProductModifier;
        private int _quantity = MinimumQuantity;
        private string _price;

        public StockItemActionViewModel(StockItemActionView stockItemActionView)
        {
            this.stockItemActionView = stockItemActionView;

            AddToBasketCommand = new Command(async () => await AddToBasketAsync());
            CloseViewCommand = new Command(async () => await stockItemActionView.HideView());
            IncreaseQuantityCommand = new Command(() => Quantity = Math.Min(Quantity + 1, MaximumQuantity));
            DecreaseQuantityCommand = new Command(() => Quantity = Math.Max(Quantity - 1, MinimumQuantity));
        }

        /// <summary>
        /// Reloads the product list after an item was added, so stock levels shown there stay
        /// current.
        /// </summary>
        public Func<Task> ReloadProductsAsync { get; set; }

        /// <summary>
        /// Starts the panel afresh for the given product: no modifier chosen, quantity 1, no price.
        /// </summary>
        public void Initialize(ProductListItem productDetails)
        {
            ProductDetails = productDetails;
            SelectedProductModifier = null;
            if (productDetails.Modifiers != null)
            {
                foreach (ModifierOption modifier in productDetails.Modifiers)
                {
                    modifier.IsSelected = false;
                }
            }
            Quantity = MinimumQuantity;
            Price = string.Empty;
        }

        public ICommand AddToBasketCommand { get; protected set; }
        public ICommand CloseViewCommand { get; protected set; }
        public ICommand IncreaseQuantityCommand { get; protected set; }
        public ICommand DecreaseQuantityCommand { get; protected set; }

        public ProductListItem ProductDetails
        {
            get => _productDetails;
            set
            {
                _productDetails = value;
                OnPropertyChanged(nameof(ProductDetails));
                OnPropertyChanged(nameof(IsOutOfStock));
                OnPropertyChanged(nameof(Total));
            }
        }

        /// <summary>
        /// The modifier picked in the list; only it is marked IsSelected.
        /// </summary>
        public ModifierOption SelectedProductModifier
        {
            get => _selectedProductModifier;
            set
            {
                if (_selectedProductModifier != null)
                {
                    _selectedProductModifier.IsSelected = false;
                }
                _selectedProductModifier = value;
                if (_selectedProductModifier != null)
                {
                    _selectedProductModifier.IsSelected = true;
                }
                OnPropertyChanged(nameof(SelectedProductModifier));
                OnPropertyChanged(nameof(IsOutOfStock));
                OnPropertyChanged(nameof(Total));
            }
        }

        public int Quantity
        {
            get => _quantity;
            set
            {
                _quantity = value;
                OnPropertyChanged(nameof(Quantity));
                OnPropertyChanged(nameof(Total));
            }
        }

        /// <summary>
        /// The price the parent enters, in whole units, for items whose price is not fixed.
        /// </summary>
        public string Price
        {
            get => _price;
            set
            {
                _price = value;
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(Total));
            }
        }

        /// <summary>
        /// Out of stock when the item or the chosen modifier is.
        /// </summary>
        public bool IsOutOfStock => (ProductDetails?.OutOfStock ?? false) || (SelectedProductModifier?.OutOfStock ?? false);

        /// <summary>
        /// (The price, or the entered price) plus the modifier's difference, times the quantity.
        /// </summary>
        public int Total
        {
            get
            {
                if (ProductDetails == null)
                {
                    return 0;
                }

                return (UnitPrice + (SelectedProductModifier?.PriceDifference ?? 0)) * Quantity;
            }
        }

        /// <summary>
        /// The entered price when the item asks for one, else the item's price.
        /// </summary>
        private int UnitPrice => ProductDetails.PriceRequired ? EnteredPrice : ProductDetails.Price;

        /// <summary>
        /// The entered price in minor units; text that is not a number gives 0.
        /// </summary>
        private int EnteredPrice
        {
            get
            {
                decimal.TryParse(Price, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal price);
                return (int)(price * 100);
            }
        }

        private async Task AddToBasketAsync()
        {
            if (IsBusy || ProductDetails == null)
            {
                return;
            }

            if (!GlobalResources.Instance.IsConnected)
            {
                IsFailedConnectionPopUpVisible = true;
                return;
            }

            if (ProductDetails.HasModifiers && SelectedProductModifier == null)
            {
                await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.StockItemActionViewSelectOption, Messages.MiscOk);
                return;
            }

            if (ProductDetails.PriceRequired && EnteredPrice <= 0)
            {
                await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.StockItemActionViewInvalidPrice, Messages.MiscOk);
                return;
            }

            IsBusy = true;
            try
            {
                BasketValidationData result = await TransactionService.AddProductToBasketAsync(
                    ProductDetails.ItemID,
                    UnitPrice,
                    Quantity,
                    SelectedProductModifier?.ModifierOptionID);

                if (result == null)
                {
                    await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.QuickPayViewFailedBasket, Messages.MiscOk);
                }
                else if (result.IsError)
                {
                    await Application.Current.MainPage.DisplayAlert(string.Empty, result.ErrorMessage, Messages.MiscOk);
                }
                else
                {
                    // A warning still means the item went into the basket.
                    if (result.IsWarning)
                    {
                        await Application.Current.MainPage.DisplayAlert(string.Empty, result.WarningMessage, Messages.MiscOk);
                    }

                    GlobalResources.Instance.ActiveBasket = result.MobileBasket;

                    await stockItemActionView.HideView();

                    if (ReloadProductsAsync != null)
                    {
                        await ReloadProductsAsync();
                    }
                }
            }
            catch (HttpCodeException)
            {
                await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.QuickPayViewFailedBasket, Messages.MiscOk);
            }
            catch (Exception exception)
            {
                await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.QuickPayViewFailedBasket, Messages.MiscOk);
                Crashes.TrackError(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
