/*
 * Provides an attached bindable property so that a binding can supply an element's AutomationId.
 * When the bound value changes, the value is copied onto Element.AutomationId, but only when that
 * id is still unset and the new value is not empty. Later changes to the binding leave the first
 * id in place.
 */
using System;

using Xamarin.Forms;

namespace BrineNo.Utility
{
    internal static class AutomationIdBinding
    {
        #region AutomationIdProperty

        public static readonly BindableProperty AutomationIdProperty =
            BindableProperty.CreateAttached("AutomationIdProperty", typeof(string), typeof(AutomationIdBinding),
                string.Empty, BindingMode.OneWay, null, OnAutomationIdChanged);

        public static string GetAutomationId(BindableObject target)
        {
            return (string)target.GetValue(AutomationIdProperty);
        }

        public static void SetAutomationId(BindableObject target, string value)
        {
            target.SetValue(AutomationIdProperty, value);
        }

        /// <summary>
        /// Non-Element bindables are ignored, and a null new value is treated as an empty string,
        /// so it is never copied.
        /// </summary>
        static void OnAutomationIdChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var targetElement = bindable as Element;
            var targetValue = newValue == null ? string.Empty : newValue.ToString();

            if (targetElement != null)
            {
                // Xamarin.Forms lets AutomationId be set only once, so this check also keeps a
                // second binding update from trying to overwrite it.
                if (targetElement.AutomationId == null && !String.IsNullOrEmpty(targetValue))
                {
                    targetElement.AutomationId = targetValue;
                }
            }
        }

        #endregion
    }
}
