/*
 * Validates an attached Entry's text as a password on every change and publishes the result as
 * read-only bindable booleans that XAML can bind to. Attaching subscribes to TextChanged and
 * detaching unsubscribes. Each change re-runs four rule checks, sets one flag per rule, then sets
 * IsValid from all four. The flags start false, so an Entry nobody has typed into reads as
 * invalid.
 */
using System.Linq;
using Xamarin.Forms;

namespace BrineNo.Behaviors
{
    public class PasswordValidator : BindableBehavior<Entry>
    {
        /// <summary>
        /// Each property is created read-only: the key stays private so only the private setters
        /// can write it, while the public BindableProperty lets bindings read it.
        /// </summary>
        static readonly BindablePropertyKey IsValidPropertyKey =
            BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(PasswordValidator), false);

        public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

        static readonly BindablePropertyKey HasMinCharactersPropertyKey =
            BindableProperty.CreateReadOnly("HasMinCharacters", typeof(bool), typeof(PasswordValidator), false);

        public static readonly BindableProperty HasMinCharactersProperty = HasMinCharactersPropertyKey.BindableProperty;

        static readonly BindablePropertyKey HasLowerCasePropertyKey =
            BindableProperty.CreateReadOnly("HasLowerCase", typeof(bool), typeof(PasswordValidator), false);

        public static readonly BindableProperty HasLowerCaseProperty = HasLowerCasePropertyKey.BindableProperty;

        static readonly BindablePropertyKey HasUpperCasePropertyKey =
            BindableProperty.CreateReadOnly("HasUpperCase", typeof(bool), typeof(PasswordValidator), false);

        public static readonly BindableProperty HasUpperCaseProperty = HasUpperCasePropertyKey.BindableProperty;

        static readonly BindablePropertyKey HasNumberPropertyKey =
            BindableProperty.CreateReadOnly("HasNumber", typeof(bool), typeof(PasswordValidator), false);

        public static readonly BindableProperty HasNumberProperty = HasNumberPropertyKey.BindableProperty;

        public bool IsValid
        {
            get => (bool) GetValue(IsValidProperty);
            private set => SetValue(IsValidPropertyKey, value);
        }

        public bool HasMinCharacters
        {
            get => (bool) GetValue(HasMinCharactersProperty);
            private set => SetValue(HasMinCharactersPropertyKey, value);
        }

        public bool HasLowerCase
        {
            get => (bool) GetValue(HasLowerCaseProperty);
            private set => SetValue(HasLowerCasePropertyKey, value);
        }

        public bool HasUpperCase
        {
            get => (bool) GetValue(HasUpperCaseProperty);
            private set => SetValue(HasUpperCasePropertyKey, value);
        }

        public bool HasNumber
        {
            get => (bool) GetValue(HasNumberProperty);
            private set => SetValue(HasNumberPropertyKey, value);
        }

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);

            bindable.TextChanged += HandleTextChanged;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            base.OnDetachingFrom(bindable);

            bindable.TextChanged -= HandleTextChanged;
        }

        void HandleTextChanged(object sender, TextChangedEventArgs e)
        {
            // Text cleared to null counts as empty.
            var password = e.NewTextValue ?? string.Empty;
            // Every rule runs on every change, so each flag reflects its own rule even when
            // IsValid is false; for "abcdefgh", HasMinCharacters and HasLowerCase are true and the
            // other two are false.
            HasMinCharacters = PassedRule1(password);
            HasLowerCase = PassedRule2(password);
            HasUpperCase = PassedRule3(password);
            HasNumber = PassedRule4(password);

            // Read after the four setters so it combines the values just written; "abcDEF12"
            // passes all four and makes IsValid true, while an empty string makes everything
            // false.
            IsValid = HasMinCharacters && HasLowerCase && HasUpperCase && HasNumber;
        }


        public bool PassedRule1(string password)
        {
            // Counts UTF-16 chars, so a seven-character text fails and an eight-character one
            // passes.
            return password.Length >= 8;
        }

        public bool PassedRule2(string password)
        {
            // char.IsLower, char.IsUpper and char.IsDigit use Unicode categories, so accented
            // letters and non-Latin digits count as well.
            return password.Any(char.IsLower);
        }

        public bool PassedRule3(string password)
        {
            return password.Any(char.IsUpper);
        }

        public bool PassedRule4(string password)
        {
            return password.Any(char.IsDigit);
        }
    }
}
