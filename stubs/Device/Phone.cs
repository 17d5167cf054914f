// Stand-in for the phone that runs the app: starts it as the launcher does, performs the user's
// actions one line at a time and shows the screen as text.
using System.Globalization;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace SOLRANOR.Device
{
    public class Phone
    {
        int toastMark;

        /// <summary>Starts the app with its data in dataDir (kept between phones started on the same folder).</summary>
        public Phone(string dataDir)
        {
            Host.Start(typeof(SH101Settings).Assembly, dataDir);
            // Firebase makes the token on the app's first start in a data folder and hands it to the app.
            if (!Firebase.Iid.FirebaseInstanceId.HasToken) Token(Firebase.Iid.FirebaseInstanceId.Instance.Token);
            Host.Launch(new Intent(Host.Application, Host.LauncherActivity).SetAction(Intent.ActionMain));
            Settle();
        }

        public Activity Activity => Host.TopActivity;
        public PermissionRequest PermissionRequest => Host.PendingPermission;
        public bool AppClosed => Host.AppClosed;

        /// <summary>The back stack, bottom first: activity class names and system screens' actions.</summary>
        public IReadOnlyList<string> Stack => OnUi(() => Host.Stack.Select(x => x is SystemScreen s ? s.Intent.Action : x.GetType().Name).ToList());
        public IReadOnlyList<string> Crashes => Snapshot(Host.Crashes);
        public IReadOnlyList<string> Analytics => Snapshot(Host.Analytics);
        public IReadOnlyList<PostedNotification> Notifications => Snapshot(Host.Notifications);

        /// <summary>The dialogs showing over the current activity (on the UI thread).</summary>
        static List<Dialog> Dialogs => Host.Dialogs.Where(d => d.IsShowing && (d.Owner == Host.Top || !(d.Owner is Activity))).ToList();

        static List<T> Snapshot<T>(List<T> list) { lock (list) return list.ToList(); }

        static T OnUi<T>(Func<T> f)
        {
            T r = default;
            Host.Ui.Invoke(() => r = f());
            return r;
        }

        /// <summary>The visible view with this id name, or whose text or description is this text.</summary>
        public View FindView(string idOrText) => OnUi(() => Find(idOrText));

        public T FindView<T>(string idOrText) where T : View => FindView(idOrText) as T;

        /// <summary>Waits until the UI queue is empty, no HTTP request is in flight, and nothing changed and no thread worked for a while.</summary>
        public void WaitIdle(int maxMs = 20000)
        {
            var end = Environment.TickCount64 + maxMs;
            var quiet = TimeSpan.FromMilliseconds(700);
            var process = System.Diagnostics.Process.GetCurrentProcess();
            var cpu = process.TotalProcessorTime;
            var busy = System.Diagnostics.Stopwatch.GetTimestamp();
            while (Environment.TickCount64 < end)
            {
                Thread.Sleep(100);
                // The app's own threads (a database opened for the first time, say) count as work
                // while they keep a core more than 40% busy.
                process.Refresh();
                if ((process.TotalProcessorTime - cpu).TotalMilliseconds > 40) busy = System.Diagnostics.Stopwatch.GetTimestamp();
                cpu = process.TotalProcessorTime;
                if (Host.Ui.IsIdle && Host.HttpInFlight == 0 &&
                    System.Diagnostics.Stopwatch.GetElapsedTime(Host.LastChange) >= quiet &&
                    System.Diagnostics.Stopwatch.GetElapsedTime(busy) >= quiet) return;
            }
        }

        public bool WaitFor(Func<bool> cond, int maxMs = 20000)
        {
            var end = Environment.TickCount64 + maxMs;
            while (true)
            {
                try { if (cond()) return true; } catch (Exception) { }
                if (Environment.TickCount64 >= end) return false;
                Thread.Sleep(20);
            }
        }

        /// <summary>Lets the UI thread finish what is queued (bounded).</summary>
        void Settle()
        {
            var end = Environment.TickCount64 + 3000;
            while (Environment.TickCount64 < end &&
                   !(Host.Ui.IsIdle && System.Diagnostics.Stopwatch.GetElapsedTime(Host.LastChange) >= TimeSpan.FromMilliseconds(50)))
                Thread.Sleep(10);
        }

        public void Quit() => Host.Stop();

        /// <summary>Runs one action line and returns the screen after it.</summary>
        public string Do(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return Screen();
            var sp = line.IndexOf(' ');
            var verb = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            var arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            if (verb == "quit") { Quit(); return "quit"; }
            if (!Host.Started) throw new InvalidOperationException("the phone has quit");
            Settle();
            lock (Host.Toasts) toastMark = Host.Toasts.Count;
            switch (verb)
            {
                case "tap": Ui(() => Tap(Need(arg))); break;
                case "type": Ui(() => Type(arg)); break;
                case "seek": Ui(() => Seek(arg)); break;
                case "check": Ui(() => Check(Need(arg))); break;
                case "refresh": Ui(Refresh); break;
                case "back": Ui(Host.Back); break;
                case "home": Ui(Home); break;
                case "menu": Ui(() => Menu(arg)); break;
                case "dialog": Ui(() => PressDialog(arg)); break;
                case "location": Location(arg); break;
                case "grant": Ui(() => Host.AnswerPermission(true)); break;
                case "deny": Ui(() => Host.AnswerPermission(false)); break;
                case "link": Link(arg); break;
                case "token": Token(arg); break;
                case "push": Push(arg); break;
                case "notifications": return NotificationList();
                case "open": OpenNotification(arg); break;
                case "wait": WaitIdle(); break;
                case "screen": break;
                default: throw new InvalidOperationException("unknown action: " + verb);
            }
            Settle();
            return Screen();
        }

        static string Need(string arg) => arg.Length > 0 ? arg : throw new InvalidOperationException("missing argument");

        /// <summary>
        /// Runs an action on the UI thread. What it needs and does not find (a view, a dialog button)
        /// is looked for again for up to 5 s, as a user waits for it to show.
        /// </summary>
        static void Ui(Action a)
        {
            var end = Environment.TickCount64 + 5000;
            while (true)
            {
                Exception error = null;
                Host.Ui.Invoke(() =>
                {
                    try { a(); }
                    catch (PhoneException e) { error = e; }
                });
                if (error == null) return;
                if (Environment.TickCount64 >= end) throw new InvalidOperationException(error.Message);
                Thread.Sleep(100);
            }
        }

        sealed class PhoneException : Exception
        {
            public PhoneException(string m) : base(m) { }
        }

        static Activity Activity1() => Host.TopActivity ?? throw new PhoneException("no activity is showing");

        // ---- finding views ----

        static IEnumerable<View> Roots()
        {
            var dialogs = Dialogs;
            if (dialogs.Count > 0)
            {
                foreach (var d in Enumerable.Reverse(dialogs)) if (d.CustomView != null) yield return d.CustomView;
                yield break;
            }
            if (Host.TopActivity?.ContentView != null) yield return Host.TopActivity.ContentView;
        }

        static string IdName(View v) => v.Id == -1 ? null : Host.Res.IdName(v.Id);

        static bool Matches(View v, string key, StringComparison c) =>
            string.Equals(IdName(v), key, c) ||
            (v is TextView t && string.Equals(t.Text?.Trim(), key, c)) ||
            string.Equals(v.ContentDescription, key, c);

        static View Search(View v, string key, StringComparison c, Func<View, bool> take)
        {
            if (!v.IsShown) return null;
            if (v is ViewGroup g)
                foreach (var child in g.Children)
                {
                    var r = Search(child, key, c, take);
                    if (r != null) return r;
                }
            return Matches(v, key, c) && take(v) ? v : null;
        }

        static View Find(string key, Func<View, bool> take = null)
        {
            foreach (var c in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
                foreach (var root in Roots())
                {
                    var v = Search(root, key, c, take ?? (x => true));
                    if (v != null) return v;
                }
            return null;
        }

        /// <summary>The first view from v upwards that reacts to a tap.</summary>
        static View Clickable(View v)
        {
            for (var x = v; x != null; x = x.Parent as View)
                if (x.HasClick || x is CompoundButton || x.RowClick != null) return x;
            return null;
        }

        static View NeedView(string key, bool tap = false) => (tap ? Find(key, v => Clickable(v) != null) ?? Find(key) : Find(key)) ?? throw new PhoneException("no visible view \"" + key + "\"" +
            (Roots().Any() && Host.Dialogs.Any(d => d.IsShowing && d.Owner == Host.Top) ? " (a dialog is open)" : ""));

        // ---- actions ----

        static void Tap(string key)
        {
            var x = Clickable(NeedView(key, true)) ?? throw new PhoneException("\"" + key + "\" does not react to a tap");
            if (!x.Enabled) throw new PhoneException("\"" + key + "\" is disabled");
            if (x.HasClick || x is CompoundButton) x.PerformClick(); else x.RowClick();
        }

        static void Type(string arg)
        {
            var sp = arg.IndexOf(' ');
            var key = sp < 0 ? arg : arg.Substring(0, sp);
            if (!(NeedView(key) is EditText e)) throw new PhoneException("\"" + key + "\" is not a text field");
            e.Text = sp < 0 ? "" : arg.Substring(sp + 1);
        }

        static void Seek(string arg)
        {
            var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !int.TryParse(parts[1], out var pos)) throw new PhoneException("usage: seek <id> <position>");
            if (!(NeedView(parts[0]) is SeekBar s)) throw new PhoneException("\"" + parts[0] + "\" is not a seek bar");
            if (!s.Enabled) throw new PhoneException("\"" + parts[0] + "\" is disabled");
            s.Dragging = true;
            try { s.Progress = pos; }
            finally { s.Dragging = false; }
        }

        /// <summary>Flips the switch or check box with this id or text, or the one in the same row as this label.</summary>
        static void Check(string key)
        {
            var v = NeedView(key);
            var b = v as CompoundButton ?? (v.Parent as ViewGroup)?.Children.OfType<CompoundButton>().FirstOrDefault(x => x.IsShown);
            if (b == null) throw new PhoneException("\"" + key + "\" is not a switch or check box");
            if (!b.Enabled) throw new PhoneException("\"" + key + "\" is disabled");
            b.PerformClick();
        }

        static void Refresh()
        {
            var r = All(Roots()).OfType<Android.Support.V4.Widget.SwipeRefreshLayout>().FirstOrDefault(x => x.IsShown)
                ?? throw new PhoneException("nothing to pull to refresh");
            if (!r.Enabled) throw new PhoneException("pull to refresh is disabled");
            // As on a phone, a layout that shows its spinner takes no new pull.
            if (r.Refreshing) throw new PhoneException("already refreshing");
            r.Refreshing = true;
            r.Listener?.OnRefresh();
        }

        static IEnumerable<MenuItemImpl> MenuItems(Activity a)
        {
            var bars = All(new[] { a.ContentView }.Where(v => v != null)).OfType<Android.Support.V7.Widget.Toolbar>().Where(t => t.IsShown);
            return (a.MenuShown ? a.OptionsMenu.Items : new List<MenuItemImpl>()).Concat(bars.SelectMany(t => t.MenuItems.Items));
        }

        /// <summary>The toolbar's home (up) button, where the activity shows one.</summary>
        static void Home()
        {
            var a = Activity1();
            if (!(a is Android.Support.V7.App.AppCompatActivity c) || c.SupportActionBar == null || !c.SupportActionBar.HomeAsUp)
                throw new PhoneException("no home button is showing");
            a.OnOptionsItemSelected(new MenuItemImpl { ItemId = Android.Resource.Id.Home });
        }

        static void Menu(string key)
        {
            var a = Activity1();
            var item = MenuItems(a).FirstOrDefault(i => string.Equals(Host.Res.IdName(i.ItemId), key, StringComparison.OrdinalIgnoreCase)
                                                        || string.Equals(i.Title, key, StringComparison.OrdinalIgnoreCase))
                ?? throw new PhoneException("no menu item \"" + key + "\"");
            a.OnOptionsItemSelected(item);
        }

        static void PressDialog(string text)
        {
            foreach (var d in Enumerable.Reverse(Dialogs))
            {
                if (!(d is AlertDialog a)) continue;
                var i = a.Buttons.FindIndex(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) { a.Press(i); return; }
            }
            throw new PhoneException("no dialog button \"" + text + "\"");
        }

        static void Location(string arg)
        {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 1 && (p[0] == "off" || p[0] == "on")) { Host.LocationOn = p[0] == "on"; return; }
            if (p.Length != 2 || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
                throw new InvalidOperationException("usage: location <lat> <lng> | location off");
            Host.Latitude = lat; Host.Longitude = lng; Host.LocationOn = true;
        }

        /// <summary>Opens a link as a browser would: the activity whose filter takes its scheme and host, else the launcher.</summary>
        static void Link(string uri)
        {
            var u = Android.Net.Uri.Parse(Need(uri));
            // Where no filter matches, a real browser keeps the link itself; here the app's
            // launcher activity opens with it.
            var target = Host.Resolve(new Intent(Intent.ActionView, u)) ?? Host.LauncherActivity;
            Host.Launch(new Intent(Host.Application, target).SetAction(Intent.ActionView).SetData(u));
        }

        static void Token(string token)
        {
            Firebase.Iid.FirebaseInstanceId.SetToken(Need(token));
            Host.RunService<Firebase.Iid.FirebaseInstanceIdService>("com.google.firebase.INSTANCE_ID_EVENT", s => s.OnTokenRefresh());
        }

        /// <summary>push title | body | Parmalink | GUID: the FCM broadcast to the receivers, then the message to the service.</summary>
        static void Push(string arg)
        {
            var p = arg.Split('|').Select(s => s.Trim()).ToArray();
            string At(int i) => i < p.Length ? p[i] : "";
            var data = new Dictionary<string, string>();
            if (At(2) != "") data["Parmalink"] = At(2);
            if (At(3) != "") data["GUID"] = At(3);
            var id = "0:" + DateTime.UtcNow.Ticks + "%" + Guid.NewGuid().ToString("N").Substring(0, 16);
            var intent = new Intent("com.google.android.c2dm.intent.RECEIVE");
            foreach (var kv in data) intent.PutExtra(kv.Key, kv.Value);
            intent.PutExtra("gcm.notification.title", At(0)).PutExtra("gcm.notification.body", At(1)).PutExtra("google.message_id", id);
            Host.Broadcast(intent);
            var message = new Firebase.Messaging.RemoteMessage(new Firebase.Messaging.RemoteMessage.Notification(At(0), At(1)), data, id);
            // Here OnMessageReceived runs for every push. On a real phone, FCM hands a message
            // with a notification part to the service only while the app is in the foreground;
            // otherwise the system posts it in the tray itself.
            Host.RunService<Firebase.Messaging.FirebaseMessagingService>("com.google.firebase.MESSAGING_EVENT", s => s.OnMessageReceived(message));
        }

        string NotificationList()
        {
            var n = Notifications;
            if (n.Count == 0) return "no notifications";
            return string.Join("\n", n.Select((x, i) => (i + 1) + ". " + x));
        }

        void OpenNotification(string arg)
        {
            var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var n = Notifications;
            if (p.Length != 2 || p[0] != "notification" || !int.TryParse(p[1], out var i) || i < 1 || i > n.Count)
                throw new InvalidOperationException("usage: open notification <1.." + n.Count + ">");
            Host.OpenNotification(n[i - 1]);
        }

        // ---- the screen ----

        static IEnumerable<View> All(IEnumerable<View> roots)
        {
            foreach (var r in roots)
            {
                yield return r;
                if (r is ViewGroup g)
                    foreach (var c in All(g.Children.ToList())) yield return c;
            }
        }

        static string Cut(string s, int n) => s == null ? "" : s.Length <= n ? s : s.Substring(0, n) + "...";

        static void Describe(View v, StringBuilder sb)
        {
            if (!v.IsShown) return;
            if (v is ViewGroup g)
            {
                if (v is Android.Support.V4.Widget.SwipeRefreshLayout r && r.Refreshing) sb.AppendLine((IdName(v) ?? "-") + " SwipeRefreshLayout Refreshing");
                else if (v.HasClick || v.RowClick != null || v.ContentDescription != null)
                    sb.AppendLine((IdName(v) ?? "-") + " " + v.GetType().Name + (v.ContentDescription != null ? " \"" + v.ContentDescription + "\"" : "") + (v.RowClick != null ? " (group)" : ""));
                foreach (var c in g.Children.ToList()) Describe(c, sb);
                return;
            }
            if (v.GetType() == typeof(View) && IdName(v) == null) return;
            var line = (IdName(v) ?? "-") + " " + v.GetType().Name;
            switch (v)
            {
                case Android.Webkit.WebView w:
                    line += " " + w.Url + " \"" + w.Title + "\" " + Cut(w.PageText, 400);
                    break;
                case TextView t:
                    line += t.Text != "" ? " \"" + Cut(t.Text, 200) + "\"" : t.Hint != null ? " hint \"" + t.Hint + "\"" : "";
                    if (t is CompoundButton b) line += b.Checked ? " [x]" : " [ ]";
                    break;
                case SeekBar s:
                    line += " " + s.Progress + "/" + s.Max;
                    if (s is Infteh.ComboSeekBar cs && cs.Labels.Count > 0)
                        line += " [" + string.Join(",", cs.Labels) + "]" + (s.Progress < cs.Labels.Count ? " = " + cs.Labels[s.Progress] : "");
                    break;
                case ImageView i:
                    if (i.Bitmap != null) line += " bitmap " + i.Bitmap.Data.Length + " bytes";
                    else if (i.ImageResource != 0 && Host.Res.KindOf(i.ImageResource) == "Drawable") line += " @drawable/" + Host.Res.Name(i.ImageResource, "Drawable");
                    break;
                case ProgressBar p:
                    if (!p.Indeterminate) line += " " + p.Progress + "/" + p.Max;
                    break;
            }
            if (!(v is TextView) && v.ContentDescription != null) line += " \"" + v.ContentDescription + "\"";
            if (!v.Enabled) line += " (disabled)";
            sb.AppendLine(line);
        }

        /// <summary>The screen as text: what is on top, its visible views, dialogs, toasts and crashes.</summary>
        public string Screen()
        {
            if (!Host.Started) return "quit";
            var sb = new StringBuilder();
            Host.Ui.Invoke(() =>
            {
                var top = Host.Top;
                if (top is SystemScreen s) sb.AppendLine(s.ToString());
                else if (top is Activity a)
                {
                    if (Host.PendingPermission is PermissionRequest p)
                        sb.AppendLine("permission request: " + string.Join(", ", p.Permissions) + " (grant | deny)");
                    sb.AppendLine("== " + a.GetType().Name + " ==");
                    var items = MenuItems(a).Select(i => i.Title ?? Host.Res.IdName(i.ItemId)).ToList();
                    if (items.Count > 0) sb.AppendLine("menu: " + string.Join(", ", items));
                    if (a.ContentView != null) Describe(a.ContentView, sb);
                    foreach (var d in Dialogs)
                    {
                        if (d is ProgressDialog pd) { sb.AppendLine("[progress] " + pd.Message); continue; }
                        var ad = d as AlertDialog;
                        sb.AppendLine("[dialog] " + string.Join(": ", new[] { d.Title, ad?.Message }.Where(x => !string.IsNullOrEmpty(x))) +
                                      (ad == null ? "" : string.Concat(ad.Buttons.Select(b => " [" + b.Text + "]"))));
                        if (d.CustomView != null) Describe(d.CustomView, sb);
                    }
                }
                else sb.AppendLine("app closed");
            });
            lock (Host.Toasts) foreach (var t in Host.Toasts.Skip(toastMark)) sb.AppendLine("[toast] " + t);
            foreach (var c in Crashes) sb.AppendLine("crash: " + string.Join(" | ", c.Split('\n').Take(3).Select(x => x.Trim())));
            return sb.ToString().TrimEnd();
        }
    }
}
