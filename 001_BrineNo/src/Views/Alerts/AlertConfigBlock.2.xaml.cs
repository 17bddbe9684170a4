using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using BrineNo.Effects;
using BrineNo.Models;
using BrineNo.Models.Alerts;
using BrineNo.Services;

namespace BrineNo.Views.Alerts
{
    public partial class AlertConfigBlock : ContentView
    {
        /// <summary>
        /// Every property here defaults to TwoWay, so a binding that sets no mode still pushes
        /// edits made in the panel back to its source. The name string must match the property's
        /// name for bindings to resolve.
        /// </summary>
        public static readonly BindableProperty BlockTitleProperty =
            BindableProperty.Create("BlockTitle", typeof(string), typeof(AlertConfigBlock), null, BindingMode.TwoWay);

        public static readonly BindableProperty BlockDescriptionProperty =
            BindableProperty.Create("BlockDescription", typeof(string), typeof(AlertConfigBlock), null, BindingMode.TwoWay);

        /// <summary>
        /// Null until bound; the criteria text and prefix likewise start null rather than empty.
        /// </summary>
        public static readonly BindableProperty CriteriaIdProperty =
            BindableProperty.Create("CriteriaId", typeof(string), typeof(AlertConfigBlock), null, BindingMode.TwoWay);

        public static readonly BindableProperty AliasProperty =
            BindableProperty.Create("Alias", typeof(string), typeof(AlertConfigBlock), null, BindingMode.TwoWay);

        /// <summary>
        /// The three notification settings start null until bound, so readers must allow for a
        /// missing MessageConfigSetting.
        /// </summary>
        public static readonly BindableProperty AlertNotificationProperty =
            BindableProperty.Create("AlertNotification", typeof(MessageConfigSetting), typeof(AlertConfigBlock), null, BindingMode.TwoWay);
        public static readonly BindableProperty MobileNotificationProperty =
            BindableProperty.Create("MobileNotification", typeof(MessageConfigSetting), typeof(AlertConfigBlock), null, BindingMode.TwoWay);
        public static readonly BindableProperty EmailNotificationProperty =
            BindableProperty.Create("EmailNotification", typeof(MessageConfigSetting), typeof(AlertConfigBlock), null, BindingMode.TwoWay);
        public static readonly BindableProperty CriteriaTextProperty =
            BindableProperty.Create("CriteriaText", typeof(string), typeof(AlertConfigBlock), null, BindingMode.TwoWay);
        public static readonly BindableProperty CriteriaSettingProperty =
            BindableProperty.Create("CriteriaSetting", typeof(MessageConfigSetting), typeof(AlertConfigBlock), null, BindingMode.TwoWay);
        /// <summary>
        /// Defaults to false, so the criteria accept non-whole values unless a binding or setter
        /// turns this on; being TwoWay, a change made here is written back to the bound source.
        /// </summary>
        public static readonly BindableProperty CriteriaIsIntegerProperty =
            BindableProperty.Create("CriteriaIsInteger", typeof(Boolean), typeof(AlertConfigBlock), false, BindingMode.TwoWay);
        public static readonly BindableProperty CriteriaIsPositiveProperty =
            BindableProperty.Create("CriteriaIsPositive", typeof(Boolean), typeof(AlertConfigBlock), false, BindingMode.TwoWay);
        public static readonly BindableProperty CriteriaPrefixProperty =
            BindableProperty.Create("CriteriaPrefix", typeof(string), typeof(AlertConfigBlock), null, BindingMode.TwoWay);
        /// <summary>
        /// Starts false, so setup is not forced unless the binding supplies true.
        /// </summary>
        public static readonly BindableProperty ForceConfigProperty =
            BindableProperty.Create("ForceConfig", typeof(Boolean), typeof(AlertConfigBlock), false, BindingMode.TwoWay);
    }
}
