using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using BrineNo.Exceptions;
using BrineNo.Models.Alerts;
using BrineNo.Models.Login;
using BrineNo.RestService;
using BrineNo.Utility;
using BrineNo.ViewModels.Base;
using BrineNo.Views.Alerts;
using Xamarin.Forms;
using Messages = BrineNo.Resources.Messages.Messages;

namespace BrineNo.ViewModels.Alerts
{
    /// <summary>
    /// The alert settings of one site user at one school. The switches and criteria entries of
    /// AlertConfigContentView bind the indexer by MessageConfigID; every change is saved at once
    /// and, when the gateway refuses it, the screen goes back to the values last saved.
    /// </summary>
    public class AlertConfigViewModel : BaseViewModel
    {
        /// <summary>
        /// The change notice that refreshes "[id]" bindings: Xamarin.Forms answers "Item" (or
        /// "Item[id]"), not "Item[]".
        /// </summary>
        private const string IndexerName = "Item";

        private readonly int siteID;
        private readonly int siteUserID;

        /// <summary>
        /// The values on screen; bindings write into it as the parent edits.
        /// </summary>
        private Dictionary<int, string> settings = new Dictionary<int, string>();

        /// <summary>
        /// The values the gateway holds.
        /// </summary>
        private Dictionary<int, string> savedSettings = new Dictionary<int, string>();

        private bool _isEnabled;
        private string _accountBalanceConfigDescription;
        private bool _hasMonthlyBillingWithAccountBalanceComponent;
        private bool _forceAccountBalanceConfig;

        public AlertConfigViewModel(int siteID, int siteUserID, SiteInfo siteInfo)
        {
            this.siteID = siteID;
            this.siteUserID = siteUserID;

            // The tab of this school is named after it.
            PageTitle = siteInfo.SiteName;
            AccountBalanceConfigDescription = Messages.AlertConfigBalanceDescription;

            SwitchToggledCommand = new Command(async () => await SaveConfigAsync());
            CriteriaCompletedCommand = new Command(async sender => await SaveCriteriaAsync(sender as AlertConfigEntry));
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Posted to the main thread, so the settings reach the bound switches and texts on the
            // UI thread once the page is shown.
            Device.BeginInvokeOnMainThread(async () => await LoadConfigAsync());
        }

        #region Properties

        /// <summary>
        /// A setting's value as text. Before the settings are loaded every value reads "0" (off,
        /// or zero), so the converters always get a number.
        /// </summary>
        public string this[int id]
        {
            get => settings.TryGetValue(id, out string value) && value != null ? value : "0";
            // No change notice here: an entry being typed in would be rewritten under the caret.
            set => settings[id] = value;
        }

        /// <summary>
        /// Editing is allowed once the settings are loaded and while nothing is being saved.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public string AccountBalanceConfigDescription
        {
            get => _accountBalanceConfigDescription;
            set
            {
                _accountBalanceConfigDescription = value;
                OnPropertyChanged(nameof(AccountBalanceConfigDescription));
            }
        }

        public bool HasMonthlyBillingWithAccountBalanceComponent
        {
            get => _hasMonthlyBillingWithAccountBalanceComponent;
            set
            {
                _hasMonthlyBillingWithAccountBalanceComponent = value;
                OnPropertyChanged(nameof(HasMonthlyBillingWithAccountBalanceComponent));
            }
        }

        public bool ForceAccountBalanceConfig
        {
            get => _forceAccountBalanceConfig;
            set
            {
                _forceAccountBalanceConfig = value;
                OnPropertyChanged(nameof(ForceAccountBalanceConfig));
            }
        }

        /// <summary>
        /// Run by a switch after its new value has reached the indexer.
        /// </summary>
        public ICommand SwitchToggledCommand { get; }

        /// <summary>
        /// Run by a criteria entry when it loses focus; the parameter is the entry.
        /// </summary>
        public ICommand CriteriaCompletedCommand { get; }

        #endregion

        private async Task LoadConfigAsync()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            IsEnabled = false;
            IsRetryVisible = false;

