/*
 * A WebView subclass that carries three bindable values, Params, PostUrl and RememberMeKey, each
 * two-way and null by default; the class itself does nothing with them beyond storing them.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace BrineNo.Views.Base
{
    public class BaseWebView : WebView
    {
        /// <summary>
        /// Params holds a dictionary reference, so changing its entries in place raises no property
        /// change; only assigning a different dictionary does.
        /// </summary>
        public static readonly BindableProperty ParamsProperty =
            BindableProperty.Create("Params", typeof(Dictionary<string, string>), typeof(Dictionary<string, string>), null, BindingMode.TwoWay);

        public Dictionary<string, string> Params
        {
            get => (Dictionary<string, string>)GetValue(ParamsProperty);
            set => SetValue(ParamsProperty, value);
        }

        public static readonly BindableProperty PostUrlProperty =
        BindableProperty.Create(nameof(PostUrl), typeof(string), typeof(string), null, BindingMode.TwoWay);

        public string PostUrl
        {
            get => (string)GetValue(PostUrlProperty);
            set => SetValue(PostUrlProperty, value);
        }

        public static readonly BindableProperty RememberMeKeyProperty =
        BindableProperty.Create(nameof(RememberMeKey), typeof(string), typeof(string), null, BindingMode.TwoWay);

        public string RememberMeKey
        {
            get => (string)GetValue(RememberMeKeyProperty);
            set => SetValue(RememberMeKeyProperty, value);
        }

        public BaseWebView()
        {
        }
    }
}
