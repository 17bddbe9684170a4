// Phone stand-in: the phone's web view. It loads a WebView's page (GET from its URL source, or a
// POST of a BaseWebView's Params to its PostUrl), shows the page's text with numbered links and
// form controls, and raises Navigating (cancellable) and Navigated as a phone's web view does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BrineNo.Views.Base;
using Xamarin.Forms;

namespace BrineNo.Phone
{
    public partial class PhoneHost
    {
        /// <summary>
        /// Script, style and head blocks are dropped whole, so unlike a phone's web view no page
        /// JavaScript runs and no styling applies; only the text and controls remain.
        /// </summary>
        private static readonly Regex Html = new Regex(
            @"<!--.*?-->|<(?<skip>script|style|head)\b.*?</\k<skip>\s*>"
            + @"|<a\b(?<a>[^>]*)>(?<atext>.*?)</a\s*>"
            + @"|<form\b(?<form>[^>]*)>|(?<endform></form\s*>)"
            + @"|<input\b(?<input>[^>]*)>"
            + @"|<button\b(?<button>[^>]*)>(?<btext>.*?)</button\s*>"
            + @"|<textarea\b(?<textarea>[^>]*)>(?<tatext>.*?)</textarea\s*>"
            + @"|<select\b(?<select>[^>]*)>(?<options>.*?)</select\s*>"
            + @"|(?<cell></t[dh]\s*>)"
            + @"|(?<break></?(br|p|div|h[1-6]|li|ul|ol|tr|table|section|header|footer|main|nav|article|fieldset|legend|label)\b[^>]*>)",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);

        private static readonly Regex Attribute = new Regex(@"([\w:-]+)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+)))?");
        private static readonly Regex Option = new Regex(@"<option\b([^>]*)>(.*?)(?=<option\b|$)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex Mark = new Regex("\u0001(\\d+)\u0002");

        private readonly ConditionalWeakTable<WebView, WebState> webStates = new ConditionalWeakTable<WebView, WebState>();
        private readonly HttpClient webHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true, CookieContainer = new CookieContainer() });

        private class WebState
        {
            public string Key;
            public bool Loading;
            public WebPage Page;
        }

        private class WebPage
        {
            public string Url;
            public string Title;
            public string Error;
            public List<string> Lines = new List<string>();
            public List<WebItem> Items = new List<WebItem>();
        }

        private class WebItem
        {
            public string Kind;
            public string Name;
            public string Value = string.Empty;
            public string Label;
            public string Href;
            public bool Checked;
            public WebForm Form;
            public List<(string Text, string Value)> Options;
        }

        private class WebForm
        {
            public string Action;
            public string Method;
            public List<WebItem> Fields = new List<WebItem>();
        }

        /// <summary>Starts loading a web view's source when it is new or has changed, as its renderer would.</summary>
        private WebState LoadWeb(WebView web)
        {
            var state = webStates.GetOrCreateValue(web);
            var key = SourceKey(web);
            if (key != null && key != state.Key)
            {
                state.Key = key;
                state.Loading = true;
                Post(() => _ = Load(web, state));
            }
            return state;
        }

        private void RenderWeb(WebView web, int indent)
        {
            var state = LoadWeb(web);
            var page = state.Page;
            if (page == null)
            {
                Line(indent, "web: " + (state.Loading ? "(loading...)" : "(blank)"));
                return;
            }
            Line(indent, "web: " + (string.IsNullOrEmpty(page.Title) ? string.Empty : page.Title + " ") + "<" + page.Url + ">" + (state.Loading ? " (loading...)" : string.Empty));
            if (page.Error != null)
            {
                Line(indent + 1, "error: " + page.Error);
            }
            foreach (var line in page.Lines)
            {
                Line(indent + 1, Mark.Replace(line, m => WebItemText(web, state, page.Items[int.Parse(m.Groups[1].Value)])));
            }
        }

