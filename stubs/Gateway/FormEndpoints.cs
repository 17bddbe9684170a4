// Stands in for the school's forms: whether a pupil's form (e.g. a trip's consent form) has been submitted, the
// address of the school's web app, and that web app's form pages the app's web view opens with a short-lived
// access token: the list of a pupil's forms, and one form, which records a submission and refuses a form that was
// already submitted. Data: seed.json "forms" (forms with their questions and pupils, submissions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;

namespace BrineNo.Gateway
{
    public static class FormEndpoints
    {
        public const string Webapp = "/BrinenoNgWebapp";

        private const string SubmitForm = Webapp + "/mobile/submit-form";

        public static void Map(WebApplication app)
        {
            app.MapGet("/GatewayWebapp/data/sites/{siteID:int}/mobile/accounts/{accountID:int}/forms/{formId:int}/submitted", (HttpContext context, GatewayState state, int siteID, int accountID, int formId) =>
                GatewayServer.Authorized(context, state, null, customer =>
                {
                    if (!IsJoined(customer, siteID, accountID))
                    {
                        return Results.StatusCode((int)HttpStatusCode.Forbidden);
                    }

                    JObject form = Form(state, siteID, accountID, formId);
                    return form == null ? Results.NotFound() : GatewayServer.Json(Submission(state, form, accountID) != null);
                }));

            app.MapGet("/GatewayWebapp/data/mobile/gateway/sites/{siteID:int}/webappLocations", (HttpContext context, GatewayState state, int siteID) =>
                GatewayServer.Authorized(context, state, null, customer =>
                    UserEndpoints.Site(state, siteID) == null
                        ? Results.NotFound()
                        : GatewayServer.Json(new JObject { ["brinenoNgWebappUrl"] = context.Request.Scheme + "://" + context.Request.Host + Webapp })));

            app.MapGet(Webapp + "/mobile/forms", (HttpContext context, GatewayState state) =>
                ForPupil(state, context.Request.Query, (customer, siteID, accountID) => FormList(state, context.Request.Query, siteID, accountID)));

            app.MapGet(SubmitForm, (HttpContext context, GatewayState state) =>
                ForPupil(state, context.Request.Query, (customer, siteID, accountID) => ShowForm(state, context.Request.Query, siteID, accountID, null, null)));

            app.MapPost(SubmitForm, async (HttpContext context, GatewayState state) =>
            {
                IFormCollection fields = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : new FormCollection(null);
                return ForPupil(state, fields, (customer, siteID, accountID) => Submit(state, fields, customer, siteID, accountID));
            });
        }

        private static bool IsJoined(JObject customer, int siteID, int accountID)
        {
            return customer["joinedAccounts"].Any(j => (int)j["siteID"] == siteID && (int)j["accountID"] == accountID);
        }

        /// <summary>
        /// The site's form with this ID when it is one for the pupil, else null.
        /// </summary>
        private static JObject Form(GatewayState state, int siteID, int accountID, int formId)
        {
            return Forms(state, siteID, accountID).FirstOrDefault(f => (int)f["formId"] == formId);
        }

        private static IEnumerable<JObject> Forms(GatewayState state, int siteID, int accountID)
        {
            return state.Area("forms")["forms"].Cast<JObject>()
                .Where(f => (int)f["siteID"] == siteID && f["accountIDs"].Any(a => (int)a == accountID));
        }

        private static JObject Submission(GatewayState state, JObject form, int accountID)
        {
            return state.Area("forms")["submissions"].Cast<JObject>()
                .FirstOrDefault(s => (int)s["formId"] == (int)form["formId"] && (int)s["accountID"] == accountID);
        }

        /// <summary>
        /// The web pages' parameters (query or posted fields): siteId, accountId, siteUserId and accessToken must
        /// name the token's customer, their user at the site and a pupil joined to them.
        /// </summary>
        private static IResult ForPupil(GatewayState state, IEnumerable<KeyValuePair<string, StringValues>> parameters, Func<JObject, int, int, IResult> page)
        {
            Dictionary<string, string> values = parameters.ToDictionary(p => p.Key, p => (string)p.Value, StringComparer.OrdinalIgnoreCase);
            JObject customer = values.TryGetValue("accessToken", out string token) ? state.CustomerFromAccessToken(token) : null;
            if (customer == null)
            {
                return Page(HttpStatusCode.Unauthorized, "Signed out", "<p>This page has expired. Please go back and open the form again.</p>");
            }

            int.TryParse(values.GetValueOrDefault("siteId"), out int siteID);
            int.TryParse(values.GetValueOrDefault("accountId"), out int accountID);
            int.TryParse(values.GetValueOrDefault("siteUserId"), out int siteUserID);
            JObject link = UserEndpoints.SiteLink(customer, siteID);
            if (link == null || (int)link["siteUserID"] != siteUserID || !IsJoined(customer, siteID, accountID))
            {
                return Page(HttpStatusCode.Forbidden, "Not available", "<p>This form is not available to you.</p>");
            }

            return page(customer, siteID, accountID);
        }

        private static IResult FormList(GatewayState state, IQueryCollection query, int siteID, int accountID)
        {
            StringBuilder html = new StringBuilder("<p>Forms for " + Encode(PupilName(state, siteID, accountID)) + "</p><ul>");
            foreach (JObject form in Forms(state, siteID, accountID))
            {
                html.Append("<li>").Append(Encode((string)form["title"]));
                if (Submission(state, form, accountID) != null)
                {
                    html.Append(" (submitted)");
                }
                else
                {
                    html.Append(" <a href=\"").Append(SubmitForm).Append('?')
                        .Append(Parameters(query["siteId"], query["accountId"], form["formId"].ToString(), query["siteUserId"], query["accessToken"]))
                        .Append("\">Complete this form</a>");
                }

                html.Append("</li>");
            }

            return Page(HttpStatusCode.OK, "Forms", html.Append("</ul>").ToString());
        }

