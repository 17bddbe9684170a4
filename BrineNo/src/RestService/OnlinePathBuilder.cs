using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrineNo.RestService
{
    /// <summary>
    /// Builds a request path from a template: each {name} placeholder is replaced by its value
    /// (a placeholder that is not in the template is left alone), and request parameters are
    /// appended as an escaped query string.
    /// </summary>
    public class OnlinePathBuilder
    {
        private string _path;
        private readonly List<string> _requestParameters = new List<string>();

        public OnlinePathBuilder(string template)
        {
            _path = template;
        }

        public OnlinePathBuilder SetSiteID(long siteID)
        {
            return SetPathVariable("siteID", siteID);
        }

        public OnlinePathBuilder SetSiteCustomerID(int siteCustomerID)
        {
            return SetPathVariable("siteCustomerID", siteCustomerID);
        }

        public OnlinePathBuilder SetTripID(int tripID)
        {
            return SetPathVariable("tripID", tripID);
        }

        public OnlinePathBuilder SetAccountID(int accountID)
        {
            return SetPathVariable("accountID", accountID);
        }

        /// <summary>
        /// Replaces {name} (case-sensitive) with the value as it is; the value is not escaped.
        /// </summary>
        public OnlinePathBuilder SetPathVariable(string name, object value)
        {
            _path = _path.Replace("{" + name + "}", ToText(value));
            return this;
        }

        public OnlinePathBuilder AddRequestParameter(string name, object value)
        {
            _requestParameters.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(ToText(value)));
            return this;
        }

        public string Build()
        {
            if (_requestParameters.Count == 0)
            {
                return _path;
            }

            return _path + (_path.Contains("?") ? "&" : "?") + string.Join("&", _requestParameters);
        }

        private static string ToText(object value)
        {
            if (value is bool b)
            {
                return b ? "true" : "false";
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