        private static string SourceKey(WebView web)
        {
            if (web is BaseWebView post && !string.IsNullOrEmpty(post.PostUrl))
            {
                return "POST " + post.PostUrl + "?" + string.Join("&", (post.Params ?? new Dictionary<string, string>()).Select(p => p.Key + "=" + p.Value));
            }
            switch (web.Source)
            {
                case UrlWebViewSource url when !string.IsNullOrEmpty(url.Url):
                    return "GET " + url.Url;
                case HtmlWebViewSource html when html.Html != null:
                    return "HTML " + html.BaseUrl + "\n" + html.Html;
            }
            return null;
        }

        private string WebItemText(WebView web, WebState state, WebItem item)
        {
            switch (item.Kind)
            {
                case "link":
                    return Number(web, ("tap", arg => { _ = Navigate(web, state, item.Href, null); })) + item.Label;
                case "submit":
                    return Number(web, ("tap", _ => Submit(web, state, item))) + "[" + item.Label + "]";
                case "check":
                    Action<string> flip = _ => item.Checked = !item.Checked;
                    return Number(web, ("toggle", flip), ("tap", flip)) + (item.Checked ? "[x] " : "[ ] ") + item.Name;
                case "select":
                    Action<string> pick = choice =>
                    {
                        var option = item.Options.FirstOrDefault(o => string.Equals(o.Text, choice, StringComparison.OrdinalIgnoreCase) || o.Value == choice);
                        item.Value = option.Text != null ? option.Value : throw new CommandException($"no choice \"{choice}\"");
                    };
                    return Number(web, ("pick", pick)) + item.Name + ": " + item.Options.FirstOrDefault(o => o.Value == item.Value).Text + "  choices: " + string.Join(" | ", item.Options.Select(o => o.Text));
                default:
                    return Number(web, ("type", value => item.Value = value)) + item.Name + ": " + Secret(item.Value, item.Kind == "password");
            }
        }

