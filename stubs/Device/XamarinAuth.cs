// Stands in for Xamarin.Auth's Account and AccountStore (the old keychain store that the app migrates
// from). Accounts are kept per service id in accountstore.json (see DeviceStore), shaped as
// { "serviceId": [ { "Username": "...", "Properties": { "Password": "..." } } ] }.
using System.Collections.Generic;
using StandIns;
using Newtonsoft.Json.Linq;

namespace Xamarin.Auth
{
    public class Account
    {
        public string Username { get; set; }

        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public class AccountStore
    {
        private const string FileName = "accountstore.json";

        public static AccountStore Create()
        {
            return new AccountStore();
        }

        public IEnumerable<Account> FindAccountsForService(string serviceId)
        {
            return DeviceStore.Load(FileName).TryGetValue(serviceId, out JToken accounts)
                ? accounts.ToObject<List<Account>>()
                : new List<Account>();
        }
    }
}