        /// <summary>
        /// The form with its questions; after a refused submission again, with the answers given and what is
        /// missing. A submitted form is refused (409).
        /// </summary>
        private static IResult ShowForm(GatewayState state, IEnumerable<KeyValuePair<string, StringValues>> parameters, int siteID, int accountID, IFormCollection answers, string problem)
        {
            Dictionary<string, string> values = parameters.ToDictionary(p => p.Key, p => (string)p.Value, StringComparer.OrdinalIgnoreCase);
            int.TryParse(values.GetValueOrDefault("formId"), out int formId);
            JObject form = Form(state, siteID, accountID, formId);
            if (form == null)
            {
                return Page(HttpStatusCode.NotFound, "Not found", "<p>There is no such form.</p>");
            }

            if (Submission(state, form, accountID) != null)
            {
                return Page(HttpStatusCode.Conflict, (string)form["title"], "<p>This form has already been submitted.</p>");
            }

            StringBuilder html = new StringBuilder();
            html.Append("<p>For ").Append(Encode(PupilName(state, siteID, accountID))).Append("</p>");
            if (problem != null)
            {
                html.Append("<p class=\"error\">").Append(Encode(problem)).Append("</p>");
            }

            html.Append("<form method=\"post\" action=\"").Append(SubmitForm).Append("\">");
            foreach (string name in new[] { "siteId", "accountId", "formId", "siteUserId", "accessToken" })
            {
                html.Append("<input type=\"hidden\" name=\"").Append(name).Append("\" value=\"").Append(Encode(values.GetValueOrDefault(name))).Append("\">");
            }

            foreach (JObject question in form["questions"].Cast<JObject>())
            {
                string field = "q_" + (string)question["name"];
                string given = answers == null ? "" : (string)answers[field] ?? "";
                string label = Encode((string)question["label"]) + ((bool?)question["required"] == true ? " *" : "");
                if ((string)question["type"] == "checkbox")
                {
                    html.Append("<p><label><input type=\"checkbox\" name=\"").Append(field).Append("\" value=\"yes\"").Append(given == "yes" ? " checked" : "")
                        .Append("> ").Append(label).Append("</label></p>");
                }
                else
                {
                    html.Append("<p><label>").Append(label).Append("<br><input type=\"text\" name=\"").Append(field).Append("\" value=\"").Append(Encode(given))
                        .Append("\"></label></p>");
                }
            }

            html.Append("<p><button type=\"submit\">Submit</button></p></form>");
            return Page(problem == null ? HttpStatusCode.OK : HttpStatusCode.BadRequest, (string)form["title"], html.ToString());
        }

        /// <summary>
        /// Records the answers once every required question is answered (a required checkbox must be ticked).
        /// </summary>
        private static IResult Submit(GatewayState state, IFormCollection fields, JObject customer, int siteID, int accountID)
        {
            int.TryParse(fields["formId"], out int formId);
            JObject form = Form(state, siteID, accountID, formId);
            if (form == null || Submission(state, form, accountID) != null)
            {
                return ShowForm(state, fields, siteID, accountID, null, null);
            }

            JObject answers = new JObject();
            List<string> missing = new List<string>();
            foreach (JObject question in form["questions"].Cast<JObject>())
            {
                string answer = ((string)fields["q_" + (string)question["name"]] ?? "").Trim();
                if (answer.Length == 0 && (bool?)question["required"] == true)
                {
                    missing.Add((string)question["label"]);
                }

                answers[(string)question["name"]] = answer;
            }

            if (missing.Count > 0)
            {
                return ShowForm(state, fields, siteID, accountID, fields, "Please answer: " + string.Join("; ", missing));
            }

            ((JArray)state.Area("forms")["submissions"]).Add(new JObject
            {
                ["formId"] = formId,
                ["siteID"] = siteID,
                ["accountID"] = accountID,
                ["userID"] = customer["userID"],
                ["answers"] = answers,
                ["submitted"] = DateTime.UtcNow.ToString("o")
            });

            return Page(HttpStatusCode.OK, (string)form["title"], "<p>Thank you. The form has been submitted.</p>");
        }

        private static string PupilName(GatewayState state, int siteID, int accountID)
        {
            JObject pupil = UserEndpoints.Pupil(state, siteID, accountID);
            return pupil["firstName"] + " " + pupil["lastName"];
        }

        private static string Parameters(params string[] values)
        {
            string[] names = { "siteId", "accountId", "formId", "siteUserId", "accessToken" };
            return Encode(string.Join("&", names.Select((n, i) => n + "=" + Uri.EscapeDataString(values[i] ?? ""))));
        }

        private static string Encode(string text)
        {
            return WebUtility.HtmlEncode(text ?? "");
        }

        private static IResult Page(HttpStatusCode status, string title, string body)
        {
            string html = "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>"
                + Encode(title) + "</title></head>\n<body>\n<h1>" + Encode(title) + "</h1>\n" + body + "\n</body></html>";
            return Results.Content(html, "text/html; charset=utf-8", Encoding.UTF8, (int)status);
        }
    }
}
