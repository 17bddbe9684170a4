/*
 * Defines a reusable Xamarin.Forms content view for one alert configuration block, exposing its
 * title, description, criteria fields and notification settings as bindable properties that a page
 * can bind to. Each property is backed by a static BindableProperty whose default binding mode is
 * TwoWay, so a binding declared without a mode also pushes edits made inside the view back to its
 * source. The CLR properties are thin wrappers over GetValue and SetValue and add no validation,
 * callbacks or cached state. The paired XAML supplies the visual layout that these values feed.
 */
namespace BrineNo.Views.Alerts
{
    using System;
    using BrineNo.Models.Alerts;
    using BrineNo.ViewModels.Alerts;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertConfigBlock : ContentView
    {
        public AlertConfigBlock()
        {
            // Builds the controls declared in the paired XAML, which the XamlCompilation attribute
            // compiles at build time rather than parsing at run time; property values can be set
            // before or after this, because they live in the bindable property store.
            InitializeComponent();
        }

        /// <summary>
        /// The name string passed to Create must match the CLR property name exactly, or XAML
        /// setters and bindings that target BlockTitle will not reach this store.
        /// </summary>
        public static readonly BindableProperty BlockTitleProperty =
            BindableProperty.Create("BlockTitle", typeof(string), typeof(AlertConfigBlock), null, BindingMode.TwoWay);

        public static readonly BindableProperty BlockDescriptionProperty =
            BindableProperty.Create("BlockDescription", typeof(string), typeof(AlertConfigBlock), null, BindingMode.TwoWay);

        /// <summary>
        /// Null is the default for every string here, so callers must handle an unset identifier
        /// rather than an empty one.
        /// </summary>
        public static readonly BindableProperty CriteriaIdProperty =
            BindableProperty.Create("CriteriaId", typeof(string), typeof(AlertConfigBlock), null, BindingMode.TwoWay);

        public static readonly BindableProperty AliasProperty =
            BindableProperty.Create("Alias", typeof(string), typeof(AlertConfigBlock), null, BindingMode.TwoWay);

        /// <summary>
        /// The three notification settings default to null; a block with no binding for one of them
        /// simply has no setting object for that channel.
        /// </summary>
        public static readonly BindableProperty AlertNotificationProperty =
            BindableProperty.Create("AlertNotification", typeof(MessageConfigSetting), typeof(AlertConfigBlock), null, BindingMode.TwoWay);
        public static readonly BindableProperty MobileNotificationProperty =
            BindableProperty.Create("MobileNotification", typeof(MessageConfigSetting), typeof(AlertConfigBlock), null, BindingMode.TwoWay);
        public static readonly BindableProperty EmailNotificationProperty =
            BindableProperty.Create("EmailNotification", typeof(MessageConfigSetting), typeof(AlertConfigBlock), null, BindingMode.TwoWay);
        public static readonly BindableProperty CriteriaTextProperty =
            BindableProperty.Create("CriteriaText", typeof(string), typeof(AlertConfigBlock), null, BindingMode.TwoWay);
        /// <summary>
        /// Unlike CriteriaText, this carries the whole setting object, so both can be bound side by
        /// side for one criterion.
        /// </summary>
        public static readonly BindableProperty CriteriaSettingProperty =
            BindableProperty.Create("CriteriaSetting", typeof(MessageConfigSetting), typeof(AlertConfigBlock), null, BindingMode.TwoWay);
        /// <summary>
        /// The false default matters for the bool properties, because their getters unbox with a
        /// direct cast and need a stored value to return.
        /// </summary>
        public static readonly BindableProperty CriteriaIsIntegerProperty =
            BindableProperty.Create("CriteriaIsInteger", typeof(Boolean), typeof(AlertConfigBlock), false, BindingMode.TwoWay);
        public static readonly BindableProperty CriteriaIsPositiveProperty =
            BindableProperty.Create("CriteriaIsPositive", typeof(Boolean), typeof(AlertConfigBlock), false, BindingMode.TwoWay);
        public static readonly BindableProperty CriteriaPrefixProperty =
            BindableProperty.Create("CriteriaPrefix", typeof(string), typeof(AlertConfigBlock), null, BindingMode.TwoWay);
        public static readonly BindableProperty ForceConfigProperty =
            BindableProperty.Create("ForceConfig", typeof(Boolean), typeof(AlertConfigBlock), false, BindingMode.TwoWay);

        #region View Properties

        #region Block Things
        public string BlockTitle
        {
            // Reads straight from the bindable store each time, so the value always reflects the
            // latest binding update.
            get { return (string)GetValue(BlockTitleProperty); }
            set { SetValue(BlockTitleProperty, value); }
        }

        public string BlockDescription
        {
            get { return (string)GetValue(BlockDescriptionProperty); }
            set { SetValue(BlockDescriptionProperty, value); }
        }

        /// <summary>
        /// The Message Config ID - MessageConfig-ConfigID
        /// </summary>
        public string CriteriaId
        {
            get { return (string)GetValue(CriteriaIdProperty); }
            set { SetValue(CriteriaIdProperty, value); }
        }

        public string Alias
        {
            get { return (string)GetValue(AliasProperty); }
            set { SetValue(AliasProperty, value); }
        }

        public MessageConfigSetting AlertNotification
        {
            // Uses as rather than a cast, so an unset property yields null instead of throwing.
            get { return GetValue(AlertNotificationProperty) as MessageConfigSetting; }
            set { SetValue(AlertNotificationProperty, value); }
        }

        public MessageConfigSetting MobileNotification
        {
            get { return GetValue(MobileNotificationProperty) as MessageConfigSetting; }
            set { SetValue(MobileNotificationProperty, value); }
        }

        public MessageConfigSetting EmailNotification
        {
            get { return GetValue(EmailNotificationProperty) as MessageConfigSetting; }
            set { SetValue(EmailNotificationProperty, value); }
        }

        /// <summary>
        /// The Criteria Config value - MessageConfig-Setting (for anything besides message enables)
        /// </summary>
        public string CriteriaText
        {
            get { return (string)GetValue(CriteriaTextProperty); }
            set { SetValue(CriteriaTextProperty, value); }
        }

        public MessageConfigSetting CriteriaSetting
        {
            get { return GetValue(CriteriaSettingProperty) as MessageConfigSetting; }
            set { SetValue(CriteriaSettingProperty, value); }
        }

        public bool CriteriaIsInteger
        {
            // Direct unboxing cast; with the false default an unbound block reports false, meaning
            // no integer restriction is flagged.
            get { return (bool)GetValue(CriteriaIsIntegerProperty); }
            set { SetValue(CriteriaIsIntegerProperty, value); }
        }

        public bool CriteriaIsPositive
        {
            get { return (bool)GetValue(CriteriaIsPositiveProperty); }
            set { SetValue(CriteriaIsPositiveProperty, value); }
        }

        /// <summary>
        /// Only stored and exposed here; how the prefix is displayed is left to the XAML.
        /// </summary>
        public string CriteriaPrefix
        {
            get { return (string)GetValue(CriteriaPrefixProperty); }
            set { SetValue(CriteriaPrefixProperty, value); }
        }

        /// <summary>
        /// Force configuration for MVC Default alerts (deposit/withdraw/interest)
        /// </summary>
        public bool ForceConfig
        {
            // Nothing in this class reads ForceConfig; it is stored only so bindings and the XAML
            // can act on it.
            get { return (bool)GetValue(ForceConfigProperty); }
            set { SetValue(ForceConfigProperty, value); }
        }

        #endregion Block Things 

        #endregion
    }
}
