// Stands in for the school's gateway server (GatewayWebapp), which the app calls under /GatewayWebapp/data/...
// This file is the host, the in-memory state and the sign-in conventions the app's RequestHandler follows.
// Each area's endpoints live in their own <Area>Endpoints.cs file with `public static void Map(WebApplication app)`;
// Start finds and maps every such class, and seed.json holds every area's data under one top-level key per area.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    public static class GatewayServer
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";

        /// <summary>
        /// `dotnet run --project stubs/Gateway -- --urls http://127.0.0.1:5080`
        /// </summary>
        public static void Main(string[] args)
        {
            string url = DefaultUrl;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--urls" && i + 1 < args.Length)
                {
                    url = args[i + 1];
                }
                else if (args[i].StartsWith("--urls="))
                {
                    url = args[i].Substring("--urls=".Length);
                }
            }

            WebApplication app;
            try
            {
                app = Start(url);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Environment.Exit(2);
                return;
            }

            Console.WriteLine("Gateway listening on " + string.Join(", ", app.Urls));
            app.WaitForShutdown();
        }

        /// <summary>
        /// Starts the gateway on the given http://127.0.0.1:PORT address (port 0 picks a free one; see app.Urls)
        /// with its state read from seed.json (or the given file). Other hosts are refused.
        /// </summary>
        public static WebApplication Start(string url, string seedFile = null)
        {
            foreach (string one in url.Split(';'))
            {
                if (!Uri.TryCreate(one, UriKind.Absolute, out Uri uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1")
                {
                    throw new ArgumentException("The gateway binds http://127.0.0.1 only, not " + one);
                }
            }

            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            GatewayState state = new GatewayState(seedFile ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            builder.Services.AddSingleton(state);

            WebApplication app = builder.Build();

            // One request at a time, so the endpoints can change the JSON state without further locking.
            app.Use(async (context, next) =>
            {
                await state.Gate.WaitAsync();
                try
                {
                    await next();
                }
                finally
                {
                    state.Gate.Release();
                }
            });

            foreach (Type area in typeof(GatewayServer).Assembly.GetTypes().Where(t => t.Name.EndsWith("Endpoints")).OrderBy(t => t.Name))
            {
                area.GetMethod("Map", BindingFlags.Public | BindingFlags.Static, new[] { typeof(WebApplication) })?.Invoke(null, new object[] { app });
            }

            app.Start();
            return app;
        }

        /// <summary>
        /// The state of a gateway started with Start, for tests.
        /// </summary>
        public static GatewayState GetState(WebApplication app)
        {
            return app.Services.GetRequiredService<GatewayState>();
        }

        /// <summary>
        /// 200 with the token as JSON. The app reads property names case-insensitively.
        /// </summary>
        public static IResult Json(JToken body)
        {
            return Results.Content(body.ToString(Formatting.None), "application/json");
        }

        /// <summary>
        /// 400 with ErrorData; the app looks the code up in its Messages resources.
        /// </summary>
        public static IResult Error(string errorCode)
        {
            return Results.Content(new JObject { ["errorMessage"] = errorCode }.ToString(Formatting.None), "application/json", Encoding.UTF8, 400);
        }

        /// <summary>
        /// The request body as JSON. The app's bodies are camelCase and carry $type/$id, which are simply extra properties here.
        /// </summary>
        public static async Task<JObject> ReadBodyAsync(HttpContext context)
        {
            string text = await new StreamReader(context.Request.Body).ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text))
            {
                return new JObject();
            }

            using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader) as JObject ?? new JObject();
            }
        }

        /// <summary>
        /// A property of a request object, matched case-insensitively, as text (null when absent).
        /// </summary>
        public static string Text(JObject body, string name)
        {
            JToken value = body.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return value == null || value.Type == JTokenType.Null ? null : value.ToString();
        }

        /// <summary>
        /// Runs the endpoint for the signed-in customer: 401 when the request's credentials, rememberMeKey or
        /// access token do not sign anyone in, 403 when the path names another user.
        /// </summary>
        public static IResult Authorized(HttpContext context, GatewayState state, string username, Func<JObject, IResult> endpoint)
        {
            JObject customer = state.Authenticate(context);
            if (customer == null)
            {
                return Results.StatusCode((int)HttpStatusCode.Unauthorized);
            }

            if (username != null && !string.Equals((string)customer["username"], username, StringComparison.OrdinalIgnoreCase))
            {
                return Results.StatusCode((int)HttpStatusCode.Forbidden);
            }

            return endpoint(customer);
        }
    }

    /// <summary>
    /// Everything the gateway knows: seed.json as JSON (one top-level key per area, changed in place), plus the
    /// sign-in bookkeeping (rememberMe keys, token signing key).
    /// </summary>
    public partial class GatewayState
    {
        public const int MaxFailedLogins = 5;
        public static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(15);

        private readonly Dictionary<string, int> rememberMeKeys = new Dictionary<string, int>();
        private readonly SymmetricSecurityKey tokenKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));

        public GatewayState(string seedFile)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(File.ReadAllText(seedFile))) { DateParseHandling = DateParseHandling.None })
            {
                Data = (JObject)JToken.ReadFrom(reader);
            }
        }

        public JObject Data { get; }

        /// <summary>
        /// Held while a request runs; a test that reads or changes Data while the app is busy can hold it too.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new SemaphoreSlim(1, 1);

        public JObject Area(string name)
        {
            return (JObject)Data[name];
        }

        public JArray Customers => (JArray)Area("user")["customers"];

        public JObject FindCustomer(string username)
        {
            return Customers.Cast<JObject>().FirstOrDefault(c => string.Equals((string)c["username"], username?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public JObject FindCustomer(int userID)
        {
            return Customers.Cast<JObject>().FirstOrDefault(c => (int)c["userID"] == userID);
        }

        public static bool IsLocked(JObject customer)
        {
            string lockEnd = (string)customer["loginLockEnd"];
            return lockEnd != null && DateTime.Parse(lockEnd, null, System.Globalization.DateTimeStyles.RoundtripKind) > DateTime.UtcNow;
        }

        /// <summary>
        /// Checks a username and password. Failures count per user; after MaxFailedLogins the user is locked for
        /// LockDuration (even the right password fails then); a success clears the count.
        /// </summary>
        public JObject CheckPassword(string username, string password)
        {
            JObject customer = FindCustomer(username);
            if (customer == null || IsLocked(customer))
            {
                return null;
            }

            if (customer["loginLockEnd"]?.Type == JTokenType.String)
            {
                // An expired lock starts a fresh count.
                customer["loginLockEnd"] = null;
                customer["failedLoginAttempts"] = 0;
            }

            if ((string)customer["password"] == password)
            {
                customer["failedLoginAttempts"] = 0;
                return customer;
            }

            int failures = ((int?)customer["failedLoginAttempts"] ?? 0) + 1;
            customer["failedLoginAttempts"] = failures;
            if (failures >= MaxFailedLogins)
            {
                customer["loginLockEnd"] = DateTime.UtcNow.Add(LockDuration).ToString("o");
            }

            return null;
        }

        /// <summary>
        /// The app's conventions: a `rememberMeKey` header from an earlier answer, or Basic credentials (with
        /// `rememberMe: true` the answer carries a new `rememberMeKey` header), or a Bearer access token.
        /// </summary>
        public JObject Authenticate(HttpContext context)
        {
            IHeaderDictionary headers = context.Request.Headers;
            string key = headers["rememberMeKey"];
            if (!string.IsNullOrEmpty(key))
            {
                return rememberMeKeys.TryGetValue(key, out int userID) ? FindCustomer(userID) : null;
            }

            string authorization = headers["Authorization"];
            if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string pair;
                try
                {
                    pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
                }
                catch (FormatException)
                {
                    return null;
                }

                int colon = pair.IndexOf(':');
                JObject customer = colon < 0 ? null : CheckPassword(pair.Substring(0, colon), pair.Substring(colon + 1));
                if (customer != null && string.Equals(headers["rememberMe"], "true", StringComparison.OrdinalIgnoreCase))
                {
                    string newKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    rememberMeKeys[newKey] = (int)customer["userID"];
                    context.Response.Headers["rememberMeKey"] = newKey;
                }

                return customer;
            }

            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return CustomerFromAccessToken(authorization.Substring(7).Trim());
            }

            return null;
        }

        /// <summary>
        /// Forgets every rememberMe key of the customer (e.g. after a password change or deletion).
        /// </summary>
        public void ForgetRememberMeKeys(JObject customer)
        {
            foreach (string key in rememberMeKeys.Where(k => k.Value == (int)customer["userID"]).Select(k => k.Key).ToList())
            {
                rememberMeKeys.Remove(key);
            }
        }

        /// <summary>
        /// A signed JWT for the customer, valid for the given time.
        /// </summary>
        public string IssueAccessToken(JObject customer, TimeSpan lifetime)
        {
            JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
            DateTime now = DateTime.UtcNow;
            JwtSecurityToken token = handler.CreateJwtSecurityToken(
                issuer: "BrineNo.Gateway",
                subject: new ClaimsIdentity(new[] { new Claim("userID", ((int)customer["userID"]).ToString()), new Claim("username", (string)customer["username"]) }),
                notBefore: now,
                expires: now.Add(lifetime),
                issuedAt: now,
                signingCredentials: new SigningCredentials(tokenKey, SecurityAlgorithms.HmacSha256));
            return handler.WriteToken(token);
        }

        /// <summary>
        /// The customer an unexpired access token of this gateway was issued to, else null.
        /// </summary>
        public JObject CustomerFromAccessToken(string accessToken)
        {
            try
            {
                JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
                ClaimsPrincipal principal = handler.ValidateToken(accessToken, new TokenValidationParameters
                {
                    IssuerSigningKey = tokenKey,
                    ValidIssuer = "BrineNo.Gateway",
                    ValidateAudience = false,
                    ClockSkew = TimeSpan.Zero
                }, out SecurityToken _);
                return FindCustomer(int.Parse(principal.FindFirst("userID").Value));
            }
            catch (Exception e) when (e is SecurityTokenException || e is ArgumentException || e is FormatException)
            {
                return null;
            }
        }
    }
}
