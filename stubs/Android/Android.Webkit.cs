// Stand-in for Android.Webkit: a WebView that fetches its page over HTTP and shows its title and text.
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.StandIn;
using Android.Views;

namespace Android.Webkit
{
    public enum ClientError
    {
        Unknown = -1, HostLookup = -2, Connect = -6, Timeout = -8
    }

    public class WebSettings : Java.Lang.Object
    {
        internal WebSettings() { }
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
    }

    public class WebView : View
    {
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        WebViewClient client = new WebViewClient();
        string requested;
        int generation;

        public WebView(Context context) : base(context) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public string Title { get; private set; }
        internal string PageText = "";

        public void SetWebViewClient(WebViewClient client) { this.client = client ?? new WebViewClient(); }

        public void Reload()
        {
            if (requested != null) LoadUrl(requested);
        }

        /// <summary>Fetches the page in the background, then shows it on the UI thread.</summary>
        public void LoadUrl(string url)
        {
            requested = url;
            int gen = ++generation;
            var ui = Host.Ui;
            // In flight from here, before the pool thread that fetches it has started.
            HttpWatch.Add(1);
            Task.Run(async () =>
            {
                string html = null, error = null;
                ClientError code = ClientError.Unknown;
                try
                {
                    using var resp = await http.GetAsync(url);
                    html = await resp.Content.ReadAsStringAsync();
                }
                catch (HttpRequestException e)
                {
                    error = e.Message;
                    code = e.HttpRequestError == HttpRequestError.NameResolutionError ? ClientError.HostLookup : ClientError.Connect;
                }
                catch (TaskCanceledException e) { error = e.Message; code = ClientError.Timeout; }
                catch (Exception e) { error = e.Message; }
                ui.Post(() =>
                {
                    if (gen != generation) return;
                    Url = url;
                    client.OnPageStarted(this, url, null);
                    if (error != null)
                    {
                        Title = url;
                        PageText = "Webpage not available: " + error;
                        client.OnReceivedError(this, code, error, url);
                    }
                    else
                    {
                        var m = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        Title = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : url;
                        PageText = Strip(html);
                    }
                    Host.Touch();
                    client.OnPageFinished(this, url);
                });
                HttpWatch.Add(-1);
            });
        }

        static string Strip(string html)
        {
            var s = Regex.Replace(html, @"<(head|script|style)[^>]*>.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            s = Regex.Replace(s, "<[^>]+>", " ");
            return Regex.Replace(WebUtility.HtmlDecode(s), @"\s+", " ").Trim();
        }
    }
}
