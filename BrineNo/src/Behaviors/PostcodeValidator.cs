/*
 * Validates an Entry's text as a postcode, but only when a linked country Picker has a Country
 * whose Code is "GB"; any other selection, or none, counts as valid. IsValid is recomputed both
 * when the text changes and when the picker's selection changes, so switching country re-checks
 * text already typed. IsValid is a read-only bindable property that only this class can set.
 */
using BrineNo.Models;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace BrineNo.Behaviors
{
    public class PostcodeValidator : BindableBehavior<Entry>
    {
        static readonly BindablePropertyKey IsValidPropertyKey =
            BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(PostcodeValidator), false);

        public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

        public bool IsValid
        {
            get => (bool)GetValue(IsValidProperty);
            private set => SetValue(IsValidPropertyKey, value);
        }

        /// <summary>
        /// Alternatives include "GIR 0AA", and a letter with one or two digits followed by optional
        /// whitespace, a digit and two letters, so "A1 1AA" and "A11AA" both match; the letter
        /// classes accept either case.
        /// </summary>
        readonly Regex regex = new Regex(
            "([Gg][Ii][Rr] 0[Aa]{2})|((([A-Za-z][0-9]{1,2})|(([A-Za-z][A-Ha-hJ-Yj-y][0-9]{1,2})|(([A-Za-z][0-9][A-Za-z])|([A-Za-z][A-Ha-hJ-Yj-y][0-9][A-Za-z]?))))\\s?[0-9][A-Za-z]{2})");

        Picker _countryPicker;
        /// <summary>
        /// Assigning the picker subscribes to its selection changes, so switching country
        /// re-validates the text already entered; a picker replaced here is let go.
        /// </summary>
        public Picker CountryPicker
        {
            get => _countryPicker;
            set
            {
                if (_countryPicker != null)
                    _countryPicker.SelectedIndexChanged -= HandleCountryChanged;
                _countryPicker = value;
                _countryPicker.SelectedIndexChanged += HandleCountryChanged;
            }
        }

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.TextChanged += HandleTextChanged;
        }


        void HandleTextChanged(object sender, TextChangedEventArgs e)
        {
            IsValid = IsPostcodeValid(e.NewTextValue);
        }

        void HandleCountryChanged(object sender, System.EventArgs e)
        {
            // Reads the Entry's current text because a picker event carries no text.
            IsValid = IsPostcodeValid(AssociatedObject.Text);
        }

        bool IsPostcodeValid(string text)
        {
            Country selectedCountry = CountryPicker?.SelectedItem as Country;

            // With no picker assigned, the null-conditional yields null, so the check passes.
            if (selectedCountry == null || !"GB".Equals(selectedCountry.Code))
            {
                return true;
            }

            return text != null && regex.IsMatch(text);
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.TextChanged -= HandleTextChanged;
            if (_countryPicker != null)
                _countryPicker.SelectedIndexChanged -= HandleCountryChanged;
        }
    }
}
