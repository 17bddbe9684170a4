using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using BrineNo.Exceptions;
using BrineNo.Models.Login;
using BrineNo.Models.User;
using BrineNo.Resources;
using BrineNo.Resources.Messages;

namespace BrineNo.RestService
{
    /// <summary>
    /// Log-in, registration and account calls for the signed-in user. Calls that check a password
    /// the user typed send those credentials and ignore a 401, so the caller sees it.
    /// </summary>
    public static class UserService
    {
        private static readonly string CUSTOMER_LOGIN_DATA = @"/GatewayWebapp/data/mobile/username/{username}/customerLoginData";
        private static readonly string REGISTER = @"/GatewayWebapp/data/mobile/register";
        private static readonly string VERIFICATION_EMAIL = @"/GatewayWebapp/data/mobile/username/{username}/verificationEmail";
        private static readonly string PASSWORD_RESET = @"/GatewayWebapp/data/mobile/passwordReset";
        private static readonly string USER_LOCK_INFO = @"/GatewayWebapp/data/mobile/username/{username}/lockInfo";
        private static readonly string JOINED_ACCOUNTS = @"/GatewayWebapp/data/mobile/username/{username}/joinedAccounts";
        private static readonly string SITE_INFO = @"/GatewayWebapp/data/sites/{siteID}/mobile/siteInfo";
        private static readonly string FIREBASE_TOKEN = @"/GatewayWebapp/data/mobile/username/{username}/devices/firebase";
        private static readonly string AWS_TOKEN = @"/GatewayWebapp/data/mobile/username/{username}/devices/aws";
        private static readonly string DEVICES = @"/GatewayWebapp/data/mobile/username/{username}/devices";
        private static readonly string CHANGE_CREDENTIALS = @"/GatewayWebapp/data/mobile/username/{username}/credentials";
        private static readonly string USER = @"/GatewayWebapp/data/mobile/username/{username}";
        private static readonly string LINK_ACCOUNT = @"/GatewayWebapp/data/mobile/username/{username}/linkAccount";
        private static readonly string UNLINK_ACCOUNT = @"/GatewayWebapp/data/sites/{siteID}/mobile/siteUser/{siteUserID}/accounts/{accountID}";
        private static readonly string SHORT_LIVED_TOKEN = @"/GatewayWebapp/data/auth/token/shortLived";

        /// <summary>
        /// Log in with these credentials and keep the user's login data.
        /// </summary>
        /// <returns>"" on success, otherwise the translated reason from the server (a 400). A 401
        /// (wrong credentials) and other errors are thrown as HttpCodeException.</returns>
        public static async Task<string> TryLoginAsync(string username, string password)
        {
            try
            {
                CustomerLoginData customerLoginData = await new RequestHandler().SendRequestAsync<CustomerLoginData>(
                    new OnlinePathBuilder(CUSTOMER_LOGIN_DATA).SetPathVariable("username", username).Build(),
                    username: username, password: password, relyOnUsernamePassword: true, ignore401: true);

                GlobalResources.Instance.CustomerLoginData = customerLoginData;
                GlobalResources.Instance.Username = username;
                return "";
            }
            catch (HttpCodeException e) when (e.StatusCode == HttpStatusCode.BadRequest)
            {
                return e.ErrorMessage ?? Messages.LoginPageServerError;
            }
        }

        /// <summary>
        /// Register a user and link the account of the link code. Never returns null: a refusal
        /// (a 400) comes back as an unsuccessful result carrying the translated reason.
        /// </summary>
        public static async Task<CustomerRegistrationData> TryRegisterWithLinkCodeAsync(string firstName, string lastName, string emailAddress, string password, string linkCode)
        {
            Registration registration = new Registration
            {
                FirstName = firstName,
                LastName = lastName,
                EmailAddress = emailAddress,
                Password = password,
                LinkCode = linkCode
            };

            CustomerRegistrationData result;
            try
            {
                result = await new RequestHandler().SendRequestAsync<CustomerRegistrationData>(
                    REGISTER, registration, RequestHandler.RequestType.POST, isAnon: true);
            }
            catch (HttpCodeException e) when (e.StatusCode == HttpStatusCode.BadRequest)
            {
                return new CustomerRegistrationData { IsRegistrationSuccessful = false, ErrorMessage = e.ErrorMessage ?? Messages.GenericError };
            }

            if (result.IsRegistrationSuccessful)
            {
                // App.InitializeData reads the login data from here
                GlobalResources.Instance.CustomerLoginData = result.CustomerLoginData;
            }

            return result;
        }

        public static async Task SendVerificationEmail(string username)
        {
            await new RequestHandler().SendRequestAsync<object>(
                new OnlinePathBuilder(VERIFICATION_EMAIL).SetPathVariable("username", username).Build(),
                null, RequestHandler.RequestType.POST, isAnon: true);
        }

        public static async Task SendPasswordResetEmailAsync(string emailAddress)
        {
            await new RequestHandler().SendRequestAsync<object>(
                new OnlinePathBuilder(PASSWORD_RESET).AddRequestParameter("username", emailAddress).Build(),
                null, RequestHandler.RequestType.POST, isAnon: true);
        }

        public static async Task<UserLockInfo> GetUserLockInfoAsync(string username)
        {
            return await new RequestHandler().SendRequestAsync<UserLockInfo>(
                new OnlinePathBuilder(USER_LOCK_INFO).SetPathVariable("username", username).Build(),
                isAnon: true);
        }

