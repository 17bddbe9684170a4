/*
 * Checks that the attached Entry's text matches the text of a second Entry, CompareToEntry, by
 * listening for text changes on both. Whichever Entry changes, a handler recomputes IsValid, turns
 * the attached Entry's text red on a mismatch and sets Message and MessageColour for bindings to
 * show. The attached Entry is kept in a field so the other Entry's handler can read its text, so
 * OnAttachedTo must run before either handler fires.
 */
using System;
using Xamarin.Forms;
using BrineNo.Resources.Messages;

namespace BrineNo.Utility
{
    public class ConfirmEmailAddressValidator : Behavior<Entry>
    {
        public bool IsValid
        {
            get => (bool)GetValue(IsValidProperty);
            private set => SetValue(IsValidPropertyKey, value);
        }

        /// <summary>
        /// Only this class holds the key that can write IsValid, through the private setter, so
        /// bindings can read it but never set it.
        /// </summary>
        static readonly BindablePropertyKey IsValidPropertyKey = BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(ConfirmEmailAddressValidator), false);


        public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

        static readonly BindableProperty MessageProperty = BindableProperty.Create("Message", typeof(string), typeof(ConfirmEmailAddressValidator), string.Empty);
        static readonly BindableProperty MessageColourProperty = BindableProperty.Create("MessageColour", typeof(string), typeof(ConfirmEmailAddressValidator), "Black");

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

        private Entry thisEntry;

        public static readonly BindableProperty CompareToEntryProperty = BindableProperty.Create("CompareToEntry", typeof(Entry), typeof(ConfirmEmailAddressValidator), null);

        public Entry CompareToEntry
        {
            get
            {
                return (Entry)GetValue(CompareToEntryProperty);
            }
            // Moves the TextChanged subscription from the old Entry to the new one, so edits in a
            // replaced Entry stop triggering revalidation.
            set
            {
                if(CompareToEntry != null)
                    CompareToEntry.TextChanged -= CompareToValueChanged;

                SetValue(CompareToEntryProperty, value);

                if(value != null)
                    value.TextChanged += CompareToValueChanged;
            }
        }

        protected override void OnAttachedTo(Entry bindable)
        {
            thisEntry = bindable;

            if (CompareToEntry != null)
            {
                // The property setter may have subscribed already; one subscription is kept.
                CompareToEntry.TextChanged -= CompareToValueChanged;
                CompareToEntry.TextChanged += CompareToValueChanged;
            }

            bindable.TextChanged += HandleTextChanged;
            base.OnAttachedTo(bindable);
            // The message starts as the matching one in green, while IsValid keeps its default of
            // false until the first text change.
            SetMessageTextAndColour(true);
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.TextChanged -= HandleTextChanged;
            // Removes both subscriptions so neither Entry keeps calling into this behavior after
            // it is detached.
            if(CompareToEntry != null)
                CompareToEntry.TextChanged -= CompareToValueChanged;

            base.OnDetachingFrom(bindable);
        }


        void HandleTextChanged(object sender, TextChangedEventArgs e)
        {
            // CompareToEntry is read on every text change, so it must be set while the behavior is
            // attached; the new text comes from the event args, not from the Entry.
            var compareToText = CompareToEntry.Text;
            var entryText = e.NewTextValue;

            IsValid = !String.IsNullOrEmpty(compareToText) && compareToText.Equals(entryText);

            //If the Entry is valid the text will be black, if not the text will be red
            thisEntry.TextColor = IsValid ? Color.Default : Color.Red;
            SetMessageTextAndColour(IsValid);
        }

        void CompareToValueChanged(object sender, TextChangedEventArgs e)
        {
            // Here the sender is the other Entry, and the attached Entry's current text comes from
            // the field stored on attach.
            var compareToText = (sender as Entry).Text;

            IsValid = !String.IsNullOrEmpty(compareToText) && compareToText.Equals(thisEntry.Text);

            //If the Entry is valid the text will be black, if not the text will be red
            thisEntry.TextColor = IsValid ? Color.Default : Color.Red;
            SetMessageTextAndColour(IsValid);
        }

        void SetMessageTextAndColour(bool emailsMatch)
        {
            if (emailsMatch)
            {
                Message = Messages.RegisterPageEmailsMatch;
                MessageColour = "Green";
            } 
            else
            {
                Message = Messages.RegisterPageEmailsDoNotMatch;
                MessageColour = "Red";
            }
        }
    }
}
