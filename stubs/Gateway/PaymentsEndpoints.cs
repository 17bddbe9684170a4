// Stands in for the gateway's payments area: trips (per child, with prices, what is owing, consent, requirement
// checkboxes, payment schedule and forms; checkbox answers; consent; securing a place), shop items (prices, stock,
// options), purses (balances, VMS organisations, refund requests through the VMS third-party refund service), purse
// meal calendars (months of sessions, choices with prices, cut-offs and capacities; booking a session or pasting a
// week changes the bookings and charges or refunds the purse), calendar attachments (PDF files), and adding trip
// payments, purse top-ups and shop items to the parent's basket (GatewayState's basket, BasketState.cs).
// Data: seed.json "payments" (trips, products, purses, calendars, vmsOrganisations, refundRequests). Its dates are
// offsets from today (days; school days, Monday to Friday, for calendar bookings, closures and cut-offs), turned into
// dates when the gateway starts, so the seed never goes stale.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    public static class PaymentsEndpoints
    {
        // Results of a session booking, as PurseCalendarSessionChoiceViewModel reads them. A booking the parent may
        // no longer make (past its cut-off, a closure, ordering switched off) is answered 403 instead.
        public const int BookingDone = 1;
        public const int BookingError = 2;
        public const int BookingConflict = 3;
        public const int BookingNegativeBalance = 4;
        public const int BookingFull = 5;
        public const int BookingForbidden = 403;

        // Messages keys for a pasted week that was not booked in full (the app looks them up).
        public const string PasteError = "PurseCalendarPasteError";
        public const string PasteNegativeBalanceError = "PurseCalendarPasteNegativeBalanceError";
        public const string PasteSessionFullError = "PurseCalendarPasteSessionFullError";
        public const string PasteConflictError = "PurseCalendarChoiceConflictError";
        public const string CheckboxUpdateFailure = "TripDetailsPageCheckboxUpdateFailure";

        private const string Data = "/GatewayWebapp/data";
        private const string Site = Data + "/sites/{siteID:int}/mobile";
        private const string SiteCustomer = Site + "/sitecustomers/{siteCustomerID:int}";
        private const string DateFormat = "yyyy-MM-dd";
        private const string DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss";

        private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-GB");

        public static void Map(WebApplication app)
        {
            ResolveDates(app.Services.GetRequiredService<GatewayState>().Area("payments"), DateTime.Today);

            // Trips
            app.MapGet(Site + "/accounts/{accountID:int}/tripDetails", (HttpContext context, GatewayState state, int siteID, int accountID) =>
                ForAccount(context, state, siteID, accountID, null, (customer, pupil) => GatewayServer.Json(TripList(state, siteID, accountID))));

            app.MapGet(Site + "/accounts/{accountID:int}/trips/{tripID:int}/details", (HttpContext context, GatewayState state, int siteID, int accountID, int tripID) =>
                ForAccount(context, state, siteID, accountID, null, (customer, pupil) =>
                {
                    JObject trip = Trip(state, siteID, tripID);
                    JObject entry = TripEntry(trip, accountID);
                    return entry == null ? Results.NotFound() : GatewayServer.Json(TripDetails(trip, entry));
                }));

            app.MapPut(Site + "/tripdata/{tripID:int}/account/{accountID:int}/checkboxValue", async (HttpContext context, GatewayState state, int siteID, int tripID, int accountID) =>
            {
                JObject body = await ReadBodyAsync(context) as JObject ?? new JObject();
                return ForAccount(context, state, siteID, accountID, null, (customer, pupil) => UpdateCheckBox(state, siteID, tripID, accountID, body));
            });

            app.MapPost(SiteCustomer + "/items/trip/{tripID:int}/consent/{accountID:int}", async (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int tripID, int accountID) =>
            {
                JToken body = await ReadBodyAsync(context);
                string notes = body?.Type == JTokenType.String ? (string)body : null;
                return ForAccount(context, state, siteID, accountID, siteCustomerID, (customer, pupil) => ProvideConsent(state, siteID, tripID, accountID, notes));
            });

            app.MapPost(Site + "/v2/sitecustomers/{siteCustomerID:int}/items/trips/{tripID:int}/accounts/{accountID:int}", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int tripID, int accountID) =>
                ForAccount(context, state, siteID, accountID, siteCustomerID, (customer, pupil) => SecurePlace(state, siteID, tripID, pupil)));

            // Shop items
            app.MapGet(Site + "/accounts/{accountID:int}/productDetails", (HttpContext context, GatewayState state, int siteID, int accountID) =>
                ForAccount(context, state, siteID, accountID, null, (customer, pupil) => GatewayServer.Json(ProductList(state, siteID))));

            // Purses and VMS refunds
            app.MapGet(Data + "/mobile/vmsOrganisations", (HttpContext context, GatewayState state) =>
                GatewayServer.Authorized(context, state, null, customer =>
                    GatewayServer.Json(new JArray(Payments(state)["vmsOrganisations"].Where(o => (bool)o["active"]).Select(o => o["vmsOrganisationId"])))));

            app.MapGet(Site + "/accounts/{accountID:int}/purseDetails", (HttpContext context, GatewayState state, int siteID, int accountID, string vmsOrganisationIds = null) =>
                ForAccount(context, state, siteID, accountID, null, (customer, pupil) => GatewayServer.Json(PurseList(state, siteID, accountID, vmsOrganisationIds))));

            app.MapPost(SiteCustomer + "/vms/refunds", async (HttpContext context, GatewayState state, int siteID, int siteCustomerID) =>
            {
                JObject body = await ReadBodyAsync(context) as JObject ?? new JObject();
                int accountID = (int?)body.GetValue("accountId", StringComparison.OrdinalIgnoreCase) ?? 0;
                return ForAccount(context, state, siteID, accountID, siteCustomerID, (customer, pupil) => RequestRefund(state, siteID, siteCustomerID, accountID, body));
            });

            // Purse calendars
            app.MapGet(Data + "/mobile/user/{userID:int}/calendarChoices", (HttpContext context, GatewayState state, int userID) =>
                GatewayServer.Authorized(context, state, null, customer =>
                    (int)customer["userID"] != userID ? Results.StatusCode(StatusCodes.Status403Forbidden) : GatewayServer.Json(CalendarChoices(state, customer))));

            app.MapGet(Site + "/purseCalendar/siteCustomer/{siteCustomerId:int}/account/{accountID:int}/purse/{purseId:int}/month/{month:int}/year/{year:int}",
                (HttpContext context, GatewayState state, int siteID, int siteCustomerId, int accountID, int purseId, int month, int year) =>
                    ForCalendar(context, state, siteID, accountID, siteCustomerId, purseId, (calendar, purse, purseAccount) =>
                        month < 1 || month > 12 ? Results.NotFound() : GatewayServer.Json(CalendarMonth(state, calendar, purseAccount, year, month))));

            app.MapGet(Data + "/mobile/{siteID:int}/purseCalendar/siteCustomer/{siteCustomerId:int}/account/{accountID:int}/purse/{purseId:int}/session/{sessionId:int}/day/{day:int}/month/{month:int}/year/{year:int}/sessionChoices",
                (HttpContext context, GatewayState state, int siteID, int siteCustomerId, int accountID, int purseId, int sessionId, int day, int month, int year) =>
                    ForCalendar(context, state, siteID, accountID, siteCustomerId, purseId, (calendar, purse, purseAccount) =>
                        SessionChoices(state, calendar, purse, purseAccount, sessionId, year, month, day)));

            app.MapPost(Site + "/purseCalendar/session/{sessionID:int}/account/{accountID:int}/sessiondata/processUpdate/calendar", async (HttpContext context, GatewayState state, int siteID, int sessionID, int accountID) =>
            {
                JObject body = await ReadBodyAsync(context) as JObject ?? new JObject();
                int purseId = (int?)body.GetValue("purseId", StringComparison.OrdinalIgnoreCase) ?? 0;
                return ForCalendar(context, state, siteID, accountID, null, purseId, (calendar, purse, purseAccount) =>
                {
                    int result = Book(state, calendar, purse, purseAccount, sessionID, SessionDate(body), GatewayServer.Text(body, "sessionCode"), GatewayServer.Text(body, "oldSessionCode"));
                    return result == BookingForbidden ? Results.StatusCode(StatusCodes.Status403Forbidden) : GatewayServer.Json(new JValue(result));
                });
            });

            app.MapPut(Site + "/account/{accountID:int}/sessiondata/processBatchUpdate", async (HttpContext context, GatewayState state, int siteID, int accountID) =>
            {
                JToken body = await ReadBodyAsync(context);
                JArray requests = body as JArray ?? (body as JObject)?["$values"] as JArray ?? new JArray();
                return ForAccount(context, state, siteID, accountID, null, (customer, pupil) => BookBatch(state, siteID, accountID, requests.OfType<JObject>().ToList()));
            });

            // Calendar attachments: the list needs a signed-in parent of the purse; the files are public.
            app.MapGet(Site + "/purseCalendar/purse/{purseId:int}/year/{year:int}/month/{month:int}/attachments", (HttpContext context, GatewayState state, int siteID, int purseId, int year, int month) =>
                GatewayServer.Authorized(context, state, null, customer =>
                {
                    JObject purse = Purse(state, siteID, purseId);
                    JObject calendar = purse == null ? null : Calendar(state, purse);
                    if (calendar == null || !purse["accounts"].Any(a => IsJoined(customer, siteID, (int)a["accountID"])))
                    {
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    }

                    return GatewayServer.Json(new JArray(Attachments(calendar, year, month).Select(AttachmentEntry)));
                }));

            app.MapGet(Site + "/filestore/items/{itemID:int}/{fileName}", (GatewayState state, int siteID, int itemID, string fileName) =>
                Download(state, siteID, a => (int?)a["itemID"] == itemID, fileName));

            app.MapGet(Site + "/filestore/caterers/{catererID:int}/{fileName}", (GatewayState state, int siteID, int catererID, string fileName) =>
                Download(state, siteID, a => (int?)a["catererID"] == catererID, fileName));

            app.MapGet(Site + "/filestore/customer/{fileName}", (GatewayState state, int siteID, string fileName) =>
                Download(state, siteID, a => (int?)a["itemID"] == null && (int?)a["catererID"] == null, fileName));

            // Basket additions (amounts in pence)
            app.MapPost(SiteCustomer + "/transactions/trip/{itemID:int}", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int itemID, int accountID, int paymentAmount) =>
                ForAccount(context, state, siteID, accountID, siteCustomerID, (customer, pupil) => AddTripPayment(state, customer, siteID, siteCustomerID, itemID, pupil, paymentAmount)));

            app.MapPost(SiteCustomer + "/transactions/purse/{itemID:int}", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int itemID, int accountID, int paymentAmount, bool? quickTopup) =>
                ForAccount(context, state, siteID, accountID, siteCustomerID, (customer, pupil) => AddPurseTopup(state, customer, siteID, siteCustomerID, itemID, pupil, paymentAmount, quickTopup ?? false)));

            app.MapPost(SiteCustomer + "/transactions/product/{itemID:int}", (HttpContext context, GatewayState state, int siteID, int siteCustomerID, int itemID, int accountID, int paymentAmount, int quantity, int? modifierOptionID) =>
                ForAccount(context, state, siteID, accountID, siteCustomerID, (customer, pupil) => AddProduct(state, customer, siteID, siteCustomerID, itemID, pupil, paymentAmount, quantity, modifierOptionID)));
        }

        /// <summary>
        /// For the basket area, when a basket line is paid: a purse is topped up, a trip payment counts towards the
        /// trip's price and holds the child's place, a shop item leaves the stock.
        /// </summary>
        public static void ApplyPaidLine(GatewayState state, JObject line)
        {
            int siteID = (int)line["siteId"];
            int itemID = (int)line["itemID"];
            int accountID = (int)line["accountID"];
            int amount = (int)line["paymentAmount"];
            switch ((string)line["itemType"])
            {
                case "trip":
                    JObject entry = TripEntry(Trip(state, siteID, itemID), accountID);
                    if (entry != null)
                    {
                        entry["paid"] = (int)entry["paid"] + amount;
                        entry["onTrip"] = true;
                    }

                    break;
                case "purse":
                    JObject purse = Purse(state, siteID, itemID);
                    JObject purseAccount = PurseAccount(purse, accountID);
                    if (purseAccount != null)
                    {
                        purseAccount["balance"] = (int)purseAccount["balance"] + amount;
                        if (purse["vmsOrganisationId"].Type == JTokenType.Integer)
                        {
                            purseAccount["refundBalance"] = (int)purseAccount["refundBalance"] + amount;
                        }
                    }

                    break;
                case "product":
                    JObject product = Product(state, siteID, itemID);
                    JObject modifier = Modifier(product, (int?)line["modifierOptionID"]);
                    int quantity = (int)line["quantity"];
                    foreach (JObject stocked in new[] { product, modifier }.Where(o => o?["stock"]?.Type == JTokenType.Integer))
                    {
                        stocked["stock"] = Math.Max(0, (int)stocked["stock"] - quantity);
                    }

                    break;
            }
        }

        /// <summary>
        /// For the basket area, before a line is paid: why it cannot be paid as it stands (e.g. the item sold out or
        /// the trip filled up since it was added), or null.
        /// </summary>
        public static string CheckLine(GatewayState state, JObject line)
        {
            int siteID = (int)line["siteId"];
            int itemID = (int)line["itemID"];
            switch ((string)line["itemType"])
            {
                case "trip":
                    JObject trip = Trip(state, siteID, itemID);
                    JObject entry = TripEntry(trip, (int)line["accountID"]);
                    return entry == null ? "This trip is no longer available." : (bool)entry["onTrip"] ? null : TripClosedOrFull(trip);
                case "product":
                    JObject product = Product(state, siteID, itemID);
                    if (product == null)
                    {
                        return "This item is no longer for sale.";
                    }

                    return StockProblem(product, Modifier(product, (int?)line["modifierOptionID"]), (int)line["quantity"], 0);
                default:
                    return Purse(state, siteID, itemID) == null ? "This purse is no longer available." : null;
            }
        }

        private static JObject Payments(GatewayState state)
        {
            return state.Area("payments");
        }

        /// <summary>
        /// Runs the endpoint for a child joined to the signed-in parent at the site (and, when the path names one, the
        /// parent's own site customer there); 403 otherwise.
        /// </summary>
        private static IResult ForAccount(HttpContext context, GatewayState state, int siteID, int accountID, int? siteCustomerID, Func<JObject, JObject, IResult> endpoint)
        {
            return GatewayServer.Authorized(context, state, null, customer =>
            {
                JObject link = UserEndpoints.SiteLink(customer, siteID);
                if (link == null || !IsJoined(customer, siteID, accountID) || (siteCustomerID != null && (int)link["siteCustomerID"] != siteCustomerID))
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                return endpoint(customer, UserEndpoints.Pupil(state, siteID, accountID));
            });
        }

        /// <summary>
        /// ForAccount for a purse of the child that has a calendar; 403 when it has none (the app shows "unavailable").
        /// </summary>
        private static IResult ForCalendar(HttpContext context, GatewayState state, int siteID, int accountID, int? siteCustomerID, int purseId, Func<JObject, JObject, JObject, IResult> endpoint)
        {
            return ForAccount(context, state, siteID, accountID, siteCustomerID, (customer, pupil) =>
            {
                JObject purse = Purse(state, siteID, purseId);
                JObject purseAccount = PurseAccount(purse, accountID);
                JObject calendar = purse == null ? null : Calendar(state, purse);
                return calendar == null || purseAccount == null ? Results.StatusCode(StatusCodes.Status403Forbidden) : endpoint(calendar, purse, purseAccount);
            });
        }

        private static bool IsJoined(JObject customer, int siteID, int accountID)
        {
            return customer["joinedAccounts"].Any(j => (int)j["siteID"] == siteID && (int)j["accountID"] == accountID);
        }

        private static string PupilName(JObject pupil)
        {
            return pupil["firstName"] + " " + pupil["lastName"];
        }

        private static string SiteName(GatewayState state, int siteID)
        {
            return (string)UserEndpoints.Site(state, siteID)?["siteName"] ?? "";
        }

        /// <summary>
        /// Pence as the parent reads them, e.g. "£12.50".
        /// </summary>
        public static string Money(int pence)
        {
            return "£" + (pence / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        // ---- Trips ----

        private static JObject Trip(GatewayState state, int siteID, int tripID)
        {
            return Payments(state)["trips"].Cast<JObject>().FirstOrDefault(t => (int)t["siteID"] == siteID && (int)t["tripID"] == tripID);
        }

        private static JObject TripEntry(JObject trip, int accountID)
        {
            return trip?["accounts"].Cast<JObject>().FirstOrDefault(a => (int)a["accountID"] == accountID);
        }

        /// <summary>
        /// Places left on the trip, or null when it has no limit.
        /// </summary>
        private static int? PlacesLeft(JObject trip)
        {
            int? capacity = (int?)trip["capacity"];
            if (capacity == null)
            {
                return null;
            }

            return Math.Max(0, capacity.Value - (int)trip["otherPlacesTaken"] - trip["accounts"].Count(a => (bool)a["onTrip"]));
        }

        private static bool TripClosed(JObject trip)
        {
            return trip["closeDate"]?.Type == JTokenType.String && DateOf(trip["closeDate"]) < DateTime.Today;
        }

        /// <summary>
        /// Why a child not on the trip cannot join it, or null.
        /// </summary>
        private static string TripClosedOrFull(JObject trip)
        {
            if (TripClosed(trip))
            {
                return trip["name"] + " is closed.";
            }

            return PlacesLeft(trip) == 0 ? "There are no places left on " + trip["name"] + "." : null;
        }

        /// <summary>
        /// Whether the child's form for the trip is in: recorded with the trip, or submitted through the forms area
        /// (seed.json "forms": submissions of {formId, siteID, accountID}).
        /// </summary>
        private static bool FormSubmitted(GatewayState state, JObject trip, JObject entry)
        {
            int? formId = (int?)trip["formId"];
            return formId != null && ((bool)entry["formSubmitted"]
                || (state.Area("forms")?["submissions"]?.Any(f => (int?)f["formId"] == formId && (int?)f["siteID"] == (int)trip["siteID"] && (int?)f["accountID"] == (int)entry["accountID"]) ?? false));
        }

        private static JArray TripList(GatewayState state, int siteID, int accountID)
        {
            int lowPlaces = (int)Payments(state)["lowPlacesLevel"];
            JArray groups = new JArray();
            foreach (JObject trip in Payments(state)["trips"].Cast<JObject>().Where(t => (int)t["siteID"] == siteID && TripEntry(t, accountID) != null))
            {
                JObject entry = TripEntry(trip, accountID);
                int price = (int)trip["price"];
                int paid = (int)entry["paid"];
                int? placesLeft = PlacesLeft(trip);
                bool unavailable = TripClosedOrFull(trip) != null;
                bool hasForm = trip["formId"].Type == JTokenType.Integer;
                JObject item = new JObject
                {
                    ["itemID"] = trip["tripID"],
                    ["name"] = trip["name"],
                    ["startDate"] = trip["startDate"],
                    ["endDate"] = trip["endDate"],
                    ["targetBalance"] = price,
                    ["owing"] = Math.Max(0, price - paid),
                    ["overPaid"] = Math.Max(0, paid - price),
                    ["onTrip"] = entry["onTrip"],
                    ["unavailable"] = unavailable,
                    ["limitedAvailability"] = !unavailable && placesLeft != null && placesLeft <= lowPlaces,
                    ["consentRequired"] = trip["consentRequired"],
                    ["consentRequiredForPayment"] = trip["consentRequiredForPayment"],
                    ["consentGiven"] = entry["consentGiven"],
                    ["consentGivenDate"] = entry["consentGivenDate"],
                    ["consentText"] = trip["consentText"],
                    ["consentNotes"] = entry["consentNotes"],
                    ["formId"] = trip["formId"],
                    ["formSubmitted"] = FormSubmitted(state, trip, entry),
                    ["formExpired"] = hasForm && trip["formExpiryDate"]?.Type == JTokenType.String && DateOf(trip["formExpiryDate"]) < DateTime.Today,
                    ["formRequiredForPayment"] = trip["formRequiredForPayment"],
                    ["hasMultipleFormsToComplete"] = trip["hasMultipleFormsToComplete"]
                };

                string groupName = (string)trip["groupName"] ?? SiteName(state, siteID);
                JObject group = groups.Cast<JObject>().FirstOrDefault(g => (string)g["groupName"] == groupName);
                if (group == null)
                {
                    group = new JObject { ["groupName"] = groupName, ["itemDetails"] = new JArray() };
                    groups.Add(group);
                }

                ((JArray)group["itemDetails"]).Add(item);
            }

            return groups;
        }

        private static JObject TripDetails(JObject trip, JObject entry)
        {
            JObject values = (JObject)entry["checkBoxValues"];
            return new JObject
            {
                ["description"] = trip["description"],
                ["checkBoxes"] = new JArray(trip["checkBoxes"].Cast<JObject>().Select(c =>
                {
                    bool value = (bool?)values[(string)c["checkBoxId"]] ?? false;
                    return new JObject
                    {
                        ["checkBoxId"] = c["checkBoxId"],
                        ["name"] = c["name"],
                        ["canEdit"] = c["canEdit"],
                        ["checked"] = value,
                        ["toggled"] = value
                    };
                })),
                ["paymentSchedules"] = new JArray(trip["paymentSchedule"].Cast<JObject>().Select(p => new JObject
                {
                    ["paymentDate"] = p["paymentDate"],
                    ["amount"] = p["amount"]
                }))
            };
        }

        /// <summary>
        /// Stores the parent's answer (the body's toggled value) and answers it back: {data: 1} ticked, {data: 0} not.
        /// </summary>
        private static IResult UpdateCheckBox(GatewayState state, int siteID, int tripID, int accountID, JObject body)
        {
            JObject trip = Trip(state, siteID, tripID);
            JObject entry = TripEntry(trip, accountID);
            if (entry == null)
            {
                return Results.NotFound();
            }

            int checkBoxId = (int?)body.GetValue("checkBoxId", StringComparison.OrdinalIgnoreCase) ?? 0;
            JObject checkBox = trip["checkBoxes"].Cast<JObject>().FirstOrDefault(c => (int)c["checkBoxId"] == checkBoxId);
            if (checkBox == null || !(bool)checkBox["canEdit"])
            {
                return GatewayServer.Error(CheckboxUpdateFailure);
            }

            bool value = (bool?)body.GetValue("toggled", StringComparison.OrdinalIgnoreCase) ?? false;
            entry["checkBoxValues"][checkBoxId.ToString(CultureInfo.InvariantCulture)] = value;
            return GatewayServer.Json(new JObject { ["data"] = value ? 1 : 0, ["errorMessage"] = null });
        }

        private static IResult ProvideConsent(GatewayState state, int siteID, int tripID, int accountID, string notes)
        {
            JObject trip = Trip(state, siteID, tripID);
            JObject entry = TripEntry(trip, accountID);
            if (entry == null)
            {
                return Results.NotFound();
            }

            string refusal = null;
            if (!(bool)trip["consentRequired"])
            {
                refusal = trip["name"] + " does not ask for consent.";
            }
            else if (trip["formId"].Type == JTokenType.Integer)
            {
                refusal = "Consent for " + trip["name"] + " is given on its form.";
            }

            if (refusal != null)
            {
                return GatewayServer.Json(new JObject { ["data"] = false, ["errorMessage"] = refusal });
            }

            entry["consentGiven"] = true;
            entry["consentGivenDate"] = DateTime.Now.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
            entry["consentNotes"] = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
            return GatewayServer.Json(new JObject { ["data"] = true, ["errorMessage"] = null });
        }

        /// <summary>
        /// Gives the child a place on a free trip, if it is open and has room.
        /// </summary>
        private static IResult SecurePlace(GatewayState state, int siteID, int tripID, JObject pupil)
        {
            JObject trip = Trip(state, siteID, tripID);
            JObject entry = TripEntry(trip, (int)pupil["accountID"]);
            if (entry == null)
            {
                return Results.NotFound();
            }

            string error = null;
            if ((bool)entry["onTrip"])
            {
                error = PupilName(pupil) + " already has a place on " + trip["name"] + ".";
            }
            else if ((int)trip["price"] > 0)
            {
                error = "A place on " + trip["name"] + " is secured by paying for it.";
            }
            else if ((bool)trip["formRequiredForPayment"] && !FormSubmitted(state, trip, entry))
            {
                error = "Please complete the form for " + trip["name"] + " first.";
            }
            else
            {
                error = TripClosedOrFull(trip);
            }

            if (error == null)
            {
                entry["onTrip"] = true;
            }

            return GatewayServer.Json(Validation(error, null));
        }

        private static JObject Validation(string error, string warning)
        {
            return new JObject
            {
                ["isError"] = error != null,
                ["errorMessage"] = error,
                ["isWarning"] = warning != null,
                ["warningMessage"] = warning
            };
        }

        // ---- Shop items ----

        private static JObject Product(GatewayState state, int siteID, int productID)
        {
            return Payments(state)["products"].Cast<JObject>().FirstOrDefault(p => (int)p["siteID"] == siteID && (int)p["productID"] == productID);
        }

        private static JObject Modifier(JObject product, int? modifierOptionID)
        {
            return modifierOptionID == null ? null : product?["modifiers"].Cast<JObject>().FirstOrDefault(m => (int)m["modifierOptionID"] == modifierOptionID);
        }

        /// <summary>
        /// How many of the product (in the chosen option) are left: the lower of the product's and the option's
        /// stock, or null when neither is counted.
        /// </summary>
        private static int? Available(JObject product, JObject modifier)
        {
            int?[] stocks = { (int?)product["stock"], (int?)modifier?["stock"] };
            return stocks.Where(s => s != null).Select(s => s.Value).DefaultIfEmpty(-1).Min() is int least && least >= 0 ? least : (int?)null;
        }

        private static bool OutOfStock(JObject product, JObject modifier)
        {
            return Available(product, modifier) == 0;
        }

        private static bool LowStock(JObject product, JObject modifier)
        {
            int? available = Available(product, modifier);
            return available > 0 && available <= (int)product["lowStockLevel"];
        }

        /// <summary>
        /// Why quantity more cannot be had (with alreadyTaken of them in the basket), or null.
        /// </summary>
        private static string StockProblem(JObject product, JObject modifier, int quantity, int alreadyTaken)
        {
            string name = (string)product["name"] + (modifier == null ? "" : " (" + modifier["name"] + ")");
            int? available = Available(product, modifier);
            if (available == 0)
            {
                return "Sorry, " + name + " is out of stock.";
            }

            if (available < alreadyTaken + quantity)
            {
                return "Only " + available + " of " + name + " left in stock" + (alreadyTaken > 0 ? ", and " + alreadyTaken + " are already in your basket." : ".");
            }

            return null;
        }

        private static JArray ProductList(GatewayState state, int siteID)
        {
            JArray groups = new JArray();
            foreach (JObject product in Payments(state)["products"].Cast<JObject>().Where(p => (int)p["siteID"] == siteID))
            {
                JObject[] modifiers = product["modifiers"].Cast<JObject>().ToArray();
                JObject item = new JObject
                {
                    ["itemID"] = product["productID"],
                    ["name"] = product["name"],
                    ["description"] = product["description"],
                    ["price"] = product["price"],
                    ["priceRequired"] = product["priceRequired"],
                    ["outOfStock"] = modifiers.Length > 0 ? modifiers.All(m => OutOfStock(product, m)) : OutOfStock(product, null),
                    ["lowStock"] = LowStock(product, null),
                    ["modifiers"] = new JArray(modifiers.Select(m => new JObject
                    {
                        ["modifierOptionID"] = m["modifierOptionID"],
                        ["name"] = m["name"],
                        ["priceDifference"] = m["priceDifference"],
                        ["outOfStock"] = OutOfStock(product, m),
                        ["lowStock"] = LowStock(product, m)
                    }))
                };

                string groupName = (string)product["groupName"] ?? SiteName(state, siteID);
                JObject group = groups.Cast<JObject>().FirstOrDefault(g => (string)g["groupName"] == groupName);
                if (group == null)
                {
                    group = new JObject { ["groupName"] = groupName, ["itemDetails"] = new JArray() };
                    groups.Add(group);
                }

                ((JArray)group["itemDetails"]).Add(item);
            }

            return groups;
        }

        // ---- Purses ----

        private static JObject Purse(GatewayState state, int siteID, int itemID)
        {
            return Payments(state)["purses"].Cast<JObject>().FirstOrDefault(p => (int)p["siteID"] == siteID && (int)p["itemID"] == itemID);
        }

        private static JObject PurseAccount(JObject purse, int accountID)
        {
            return purse?["accounts"].Cast<JObject>().FirstOrDefault(a => (int)a["accountID"] == accountID);
        }

        private static JObject VmsOrganisation(GatewayState state, JObject purse)
        {
            int? id = (int?)purse["vmsOrganisationId"];
            return id == null ? null : Payments(state)["vmsOrganisations"].Cast<JObject>().FirstOrDefault(o => (int)o["vmsOrganisationId"] == id);
        }

        /// <summary>
        /// What can be refunded: a VMS purse's refundable money, never more than its balance; nothing for the school's
        /// own purses.
        /// </summary>
        private static int RefundBalance(JObject purse, JObject purseAccount)
        {
            return purse["vmsOrganisationId"].Type != JTokenType.Integer ? 0 : Math.Max(0, Math.Min((int)purseAccount["refundBalance"], (int)purseAccount["balance"]));
        }

        /// <summary>
        /// The child's purses at the site: the school's own, and those of the listed VMS organisations.
        /// </summary>
        private static JArray PurseList(GatewayState state, int siteID, int accountID, string vmsOrganisationIds)
        {
            HashSet<int> vmsIds = new HashSet<int>((vmsOrganisationIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(id => int.TryParse(id, out int value) ? value : -1));
            JArray purses = new JArray();
            foreach (JObject purse in Payments(state)["purses"].Cast<JObject>().Where(p => (int)p["siteID"] == siteID))
            {
                JObject purseAccount = PurseAccount(purse, accountID);
                int? vmsId = (int?)purse["vmsOrganisationId"];
                if (purseAccount == null || (vmsId != null && !vmsIds.Contains(vmsId.Value)))
                {
                    continue;
                }

                int balance = (int)purseAccount["balance"];
                purses.Add(new JObject
                {
                    ["itemID"] = purse["itemID"],
                    ["name"] = purse["name"],
                    ["balance"] = balance,
                    ["refundBalance"] = RefundBalance(purse, purseAccount),
                    ["isInDebt"] = balance < 0,
                    ["shouldShowCalendar"] = purse["calendarID"].Type == JTokenType.Integer
                });
            }

            return purses;
        }

        /// <summary>
        /// A refund from a VMS purse through the VMS third-party refund service: refused (with text the app shows as
        /// it is) above the refundable balance; otherwise stored, taken off the purse, and the site customer's
        /// requests listed.
        /// </summary>
        private static IResult RequestRefund(GatewayState state, int siteID, int siteCustomerID, int accountID, JObject body)
        {
            int itemID = (int?)body.GetValue("itemId", StringComparison.OrdinalIgnoreCase) ?? 0;
            int amount = (int?)body.GetValue("refundAmount", StringComparison.OrdinalIgnoreCase) ?? 0;
            JObject purse = Purse(state, siteID, itemID);
            JObject purseAccount = PurseAccount(purse, accountID);
            JArray requests = (JArray)Payments(state)["refundRequests"];

            string refusal = null;
            if (purseAccount == null)
            {
                refusal = "This purse was not found.";
            }
            else if (VmsOrganisation(state, purse) == null)
            {
                refusal = "Money in " + purse["name"] + " cannot be refunded through the app. Please contact the school.";
            }
            else if (amount <= 0)
            {
                refusal = "Please enter an amount greater than zero.";
            }
            else if (amount > RefundBalance(purse, purseAccount))
            {
                refusal = Money(amount) + " is more than the " + Money(RefundBalance(purse, purseAccount)) + " that can be refunded from " + purse["name"] + ".";
            }

            if (refusal == null)
            {
                int id = (int)Payments(state)["nextRefundRequestID"];
                Payments(state)["nextRefundRequestID"] = id + 1;
                requests.Add(new JObject
                {
                    ["refundRequestId"] = id,
                    ["siteId"] = siteID,
                    ["siteCustomerId"] = siteCustomerID,
                    ["accountId"] = accountID,
                    ["itemId"] = itemID,
                    ["vmsOrganisationId"] = purse["vmsOrganisationId"],
                    ["refundAmount"] = amount,
                    ["status"] = "Requested",
                    ["requestDate"] = DateTime.Now.ToString(DateTimeFormat, CultureInfo.InvariantCulture)
                });
                purseAccount["balance"] = (int)purseAccount["balance"] - amount;
                purseAccount["refundBalance"] = (int)purseAccount["refundBalance"] - amount;
            }

            return GatewayServer.Json(new JObject
            {
                ["data"] = new JArray(requests.Where(r => (int)r["siteId"] == siteID && (int)r["siteCustomerId"] == siteCustomerID).Select(r => r.DeepClone())),
                ["errorMessage"] = refusal
            });
        }

        // ---- Purse calendars ----

        private static JObject Calendar(GatewayState state, JObject purse)
        {
            int? calendarID = (int?)purse["calendarID"];
            return calendarID == null ? null : Payments(state)["calendars"].Cast<JObject>().FirstOrDefault(c => (int)c["calendarID"] == calendarID);
        }

        private static JObject Session(JObject calendar, int sessionId)
        {
            return calendar["sessions"].Cast<JObject>().FirstOrDefault(s => (int)s["sessionId"] == sessionId);
        }

        private static JObject Code(JObject calendar, string code)
        {
            return calendar["codes"].Cast<JObject>().FirstOrDefault(c => (string)c["code"] == code);
        }

        private static int Price(JObject calendar, string code)
        {
            return code == null ? 0 : (int?)Code(calendar, code)?["price"] ?? 0;
        }

        /// <summary>
        /// Whether the calendar runs sessions that day: a weekday in its range that is not a closure.
        /// </summary>
        private static bool IsSessionDay(JObject calendar, DateTime day)
        {
            return IsWeekday(day)
                && day >= DateOf(calendar["firstDate"]) && day <= DateOf(calendar["lastDate"])
                && !calendar["closures"].Any(c => DateOf(c["date"]) == day);
        }

        /// <summary>
        /// Whether the parent may still book or change the session that day: ordering is on, it is a session day, and
        /// the day is at least the session's cut-off (school days) after today.
        /// </summary>
        private static bool IsBookable(JObject calendar, JObject session, DateTime day)
        {
            return (bool)calendar["orderingEnabled"]
                && IsSessionDay(calendar, day)
                && day >= SchoolDay(DateTime.Today, (int)session["cutOffSchoolDays"]);
        }

        private static JObject Booking(JObject purseAccount, int sessionId, DateTime day)
        {
            return purseAccount["bookings"].Cast<JObject>().FirstOrDefault(b => (int)b["sessionId"] == sessionId && DateOf(b["date"]) == day);
        }

        /// <summary>
        /// Places taken in the session that day: other pupils' bookings plus every booking through this calendar.
        /// </summary>
        private static int PlacesTaken(GatewayState state, JObject calendar, int sessionId, DateTime day)
        {
            int others = calendar["otherBookings"].Where(b => (int)b["sessionId"] == sessionId && DateOf(b["date"]) == day).Sum(b => (int)b["count"]);
            int ours = Payments(state)["purses"].Where(p => (int?)p["calendarID"] == (int)calendar["calendarID"])
                .SelectMany(p => p["accounts"]).SelectMany(a => a["bookings"])
                .Count(b => (int)b["sessionId"] == sessionId && DateOf(b["date"]) == day);
            return others + ours;
        }

        /// <summary>
        /// A calendar cell: the booking as the app draws it, or null.
        /// </summary>
        private static JObject Cell(JObject calendar, JObject session, JObject purseAccount, DateTime day)
        {
            JObject booking = Booking(purseAccount, (int)session["sessionId"], day);
            if (booking == null)
            {
                return null;
            }

            JObject code = Code(calendar, (string)booking["code"]);
            return new JObject
            {
                ["code"] = booking["code"],
                ["colour"] = code?["colour"],
                ["textColour"] = code?["textColour"],
                ["canChange"] = IsBookable(calendar, session, day)
            };
        }

        private static JObject CalendarMonth(GatewayState state, JObject calendar, JObject purseAccount, int year, int month)
        {
            DateTime first = new DateTime(year, month, 1);
            DateTime last = first.AddMonths(1).AddDays(-1);
            JObject[] sessions = calendar["sessions"].Cast<JObject>().ToArray();
            JArray rows = new JArray();
            for (DateTime weekStart = first.AddDays(-(((int)first.DayOfWeek + 6) % 7)); weekStart <= last; weekStart = weekStart.AddDays(7))
            {
                DateTime[] week = Enumerable.Range(0, 7).Select(i => weekStart.AddDays(i)).ToArray();
                bool[] inMonth = week.Select(d => d.Month == month).ToArray();
                bool[] enabled = week.Select((d, i) => inMonth[i] && sessions.Any(s => IsBookable(calendar, s, d))).ToArray();
                rows.Add(new JObject
                {
                    ["daysOfTheMonth"] = new JArray(week.Select((d, i) => inMonth[i] ? (int?)d.Day : null)),
                    ["daysEnabled"] = new JArray(enabled),
                    ["canCopyWeek"] = week.Where((d, i) => inMonth[i]).Any(d => IsSessionDay(calendar, d)),
                    ["canPasteWeek"] = enabled.Any(e => e),
                    ["sessionRows"] = new JArray(sessions.Select(s => new JObject
                    {
                        ["sessionId"] = s["sessionId"],
                        ["sessionHeader"] = s["sessionHeader"],
                        ["sessionData"] = new JArray(week.Select((d, i) => inMonth[i] ? Cell(calendar, s, purseAccount, d) : null))
                    }))
                });
            }

            return new JObject
            {
                ["orderingEnabled"] = calendar["orderingEnabled"],
                ["hasAttachments"] = Attachments(calendar, year, month).Any(),
                ["days"] = new JArray(Enumerable.Range(0, 7).Select(i => new JObject { ["name"] = English.DateTimeFormat.AbbreviatedDayNames[(i + 1) % 7] })),
                ["rows"] = rows,
                ["key"] = new JObject
                {
                    ["sessions"] = new JArray(sessions.Select(s => new JObject { ["sessionHeader"] = s["sessionHeader"], ["sessionName"] = s["sessionName"] })),
                    ["codes"] = new JArray(calendar["codes"].Cast<JObject>().Select(c => new JObject
                    {
                        ["code"] = c["code"],
                        ["colour"] = c["colour"],
                        ["textColour"] = c["textColour"],
                        ["description"] = c["description"]
                    }))
                }
            };
        }

        private static IResult SessionChoices(GatewayState state, JObject calendar, JObject purse, JObject purseAccount, int sessionId, int year, int month, int day)
        {
            JObject session = Session(calendar, sessionId);
            if (session == null || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
            {
                return Results.NotFound();
            }

            DateTime date = new DateTime(year, month, day);
            if (!IsBookable(calendar, session, date))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            string spaces = "";
            if (session["capacity"].Type == JTokenType.Integer && Booking(purseAccount, sessionId, date) == null)
            {
                int left = Math.Max(0, (int)session["capacity"] - PlacesTaken(state, calendar, sessionId, date));
                if (left == 0)
                {
                    spaces = "This session is full.";
                }
                else if (left <= (int)Payments(state)["lowPlacesLevel"])
                {
                    spaces = left == 1 ? "Only 1 place left." : "Only " + left + " places left.";
                }
            }

            JArray choices = new JArray(session["codes"].Select(c => Code(calendar, (string)c)).Where(c => c != null).Select(c => new JObject
            {
                ["code"] = c["code"],
                ["colour"] = c["colour"],
                ["textColour"] = c["textColour"],
                ["description"] = c["description"],
                ["formattedDisplay"] = c["description"] + ((int)c["price"] == 0 ? " (no charge)" : " - " + Money((int)c["price"])),
                ["menuDescription"] = c["menuDescription"],
                ["menuImageSource"] = string.IsNullOrEmpty((string)c["menuImageSource"]) ? null : c["menuImageSource"]
            }));
            if (Booking(purseAccount, sessionId, date) != null)
            {
                choices.Add(new JObject
                {
                    ["code"] = "",
                    ["colour"] = "#FFFFFF",
                    ["textColour"] = "#000000",
                    ["description"] = "No booking",
                    ["formattedDisplay"] = "Cancel the booking",
                    ["menuDescription"] = null,
                    ["menuImageSource"] = null
                });
            }

            return GatewayServer.Json(new JObject
            {
                ["purseName"] = purse["name"],
                ["sessionName"] = session["sessionName"],
                ["spacesAvailable"] = spaces,
                ["date"] = date.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
                ["menuFooter"] = calendar["menuFooter"],
                ["sessionCodeChoices"] = choices
            });
        }

        /// <summary>
        /// Books, changes or cancels (empty code) the child's session that day and charges or refunds the purse by the
        /// difference in price. Returns a Booking* result.
        /// </summary>
        private static int Book(GatewayState state, JObject calendar, JObject purse, JObject purseAccount, int sessionId, DateTime? date, string code, string oldCode)
        {
            JObject session = Session(calendar, sessionId);
            if (session == null || date == null)
            {
                return BookingError;
            }

            DateTime day = date.Value;
            code = string.IsNullOrWhiteSpace(code) ? null : code;
            oldCode = string.IsNullOrWhiteSpace(oldCode) ? null : oldCode;
            JObject booking = Booking(purseAccount, sessionId, day);
            string currentCode = (string)booking?["code"];
            if (currentCode != oldCode)
            {
                return BookingConflict;
            }

            if (code == currentCode)
            {
                return BookingDone;
            }

            if (!IsBookable(calendar, session, day))
            {
                return BookingForbidden;
            }

            if (code != null && !session["codes"].Any(c => (string)c == code))
            {
                return BookingError;
            }

            if (code != null && booking == null && session["capacity"].Type == JTokenType.Integer
                && PlacesTaken(state, calendar, sessionId, day) >= (int)session["capacity"])
            {
                return BookingFull;
            }

            int charge = Price(calendar, code) - Price(calendar, currentCode);
            int balance = (int)purseAccount["balance"];
            if (charge > 0 && balance - charge < (int)purse["minimumBalance"])
            {
                return BookingNegativeBalance;
            }

            purseAccount["balance"] = balance - charge;
            if (code == null)
            {
                booking.Remove();
            }
            else if (booking != null)
            {
                booking["code"] = code;
            }
            else
            {
                ((JArray)purseAccount["bookings"]).Add(new JObject { ["sessionId"] = sessionId, ["date"] = day.ToString(DateFormat, CultureInfo.InvariantCulture), ["code"] = code });
            }

            return BookingDone;
        }

        /// <summary>
        /// A pasted week: each request is booked in turn; the answer holds each cell as it now stands, in request
        /// order, and a Messages key when some were not booked.
        /// </summary>
        private static IResult BookBatch(GatewayState state, int siteID, int accountID, List<JObject> requests)
        {
            int[] errorRank = { BookingNegativeBalance, BookingFull, BookingConflict };
            string[] errorKeys = { PasteNegativeBalanceError, PasteSessionFullError, PasteConflictError };
            int worst = int.MaxValue;
            bool failed = false;
            JArray cells = new JArray();
            foreach (JObject request in requests)
            {
                int purseId = (int?)request.GetValue("purseId", StringComparison.OrdinalIgnoreCase) ?? 0;
                int sessionId = (int?)request.GetValue("sessionId", StringComparison.OrdinalIgnoreCase) ?? 0;
                JObject purse = Purse(state, siteID, purseId);
                JObject purseAccount = PurseAccount(purse, accountID);
                JObject calendar = purse == null ? null : Calendar(state, purse);
                DateTime? day = SessionDate(request);
                JObject session = calendar == null ? null : Session(calendar, sessionId);
                if (purseAccount == null || session == null || day == null)
                {
                    failed = true;
                    cells.Add(JValue.CreateNull());
                    continue;
                }

                int result = Book(state, calendar, purse, purseAccount, sessionId, day, GatewayServer.Text(request, "sessionCode"), GatewayServer.Text(request, "oldSessionCode"));
                if (result != BookingDone)
                {
                    failed = true;
                    int rank = Array.IndexOf(errorRank, result);
                    if (rank >= 0)
                    {
                        worst = Math.Min(worst, rank);
                    }
                }

                cells.Add((JToken)Cell(calendar, session, purseAccount, day.Value) ?? JValue.CreateNull());
            }

            return GatewayServer.Json(new JObject
            {
                ["data"] = cells,
                ["errorMessage"] = !failed ? null : worst < errorKeys.Length ? errorKeys[worst] : PasteError
            });
        }

        /// <summary>
        /// Every calendar purse of the parent's children, grouped by school.
        /// </summary>
        private static JArray CalendarChoices(GatewayState state, JObject customer)
        {
            JArray groups = new JArray();
            foreach (JObject joined in UserEndpoints.JoinedAccounts(state, customer).Cast<JObject>().Where(j => (bool)j["availableForSelection"]))
            {
                int siteID = (int)joined["siteID"];
                int accountID = (int)joined["accountID"];
                foreach (JObject purse in Payments(state)["purses"].Cast<JObject>().Where(p => (int)p["siteID"] == siteID && Calendar(state, p) != null && PurseAccount(p, accountID) != null))
                {
                    string groupName = (string)joined["formattedSchoolName"];
                    JObject group = groups.Cast<JObject>().FirstOrDefault(g => (string)g["groupName"] == groupName);
                    if (group == null)
                    {
                        group = new JObject { ["groupName"] = groupName, ["itemDetails"] = new JArray() };
                        groups.Add(group);
                    }

                    ((JArray)group["itemDetails"]).Add(new JObject
                    {
                        ["siteId"] = siteID,
                        ["purseId"] = purse["itemID"],
                        ["purseName"] = purse["name"],
                        ["accountId"] = accountID,
                        ["accountName"] = joined["formattedName"],
                        ["siteCustomerId"] = joined["siteCustomerID"]
                    });
                }
            }

            return groups;
        }

        /// <summary>
        /// The calendar's attachments for the month (those for every month included).
        /// </summary>
        private static IEnumerable<JObject> Attachments(JObject calendar, int year, int month)
        {
            return calendar["attachments"].Cast<JObject>().Where(a => a["year"].Type != JTokenType.Integer || ((int)a["year"] == year && (int)a["month"] == month));
        }

        private static JObject AttachmentEntry(JObject attachment)
        {
            return new JObject
            {
                ["itemID"] = attachment["itemID"],
                ["catererID"] = attachment["catererID"],
                ["fileName"] = attachment["fileName"],
                ["displayName"] = attachment["displayName"],
                ["fileTypeImage"] = attachment["fileTypeImage"]
            };
        }

        private static IResult Download(GatewayState state, int siteID, Func<JObject, bool> owner, string fileName)
        {
            JObject attachment = Payments(state)["calendars"].Where(c => (int)c["siteID"] == siteID)
                .SelectMany(c => c["attachments"]).Cast<JObject>()
                .FirstOrDefault(a => owner(a) && (string)a["fileName"] == fileName);
            if (attachment == null)
            {
                return Results.NotFound();
            }

            return Results.File(Pdf(attachment["lines"].Select(l => (string)l)), "application/pdf", fileName);
        }

        /// <summary>
        /// A one-page PDF with the lines in Helvetica.
        /// </summary>
        public static byte[] Pdf(IEnumerable<string> lines)
        {
            StringBuilder text = new StringBuilder("BT /F1 14 Tf 18 TL 56 780 Td\n");
            foreach (string line in lines)
            {
                text.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            }

            text.Append("ET");
            byte[] content = Encoding.Latin1.GetBytes(text.ToString());
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                null,
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };

            using (MemoryStream pdf = new MemoryStream())
            {
                void Write(string s) => pdf.Write(Encoding.Latin1.GetBytes(s));
                List<long> offsets = new List<long>();
                Write("%PDF-1.4\n");
                for (int i = 0; i < objects.Length; i++)
                {
                    offsets.Add(pdf.Position);
                    Write((i + 1) + " 0 obj\n");
                    if (objects[i] == null)
                    {
                        Write("<< /Length " + content.Length + " >>\nstream\n");
                        pdf.Write(content);
                        Write("\nendstream");
                    }
                    else
                    {
                        Write(objects[i]);
                    }

                    Write("\nendobj\n");
                }

                long xref = pdf.Position;
                Write("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets)
                {
                    Write(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
                }

                Write("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                return pdf.ToArray();
            }
        }

        // ---- Basket additions ----

        private static JObject AddLine(GatewayState state, JObject transaction, string itemType, int itemID, JObject pupil, string name, int unitPrice, int quantity, bool byQuantity, JObject modifier)
        {
            JObject line = new JObject
            {
                ["transactionItemId"] = state.NextBasketID("nextTransactionItemID"),
                ["siteId"] = transaction["siteID"],
                ["name"] = name,
                ["modifierName"] = modifier?["name"],
                ["accountName"] = PupilName(pupil),
                ["paymentAmount"] = unitPrice * quantity,
                ["unitPrice"] = unitPrice,
                ["quantity"] = quantity,
                ["purchasableByQuantity"] = byQuantity,
                ["error"] = null,
                ["itemType"] = itemType,
                ["itemID"] = itemID,
                ["accountID"] = pupil["accountID"],
                ["modifierOptionID"] = modifier?["modifierOptionID"]
            };
            ((JArray)transaction["items"]).Add(line);
            return line;
        }

        /// <summary>
        /// The line of the open basket for the item and child, if there is one.
        /// </summary>
        private static JObject FindLine(GatewayState state, JObject customer, int siteCustomerID, string itemType, int itemID, int accountID)
        {
            return state.OpenTransactions(customer, siteCustomerID).SelectMany(t => t["items"]).Cast<JObject>()
                .FirstOrDefault(l => (string)l["itemType"] == itemType && (int)l["itemID"] == itemID && (int)l["accountID"] == accountID);
        }

        /// <summary>
        /// The answer to a basket addition: the verdict and the parent's whole basket as it now stands.
        /// </summary>
        private static IResult BasketResult(GatewayState state, JObject customer, string error, string warning)
        {
            JObject result = Validation(error, warning);
            result["mobileBasket"] = GatewayState.BasketJson(state.OpenTransactions(customer));
            return GatewayServer.Json(result);
        }

        private static IResult AddTripPayment(GatewayState state, JObject customer, int siteID, int siteCustomerID, int tripID, JObject pupil, int amount)
        {
            JObject trip = Trip(state, siteID, tripID);
            JObject entry = TripEntry(trip, (int)pupil["accountID"]);
            if (entry == null)
            {
                return Results.NotFound();
            }

            int owing = Math.Max(0, (int)trip["price"] - (int)entry["paid"]);
            string error = null;
            if ((int)trip["price"] == 0)
            {
                error = trip["name"] + " is free, so there is nothing to pay.";
            }
            else if (amount <= 0)
            {
                error = "Please enter an amount greater than zero.";
            }
            else if ((bool)trip["formRequiredForPayment"] && !FormSubmitted(state, trip, entry))
            {
                error = "Please complete the form for " + trip["name"] + " before paying.";
            }
            else if ((bool)trip["consentRequiredForPayment"] && !(bool)entry["consentGiven"])
            {
                error = "Please give consent for " + trip["name"] + " before paying.";
            }
            else if (!(bool)entry["onTrip"])
            {
                error = TripClosedOrFull(trip);
            }

            if (error != null)
            {
                return BasketResult(state, customer, error, null);
            }

            string warning = amount <= owing ? null
                : owing == 0 ? "Nothing is owing for " + trip["name"] + "; the payment will be held as credit."
                : Money(amount) + " is more than the " + Money(owing) + " owing for " + trip["name"] + ".";
            JObject line = FindLine(state, customer, siteCustomerID, "trip", tripID, (int)pupil["accountID"]);
            if (line != null)
            {
                line["paymentAmount"] = amount;
                line["unitPrice"] = amount;
            }
            else
            {
                AddLine(state, state.OpenTransaction(customer, siteID, siteCustomerID, null, SiteName(state, siteID)), "trip", tripID, pupil, (string)trip["name"], amount, 1, false, null);
            }

            return BasketResult(state, customer, null, warning);
        }

        /// <summary>
        /// A purse top-up: into the open basket (replacing an earlier top-up of the same purse and child), or for a
        /// quick top-up into a transaction of its own, answered as the basket's first group.
        /// </summary>
        private static IResult AddPurseTopup(GatewayState state, JObject customer, int siteID, int siteCustomerID, int itemID, JObject pupil, int amount, bool quickTopup)
        {
            JObject purse = Purse(state, siteID, itemID);
            if (PurseAccount(purse, (int)pupil["accountID"]) == null)
            {
                return Results.NotFound();
            }

            JObject vms = VmsOrganisation(state, purse);
            string error = null;
            if (vms != null && !(bool)vms["active"])
            {
                error = purse["name"] + " cannot be topped up in the app.";
            }
            else if (amount <= 0)
            {
                error = "Please enter an amount greater than zero.";
            }
            else if (amount > (int)purse["maximumTopup"])
            {
                error = "The most you can add to " + purse["name"] + " at once is " + Money((int)purse["maximumTopup"]) + ".";
            }

            if (error != null)
            {
                return BasketResult(state, customer, error, null);
            }

            int? vmsID = (int?)purse["vmsOrganisationId"];
            string groupName = vms == null ? SiteName(state, siteID) : (string)vms["name"];
            if (quickTopup)
            {
                JObject transaction = state.NewTransaction(customer, siteID, siteCustomerID, vmsID, groupName, true);
                AddLine(state, transaction, "purse", itemID, pupil, (string)purse["name"], amount, 1, false, null);
                JObject result = Validation(null, null);
                result["mobileBasket"] = GatewayState.BasketJson(new[] { transaction });
                return GatewayServer.Json(result);
            }

            JObject line = FindLine(state, customer, siteCustomerID, "purse", itemID, (int)pupil["accountID"]);
            if (line != null)
            {
                line["paymentAmount"] = amount;
                line["unitPrice"] = amount;
            }
            else
            {
                AddLine(state, state.OpenTransaction(customer, siteID, siteCustomerID, vmsID, groupName), "purse", itemID, pupil, (string)purse["name"], amount, 1, false, null);
            }

            return BasketResult(state, customer, null, null);
        }

        /// <summary>
        /// A shop item: the unit price is the item's (or, when the parent names the price, the amount sent) plus the
        /// option's difference; the same item, option and price again adds to the line's quantity. Stock is checked
        /// against what is already in the basket.
        /// </summary>
        private static IResult AddProduct(GatewayState state, JObject customer, int siteID, int siteCustomerID, int productID, JObject pupil, int amount, int quantity, int? modifierOptionID)
        {
            JObject product = Product(state, siteID, productID);
            if (product == null)
            {
                return Results.NotFound();
            }

            bool hasModifiers = product["modifiers"].Any();
            JObject modifier = Modifier(product, modifierOptionID);
            bool priceRequired = (bool)product["priceRequired"];
            int alreadyTaken = state.OpenTransactions(customer).SelectMany(t => t["items"]).Cast<JObject>()
                .Where(l => (string)l["itemType"] == "product" && (int)l["siteId"] == siteID && (int)l["itemID"] == productID && (int?)l["modifierOptionID"] == (int?)modifier?["modifierOptionID"])
                .Sum(l => (int)l["quantity"]);

            string error = null;
            if (quantity < 1)
            {
                error = "Please choose a quantity of at least 1.";
            }
            else if (hasModifiers && modifier == null)
            {
                error = modifierOptionID == null ? "Please choose an option." : "That option of " + product["name"] + " is no longer available.";
            }
            else if (priceRequired && amount <= 0)
            {
                error = "Please enter a price greater than zero.";
            }
            else
            {
                error = StockProblem(product, modifier, quantity, alreadyTaken);
            }

            if (error != null)
            {
                return BasketResult(state, customer, error, null);
            }

            int unitPrice = (priceRequired ? amount : (int)product["price"]) + ((int?)modifier?["priceDifference"] ?? 0);
            JObject line = state.OpenTransactions(customer, siteCustomerID).SelectMany(t => t["items"]).Cast<JObject>()
                .FirstOrDefault(l => (string)l["itemType"] == "product" && (int)l["itemID"] == productID && (int)l["accountID"] == (int)pupil["accountID"]
                    && (int?)l["modifierOptionID"] == (int?)modifier?["modifierOptionID"] && (int)l["unitPrice"] == unitPrice);
            if (line != null)
            {
                line["quantity"] = (int)line["quantity"] + quantity;
                line["paymentAmount"] = unitPrice * (int)line["quantity"];
            }
            else
            {
                AddLine(state, state.OpenTransaction(customer, siteID, siteCustomerID, null, SiteName(state, siteID)), "product", productID, pupil, (string)product["name"], unitPrice, quantity, !priceRequired, modifier);
            }

            return BasketResult(state, customer, null, null);
        }

        // ---- Bodies and dates ----

        /// <summary>
        /// The request body as JSON of any kind (the consent notes are a bare string, a pasted week an array), or null.
        /// </summary>
        private static async Task<JToken> ReadBodyAsync(HttpContext context)
        {
            string text = await new StreamReader(context.Request.Body).ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        /// <summary>
        /// The day of a SessionCodeRequest (sent as a local date and time), or null.
        /// </summary>
        private static DateTime? SessionDate(JObject request)
        {
            string text = GatewayServer.Text(request, "sessionDate");
            return text != null && text.Length >= 10 && DateTime.TryParseExact(text.Substring(0, 10), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day)
                ? day
                : (DateTime?)null;
        }

        private static DateTime DateOf(JToken value)
        {
            return DateTime.ParseExact(((string)value).Substring(0, 10), DateFormat, CultureInfo.InvariantCulture);
        }

        private static bool IsWeekday(DateTime day)
        {
            return day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday;
        }

        /// <summary>
        /// The school day (Monday to Friday) offset school days from today (or from the next school day when today is
        /// a weekend day).
        /// </summary>
        public static DateTime SchoolDay(DateTime today, int offset)
        {
            DateTime day = today.Date;
            while (!IsWeekday(day))
            {
                day = day.AddDays(1);
            }

            for (int n = Math.Abs(offset); n > 0; n--)
            {
                do
                {
                    day = day.AddDays(Math.Sign(offset));
                }
                while (!IsWeekday(day));
            }

            return day;
        }

        /// <summary>
        /// Turns the seed's offsets from today into dates: trips' (days), purse bookings', closures' and other
        /// bookings' (school days), calendars' months, and the months of attachments (whose names and text may hold
        /// {yyyy-MM} and {MMMM yyyy}).
        /// </summary>
        private static void ResolveDates(JObject payments, DateTime today)
        {
            if (payments == null)
            {
                return;
            }

            string Day(JToken offset) => offset == null || offset.Type == JTokenType.Null ? null : today.AddDays((int)offset).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
            string SchoolDate(JToken offset) => SchoolDay(today, (int)offset).ToString(DateFormat, CultureInfo.InvariantCulture);
            void Resolve(JObject o, string offsetName, string dateName, Func<JToken, string> toDate)
            {
                if (o.TryGetValue(offsetName, out JToken offset))
                {
                    string date = toDate(offset);
                    o[dateName] = date == null ? JValue.CreateNull() : new JValue(date);
                    o.Remove(offsetName);
                }
            }

            foreach (JObject trip in payments["trips"].Cast<JObject>())
            {
                Resolve(trip, "startDayOffset", "startDate", Day);
                Resolve(trip, "endDayOffset", "endDate", Day);
                Resolve(trip, "closeDayOffset", "closeDate", Day);
                Resolve(trip, "formExpiryDayOffset", "formExpiryDate", Day);
                foreach (JObject payment in trip["paymentSchedule"].Cast<JObject>())
                {
                    Resolve(payment, "dayOffset", "paymentDate", Day);
                }

                foreach (JObject entry in trip["accounts"].Cast<JObject>())
                {
                    Resolve(entry, "consentGivenDayOffset", "consentGivenDate", Day);
                }
            }

            foreach (JObject booking in payments["purses"].SelectMany(p => p["accounts"]).SelectMany(a => a["bookings"]).Cast<JObject>())
            {
                Resolve(booking, "schoolDayOffset", "date", SchoolDate);
            }

            DateTime thisMonth = new DateTime(today.Year, today.Month, 1);
            foreach (JObject calendar in payments["calendars"].Cast<JObject>())
            {
                Resolve(calendar, "firstMonthOffset", "firstDate", o => thisMonth.AddMonths((int)o).ToString(DateFormat, CultureInfo.InvariantCulture));
                Resolve(calendar, "lastMonthOffset", "lastDate", o => thisMonth.AddMonths((int)o + 1).AddDays(-1).ToString(DateFormat, CultureInfo.InvariantCulture));
                foreach (JObject day in calendar["closures"].Concat(calendar["otherBookings"]).Cast<JObject>())
                {
                    Resolve(day, "schoolDayOffset", "date", SchoolDate);
                }

                foreach (JObject attachment in calendar["attachments"].Cast<JObject>().Where(a => a.ContainsKey("monthOffset")))
                {
                    int? monthOffset = (int?)attachment["monthOffset"];
                    attachment.Remove("monthOffset");
                    attachment["year"] = null;
                    attachment["month"] = null;
                    if (monthOffset != null)
                    {
                        DateTime month = thisMonth.AddMonths(monthOffset.Value);
                        attachment["year"] = month.Year;
                        attachment["month"] = month.Month;
                        string Name(string s) => s?.Replace("{yyyy-MM}", month.ToString("yyyy-MM", English)).Replace("{MMMM yyyy}", month.ToString("MMMM yyyy", English));
                        attachment["fileName"] = Name((string)attachment["fileName"]);
                        attachment["displayName"] = Name((string)attachment["displayName"]);
                        attachment["lines"] = new JArray(attachment["lines"].Select(l => Name((string)l)));
                    }
                }
            }
        }
    }
}
