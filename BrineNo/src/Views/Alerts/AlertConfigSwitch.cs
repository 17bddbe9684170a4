/*
 * A switch that binds its toggled state to one alert setting and reports changes through a
 * command. Assigning MessageConfSettingVal binds IsToggled to the binding context's indexer under
 * that setting's ID, using StringToBooleanConverter. After that, each Toggled event runs
 * ToggledCommand if a command is set and allows it.
 */
using System.Windows.Input;
using BrineNo.Models.Alerts;
using BrineNo.Utility;
using Xamarin.Forms;

namespace BrineNo.Views.Alerts
{
	public class AlertConfigSwitch : Switch
	{
		public static readonly BindableProperty ToggledCommandProperty =
			BindableProperty.Create(nameof(ToggledCommand), typeof(ICommand),
				typeof(AlertConfigSwitch), null);

		public static readonly BindableProperty MessageConfSettingValProperty =
			BindableProperty.Create(nameof(MessageConfSettingVal), typeof(MessageConfigSetting),
				typeof(AlertConfigSwitch), null, propertyChanged: OnMessageConfigSettingChanged);

		public AlertConfigSwitch()
		{
			Toggled += OnToggled;
		}

		/// <summary>
		/// A null new value is ignored, so the earlier IsToggled binding stays in place.
		/// </summary>
		static void OnMessageConfigSettingChanged(BindableObject bindable, object oldvalue, object newvalue)
		{
			if (newvalue != null)
			{
				((AlertConfigSwitch)bindable).OnMessageConfigSettingPropertyChanged((MessageConfigSetting)newvalue);
			}
		}

		void OnMessageConfigSettingPropertyChanged(MessageConfigSetting newValue)
		{
			// An ID of 12 gives the path "[12]", which points at the context's indexer entry for
			// that key. BindingMode.Default uses IsToggled's own default mode. A later setting
			// replaces this binding.
			SetBinding(Switch.IsToggledProperty, new Binding($"[{newValue.MessageConfigID}]", BindingMode.Default, new StringToBooleanConverter()));
		}

		public MessageConfigSetting MessageConfSettingVal
		{
			get { return GetValue(MessageConfSettingValProperty) as MessageConfigSetting; }
			set { SetValue(MessageConfSettingValProperty, value); }
		}

		public ICommand ToggledCommand
		{
			get { return (ICommand)GetValue(ToggledCommandProperty); }
			set { SetValue(ToggledCommandProperty, value); }
		}

		private void OnToggled(object sender, ToggledEventArgs e)
		{
			// CanExecute receives the ToggledEventArgs, while Execute receives the switch itself.
			if (ToggledCommand != null && ToggledCommand.CanExecute(e))
			{
				ToggledCommand.Execute(sender);
			}
		}
	}
}
