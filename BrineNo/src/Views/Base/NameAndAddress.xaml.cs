/*
 * A reusable name-and-address form that moves keyboard focus from each entry to the next when the
 * user completes it, ending at the country picker. The constructor wires each entry's Completed
 * event to a handler that unfocuses the current field and focuses the next one. Cleanup undoes
 * that wiring and clears attached behaviors, so it is meant to be called once the view is no
 * longer needed.
 */
using System;
using BrineNo.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Views.Base
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class NameAndAddress : ContentView, ICleanup
	{
		/// <summary>
		/// Subscriptions come after InitializeComponent because the named entries exist only once
		/// the XAML has loaded.
		/// </summary>
		public NameAndAddress()
		{
			InitializeComponent();

			TitleEntry.Completed += OnTitleCompleted;
			FirstNameEntry.Completed += OnFirstNameCompleted;
			LastNameEntry.Completed += OnLastNameCompleted;
			AddressLine1Entry.Completed += OnAddressLine1Completed;
			AddressLine2Entry.Completed += OnAddressLine2Completed;
			AddressCityEntry.Completed += OnAddressCityCompleted;
			AddressStateEntry.Completed += OnAddressStateCompleted;
			AddressPostcodeEntry.Completed += OnAddressPostcodeCompleted;
		}

		/// <summary>
		/// Removes the title row from its section; TitleEntry's Completed handler stays attached
		/// until Cleanup.
		/// </summary>
		public void RemoveTitleCell()
		{
			NameAndAddressSection.Remove(TitleViewCell);
		}

		private void OnTitleCompleted(object sender, EventArgs e)
		{
			TitleEntry.Unfocus();
			FirstNameEntry.Focus();
		}

		private void OnFirstNameCompleted(object sender, EventArgs e)
		{
			FirstNameEntry.Unfocus();
			LastNameEntry.Focus();
		}

		private void OnLastNameCompleted(object sender, EventArgs e)
		{
			LastNameEntry.Unfocus();
			AddressLine1Entry.Focus();
		}

		private void OnAddressLine1Completed(object sender, EventArgs e)
		{
			AddressLine1Entry.Unfocus();
			AddressLine2Entry.Focus();
		}
		
		private void OnAddressLine2Completed(object sender, EventArgs e)
		{
			AddressLine2Entry.Unfocus();
			AddressCityEntry.Focus();
		}

		private void OnAddressCityCompleted(object sender, EventArgs e)
		{
			AddressCityEntry.Unfocus();
			AddressStateEntry.Focus();
		}

		private void OnAddressStateCompleted(object sender, EventArgs e)
		{
			AddressStateEntry.Unfocus();
			AddressPostcodeEntry.Focus();
		}

		/// <summary>
		/// The chain ends on the picker rather than another entry.
		/// </summary>
		private void OnAddressPostcodeCompleted(object sender, EventArgs e)
		{
			AddressPostcodeEntry.Unfocus();
			AddressCountryPicker.Focus();
		}

		/// <summary>
		/// Detaches every handler added in the constructor and clears behaviors on the listed
		/// fields.
		/// </summary>
		public void Cleanup()
		{
			FirstNameEntry.Behaviors.Clear();
			LastNameEntry.Behaviors.Clear();
			AddressLine1Entry.Behaviors.Clear();
			AddressCityEntry.Behaviors.Clear();
			AddressStateEntry.Behaviors.Clear();
			AddressPostcodeEntry.Behaviors.Clear();
			AddressCountryPicker.Behaviors.Clear();

			TitleEntry.Completed -= OnTitleCompleted;
			FirstNameEntry.Completed -= OnFirstNameCompleted;
			LastNameEntry.Completed -= OnLastNameCompleted;
			AddressLine1Entry.Completed -= OnAddressLine1Completed;
			AddressLine2Entry.Completed -= OnAddressLine2Completed;
			AddressCityEntry.Completed -= OnAddressCityCompleted;
			AddressStateEntry.Completed -= OnAddressStateCompleted;
			AddressPostcodeEntry.Completed -= OnAddressPostcodeCompleted;
		}
	}
}
