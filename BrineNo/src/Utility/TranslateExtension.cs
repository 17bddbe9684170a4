using System;
using System.Globalization;
using System.Resources;
using BrineNo.Interfaces;
using BrineNo.Resources.Messages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrineNo.Utility
{
    /// <summary>
    /// Looks up a localised string by key, e.g. {util:Translate FailedConnection}. The Messages
    /// resource is used unless Resource is "Automation". A key with no entry gives the key itself.
    /// ProvideValue accepts a null service provider, so code can call it directly.
    /// </summary>
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        public string Text { get; set; }

        public string Resource { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            ResourceManager resourceManager = Resource == "Automation" ? Automation.ResourceManager : Messages.ResourceManager;
            CultureInfo culture = DependencyService.Get<ILocalize>()?.GetCurrentCultureInfo() ?? CultureInfo.CurrentUICulture;

            return resourceManager.GetString(Text, culture) ?? Text;
        }
    }
}