        /// <summary>The first load of a web view's source, as the web view's renderer starts it.</summary>
        private async Task Load(WebView web, WebState state)
        {
            if (web is BaseWebView post && !string.IsNullOrEmpty(post.PostUrl))
            {
                var content = new FormUrlEncodedContent(post.Params ?? new Dictionary<string, string>());
                await Navigate(web, state, post.PostUrl, content, post.RememberMeKey);
            }
            else if (web.Source is UrlWebViewSource url)
            {
                await Navigate(web, state, url.Url, null);
            }
            else if (web.Source is HtmlWebViewSource html)
            {
                var address = html.BaseUrl ?? "about:blank";
                var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, html, address);
                web.SendNavigating(args);
                if (!args.Cancel)
                {
                    state.Page = Parse(html.Html, address);
                    web.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, html, address, WebNavigationResult.Success));
                }
                state.Loading = false;
            }
        }

        /// <summary>
        /// Goes to a URL (a POST when there is content). Each step, redirects included, first
        /// raises Navigating, and stops there if the app cancels it; the loaded page raises Navigated.
        /// </summary>
        private async Task Navigate(WebView web, WebState state, string url, HttpContent content, string rememberMeKey = null)
        {
            state.Loading = true;
            Busy(1);
            try
            {
                for (var hop = 0; hop < 10; hop++)
                {
                    var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
                    web.SendNavigating(args);
                    if (args.Cancel)
                    {
                        return;
                    }
                    var uri = new Uri(url);
                    // Only http and https are fetched here, whereas a phone's web view also opens
                    // schemes such as data: URLs; any other scheme ends with a note, no page and
                    // no Navigated.
                    if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    {
                        Note("the web view cannot open " + url);
                        return;
                    }
                    var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, uri) { Content = content };
                    if (!string.IsNullOrEmpty(rememberMeKey))
                    {
                        request.Headers.Add("rememberMeKey", rememberMeKey);
                    }
                    using (var response = await webHttp.SendAsync(request))
                    {
                        var status = (int)response.StatusCode;
                        if (status >= 300 && status < 400 && response.Headers.Location != null)
                        {
                            url = new Uri(uri, response.Headers.Location).ToString();
                            if (status != 307 && status != 308)
                            {
                                content = null;
                            }
                            continue;
                        }
                        state.Page = Parse(await response.Content.ReadAsStringAsync(), url);
                        // A page that comes with an error status is still parsed and shown, with
                        // the status added as an error line above it; a phone's web view shows
                        // just the page the server sent.
                        if (!response.IsSuccessStatusCode)
                        {
                            state.Page.Error = status + " " + response.ReasonPhrase;
                        }
                    }
                    web.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url, WebNavigationResult.Success));
                    return;
                }
                throw new HttpRequestException("too many redirects");
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is UriFormatException)
            {
                state.Page = new WebPage { Url = url, Error = e.Message };
                web.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url, WebNavigationResult.Failure));
            }
            finally
            {
                state.Loading = false;
                Busy(-1);
            }
        }

        private void Submit(WebView web, WebState state, WebItem button)
        {
            var form = button.Form ?? throw new CommandException("the button is in no form");
            var fields = form.Fields.Where(f => !string.IsNullOrEmpty(f.Name) && (f.Kind != "check" || f.Checked))
                .Select(f => new KeyValuePair<string, string>(f.Name, f.Value)).ToList();
            if (!string.IsNullOrEmpty(button.Name))
            {
                fields.Add(new KeyValuePair<string, string>(button.Name, button.Value));
            }
            if (form.Method == "POST")
            {
                _ = Navigate(web, state, form.Action, new FormUrlEncodedContent(fields));
            }
            else
            {
                var query = string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value ?? string.Empty)));
                _ = Navigate(web, state, form.Action.Split('?')[0] + "?" + query, null);
            }
        }

        /// <summary>
        /// Plain HTML to text: links and form controls become marks that the screen numbers,
        /// block tags become line breaks, other tags go.
        /// </summary>
        private static WebPage Parse(string html, string url)
        {
            var page = new WebPage { Url = url };
            var title = Regex.Match(html, @"<title[^>]*>(.*?)</title\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            page.Title = title.Success ? Clean(title.Groups[1].Value) : null;
            WebForm form = null;
            string Add(WebItem item)
            {
                page.Items.Add(item);
                return " \u0001" + (page.Items.Count - 1) + "\u0002 ";
            }
            var body = Html.Replace(html, m =>
            {
                if (m.Groups["a"].Success)
                {
                    var href = Attributes(m.Groups["a"].Value).GetValueOrDefault("href");
                    var label = Clean(m.Groups["atext"].Value);
                    // A javascript: link only becomes its text and cannot be tapped, since no
                    // script runs here; in a phone's web view tapping it would run its code.
                    if (string.IsNullOrEmpty(href) || href.StartsWith("#") || href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                    {
                        return label;
                    }
                    return Add(new WebItem { Kind = "link", Href = Resolve(url, href), Label = label.Length > 0 ? label : href });
                }
                if (m.Groups["form"].Success)
                {
                    var attributes = Attributes(m.Groups["form"].Value);
                    var action = attributes.GetValueOrDefault("action");
                    form = new WebForm
                    {
                        Action = string.IsNullOrEmpty(action) ? url : Resolve(url, action),
                        Method = (attributes.GetValueOrDefault("method") ?? "GET").ToUpperInvariant()
                    };
                    return "\n";
                }
                if (m.Groups["endform"].Success)
                {
                    form = null;
                    return "\n";
                }
                if (m.Groups["input"].Success)
                {
                    var attributes = Attributes(m.Groups["input"].Value);
                    var type = (attributes.GetValueOrDefault("type") ?? "text").ToLowerInvariant();
                    var item = new WebItem { Name = attributes.GetValueOrDefault("name"), Value = attributes.GetValueOrDefault("value") ?? string.Empty, Form = form };
                    switch (type)
                    {
                        case "hidden":
                            item.Kind = "hidden";
                            form?.Fields.Add(item);
                            return string.Empty;
                        case "submit":
                        // An image input is submitted here as its name and value, whereas a
                        // browser sends the click's position as name.x and name.y.
                        case "image":
                            item.Kind = "submit";
                            item.Label = item.Value.Length > 0 ? item.Value : "Submit";
                            return Add(item);
                        // Button and reset inputs are shown only as bracketed text with no number,
                        // so they cannot be tapped; in a browser a reset input puts the form back
                        // to its first values.
                        case "button":
                        case "reset":
                            return "[" + item.Value + "]";
                        // Radio buttons are toggled one by one like checkboxes, so several with
                        // the same name can be checked and sent, where a browser keeps at most one
                        // checked per name.
                        case "checkbox":
                        case "radio":
                            item.Kind = "check";
                            item.Checked = attributes.ContainsKey("checked");
                            item.Value = attributes.GetValueOrDefault("value") ?? "on";
                            form?.Fields.Add(item);
                            return Add(item);
                        default:
                            item.Kind = type == "password" ? "password" : "field";
                            form?.Fields.Add(item);
                            return Add(item);
                    }
                }
                if (m.Groups["button"].Success)
                {
                    var attributes = Attributes(m.Groups["button"].Value);
                    var label = Clean(m.Groups["btext"].Value);
                    if ((attributes.GetValueOrDefault("type") ?? "submit").ToLowerInvariant() != "submit")
                    {
                        return "[" + label + "]";
                    }
                    return Add(new WebItem { Kind = "submit", Name = attributes.GetValueOrDefault("name"), Value = attributes.GetValueOrDefault("value") ?? string.Empty, Label = label, Form = form });
                }
                if (m.Groups["textarea"].Success)
                {
                    var item = new WebItem { Kind = "field", Name = Attributes(m.Groups["textarea"].Value).GetValueOrDefault("name"), Value = WebUtility.HtmlDecode(m.Groups["tatext"].Value), Form = form };
                    form?.Fields.Add(item);
                    return Add(item);
                }
                if (m.Groups["select"].Success)
                {
                    // Only one choice is kept even for a select with the multiple attribute, which
                    // a browser would submit once for each selected option.
                    var options = Option.Matches(m.Groups["options"].Value).Cast<Match>()
                        .Select(o => (Attributes: Attributes(o.Groups[1].Value), Text: Clean(o.Groups[2].Value))).ToList();
                    var item = new WebItem
                    {
                        Kind = "select",
                        Name = Attributes(m.Groups["select"].Value).GetValueOrDefault("name"),
                        Options = options.Select(o => (o.Text, o.Attributes.GetValueOrDefault("value") ?? o.Text)).ToList(),
                        Form = form
                    };
                    var chosen = options.FindIndex(o => o.Attributes.ContainsKey("selected"));
                    item.Value = item.Options.Count == 0 ? string.Empty : item.Options[Math.Max(chosen, 0)].Value;
                    form?.Fields.Add(item);
                    return Add(item);
                }
                if (m.Groups["cell"].Success)
                {
                    return " ";
                }
                return m.Groups["break"].Success ? "\n" : string.Empty;
            });
            body = WebUtility.HtmlDecode(Regex.Replace(body, "<[^>]*>", string.Empty));
            page.Lines = body.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0).ToList();
            return page;
        }

        private static Dictionary<string, string> Attributes(string tag)
        {
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Attribute.Matches(tag))
            {
                var value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Success ? m.Groups[4].Value : string.Empty;
                attributes[m.Groups[1].Value] = WebUtility.HtmlDecode(value);
            }
            return attributes;
        }

        private static string Clean(string html) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")), @"\s+", " ").Trim();

        private static string Resolve(string baseUrl, string href) =>
            Uri.TryCreate(baseUrl, UriKind.Absolute, out var root) && Uri.TryCreate(root, href, out var full) ? full.ToString() : href;
    }
}
