using System;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.Login;
using BrineNo.Models.Payments;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Payments;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Utils = BrineNo.Utility.Utils;

namespace BrineNo.Views.Payments
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SwitchAccountView
	{
		/// <summary>
		/// Defaults to None; this value is sent with "SelectedAccountChanged".
		/// </summary>
		public static readonly BindableProperty ItemListTypeProperty = BindableProperty.Create("ItemListType", typeof(ItemListType), typeof(SwitchAccountView), ItemListType.None, BindingMode.OneWay);

		public SwitchAccountView ()
		{
			InitializeComponent();
			BindingContext = new SwitchAccountViewModel();

			TapGestureRecognizer recognizer = new TapGestureRecognizer();
			recognizer.Tapped += async (s, a) =>
			{
				await HideView();
			};
			SwitchAccountBackground.GestureRecognizers.Add(recognizer);

			// If new selected Account is different to last user selected account, apply account change and reload screens
			LinkedAccountsListView.ItemSelected += async (sender, args) =>
			{
				// Clearing the selection fires ItemSelected again with a null item, which the null
				// check below ignores; clearing also lets the same row be tapped again.
				LinkedAccountsListView.SelectedItem = null;
				if (args.SelectedItem != null)
				{
					// Get selected account
					JoinedAccountData account = (JoinedAccountData) args.SelectedItem;
					// Get current account
					JoinedAccountData lastAccount = GlobalResources.Instance.SelectedAccount;

					// Rows not available for selection are ignored and the panel stays open.
					if (!account.AvailableForSelection)
					{
						return;
					}

					// The panel closes before the network call, so it is already hidden when the
					// load fails or an alert is shown.
					await HideView();

					if (!account.IsSelectedAccount)
					{
						// Update Selected Account
						GlobalResources.Instance.SelectedAccount = account;
						// Index of the last account in the list of joined accounts
						int lastIndex = GlobalResources.Instance.CustomerLoginData.JoinedAccountData.IndexOf(lastAccount);
						// Index of the new account in the list of joined accounts
						int newIndex = GlobalResources.Instance.CustomerLoginData.JoinedAccountData.IndexOf(account);
						// Reinsert both accounts in the list of joined accounts
						GlobalResources.Instance.CustomerLoginData.JoinedAccountData.RemoveAt(lastIndex);
						// Each account is removed and reinserted at its own index, so the order is
						// unchanged. Both accounts must be in the list: IndexOf returns -1
						// otherwise and RemoveAt throws.
						GlobalResources.Instance.CustomerLoginData.JoinedAccountData.Insert(lastIndex, lastAccount);
						GlobalResources.Instance.CustomerLoginData.JoinedAccountData.RemoveAt(newIndex);
						GlobalResources.Instance.CustomerLoginData.JoinedAccountData.Insert(newIndex, account);

						// Update Persistent Data
						Application.Current.Properties[AppConstants.SELECTED_ACCOUNT_PROPERTY] = Utils.SerializeToJson(new Tuple<int, int>(account.AccountID, account.SiteID));

						// Send new selected item type
						MessagingCenter.Send<object, ItemListType>(this, AppConstants.SELECTED_ACCOUNT_CHANGED, ItemListType);

						// reload page layouts here
						await LoadBasket();
					}
				}
			};

			// Set view to hidden at start
			IsVisible = false;
		}

		#region Get Basket
		/// <summary>
		/// Loads in the basket items when changing selected account
		/// </summary>
		/// <returns></returns>
		private async Task LoadBasket()
		{
			if (GlobalResources.Instance.IsConnected)
			{
				try
				{
					GlobalResources.Instance.ActiveBasket = await TransactionService.GetSiteBasketAsync();
				}
				catch (HttpCodeException e)
				{
					await HandleRequestHttpFailure(e);
				}
				catch (Exception e)
				{
					await HandleRequestException(e);
				}
			}
			else
			{
				await FailedConnectivityPopup();
			}
		}

		private async Task HandleRequestHttpFailure(HttpCodeException e)
		{
			if (e.ShouldRetry)
			{
				if (await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.SwitchAccountErrorRetry, Messages.MiscYes, Messages.MiscNo))
				{
					// Each retry that fails with a retryable error asks again. The loop ends only
					// on "No", a non-retryable error, success or lost connectivity.
					await LoadBasket();
				}
			}
			else
			{
				await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.SwitchAccountError, Messages.MiscOk);
			}
		}

		private async Task HandleRequestException(Exception e)
		{
			await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.SwitchAccountError, Messages.MiscOk);

			// The error is tracked only after the user dismisses the alert.
			Crashes.TrackError(e);
		}

		private async Task FailedConnectivityPopup()
		{
			await Application.Current.MainPage.DisplayAlert(string.Empty, Messages.FailedConnection, Messages.MiscOk);
		}
		#endregion

		public ItemListType ItemListType
		{
			get => (ItemListType)GetValue(ItemListTypeProperty);
			set
			{
				SetValue(ItemListTypeProperty, value);
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Executed after the view has been attached to Parent container
		/// Moves the Content off the screen to ready for animation
		/// </summary>
		public void Initialize()
		{
			// A 1 ms move places the content one parent-height below its slot, ready to slide in.
			// Parent must be a View, or the cast throws.
			SwitchAccountContent.TranslateTo(0, ((View)Parent).Height, 1);
		}

		public async Task ShowView()
		{
			IsVisible = true;
			// Scrolls without animation so the selected account is in view before the slide-up.
			LinkedAccountsListView.ScrollTo(GlobalResources.Instance.SelectedAccount, ScrollToPosition.MakeVisible, false);
			await SwitchAccountContent.TranslateTo(0, 0, 300, Easing.CubicOut);
		}

		public async Task HideView()
		{
			// Twice its own height moves the content fully below its slot before it is hidden.
			await SwitchAccountContent.TranslateTo(0, SwitchAccountContent.Height * 2, 300, Easing.CubicOut);
			IsVisible = false;
		}
	}
}
