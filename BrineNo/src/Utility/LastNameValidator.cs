/*
 * Marks a last-name Entry as valid once its text holds at least one non-whitespace character,
 * checking again on each text change. Each check sets IsValid, turns the Entry's text red when it
 * is invalid and sets Message and MessageColour for bindings to show. The Entry comes from the
 * event sender, so the behavior keeps no reference to it.
 */
using System;
using Xamarin.Forms;
using BrineNo.Resources.Messages;

namespace BrineNo.Utility
{
    public class LastNameValidator : Behavior<Entry>
    {
        public bool IsValid
        {
            get => (bool)GetValue(IsValidProperty);
            private set => SetValue(IsValidPropertyKey, value);
        }

        /// <summary>
        /// Only this class can write IsValid through the key, so bindings see it as read-only.
        /// </summary>
        static readonly BindablePropertyKey IsValidPropertyKey = BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(LastNameValidator), false);

        public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

        static readonly BindableProperty MessageProperty = BindableProperty.Create("Message", typeof(string), typeof(LastNameValidator), string.Empty);
        static readonly BindableProperty MessageColourProperty = BindableProperty.Create("MessageColour", typeof(string), typeof(LastNameValidator), "Black");

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            private set => SetValue(MessageProperty, value);
        }

        public string MessageColour
        {
            get => (string)GetValue(MessageColourProperty);
            private set => SetValue(MessageColourProperty, value);
        }

        protected override void OnAttachedTo(Entry bindable)
        {
            bindable.TextChanged += HandleTextChanged;
            // The message starts as the invalid one in red, which matches IsValid's default of
            // false before any typing.
            SetMessageTextAndColour(false);
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            // Unsubscribing here stops the Entry from calling into the behavior after it is
            // removed.
            bindable.TextChanged -= HandleTextChanged;
        }


        void HandleTextChanged(object sender, TextChangedEventArgs e)
        {
            // Whitespace-only input counts as empty: "  " and null are invalid, while " Li " is
            // valid.
            IsValid = !String.IsNullOrWhiteSpace(e.NewTextValue);

            //If the Entry is valid the text will be black, if not the text will be red
            ((Entry)sender).TextColor = IsValid ? Color.Default : Color.Red;
            SetMessageTextAndColour(IsValid);
        }

        /// <summary>
        /// Reads only the value passed in, not the IsValid property.
        /// </summary>
        void SetMessageTextAndColour(bool isValid)
        {
            if (isValid)
            {
                Message = Messages.RegisterPageLastNameValid;
                MessageColour = "Green";
            }
            else
            {
                Message = Messages.RegisterPageLastNameInvalid;
                MessageColour = "Red";
            }
        }
    }
}
