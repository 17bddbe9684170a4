// Stands in for the gateway's alerts area: the messages schools send a parent (paged by alert message ID,
// marked read or unread, deleted) and each site user's alert settings at a school (which alerts, by which
// channel, and their criteria). Data: seed.json "alerts" (alerts, siteConfigs, defaultSettings, messageConfigs);
// alert times are given in days and a time of day before start-up and made dates when the gateway starts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    public static class AlertEndpoints
    {
        /// <summary>
        /// The app's Alert.AlertMessageStatus: NEW is unread, IGNORED read.
        /// </summary>
        public const int New = 0;
        public const int Ignored = 1;

        public const string InvalidSetting = "AlertConfigSaveFailure";

        /// <summary>
        /// The app's MessageConfigSetting IDs that are not on/off switches.
        /// </summary>
        public const int PurseBalanceAlert = 1;
        public const int PurseBalanceThreshold = 4;
        public const int ParentsEveningReminderDays = 17;
        public const int PayScheduleDays = 21;
        public const int LastSettingID = 21;

        private const string Alerts = "/GatewayWebapp/data/mobile/user/{userID:int}/alerts";

        public static void Map(WebApplication app)
        {
            DateStoredAlerts(app.Services.GetRequiredService<GatewayState>());

            app.MapGet(Alerts + "/newer/{messageID:int}", (HttpContext context, GatewayState state, int userID, int messageID, int? count, int? status) =>
                ForUser(context, state, userID, customer =>
                {
                    IEnumerable<JObject> alerts = UserAlerts(state, userID, status);
                    // From the bottom of the window upwards, so paging on from the newest one leaves no gaps.
                    alerts = messageID == 0
                        ? alerts.OrderByDescending(Id).Take(PageSize(count))
                        : alerts.Where(a => Id(a) > messageID).OrderBy(Id).Take(PageSize(count)).OrderByDescending(Id);
                    return GatewayServer.Json(new JArray(alerts.Select(AlertJson)));
                }));

            app.MapGet(Alerts + "/older/{messageID:int}", (HttpContext context, GatewayState state, int userID, int messageID, int? count, int? status) =>
                ForUser(context, state, userID, customer =>
                    GatewayServer.Json(new JArray(UserAlerts(state, userID, status).Where(a => Id(a) < messageID).OrderByDescending(Id).Take(PageSize(count)).Select(AlertJson)))));

            app.MapPut(Alerts + "/{messageID:int}/status", (HttpContext context, GatewayState state, int userID, int messageID, int status) =>
                ForUser(context, state, userID, customer =>
                {
                    JObject alert = UserAlerts(state, userID, null).FirstOrDefault(a => Id(a) == messageID);
                    if (alert == null)
                    {
                        return Results.NotFound();
                    }

                    if (status != New && status != Ignored)
                    {
                        return Results.BadRequest();
                    }

                    alert["messageStatus"] = status;
                    return Results.NoContent();
                }));

            app.MapDelete(Alerts + "/{messageID:int}", (HttpContext context, GatewayState state, int userID, int messageID) =>
                ForUser(context, state, userID, customer =>
                {
                    JObject alert = UserAlerts(state, userID, null).FirstOrDefault(a => Id(a) == messageID);
                    if (alert == null)
                    {
                        return Results.NotFound();
                    }

                    alert.Remove();
                    return Results.NoContent();
                }));

            app.MapGet("/GatewayWebapp/data/sites/{siteID:int}/mobile/siteUser/{siteUserID:int}/messageConfig", (HttpContext context, GatewayState state, int siteID, int siteUserID) =>
                ForSiteUser(context, state, siteID, siteUserID, () => GatewayServer.Json(MessageConfig(state, siteID, siteUserID))));

            app.MapPut("/GatewayWebapp/data/sites/{siteID:int}/mobile/siteUser/{siteUserID:int}/messageConfig", async (HttpContext context, GatewayState state, int siteID, int siteUserID) =>
            {
                JObject body = await GatewayServer.ReadBodyAsync(context);
                return ForSiteUser(context, state, siteID, siteUserID, () => UpdateMessageConfig(state, siteID, siteUserID, body));
            });
        }

        /// <summary>
        /// Seeded alerts carry daysAgo and time (of day) instead of a date; they are dated from today here.
        /// </summary>
        private static void DateStoredAlerts(GatewayState state)
        {
            foreach (JObject alert in (state.Data["alerts"]?["alerts"] as JArray)?.Cast<JObject>() ?? Enumerable.Empty<JObject>())
            {
                if (alert["daysAgo"] != null)
                {
                    DateTime created = DateTime.Today.AddDays(-(int)alert["daysAgo"]).Add(TimeSpan.Parse((string)alert["time"] ?? "09:00", CultureInfo.InvariantCulture));
                    alert["dateAndTimeCreated"] = created.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    alert.Remove("daysAgo");
                    alert.Remove("time");
                }
            }
        }

        private static IResult ForUser(HttpContext context, GatewayState state, int userID, Func<JObject, IResult> endpoint)
        {
            return GatewayServer.Authorized(context, state, null, customer =>
                (int)customer["userID"] == userID ? endpoint(customer) : Results.StatusCode((int)HttpStatusCode.Forbidden));
        }

        private static IResult ForSiteUser(HttpContext context, GatewayState state, int siteID, int siteUserID, Func<IResult> endpoint)
        {
            return GatewayServer.Authorized(context, state, null, customer =>
            {
                JObject link = UserEndpoints.SiteLink(customer, siteID);
                return link != null && (int)link["siteUserID"] == siteUserID ? endpoint() : Results.StatusCode((int)HttpStatusCode.Forbidden);
            });
        }

        private static int PageSize(int? count)
        {
            return Math.Clamp(count ?? 20, 1, 100);
        }

        private static int Id(JObject alert)
        {
            return (int)alert["alertMessageID"];
        }

        private static IEnumerable<JObject> UserAlerts(GatewayState state, int userID, int? status)
        {
            return state.Area("alerts")["alerts"].Cast<JObject>()
                .Where(a => (int)a["userID"] == userID && (status == null || (int)a["messageStatus"] == status.Value))
                .ToList();
        }

        private static JObject AlertJson(JObject alert)
        {
            return new JObject
            {
                ["alertMessageID"] = alert["alertMessageID"],
                ["messageTitle"] = alert["messageTitle"],
                ["messageContent"] = alert["messageContent"],
                ["dateAndTimeCreated"] = alert["dateAndTimeCreated"],
                ["messageStatus"] = alert["messageStatus"]
            };
        }

        private static JObject SiteConfig(GatewayState state, int siteID)
        {
            return state.Area("alerts")["siteConfigs"].Cast<JObject>().FirstOrDefault(c => (int)c["siteID"] == siteID) ?? new JObject();
        }

        private static JObject StoredConfig(GatewayState state, int siteID, int siteUserID)
        {
            return state.Area("alerts")["messageConfigs"].Cast<JObject>().FirstOrDefault(c => (int)c["siteID"] == siteID && (int)c["siteUserID"] == siteUserID);
        }

        private static bool ForcesBalanceAlert(GatewayState state, int siteID)
        {
            return (bool?)SiteConfig(state, siteID)["forceAccountBalanceConfig"] ?? false;
        }

        /// <summary>
        /// The app's MessageConfig: every setting (the defaults where the site user has stored none; the balance
        /// alert on where the school forces it) and the school's two flags.
        /// </summary>
        private static JObject MessageConfig(GatewayState state, int siteID, int siteUserID)
        {
            JObject settings = (JObject)state.Area("alerts")["defaultSettings"].DeepClone();
            JObject stored = StoredConfig(state, siteID, siteUserID);
            if (stored != null)
            {
                settings.Merge(stored["settings"]);
            }

            if (ForcesBalanceAlert(state, siteID))
            {
                settings[PurseBalanceAlert.ToString()] = "true";
            }

            JObject siteConfig = SiteConfig(state, siteID);
            return new JObject
            {
                ["settings"] = settings,
                ["hasMonthlyBillingWithAccountBalanceComponent"] = (bool?)siteConfig["hasMonthlyBillingWithAccountBalanceComponent"] ?? false,
                ["forceAccountBalanceConfig"] = ForcesBalanceAlert(state, siteID)
            };
        }

        /// <summary>
        /// Stores the settings sent (all or some of them). Each must be a known ID with a value of its kind:
        /// "true"/"false" for a switch, whole pence (0 or more) for the balance threshold, whole days (1 or more)
        /// for the reminders; a school that forces the balance alert refuses switching it off. One bad value
        /// refuses the lot.
        /// </summary>
        private static IResult UpdateMessageConfig(GatewayState state, int siteID, int siteUserID, JObject body)
        {
            JObject sent = body.GetValue("settings", StringComparison.OrdinalIgnoreCase) as JObject;
            if (sent == null)
            {
                return GatewayServer.Error(InvalidSetting);
            }

            JObject accepted = new JObject();
            // $id/$type are the app's serialiser metadata, not settings.
            foreach (JProperty setting in sent.Properties().Where(p => !p.Name.StartsWith("$")))
            {
                string value = setting.Value.Type == JTokenType.Null ? null : setting.Value.ToString().Trim();
                if (!int.TryParse(setting.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int id) || id < 1 || id > LastSettingID || value == null)
                {
                    return GatewayServer.Error(InvalidSetting);
                }

                if (id == PurseBalanceThreshold || id == ParentsEveningReminderDays || id == PayScheduleDays)
                {
                    int minimum = id == PurseBalanceThreshold ? 0 : 1;
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number < minimum)
                    {
                        return GatewayServer.Error(InvalidSetting);
                    }

                    value = number.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    if (!bool.TryParse(value, out bool on) || (id == PurseBalanceAlert && !on && ForcesBalanceAlert(state, siteID)))
                    {
                        return GatewayServer.Error(InvalidSetting);
                    }

                    value = on ? "true" : "false";
                }

                accepted[id.ToString(CultureInfo.InvariantCulture)] = value;
            }

            JObject stored = StoredConfig(state, siteID, siteUserID);
            if (stored == null)
            {
                stored = new JObject { ["siteID"] = siteID, ["siteUserID"] = siteUserID, ["settings"] = new JObject() };
                ((JArray)state.Area("alerts")["messageConfigs"]).Add(stored);
            }

            ((JObject)stored["settings"]).Merge(accepted);
            return Results.NoContent();
        }
    }
}
