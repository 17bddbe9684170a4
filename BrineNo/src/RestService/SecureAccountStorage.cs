/*
 * Keeps login accounts as one JSON list under a single Xamarin.Essentials SecureStorage key. Every
 * write reads the whole list through GetAllAccountsByServiceAsync, changes it in memory and writes
 * it all back. Accounts are matched by username, and the last save for a username replaces the
 * earlier one. GetStoredCredentials treats the first list entry as the current login, which
 * RequestHandler uses for Basic auth. MigrateAllAccountsAsync copies accounts from the
 * Xamarin.Auth AccountStore once, guarded by a flag kept in the same secure storage.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Xamarin.Auth;
using Xamarin.Essentials;
using BrineNo.Resources;

namespace BrineNo.RestService
{
    class SecureAccountStorage
    {
        // Note: Do not change the key store service name unless you have a very solid reason!
        private const string KeyStoreServiceName = @"BRINENOKeyStore";

        /// <summary>
        /// Migrate from the old Xamarin.Auth account store
        ///
        /// This is only ever intended to run once and then detect that it has done so. Note: This means data only migrates once per install.
        ///
        /// It does so by looking at any of the new data, and adding missing old entries if they weren't already there.
        /// </summary>
        /// <param name="keyStoreServiceName">Xamarin.Auth key store service name. Defaults to BRINENOKeyStore for non-testing environments</param>
        public static async Task MigrateAllAccountsAsync(string keyStoreServiceName = KeyStoreServiceName)
        {
            // Do not migrate more than once if the data is maintained
            if (await HasAlreadyMigrated())
            {
                // The flag check comes first, so once it is set the old store is never read again.
                return;
            }

            // Check the data for missing entries
            List<Account> existingNewEntries = await GetAllAccountsByServiceAsync(keyStoreServiceName);
            
            // Insert entries from the old account store if they were not already inserted AND only if we do not already have a migrated account inserted
            foreach (Account toSerialise in AccountStore.Create().FindAccountsForService(keyStoreServiceName))
            {
                // Entries already in SecureStorage win; an old-store account is added only when no
                // current entry has the same username.
                if (!existingNewEntries.Any(serialisedAccount => serialisedAccount.Username == toSerialise.Username))
                {
                    // Migrated accounts go after the existing ones, so an existing entry stays
                    // first for GetStoredCredentials.
                    existingNewEntries.Add(toSerialise);
                }
            }

            // Serialise the entire thing in one transaction
            string serialised = JsonConvert.SerializeObject(existingNewEntries);

            // Save the updated data
            await SecureStorage.SetAsync(keyStoreServiceName, serialised);

            // Tell app we have updated, so it does not constantly run this
            await SetMigrationStatus(true);
        }

        /// <summary>
        /// Save an account to secure storage
        /// </summary>
        /// <param name="saveThis">An account to save</param>
        /// <param name="service">Xamarin.Auth key name to tag this with</param>
        public static async Task SaveAsync(Account saveThis, string service = KeyStoreServiceName)
        {
            // Loads the whole list; when the stored JSON can't be read this is an empty list, so
            // the save leaves only this account.
            List<Account> existingAccounts = await GetAllAccountsByServiceAsync(service);

            // If we already have an old credential, wipe it out for the new one by username
            existingAccounts.RemoveAll(localAccount => localAccount.Username == saveThis.Username);

            // The account goes to the end of the list, so GetStoredCredentials returns it only
            // when no other username is stored ahead of it.
            existingAccounts.Add(saveThis);
            
            // The whole list is written back as one JSON string under the service key.
            await SecureStorage.SetAsync(service, JsonConvert.SerializeObject(existingAccounts));
        }

        /// <summary>
        /// Delete an account from secure storage
        /// </summary>
        /// <param name="account">An account (which contains a username) to delete</param>
        /// <param name="service">Xamarin.Auth key tag name which this would have been saved with</param>
        public static async Task DeleteAsync(Account account, string service = KeyStoreServiceName)
        {
            // Matching is by username only; the other properties of the passed account are not
            // compared.
            List<Account> accounts = await GetAllAccountsByServiceAsync(service);
            
            // Attempt to remove any recognised account username like this one from storage
            accounts.RemoveAll(localAccount => localAccount.Username == account.Username);

            string serialised = JsonConvert.SerializeObject(accounts);
            // The list is written back even when nothing was removed.
            await SecureStorage.SetAsync(service, serialised);
        }

        /// <summary>
        /// Get all accounts saved to this service name. Should this fail to finds anything, an empty list will be returned.
        /// </summary>
        /// <param name="keyStoreServiceName">Xamarin.Auth key store service name. Defaults to BRINENOKeyStore for non-testing environments</param>
        /// <returns>A list of all saved accounts under this service name</returns>
        public static async Task<List<Account>> GetAllAccountsByServiceAsync(string keyStoreServiceName = KeyStoreServiceName)
        {
            // SecureStorage returns null for a key that was never set, which leads to the empty
            // list below.
            string serialisedStore = await SecureStorage.GetAsync(keyStoreServiceName);

            if (serialisedStore != null)
            {
                try
                {
                    return JsonConvert.DeserializeObject<List<Account>>(serialisedStore);
                }
                catch (JsonException ex)
                {
                    // A corrupt store is reported to App Center Crashes rather than thrown, and
                    // callers then see no accounts.
                    Crashes.TrackError(ex);
                }
            }

            // Err on the side of caution for any failures and return an empty list in any case
            return new List<Account>();
        }

        /// <summary>
        /// Get the first account on the platform, if any
        /// </summary>
        /// <returns>The first account stored on the platform, or null if none is found</returns>
        public static async Task<Account> GetStoredCredentials()
        {
            // Reads the list under the default service key.
            List<Account> accounts = await GetAllAccountsByServiceAsync();

            // Always return the first saved credential
            return accounts.FirstOrDefault();
        }

        /// <summary>
        /// Store username and password to secure storage
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public static async Task StoreCredentials(string username, string password)
        {
            // Saving replaces any account with the same username, including one that held an
            // AccessToken property.
            await SaveAsync(new Account { Username = username, Properties = { { AppConstants.STORAGE_PASSWORD, password} } });
        }

        /// <summary>
        /// Store the Access Token with the username and password in secure storage - Used when the user is changing their password
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="accessToken"></param>
        /// <returns></returns>
        public static async Task StoreAccessTokenAsync(string username, string password, string accessToken)
        {
            // Save an existing access token, username and password to storage with service name and username as the key
            await SaveAsync(new Account
            {
                Username = username,
                Properties =
                {
                    { AppConstants.STORAGE_PASSWORD, password },
                    { "AccessToken", accessToken }
                }
            });
        }

        /// <summary>
        /// Check if we have any credentials on this device
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> HasStoredCredentials()
        {
            // True when the default service list has at least one account.
            return await GetStoredCredentials() != null;
        }

        /// <summary>
        /// Remove any credentials for this app on this device
        /// </summary>
        public static async Task RemoveStoredCredentials()
        {
            // Don't wipe storage while testing
            if (GlobalTestResources.Instance.IsInTestMode)
            {
                // In test mode nothing is deleted, so stored credentials survive both sign-out and
                // the 401 handling in RequestHandler.
                return;
            }

            // Remove the first account on the platform (There will only ever be one under this app, but could be more if transferred from other apps)
            Account account = await GetStoredCredentials();

            if (account != null)
            {
                // DeleteAsync removes every entry with that username, not just the first.
                await DeleteAsync(account);
            }
        }

        /// <summary>
        /// Only true if we have already migrated from the old keystore to SecureStorage
        /// </summary>
        /// <returns>TRUE if we have already migrated from the old keystore</returns>
        private static async Task<bool> HasAlreadyMigrated()
        {
            // Any value other than "1", including a missing key, counts as not migrated.
            return await SecureStorage.GetAsync("XamarinAuthAccountStoreMigrated") == "1";
        }

        /// <summary>
        /// Save if we have migrated our existing credentials or not
        /// </summary>
        /// <param name="hasMigrated"></param>
        private static async Task SetMigrationStatus(bool hasMigrated)
        {
            // Stored as "1" or "0"; HasAlreadyMigrated treats only "1" as done.
            await SecureStorage.SetAsync("XamarinAuthAccountStoreMigrated", hasMigrated ? "1" : "0");
        }
    }
}
