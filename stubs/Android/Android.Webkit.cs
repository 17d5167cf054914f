// Stand-in for Android.Webkit: a WebView that fetches its page over HTTP and shows its title and text.
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.StandIn;
using Android.Views;

namespace Android.Webkit
{
    public class WebSettings : Java.Lang.Object
    {
        internal WebSettings() { }
        /// <summary>
        /// Only stored in this stub: the page is fetched as text and no script runs whatever this
        /// is set to, unlike Android's WebView, which renders the page and runs scripts when
        /// enabled.
        /// </summary>
        public bool JavaScriptEnabled { get; set; }
    }

    public class WebView : View
    {
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        int generation;

        public WebView(Context context) : base(context) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public string Title { get; private set; }
        internal string PageText = "";

        /// <summary>Fetches the page in the background, then shows it on the UI thread.</summary>
        public void LoadUrl(string url)
        {
            int gen = ++generation;
            var ui = Host.Ui;
            // In flight from here, before the pool thread that fetches it has started.
            HttpWatch.Add(1);
            Task.Run(async () =>
            {
                string html = null, error = null;
                try
                {
                    using var resp = await http.GetAsync(url);
                    html = await resp.Content.ReadAsStringAsync();
                }
                catch (Exception e) { error = e.Message; }
                ui.Post(() =>
                {
                    if (gen != generation) return;
                    Url = url;
                    if (error != null)
                    {
                        Title = url;
                        PageText = "Webpage not available: " + error;
                    }
                    else
                    {
                        var m = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        Title = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : url;
                        PageText = Strip(html);
                    }
                    Host.Touch();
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
