/*
 * Sends JSON requests to the app's gateway server and turns the responses into typed objects,
 * keeping the session's remember-me key in a static field that every instance shares.
 * SendRequestAsync builds the absolute URL from GetServerLocationURL and picks Basic credentials
 * or the remember-me key. It sends the request, saves any rememberMeKey header the server returns,
 * and hands off to HandleResponseCode. That method maps the status code to a result, a retry with
 * stored credentials, a return to the welcome screen or an HttpCodeException. GetResponseObject
 * rewrites Jackson-style id markers before deserialising, and SignOut and ClearRememberMeKey reset
 * the shared state so the next request has to authenticate again.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using BrineNo.Exceptions;
using BrineNo.Interfaces;
using BrineNo.Models;
using BrineNo.Models.User;
using BrineNo.Resources;
using BrineNo.Resources.Messages;
using BrineNo.Views.Base;
using BrineNo.Views.Login;
using Xamarin.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BrineNo.RestService
{
    public class RequestHandler
    {
        /// <summary>
        /// The protocol and host that make up every request URL unless an override has been set.
        /// </summary>
        private const string defaultProtocol = "https://";
        private const string defaultServerLocation = "m.brineno.example";

        /// <summary>
        /// Holds the remember-me key from the latest response that carried one; while it is empty,
        /// the next non-anonymous request falls back to Basic credentials. Because it is static,
        /// all RequestHandler instances share one session.
        /// </summary>
        public static string rememberMeKey = string.Empty;

        /// <summary>
        /// When non-null this replaces the whole protocol-plus-host base, so it must include the
        /// scheme; it is returned exactly as given.
        /// </summary>
        private static string overrideFullServerLocation = null;

        /// <summary>
        /// Passing null restores the default base URL.
        /// </summary>
        public static void setOverrideFullServerLocation(string serverLocation)
        {
            overrideFullServerLocation = serverLocation;
        }

        /// <summary>
        /// Returns the base that SendRequestAsync puts in front of each relative path with no
        /// separator added, so paths such as "/GatewayWebapp/data/auth/token" carry their own
        /// leading slash.
        /// </summary>
        public static string GetServerLocationURL()
        {

            if (overrideFullServerLocation != null)
            {
                return overrideFullServerLocation;
            }
            else
                return defaultProtocol + defaultServerLocation;
        }

        /// <summary>
        /// Generate basic auth object from the stored credentials
        /// </summary>
        /// <returns></returns>
        public static async Task<string> GenerateBasicAuthDataFromStoredCredentials()
        {
            // Uses the first stored account and its password property.
            Account account = await SecureAccountStorage.GetStoredCredentials();

            return GenerateBasicAuthData(account.Username, account.Properties[AppConstants.STORAGE_PASSWORD]);
        }

        /// <summary>
        /// Generate a basic auth object from credentials
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string GenerateBasicAuthData(string username, string password)
        {
            // The "user:password" pair is UTF-8 encoded and then Base64 encoded; for example "a"
            // and "b" give "a:b", which becomes "YTpi", so the result is "Basic YTpi".
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(username + ":" + password);
            return "Basic " + System.Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// The values are explicit; GetMethodFromRequestType maps each one to an HttpMethod.
        /// </summary>
        public enum RequestType { POST = 1, GET = 2, PUT = 3, DELETE = 4 }

        /// <summary>
        /// Sends one request and returns the deserialised body. With isAnon no auth headers go out.
        /// Otherwise, if no remember-me key is held or relyOnUsernamePassword is set, it sends
        /// Basic credentials plus a rememberMe header. Those credentials are the arguments, or the
        /// stored account when either is null and relyOnUsernamePassword is false. In every other
        /// case it sends the held key. requestAcceptHeader is only passed through to
        /// HandleResponseCode.
        /// </summary>
        public async Task<T> SendRequestAsync<T>(string url, Object data = null, RequestType requestType = RequestType.GET, string username = null, string password = null, string requestAcceptHeader = null,
            bool relyOnUsernamePassword = false, bool ignore401 = false, bool throwUndefinedErrors = false, bool isAnon = false)
        {
            // This is a process-wide setting: it limits ServicePointManager connections to TLS 1.2
            // and 1.1 for this request and for every later one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

            // Each call makes a new handler and client. In test mode no proxy is set; otherwise
            // the proxy settings come from the platform's IProxyInfoProvider.
            using (var handler = new HttpClientHandler
            {
                // respect any system proxies
                Proxy = GlobalTestResources.Instance.IsInTestMode
                ? null
                : DependencyService.Get<IProxyInfoProvider>().ProxySettings,

                // decompress GZIP and Deflate AUTOMATICALLY
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            })
            {
                using (var client = new HttpClient(handler))
                {
                    Uri requestUri = new Uri(GetServerLocationURL() + url);

                    // Records whether the remember-me key was sent, so that a 401 can be retried
                    // with stored credentials instead of logging the user out.
                    bool usedRememberMeKey = false;
                    if (!isAnon)
                    {
                        if (string.IsNullOrEmpty(rememberMeKey) | relyOnUsernamePassword)
                        {
                            //Use stored credentials initially - (We rely on rememberme key soon after)
                            if (username == null || password == null)
                            {
                                //filter the methods that relied on having a rememberMeKey on hand
                                if (!relyOnUsernamePassword)
                                {
                                    // If no account is stored, username and password stay null.
                                    Account account = await SecureAccountStorage.GetStoredCredentials();
                                    if (account != null)
                                    {

                                        username = account.Username;
                                        password = account.Properties[AppConstants.STORAGE_PASSWORD];
                                    }
                                }

                            }
                            client.DefaultRequestHeaders.Add("Authorization", GenerateBasicAuthData(username, password));
                            // Asks the server to issue a rememberMeKey header; it is captured
                            // after the response and used by later requests.
                            client.DefaultRequestHeaders.Add("rememberMe", "true");
                        }
                        else
                        {
                            client.DefaultRequestHeaders.Add("rememberMeKey", rememberMeKey);
                            usedRememberMeKey = true;
                        }
                    }
                    // Headers on DefaultRequestHeaders apply to every verb, including DeleteAsync,
                    // PostAsync and PutAsync, which don't use the request object.
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("Accept-Encoding", "gzip,deflate");
                    if (!GlobalTestResources.Instance.IsInTestMode)
                    {
                        // The agent string is the app name with AppInfo.Version and
                        // Device.RuntimePlatform; it is left out in test mode.
                        client.DefaultRequestHeaders.Add("User-Agent", $"BRINENO/{AppInfo.Version}" + " (" + Device.RuntimePlatform + ")");
                    }

                    // The request message is only sent for GET; the other verbs go through the
                    // client's helper methods with requestUri directly.
                    using (var request = new HttpRequestMessage
                    {
                        RequestUri = requestUri,
                        Method = GetMethodFromRequestType(requestType),
                    })
                    {

                        HttpResponseMessage response = new HttpResponseMessage();

                        // Bodies are camel-cased and carry Json.NET object metadata; GET and
                        // DELETE send no body, so data is ignored for them.
                        JsonSerializerSettings jsonSerialiserSettings = new JsonSerializerSettings
                        {
                            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                            TypeNameHandling = TypeNameHandling.Objects,
                            ContractResolver = new CamelCasePropertyNamesContractResolver()
                        };

                        switch (requestType)
                        {
                            case RequestType.GET:
                                response = await client.SendAsync(request);
                                break;
                            case RequestType.DELETE:
                                response = await client.DeleteAsync(requestUri);
                                break;
                            case RequestType.POST:
                                // POST and PUT both send data serialised with these settings as
                                // UTF-8 application/json.
                                response = await client.PostAsync(requestUri, new StringContent(JsonConvert.SerializeObject(data, jsonSerialiserSettings), Encoding.UTF8, "application/json"));
                                break;
                            case RequestType.PUT:
                                response = await client.PutAsync(requestUri, new StringContent(JsonConvert.SerializeObject(data, jsonSerialiserSettings), Encoding.UTF8, "application/json"));
                                break;
                        }
                        //Extract Response header value - rememberMeKey
                        if (response.Headers.Contains("rememberMeKey"))
                        {
                            // Only the first value of the header is kept, and it overwrites the
                            // shared key, so a fresh key from any response replaces the old one.
                            var rememberMeKeyValues = response.Headers.GetValues("rememberMeKey").GetEnumerator();
                            rememberMeKeyValues.MoveNext();
                            rememberMeKey = rememberMeKeyValues.Current;
                        }

                        client.Dispose();
                        request.Dispose();

                        // Passes usedRememberMeKey and the original arguments on, so that a 401
                        // can resend the same request.
                        return await HandleResponseCode<T>(url, data, requestType, requestAcceptHeader, ignore401, throwUndefinedErrors, request, response, usedRememberMeKey, isAnon);
                    }
                }
            }
        }

        /// <summary>
        /// Same request with the body named requestData, as some services pass it.
        /// </summary>
        public Task<T> SendRequestAsync<T>(string url, RequestType requestType, object requestData)
        {
            return SendRequestAsync<T>(url, requestData, requestType);
        }

        /// <summary>
        /// Reads the whole body as a string first. Then 200 deserialises it, 204 returns
        /// default(T), 426 shows an upgrade prompt, 401 either retries or logs out, and 400
        /// surfaces a server message if one parses. Every other status, and each case that breaks
        /// out of the switch, ends in an HttpCodeException carrying the status code.
        /// </summary>
        private async Task<T> HandleResponseCode<T>(string requestPathUrl, Object requestObject, RequestType requestType, string requestAcceptHeader, bool ignore401, bool throwUndefinedErrors, HttpRequestMessage request, HttpResponseMessage response, bool usedRememberMeKey, bool isAnon)
        {
            string responseString = await response.Content.ReadAsStringAsync();

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    // An empty 200 body also yields default(T) through GetResponseObject.
                    return GetResponseObject<T>(responseString);

                case HttpStatusCode.NoContent:
                    return default(T);

                case HttpStatusCode.UpgradeRequired:
                    // The alert and store listing are queued on the main thread; this method
                    // doesn't wait for them and goes straight on to throw the generic
                    // HttpCodeException.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert(Messages.UpgradeTitle, Messages.UpgradeText, Messages.MiscOk);
                        var appId = DependencyService.Get<IAppVersionAndBuildNumber>().GetAppId();
                        Plugin.StoreReview.CrossStoreReview.Current.OpenStoreListing(appId);
                    });
                    break;

                case HttpStatusCode.Unauthorized:
                    // A retry with stored credentials happens only when the failed attempt used
                    // the remember-me key and ignore401 is false. Passing relyOnUsernamePassword
                    // as true forces Basic auth, so the stale key isn't sent again. If the retry
                    // also gets a 401, usedRememberMeKey is false there and the logout branch
                    // runs.
                    Account account = await SecureAccountStorage.GetStoredCredentials();
                    if (!ignore401 && usedRememberMeKey && account != null)
                    {
                        //The devices RememberMe key is no longer valid - User stored credentials to login again
                        return await SendRequestAsync<T>(requestPathUrl, requestObject, requestType, account.Username, account.Properties[AppConstants.STORAGE_PASSWORD], requestAcceptHeader, true, ignore401, throwUndefinedErrors, isAnon);
                    }
                    else if (!ignore401)
                    {
                        // Stored credentials are wiped before the page change, so the welcome page
                        // starts without a saved login.
                        await SecureAccountStorage.RemoveStoredCredentials();
                        // If we didn't have enough credentials to automatically handle the 401, head to the login screen instead
                        if (Application.Current.MainPage.GetType() != typeof(TranslucentNavigationPage))
                        {
                            Application.Current.MainPage = new TranslucentNavigationPage(new WelcomePage());
                        }

                        throw new HttpCodeException("You don't have permission to do that.", response.StatusCode);
                    }
                    // This is reached only when ignore401 is true; the status still ends in the
                    // generic exception below.
                    break;

                case HttpStatusCode.BadRequest:
                    try
                    {
                        // Tries to read an ErrorData body. A JSON parse failure is swallowed and a
                        // null message is skipped, and both fall through to the generic exception.
                        string errorMessage = GetResponseObject<ErrorData>(responseString)?.GetTranslatedErrorMessage();
                        if (errorMessage != null)
                        {
                            // HttpCodeException is not a JsonException, so the catch below doesn't
                            // stop it.
                            throw new HttpCodeException("There was a problem making the request", response.StatusCode, errorMessage);
                        }
                    }
                    catch (JsonException) { }
                    break;
            }

            // if we reached here, we didn't get a particular error code or special handler
            throw new HttpCodeException("There was a problem making the request", response.StatusCode);
        }

        private T GetResponseObject<T>(string responseString)
        {
            if (string.IsNullOrEmpty(responseString))
            {
                return default;
            }

            // Lends from Jackson representation of IDs
            string responseWithIds = responseString;
            // The rewrite runs only when the body has Jackson id markers; other bodies are
            // deserialised unchanged.
            if (responseString.Contains(@"""@id""") || responseString.Contains(@"""@ref"""))
            {
                responseWithIds = responseWithIds.Replace(@"""@id""", @"""$id""");
                responseWithIds = responseWithIds.Replace(@"""@ref""", @"""$ref""");

                string[] needIdRewrite = { "bankAccount", "item", "costCentre" };
                foreach (string propertyName in needIdRewrite)
                {
                    // Matches the quoted property name, a colon, then digits with or without
                    // surrounding quotes, capturing the digits for "$1".
                    Regex regex = new Regex($"\"{propertyName}\":\"*([0-9]+)\"*");
                    if (regex.IsMatch(responseWithIds))
                    {
                        responseWithIds = regex.Replace(responseWithIds, "\"" + propertyName + @""":{""$ref"":""$1""}");
                    }
                }
            }

            // DateParseHandling.None stops the reader from turning date-like strings into DateTime
            // values on its own.
            JsonSerializerSettings jsonSerialiserSettings = new JsonSerializerSettings
            {
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                TypeNameHandling = TypeNameHandling.Objects,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                DateParseHandling = DateParseHandling.None
            };

            return JsonConvert.DeserializeObject<T>(responseWithIds, jsonSerialiserSettings);
        }

        /// <summary>
        /// Any value outside the four named ones falls back to GET.
        /// </summary>
        private HttpMethod GetMethodFromRequestType(RequestType method)
        {
            switch (method)
            {
                case RequestType.GET:
                    return HttpMethod.Get;
                case RequestType.POST:
                    return HttpMethod.Post;
                case RequestType.PUT:
                    return HttpMethod.Put;
                case RequestType.DELETE:
                    return HttpMethod.Delete;
                default:
                    return HttpMethod.Get;
            }
        }

        /// <summary>
        /// Clears the signed-in state at once, while the device unlink call runs in the background
        /// so sign-out never waits on the network.
        /// </summary>
        public static void SignOut()
        {
            // Attempt to unlink devices if we have a current stored username from logged in session and wipe devices
            if (!string.IsNullOrEmpty(GlobalResources.Instance.Username))
            {
                // Let it go separately so app still appears to logout
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        await UserService.UnlinkDevicesAsync(GlobalResources.Instance.Username);
                    }
                    catch (HttpCodeException) // Don't report a problem while logging out to Crashes
                    { }
                    catch (Exception ex)
                    {
                        // Other failures are reported to App Center Crashes; neither kind of
                        // failure reaches the caller.
                        Crashes.TrackError(ex);
                    }
                });
            }

            // Login required, do not accept RememberMeKey
            ClearRememberMeKey();

            //Clear local storage credentials
            SecureAccountStorage.RemoveStoredCredentials();
            // Drops the cached login data of the user who is signing out.
            GlobalResources.Instance.CustomerLoginData = null;

            //Clear any Signed-in aspects of the app
            GlobalResources.Instance.SiteInfo.Clear();
            // The basket is reset so nothing from the signed-out session carries over.
            GlobalResources.Instance.ActiveBasket = null;
        }

        public static void ClearRememberMeKey()
        {
            // Emptying the key makes the next non-anonymous SendRequestAsync send Basic
            // credentials and ask for a new key.
            rememberMeKey = string.Empty;
        }

        public async Task<AccessRefreshTokenResponse> CreateAccessTokenCredentialsAsync()
        {
            // Builds the login body from the first stored account; with no stored account, both
            // fields are null.
            Account account = await SecureAccountStorage.GetStoredCredentials();
            string username = account?.Username;
            string password = account?.Properties[AppConstants.STORAGE_PASSWORD];

            LoginRequest loginRequest = new LoginRequest
            {
                Username = username,
                Password = password
            };

            // The token request goes through SendRequestAsync, so it also carries either the
            // remember-me key or Basic credentials.
            return await SendRequestAsync<AccessRefreshTokenResponse>(@"/GatewayWebapp/data/auth/token", loginRequest, RequestHandler.RequestType.POST);
        }
    }
}
