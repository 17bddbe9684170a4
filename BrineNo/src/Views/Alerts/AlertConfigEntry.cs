/*
 * A numeric text entry that ties itself to one alert setting. Once a MessageConfigSetting is
 * assigned, the entry binds its Text two-way to the binding context's indexer under that setting's
 * ID, and binds its enabled state to the context's IsEnabled. Losing focus then runs
 * CompletedCommand, but only if a command is set and allows it.
 */
using System.Windows.Input;

namespace BrineNo.Views.Alerts
{
	public class AlertConfigEntry : Base.BaseEntry
	{
		/// <summary>
		/// The setter is private, so callers can only read IsValid. The one-way default mode keeps
		/// a binding from writing into it.
		/// </summary>
		private static readonly Xamarin.Forms.BindableProperty IsValidProperty =
			Xamarin.Forms.BindableProperty.Create(nameof(IsValid), typeof(bool),
				typeof(AlertConfigEntry), false, Xamarin.Forms.BindingMode.OneWay);

		public bool IsValid
		{
			get { return (bool)GetValue(IsValidProperty); }
			private set { SetValue(IsValidProperty, value); }
		}

		public AlertConfigEntry()
		{
			// The numeric keyboard is set in the constructor and applies to every entry of this
			// type.
			Keyboard = Xamarin.Forms.Keyboard.Numeric;
			Unfocused += OnUnfocused;
		}

		public static readonly Xamarin.Forms.BindableProperty CompletedCommandProperty =
			Xamarin.Forms.BindableProperty.Create(nameof(CompletedCommand), typeof(ICommand),
				typeof(ICommand), null);

		public static readonly Xamarin.Forms.BindableProperty MessageConfigSettingProperty =
			Xamarin.Forms.BindableProperty.Create(nameof(MessageConfigSetting), typeof(Models.Alerts.MessageConfigSetting),
				typeof(AlertConfigSwitch), null, propertyChanged: OnMessageConfigSettingChanged);

		/// <summary>
		/// A null new value is ignored, so clearing the setting leaves the bindings from the
		/// previous setting in place.
		/// </summary>
		private static void OnMessageConfigSettingChanged(Xamarin.Forms.BindableObject bindable, object oldvalue, object newValue)
		{
			if (newValue != null)
			{
				((AlertConfigEntry)bindable).OnMessageConfigSettingPropertyChanged((Models.Alerts.MessageConfigSetting)newValue);
			}
		}

		private void OnMessageConfigSettingPropertyChanged(Models.Alerts.MessageConfigSetting newValue)
		{
			// The binding path is built from the ID: an ID of 7 gives "[7]", so Text reads and
			// writes the context's indexer entry for key 7. The setting's ValueBindingConverter
			// converts the value in both directions. Assigning a new setting replaces this
			// binding.
			SetBinding(TextProperty, new Xamarin.Forms.Binding($"[{newValue.MessageConfigID}]", Xamarin.Forms.BindingMode.TwoWay, newValue.ValueBindingConverter));
			// This follows a property named IsEnabled on the entry's binding context, not on the
			// setting.
			SetBinding(IsEnabledProperty, new Xamarin.Forms.Binding("IsEnabled", Xamarin.Forms.BindingMode.Default));
		}

		public Models.Alerts.MessageConfigSetting MessageConfigSetting
		{
			get { return GetValue(MessageConfigSettingProperty) as Models.Alerts.MessageConfigSetting; }
			set { SetValue(MessageConfigSettingProperty, value); }
		}

		public ICommand CompletedCommand
		{
			get { return (ICommand)GetValue(CompletedCommandProperty); }
			set { SetValue(CompletedCommandProperty, value); }
		}

		private void OnUnfocused(object sender, System.EventArgs e)
		{
			// CanExecute receives the event args, while Execute receives the entry itself as its
			// parameter.
			if (CompletedCommand != null && CompletedCommand.CanExecute(e))
			{
				CompletedCommand.Execute(sender);
			}
		}
	}
}
