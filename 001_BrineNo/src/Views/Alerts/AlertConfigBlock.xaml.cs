namespace BrineNo.Views.Alerts
{
    using BrineNo.Models.Alerts;
    using BrineNo.ViewModels.Alerts;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertConfigBlock : ContentView
    {
        public AlertConfigBlock()
        {
            // Builds the children declared in the XAML. Named elements from the markup are null
            // until this runs, so keep it first in the constructor.
            InitializeComponent();
        }

        #region View Properties

        #region Block Things
        public string BlockTitle
        {
            get { return (string)GetValue(BlockTitleProperty); }
            // Bindings and XAML write through SetValue directly and skip this setter. Extra logic
            // placed here would not run for bound values.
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
            // "as" gives null when the property is unset or holds another type. Callers must
            // handle a null setting for each channel.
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
            // This unboxes the stored value and throws if it is null, so the stored default must
            // be a bool.
            get { return (bool)GetValue(CriteriaIsIntegerProperty); }
            set { SetValue(CriteriaIsIntegerProperty, value); }
        }

        public bool CriteriaIsPositive
        {
            get { return (bool)GetValue(CriteriaIsPositiveProperty); }
            set { SetValue(CriteriaIsPositiveProperty, value); }
        }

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
            // Same unboxing rule: a null stored value throws here.
            get { return (bool)GetValue(ForceConfigProperty); }
            set { SetValue(ForceConfigProperty, value); }
        }

        #endregion Block Things 

        #endregion
    }
}