        /// <summary>
        /// Fetch the signed-in user's login data again (e.g. to see whether the account is now
        /// activated) and keep it.
        /// </summary>
        public static async Task<CustomerLoginData> GetCustomerLoginDataAsync(string username)
        {
            CustomerLoginData customerLoginData = await new RequestHandler().SendRequestAsync<CustomerLoginData>(
                new OnlinePathBuilder(CUSTOMER_LOGIN_DATA).SetPathVariable("username", username).Build());

            GlobalResources.Instance.CustomerLoginData = customerLoginData;
            return customerLoginData;
        }

        public static async Task<List<JoinedAccountData>> GetJoinedAccountData(string username)
        {
            return await new RequestHandler().SendRequestAsync<List<JoinedAccountData>>(
                new OnlinePathBuilder(JOINED_ACCOUNTS).SetPathVariable("username", username).Build());
        }

        public static async Task<SiteInfo> GetSiteInfoAsync(int siteID)
        {
            return await new RequestHandler().SendRequestAsync<SiteInfo>(
                new OnlinePathBuilder(SITE_INFO).SetSiteID(siteID).Build());
        }

        public static async Task StoreFirebaseTokenAsync(string username, string deviceName, string token)
        {
            await new RequestHandler().SendRequestAsync<object>(
                new OnlinePathBuilder(FIREBASE_TOKEN)
                    .SetPathVariable("username", username)
                    .AddRequestParameter("deviceName", deviceName)
                    .AddRequestParameter("token", token)
                    .Build(),
                null, RequestHandler.RequestType.POST);
        }

        public static async Task StoreAwsTokenAsync(string username, string deviceName, string token, MobileDeviceType deviceType)
        {
            await new RequestHandler().SendRequestAsync<object>(
                new OnlinePathBuilder(AWS_TOKEN)
                    .SetPathVariable("username", username)
                    .AddRequestParameter("deviceName", deviceName)
                    .AddRequestParameter("token", token)
                    .AddRequestParameter("deviceType", (int)deviceType)
                    .Build(),
                null, RequestHandler.RequestType.POST);
        }

        /// <summary>
        /// Stop push notifications to this user's devices. Runs while signing out, so a 401 must
        /// not send the app to the welcome page again.
        /// </summary>
        public static async Task UnlinkDevicesAsync(string username)
        {
            await new RequestHandler().SendRequestAsync<object>(
                new OnlinePathBuilder(DEVICES).SetPathVariable("username", username).Build(),
                null, RequestHandler.RequestType.DELETE, ignore401: true);
        }

        /// <summary>
        /// Change the username (e-mail), the password, or both; "" leaves that one unchanged.
        /// A wrong current password comes back as a 401. After a change the stored credentials
        /// are replaced by the new ones, so the next automatic log-in uses them.
        /// </summary>
        public static async Task<bool> ChangeUsernameOrPasswordAsync(string username, string currentPassword, string newUsername, string newPassword)
        {
            LoginRequest newCredentials = new LoginRequest
            {
                Username = newUsername,
                Password = newPassword
            };

            bool changed = await new RequestHandler().SendRequestAsync<bool>(
                new OnlinePathBuilder(CHANGE_CREDENTIALS).SetPathVariable("username", username).Build(),
                newCredentials, RequestHandler.RequestType.PUT, username, currentPassword,
                relyOnUsernamePassword: true, ignore401: true);

            if (changed)
            {
                await SecureAccountStorage.DeleteAsync(new Xamarin.Auth.Account { Username = username });
                await SecureAccountStorage.StoreCredentials(
                    string.IsNullOrEmpty(newUsername) ? username : newUsername,
                    string.IsNullOrEmpty(newPassword) ? currentPassword : newPassword);
            }

            return changed;
        }

        /// <summary>
        /// Delete the account of these credentials; a wrong password comes back as a 401.
        /// </summary>
        public static async Task DeleteAccount(string emailAddress, string password)
        {
            await new RequestHandler().SendRequestAsync<object>(
                new OnlinePathBuilder(USER).SetPathVariable("username", emailAddress).Build(),
                null, RequestHandler.RequestType.DELETE, emailAddress, password,
                relyOnUsernamePassword: true, ignore401: true);
        }

        /// <summary>
        /// Link the account of a link code to the signed-in user. Data is true on success;
        /// otherwise ErrorMessage holds the server's error code.
        /// </summary>
        public static async Task<WrappedResponse<bool>> LinkAccountAsync(string linkCode)
        {
            return await new RequestHandler().SendRequestAsync<WrappedResponse<bool>>(
                new OnlinePathBuilder(LINK_ACCOUNT)
                    .SetPathVariable("username", GlobalResources.Instance.Username)
                    .AddRequestParameter("linkCode", linkCode)
                    .Build(),
                null, RequestHandler.RequestType.POST);
        }

        public static async Task UnlinkAccountAsync(int siteID, int siteUserID, int accountID)
        {
            await new RequestHandler().SendRequestAsync<object>(
                new OnlinePathBuilder(UNLINK_ACCOUNT)
                    .SetSiteID(siteID)
                    .SetPathVariable("siteUserID", siteUserID)
                    .SetAccountID(accountID)
                    .Build(),
                null, RequestHandler.RequestType.DELETE);
        }

        /// <summary>
        /// A short-lived access token for the signed-in user, put into web page addresses.
        /// </summary>
        public static async Task<AccessRefreshTokenResponse> GetShortLivedAccessToken()
        {
            return await new RequestHandler().SendRequestAsync<AccessRefreshTokenResponse>(
                SHORT_LIVED_TOKEN, null, RequestHandler.RequestType.POST);
        }
    }
}
