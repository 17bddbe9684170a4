namespace BrineNo.ViewModels.Payments
{
	using BrineNo.RestService;
	using BrineNo.Resources;
	using BrineNo.Resources.Messages;
	using BrineNo.Views.Base;
	using BrineNo.Views.Payments;

	using System;
	using System.Threading.Tasks;
	using System.Windows.Input;

	using Xamarin.Forms;

	using Microsoft.AppCenter.Crashes;

	/// <summary>
	/// Product list page state; items are groups of ProductListItem, and tapping one opens
	/// StockItemActionView rather than navigating to a new page.
	/// </summary>
	public class StockItemListViewModel : ItemListViewModel<ListViewGrouping<Models.ProductListItem>>
	{
		public StockItemListViewModel()
		{
			//Set initial values for labels
			this.PageTitle = Messages.StockItemListPageTitle;
			this.RetryMessage = Messages.StockItemListPageRetryMessage;
			this.ItemListType = ItemListType.Product;

			// Refresh is blocked while a load is running; the retry tap instead depends on
			// RetryEnabled.
			this.RefreshCommand = new Command(async () => await this.LoadMoreItems(), () => !this.IsBusy);
			this.TapToRefreshViewCommand = new Command(async () => await this.LoadMoreItems(), () => this.RetryEnabled);
			this.OpenStockItemDetailsCommand = new Command(
				async (product) => await this.OpenStockItemDetailsAsync(product),
				(product) => !this.IsBusy);
		}

		/// <summary>
		/// Gets the StockItemActionView.
		/// </summary>
		/// <value>The StockItemActionView.</value>
		public StockItemActionView StockItemActionView { get; set; }

		/// <summary>
		/// Gets the Open Stock Item Details command.
		/// </summary>
		/// <value>The Open Stock Item Details command.</value>
		public ICommand OpenStockItemDetailsCommand { get; protected set; }

		protected override void Initialize()
		{
			base.Initialize();
			// StockItemActionView must be assigned before Initialize runs, since it is
			// dereferenced here without a null check.
			this.StockItemActionView.Initialize();
		}

		/// <summary>
		/// async void because it overrides a void hook; an exception from HideView cannot be
		/// awaited by the caller.
		/// </summary>
		protected override async void OnDisappearing()
		{
			base.OnDisappearing();

			if (this.StockItemActionView.IsVisible)
			{
				await this.StockItemActionView.HideView();
			}
		}

		/// <summary>
		/// Loads the full product list.
		/// </summary>
		public override async Task LoadMoreItems()
		{
			this.IsBusy = true;

			try
			{
				if (GlobalResources.Instance.IsConnected)
				{
					Items = await StockItemService.GetFullProductListAsync();
				}
				else
				{
					// When offline the popup is shown but Items is left as before, and the
					// empty-list check below still runs against it.
					this.IsFailedConnectionPopUpVisible = true;
				}

				ProcessItemQuantity(Messages.StockItemListPageNoProductsAvailable);

				this.IsRetryVisible = false;
			}
			catch (Exceptions.HttpCodeException httpCodeException)
			{
				// Passes LoadMoreItems so the shared handler can offer a retry of the whole load.
				this.HandleRequestFailure(httpCodeException, this.LoadMoreItems);
			}
			catch (Exception exception)
			{
				Crashes.TrackError(exception);
			}
			finally
			{
				this.IsBusy = false;
			}
		}

		/// <summary>
		/// Open the stock item page with the details of the tapped product.
		/// </summary>
		/// <returns>Task.</returns>
		/// <param name="productDetails">Stock item top up details.</param>
		private async Task OpenStockItemDetailsAsync(object productDetails)
		{
			if (productDetails is Models.ProductListItem selectedProduct)
			{
				this.StockItemActionView.SetProductDetails(selectedProduct);
				// Lets the action view reload the list after it changes a product, so quantities
				// shown here stay current.
				this.StockItemActionView.SetReloadProducts(this.LoadMoreItems);
				await this.StockItemActionView.ShowView();
			}
		}
	}
}
