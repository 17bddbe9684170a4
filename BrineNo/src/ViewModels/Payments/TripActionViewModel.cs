using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Interfaces;
using BrineNo.Models;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.RestService;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Base;
using BrineNo.Views.Forms;
using BrineNo.Views.Home;
using BrineNo.Views.Payments;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BrineNo.ViewModels.Payments
{
	/// <summary>
	/// Decides which quick actions and which amount text to show for one trip, and runs those
	/// actions.
	/// </summary>
	public class TripActionViewModel : BaseViewModel
	{
		private TripListItem _tripListItem;
		private bool _showSecurePlace;
		private bool _showGiveConsent;
		private bool _showCompleteForm;
		private bool _showMakePayment;
		private bool _showPlaceSecured;
		private bool _showFormExpired;
		private bool _displayTwoOptionsTripActionView;
		private string _amount;
		private Color _amountColor;
		private bool _showPaymentHistory;

		public TripActionViewModel()
		{
			this.OpenDetailsCommand = new Command(async () => await this.DoOpenTripDetails(), () => !this.IsBusy);
			this.PaymentHistoryCommand = new Command(async () => await this.DoOpenPaymentHistory(), () => !this.IsBusy);
			this.CloseViewCommand = new Command(async () => await this.CloseViewAsync());
			this.TopupCommand = new Command(async () => await this.TopupBalance(), () => !this.IsBusy);
			this.ConsentCommand = new Command(async () => await this.ProvideConsent(), () => !this.IsBusy);
			this.CompleteFormCommand = new Command(async () => await this.CompleteForm(), () => !this.IsBusy);
			this.SecurePlaceCommand = new Command(async () => await this.SecurePlace(), () => !this.IsBusy);

			// Other screens broadcast these messages after consent or a form changes, and the view
			// rebuilds from the new item; Cleanup must unsubscribe or this instance stays
			// referenced.
			MessagingCenter.Subscribe<object, TripListItem>(this, AppConstants.CONSENT_CHANGED, (sender, tripListItem) =>
			{
				this.Initialize(tripListItem);
			});

			MessagingCenter.Subscribe<object, TripListItem>(this, AppConstants.FORM_SUBMISSION_CHANGED, (sender, tripListItem) =>
			{
				this.Initialize(tripListItem);
			});
		}

		/// <summary>
		/// Gets or sets the ActionView.
		/// </summary>
		/// <value>The ActionView.</value>
		public IActionView ActionView { get; set; }

		/// <summary>
		/// Gets or sets the QuickPayView.
		/// </summary>
		/// <value>The QuickPayView.</value>
		public QuickPayView QuickPayView { get; set; }

		/// <summary>
		/// Gets or sets the ConsentView.
		/// </summary>
		/// <value>The ConsentView.</value>
		public ConsentActionView ConsentActionView { get; set; }

		/// <summary>
		/// Initialize the specified TripListItem.
		/// </summary>
		/// <param name="tripListItem">Trip list item.</param>
		public void Initialize(TripListItem tripListItem)
		{
			this.TripListItem = tripListItem;
		}

		/// <summary>
		/// Gets the Open Trip Details command.
		/// </summary>
		/// <value>The Open Trip Details command.</value>
		public ICommand OpenDetailsCommand { get; protected set; }

		/// <summary>
		/// Gets the Open Payment History command.
		/// </summary>
		/// <value>The Open Payment History command.</value>
		public ICommand PaymentHistoryCommand { get; protected set; }

		/// <summary>
		/// Gets the close view command.
		/// </summary>
		/// <value>The close view command.</value>
		public ICommand CloseViewCommand { get; protected set; }

		/// <summary>
		/// Gets the topup command.
		/// </summary>
		/// <value>The topup command.</value>
		public ICommand TopupCommand { get; protected set; }

		/// <summary>
		/// Gets the consent command.
		/// </summary>
		/// <value>The Consent command.</value>
		public ICommand ConsentCommand { get; protected set; }

		/// <summary>
		/// Gets the form completion command.
		/// </summary>
		/// <value>The Form completion command.</value>
		public ICommand CompleteFormCommand { get; protected set; }

		/// <summary>
		/// Gets the secure place command.
		/// </summary>
		/// <value>The Secure place command.</value>
		public ICommand SecurePlaceCommand { get; protected set; }

		/// <summary>
		/// Gets or sets the trip.
		/// </summary>
		/// <value>The trip.</value>
		public TripListItem TripListItem
		{
			get
			{
				return this._tripListItem;
			}

			set
			{
				this._tripListItem = value;

				if (this._tripListItem != null)
				{
					// Every flag is reset first so no option from a previously shown trip survives
					// into the new one.
					this.DisplayTwoOptionsTripActionView = false;

					this.ShowSecurePlace = this.ShowGiveConsent = this.ShowMakePayment = this.ShowPlaceSecured = this.ShowCompleteForm = this.ShowFormExpired = false;

					// Each branch below matches exactly one available action and uses the
					// two-option layout, hiding that action when the trip CannotBeJoined; for example
					// payment alone with CannotBeJoined true shows no payment button.
					if (!this.TripListItem.CanMakeQuickActionSecurePlace() && !this.TripListItem.CanMakeQuickActionGiveConsent() && !this.TripListItem.CanMakeQuickActionCompleteForm() && this.TripListItem.CanMakeQuickActionPayment() && !this.TripListItem.ShowQuickActionPlaceSecured())
					{
						this.DisplayTwoOptionsTripActionView = true;
						this.ShowMakePayment = !this.TripListItem.CannotBeJoined();
					}
					else if (!this.TripListItem.CanMakeQuickActionSecurePlace() && (this.TripListItem.CanMakeQuickActionGiveConsent() || this.TripListItem.CanMakeQuickActionCompleteForm()) && (!this.TripListItem.CanMakeQuickActionPayment() && !this.TripListItem.ShowQuickActionPlaceSecured()))
					{
						this.DisplayTwoOptionsTripActionView = true;
						this.ShowGiveConsent = this.TripListItem.CanMakeQuickActionGiveConsent() && !this.TripListItem.CannotBeJoined();
						this.ShowCompleteForm = this.TripListItem.CanMakeQuickActionCompleteForm() && !this.TripListItem.CannotBeJoined();
					}
					else if (!this.TripListItem.CanMakeQuickActionSecurePlace() && !this.TripListItem.CanMakeQuickActionGiveConsent() && !this.TripListItem.CanMakeQuickActionCompleteForm() && !this.TripListItem.CanMakeQuickActionPayment() && this.TripListItem.ShowQuickActionPlaceSecured())
					{
						this.DisplayTwoOptionsTripActionView = true;
						// An expired form replaces the place-secured indicator, so at most one of
						// the two is shown.
						this.ShowPlaceSecured = !this.TripListItem.CannotBeJoined() && !this.TripListItem.FormExpired;
						this.ShowFormExpired = this.TripListItem.FormExpired;
					}
					else if (this.TripListItem.CanMakeQuickActionSecurePlace() && !this.TripListItem.CanMakeQuickActionGiveConsent() && !this.TripListItem.CanMakeQuickActionCompleteForm() && !this.TripListItem.CanMakeQuickActionPayment() && !this.TripListItem.ShowQuickActionPlaceSecured())
					{
						this.DisplayTwoOptionsTripActionView = true;
						this.ShowSecurePlace = !this.TripListItem.CannotBeJoined();
					}
					else
					{
						this.ShowGiveConsent = this.TripListItem.CanMakeQuickActionGiveConsent();
						this.ShowCompleteForm = this.TripListItem.CanMakeQuickActionCompleteForm();
						this.ShowSecurePlace = this.TripListItem.CanMakeQuickActionSecurePlace();
						this.ShowMakePayment = this.TripListItem.CanMakeQuickActionPayment();
					}

					// Neutral grey is the default, overridden only for overpaid or owing amounts.
					this.AmountColor = (Color)Application.Current.Resources["BrinenoGrey"];

					if (!this.TripListItem.OnTrip)
					{
						// Not on the trip: priced trips show no amount, only free ones show the
						// free label.
						this.Amount = this.TripListItem.ZeroPriced ? Messages.TripListPageFree : string.Empty;
					}
					else
					{
						if (this.TripListItem.ZeroPriced)
						{
							if (this.TripListItem.HasOverPaid)
							{
								// A free trip can still carry an overpayment, which takes
								// precedence over the free label.
								this.Amount = this.TripListItem.OverPaid.ToString();
								this.AmountColor = (Color)Application.Current.Resources["PositiveColor"];
							}
							else
							{
								this.Amount = Messages.TripListPageFree;
							}
						}
						else
						{
							if (this.TripListItem.HasOverPaid)
							{
								this.Amount = this.TripListItem.OverPaid.ToString();
								this.AmountColor = (Color)Application.Current.Resources["PositiveColor"];
							}
							else if (this.TripListItem.HasOwing)
							{
								this.Amount = this.TripListItem.Owing.ToString();
								this.AmountColor = (Color)Application.Current.Resources["NegativeColor"];
							}
							else
							{
								// Neither overpaid nor owing, so Owing is shown in grey, typically
								// a zero balance.
								this.Amount = this.TripListItem.Owing.ToString();
							}
						}
					}
				}

				// Raised even for null, so bindings still refresh when the item is cleared.
				this.OnPropertyChanged("TripListItem");
			}
		}

		/// <summary>
		/// Secures a place on the trip.
		/// </summary>
		/// <returns>Task.</returns>
		private async Task SecurePlace()
		{
			if (GlobalResources.Instance.IsConnected)
			{
				this.IsBusy = true;
				// The button is hidden during the call to stop a second request and restored in
				// finally unless the place was secured.
				this.ShowSecurePlace = false;

				try
				{
					var validationData = await TripService.AddAccountToTrip(this.TripListItem.ItemID);

					if (validationData.IsError)
					{
						await this.HandleSecurePlaceFailure(false, null, validationData.ErrorMessage);
					}
					else if (validationData.IsWarning)
					{
						await this.HandleSecurePlaceFailure(false, null, validationData.WarningMessage);
					}
					else
					{
						// Updates the local item, recomputes this instance's options and broadcasts
						// TripPlaceSecured so the trip list and details refresh.
						this.TripListItem.OnTrip = true;
						this.Initialize(this.TripListItem);
						MessagingCenter.Send<object, TripListItem>(this, AppConstants.TRIP_PLACE_SECURED, this.TripListItem);

						if (this.ActionView != null)
						{
							await this.ActionView.HideView();
						}
					}
				}
				catch (Exceptions.HttpCodeException httpCodeException)
				{
					// Only a retryable HTTP failure offers Retry; other errors show a plain OK
					// alert.
					await this.HandleSecurePlaceFailure(httpCodeException.ShouldRetry, this.SecurePlace, httpCodeException.ShouldRetry ? Messages.TripAllocatePlaceFail : Messages.TripAllocatePlaceFailRetry);
				}
				catch (Exception exception)
				{
					Crashes.TrackError(exception);
					await this.HandleSecurePlaceFailure(false, null, Messages.TripAllocatePlaceFailRetry);
				}
				finally
				{
					this.IsBusy = false;
					this.ShowSecurePlace = !this.TripListItem.OnTrip;
				}
			}
			else
			{
				this.IsFailedConnectionPopUpVisible = true;
			}
		}

		/// <summary>
		/// Handles the secure place failure.
		/// </summary>
		/// <returns>The secure place failure.</returns>
		/// <param name="retryFunction">Retry function.</param>
		/// <param name="message">Message.</param>
		private async Task HandleSecurePlaceFailure(bool retry, Func<Task> retryFunction, string message)
		{
			// Without both the retry flag and a function, the given message is shown with OK only.
			if (retry && retryFunction != null)
			{
				if (await Application.Current.MainPage.DisplayAlert(string.Empty, message, Messages.MiscRetry, Messages.MiscCancel))
				{
					// The retry runs on this thread, since SecurePlace sets bindable properties and
					// shows alerts.
					await retryFunction();
				}
			}
			else
			{
				await Application.Current.MainPage.DisplayAlert(string.Empty, message, Messages.MiscOk);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance show SecurePlace.
		/// </summary>
		/// <value><c>true</c> if this instance show SecurePlace; otherwise, <c>false</c>.</value>
		public bool ShowSecurePlace
		{
			get
			{
				return this._showSecurePlace;
			}

			set
			{
				this._showSecurePlace = value;
				this.OnPropertyChanged("ShowSecurePlace");
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance show GiveConsent.
		/// </summary>
		/// <value><c>true</c> if this instance show GiveConsent; otherwise, <c>false</c>.</value>
		public bool ShowGiveConsent
		{
			get
			{
				return this._showGiveConsent;
			}

			set
			{
				this._showGiveConsent = value;
				this.OnPropertyChanged("ShowGiveConsent");
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance show complete form.
		/// </summary>
		/// <value><c>true</c> if this instance show complete form; otherwise, <c>false</c>.</value>
		public bool ShowCompleteForm
		{
			get
			{
				return this._showCompleteForm;
			}

			set
			{
				this._showCompleteForm = value;
				this.OnPropertyChanged("ShowCompleteForm");
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance show MakePayment.
		/// </summary>
		/// <value><c>true</c> if this instance show MakePayment; otherwise, <c>false</c>.</value>
		public bool ShowMakePayment
		{
			get
			{
				return this._showMakePayment;
			}

			set
			{
				this._showMakePayment = value;
				this.OnPropertyChanged("ShowMakePayment");
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance show placeSecured.
		/// </summary>
		/// <value><c>true</c> if this instance show placeSecured; otherwise, <c>false</c>.</value>
		public bool ShowPlaceSecured
		{
			get
			{
				return this._showPlaceSecured;
			}

			set
			{
				this._showPlaceSecured = value;
				this.OnPropertyChanged("ShowPlaceSecured");
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance show form expired.
		/// </summary>
		/// <value><c>true</c> if this instance show form expired; otherwise, <c>false</c>.</value>
		public bool ShowFormExpired
		{
			get
			{
				return this._showFormExpired;
			}

			set
			{
				this._showFormExpired = value;
				this.OnPropertyChanged("ShowFormExpired");
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the two options trip action view is displayed.
		/// </summary>
		/// <value><c>true</c> if the two options trip action view is displayed; otherwise, <c>false</c>.</value>
		public bool DisplayTwoOptionsTripActionView
		{
			get
			{
				return this._displayTwoOptionsTripActionView;
			}

			set
			{
				this._displayTwoOptionsTripActionView = value;
				this.OnPropertyChanged("DisplayTwoOptionsTripActionView");
			}
		}

		/// <summary>
		/// Gets or sets the amount.
		/// </summary>
		/// <value>The amount.</value>
		public string Amount
		{
			get
			{
				return this._amount;
			}

			set
			{
				this._amount = value;
				this.OnPropertyChanged("Amount");
			}
		}

		/// <summary>
		/// Gets or sets the color of the amount.
		/// </summary>
		/// <value>The color of the amount.</value>
		public Color AmountColor
		{
			get
			{
				return this._amountColor;
			}

			set
			{
				this._amountColor = value;
				this.OnPropertyChanged("AmountColor");
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance show payment history.
		/// </summary>
		/// <value><c>true</c> if this instance show payment history; otherwise, <c>false</c>.</value>
		public bool ShowPaymentHistory
		{
			get
			{
				return this._showPaymentHistory;
			}

			set
			{
				this._showPaymentHistory = value;
				this.OnPropertyChanged("ShowPaymentHistory");
			}
		}

		/// <summary>
		/// Closes the view.
		/// </summary>
		/// <returns>The view.</returns>
		private async Task CloseViewAsync()
		{
			await this.ActionView.HideView();
		}

		/// <summary>
		/// Does the open Trip Details.
		/// </summary>
		/// <returns>The open Trip Details.</returns>
		private async Task DoOpenTripDetails()
		{
			// Assumes MainPage is a RootMasterDetailPage; any other root page makes this cast
			// throw.
			await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new TripDetailsPage(this.TripListItem));
		}

		/// <summary>
		/// Does the open Payment History.
		/// </summary>
		/// <returns>The open Payment History.</returns>
		private async Task DoOpenPaymentHistory()
		{
			// ItemID and Name select the trip's history; the two leading zeros are passed through
			// unchanged.
			await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new PaymentHistoryPage(0, 0, this.TripListItem.ItemID, this.TripListItem.Name));
		}

		/// <summary>
		/// Topup the balance
		/// </summary>
		/// <returns></returns>
		private async Task TopupBalance()
		{
			// The action view is closed first so the payment sheet does not open over it;
			// QuickPayView must be set.
			if (ActionView != null)
			{
				await ActionView.HideView();
			}

			await QuickPayView.ShowView();
		}

		/// <summary>
		/// Provide the consent
		/// </summary>
		/// <returns></returns>
		private async Task ProvideConsent()
		{
			if (ActionView != null)
			{
				await ActionView.HideView();
			}

			// ConsentActionView must be assigned, since it is used without a null check.
			await ConsentActionView.ShowView();
		}

		/// <summary>
		/// Complete a form
		/// </summary>
		/// <returns></returns>
		private async Task CompleteForm()
		{
			await ((RootMasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new FormCompletionPage(TripListItem));
		}

		/// <summary>
		/// Removes both subscriptions added in the constructor.
		/// </summary>
		public override void Cleanup()
		{
			base.Cleanup();

			MessagingCenter.Unsubscribe<object, TripListItem>(this, AppConstants.CONSENT_CHANGED);
			MessagingCenter.Unsubscribe<object, TripListItem>(this, AppConstants.FORM_SUBMISSION_CHANGED);
		}
    }
}