            MessageConfig config = await SafeHttpSender.SafeCallHttpFunction(
                () => AlertService.GetMessageConfigAsync(siteID, siteUserID),
                (HttpCodeException e) => ShowLoadFailure(e.ShouldRetry),
                e =>
                {
                    Crashes.TrackError(e);
                    ShowLoadFailure(false);
                },
                () =>
                {
                    IsFailedConnectionPopUpVisible = true;
                    ShowLoadFailure(true);
                },
                () => IsBusy = false);

            if (config != null)
            {
                settings = new Dictionary<int, string>(config.Settings ?? new Dictionary<int, string>());
                savedSettings = new Dictionary<int, string>(settings);

                HasMonthlyBillingWithAccountBalanceComponent = config.HasMonthlyBillingWithAccountBalanceComponent;
                ForceAccountBalanceConfig = config.ForceAccountBalanceConfig;
                AccountBalanceConfigDescription = config.ForceAccountBalanceConfig
                    ? Messages.AlertConfigBalanceForcedDescription
                    : Messages.AlertConfigBalanceDescription;

                OnPropertyChanged(IndexerName);
                IsEnabled = true;
            }
        }

        private void ShowLoadFailure(bool canRetry)
        {
            IsRetryVisible = true;
            RetryEnabled = canRetry;
            RetryMessage = Messages.AlertConfigLoadFailure;
            RetryPopupCommand = new Command(async () => await LoadConfigAsync());
        }

        /// <summary>
        /// A criterion that breaks its block's rules (a number; whole if CriteriaIsInteger; above
        /// zero if CriteriaIsPositive) is put back to the saved value instead of being sent.
        /// </summary>
        private async Task SaveCriteriaAsync(AlertConfigEntry entry)
        {
            if (entry?.MessageConfigSetting != null && IsEnabled)
            {
                int id = entry.MessageConfigSetting.MessageConfigID;
                if (!IsCriteriaValid(this[id], FindBlock(entry)))
                {
                    settings[id] = savedSettings.TryGetValue(id, out string saved) ? saved : null;
                    OnPropertyChanged(IndexerName);
                    return;
                }
            }

            await SaveConfigAsync();
        }

        private static bool IsCriteriaValid(string value, AlertConfigBlock block)
        {
            if (!decimal.TryParse(value, out decimal number))
            {
                return false;
            }

            if (block != null && block.CriteriaIsInteger && number != decimal.Truncate(number))
            {
                return false;
            }

            return block == null || !block.CriteriaIsPositive || number > 0;
        }

        private static AlertConfigBlock FindBlock(Element element)
        {
            while (element != null && !(element is AlertConfigBlock))
            {
                element = element.Parent;
            }

            return element as AlertConfigBlock;
        }

        /// <summary>
        /// Sends all settings when any differs from what the gateway holds. Switches also fire
        /// when the loaded values reach them; those find nothing changed and send nothing.
        /// </summary>
        private async Task SaveConfigAsync()
        {
            if (!IsEnabled || IsBusy || SameSettings(settings, savedSettings))
            {
                return;
            }

            IsBusy = true;
            IsEnabled = false;
            IsRetryVisible = false;

            var toSave = new Dictionary<int, string>(settings);

            bool saved = await SafeHttpSender.SafeCallHttpFunction(async () =>
                {
                    await AlertService.UpdateMessageConfigAsync(siteID, siteUserID, toSave);
                    return true;
                },
                (HttpCodeException e) => ShowSaveFailure(),
                e =>
                {
                    Crashes.TrackError(e);
                    ShowSaveFailure();
                },
                () => IsFailedConnectionPopUpVisible = true,
                () => IsBusy = false);

            if (saved)
            {
                savedSettings = toSave;
            }
            else
            {
                // The screen shows again what the gateway holds.
                settings = new Dictionary<int, string>(savedSettings);
                OnPropertyChanged(IndexerName);
            }

            IsEnabled = true;
        }

        private void ShowSaveFailure()
        {
            IsRetryVisible = true;
            RetryEnabled = false;
            RetryMessage = Messages.AlertConfigSaveFailure;
        }

        private bool SameSettings(Dictionary<int, string> current, Dictionary<int, string> saved)
        {
            return current.Keys.Union(saved.Keys).All(id =>
                (current.TryGetValue(id, out string a) ? a ?? "0" : "0") == (saved.TryGetValue(id, out string b) ? b ?? "0" : "0"));
        }
    }
}
