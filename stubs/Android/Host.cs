// Stand-in for the Android system around the app: the main thread, the activity stack, the
// resources, the phone's state (permissions, location, token, notifications) and what it shows.
// Host-only API, used by the stand-in phone; the app never imports this namespace.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using Activity = Android.App.Activity;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Views;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SOLRANOR.Device")]

namespace Android.StandIn
{
    /// <summary>The main (UI) thread: one thread, a message queue and a SynchronizationContext on it.</summary>
    public sealed class Looper : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        int busy;

        public Looper()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;
        public bool IsIdle => queue.Count == 0 && Volatile.Read(ref busy) == 0;

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var a in queue.GetConsumingEnumerable())
            {
                Interlocked.Increment(ref busy);
                // An exception here is recorded by Crash, which empties the back stack, yet this
                // thread goes on taking actions; on Android an uncaught exception on the main
                // thread ends the app's process.
                try { a(); }
                catch (Exception e) { Host.Crash(e); }
                finally { Interlocked.Decrement(ref busy); Host.Touch(); }
            }
        }

        public void Post(Action a)
        {
            try { queue.Add(a); Host.Touch(); }
            catch (InvalidOperationException) { }
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs an action on this thread and waits for it; an exception in it is a crash.</summary>
        public void Invoke(Action a)
        {
            if (IsCurrent) { a(); return; }
            using var done = new ManualResetEventSlim();
            Post(() => { try { a(); } finally { done.Set(); } });
            while (!done.Wait(50)) if (queue.IsAddingCompleted) return;
        }

        public void Stop() => queue.CompleteAdding();
    }

    /// <summary>A screen of the system shown over the app (share chooser, settings).</summary>
    public class SystemScreen
    {
        public Intent Intent { get; internal set; }
        public override string ToString()
        {
            var inner = Intent.Extras?.GetObject(Intent.ExtraIntent) as Intent;
            var s = "system screen: " + Intent.Action;
            if (Intent.GetStringExtra(Intent.ExtraTitle) != null) s += "\ntitle: " + Intent.GetStringExtra(Intent.ExtraTitle);
            if (inner != null)
            {
                s += "\nintent: " + inner.Action + (inner.Type != null ? " " + inner.Type : "");
                foreach (var k in inner.Extras?.KeySet() ?? new List<string>()) s += "\n" + k + ": " + inner.Extras.GetObject(k);
            }
            return s;
        }
    }

    public class PermissionRequest
    {
        public Activity Activity { get; internal set; }
        public string[] Permissions { get; internal set; }
        public int RequestCode { get; internal set; }
    }

    public class PostedNotification
    {
        public int Id { get; internal set; }
        public Notification Notification { get; internal set; }
        public override string ToString() => Notification.Title + " | " + Notification.Text;
    }

    public static class Host
    {
        public static Looper Ui { get; private set; }
        public static Assembly AppAssembly { get; private set; }
        public static string AppDir { get; private set; }
        public static string DataDir { get; private set; }
        public static Application Application { get; private set; }
        public static Resources Res { get; private set; }
        public static string PackageName { get; private set; }
        public static string VersionName { get; private set; }
        public static int VersionCode { get; private set; }

        /// <summary>The task's back stack, bottom first: activities and system screens.</summary>
        public static readonly List<object> Stack = new List<object>();
        public static readonly List<Dialog> Dialogs = new List<Dialog>();
        public static readonly List<string> Toasts = new List<string>();
        public static readonly List<string> Crashes = new List<string>();
        public static readonly List<string> Analytics = new List<string>();
        public static readonly List<PostedNotification> Notifications = new List<PostedNotification>();
        internal static readonly HashSet<string> Channels = new HashSet<string>();
        internal static readonly List<PendingIntent> PendingIntents = new List<PendingIntent>();
        public static PermissionRequest PendingPermission { get; private set; }
        public static readonly HashSet<string> Granted = new HashSet<string>();
        internal static readonly HashSet<string> DeniedOnce = new HashSet<string>();
        public static bool LocationOn { get; set; } = true;
        public static double Latitude { get; set; }
        public static double Longitude { get; set; }
        public static bool Started { get; private set; }

        static readonly List<Intent> launches = new List<Intent>();
        static bool settlePosted;
        static long lastChange = Stopwatch.GetTimestamp();
        internal static int httpInFlight;
        static readonly object sync = new object();

        /// <summary>Ticks of the last thing that happened on the UI thread or over HTTP.</summary>
        public static long LastChange => Interlocked.Read(ref lastChange);
        public static int HttpInFlight => Volatile.Read(ref httpInFlight);
        internal static void Touch() => Interlocked.Exchange(ref lastChange, Stopwatch.GetTimestamp());

        public static void Start(Assembly app, string dataDir)
        {
            if (Started) Stop();
            HttpWatch.Init();
            AppAssembly = app;
            AppDir = Path.GetDirectoryName(app.Location);
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(Path.Combine(DataDir, "Documents"));
            Directory.CreateDirectory(Path.Combine(DataDir, "files"));
            Environment.SetEnvironmentVariable("HOME", DataDir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Stack.Clear(); Dialogs.Clear(); Toasts.Clear(); Crashes.Clear(); Analytics.Clear();
            Notifications.Clear(); Channels.Clear(); PendingIntents.Clear(); Granted.Clear(); DeniedOnce.Clear();
            launches.Clear(); settlePosted = false; PendingPermission = null; LocationOn = true;
            Latitude = 0; Longitude = 0;
            Android.Content.SharedPreferences.Reset();
            Firebase.Iid.FirebaseInstanceId.Reset();
            Directory.CreateDirectory(SystemDir);
            if (File.Exists(PermissionsFile))
                foreach (var l in File.ReadAllLines(PermissionsFile))
                    (l.StartsWith("granted ") ? Granted : DeniedOnce).Add(l.Substring(l.IndexOf(' ') + 1));
            if (File.Exists(ChannelsFile)) Channels.UnionWith(File.ReadAllLines(ChannelsFile));
            Res = new Resources(app);
            var manifest = System.Xml.Linq.XDocument.Load(Path.Combine(AppDir, "Properties", "AndroidManifest.xml")).Root;
            System.Xml.Linq.XNamespace a = Resources.AndroidNs;
            PackageName = (string)manifest.Attribute("package");
            VersionName = (string)manifest.Attribute(a + "versionName");
            VersionCode = int.TryParse((string)manifest.Attribute(a + "versionCode"), out var vc) ? vc : 1;
            Ui = new Looper();
            Ui.Invoke(() => Application = new Application());
            Started = true;
        }

        /// <summary>Closes the app: destroys its activities and stops the UI thread.</summary>
        public static void Stop()
        {
            if (!Started) return;
            Ui.Invoke(() =>
            {
                foreach (var a in Stack.OfType<Activity>().Reverse().ToList())
                {
                    try { Teardown(a); } catch (Exception e) { Crash(e); }
                }
                Stack.Clear();
                Dialogs.Clear();
            });
            Ui.Stop();
            Started = false;
        }

        public static void Crash(Exception e)
        {
            lock (Crashes) Crashes.Add(e.ToString());
            void Close() { Stack.Clear(); Dialogs.Clear(); PendingPermission = null; }
            if (Ui != null && Ui.IsCurrent) Close();
            else Ui?.Post(Close);
        }

        public static void AddToast(string text)
        {
            lock (Toasts) Toasts.Add(text);
            Touch();
        }

        // ---- activities ----

        public static object Top => Stack.Count > 0 ? Stack[Stack.Count - 1] : null;
        public static Activity TopActivity => Top as Activity;

        /// <summary>The phone's own records for the app (permissions, token), outside the app's folders.</summary>
        internal static string SystemDir => Path.Combine(DataDir, "system");
        static string PermissionsFile => Path.Combine(SystemDir, "permissions");
        internal static string ChannelsFile => Path.Combine(SystemDir, "channels");
        public static bool AppClosed => Stack.Count == 0;

        public static IEnumerable<Type> AppTypes<T>() => AppAssembly.GetTypes().Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract);

        public static Type LauncherActivity =>
            AppTypes<Activity>().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

        internal static void RequestStart(Context from, Intent intent)
        {
            if (!(from is Activity) && (intent.Flags & ActivityFlags.NewTask) == 0)
                throw new Android.Util.AndroidRuntimeException("Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag.");
            lock (sync) launches.Add(new Intent(intent));
            PostSettle();
        }

        internal static void PostSettle()
        {
            lock (sync)
            {
                if (settlePosted) return;
                settlePosted = true;
            }
            Ui.Post(Settle);
        }

        /// <summary>Applies the pending starts and finishes in the order Android does.</summary>
        static void Settle()
        {
            List<Intent> starts;
            lock (sync) { settlePosted = false; starts = launches.ToList(); launches.Clear(); }
            var resumed = Stack.OfType<Activity>().FirstOrDefault(a => a.State == Activity.LifeState.Resumed);
            if (resumed != null && (resumed.IsFinishing || starts.Count > 0)) resumed.DoPause();
            foreach (var intent in starts)
            {
                var below = TopActivity;
                if (below != null && below.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true) below.IsFinishing = true;
                // An implicit intent is matched only against this app's activities, by action,
                // data scheme and host, with categories and MIME types unchecked; one that matches
                // none becomes a system screen here, whereas Android also looks in other apps and
                // throws ActivityNotFoundException when nothing handles it.
                intent.Component ??= Resolve(intent);
                if (intent.Component == null)
                {
                    Stack.Add(new SystemScreen { Intent = intent });
                    continue;
                }
                var act = (Activity)Activator.CreateInstance(intent.Component);
                act.Intent = intent;
                Stack.Add(act);
                act.DoCreate();
                if (!act.IsFinishing) act.DoStart();
            }
            foreach (var a in Stack.OfType<Activity>().Where(a => a.IsFinishing).ToList()) Teardown(a);
            var top = Top;
            // Every activity below the top is stopped, even under a system screen such as a share
            // chooser; on Android a dialog-like screen on top leaves the activity beneath paused
            // but not stopped.
            foreach (var a in Stack.OfType<Activity>().Where(a => a != top && (a.State == Activity.LifeState.Started || a.State == Activity.LifeState.Paused)).ToList())
            {
                if (a.State == Activity.LifeState.Resumed) a.DoPause();
                a.DoStop();
            }
            if (top is Activity t && PendingPermission == null) ResumeTop(t);
        }

        /// <summary>The app's activity whose intent filter takes an implicit intent (action, scheme, host), or null.</summary>
        public static Type Resolve(Intent i) => AppTypes<Activity>().FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f =>
            f.Actions.Contains(i.Action) &&
            (f.DataScheme == null ? i.Data == null : string.Equals(f.DataScheme, i.Data?.Scheme, StringComparison.OrdinalIgnoreCase)) &&
            (f.DataHost == null || string.Equals(f.DataHost, i.Data?.Host, StringComparison.OrdinalIgnoreCase))));

        static void ResumeTop(Activity t)
        {
            if (t.State == Activity.LifeState.Resumed || t.IsFinishing) return;
            if (t.State == Activity.LifeState.Stopped || t.State == Activity.LifeState.Created) t.DoStart();
            t.DoResume();
            if (!t.MenuCreated && t.State == Activity.LifeState.Resumed && !t.IsFinishing)
            {
                t.MenuCreated = true;
                t.MenuShown = t.OnCreateOptionsMenu(t.OptionsMenu);
            }
        }

        static void Teardown(Activity a)
        {
            if (a.State == Activity.LifeState.Resumed) a.DoPause();
            if (a.State == Activity.LifeState.Started || a.State == Activity.LifeState.Paused) a.DoStop();
            if (a.State != Activity.LifeState.Destroyed) a.DoDestroy();
            Stack.Remove(a);
            Dialogs.RemoveAll(d => d.Owner == a);
            if (PendingPermission?.Activity == a) PendingPermission = null;
        }

        /// <summary>The launcher, a link or a notification starts an activity (as a new task).</summary>
        public static void Launch(Intent intent)
        {
            intent.AddFlags(ActivityFlags.NewTask);
            Ui.Invoke(() => RequestStart(Application, intent));
        }

        /// <summary>The phone's back key.</summary>
        public static void Back()
        {
            if (PendingPermission != null) { AnswerPermission(false); return; }
            if (Top is SystemScreen s) { Stack.Remove(s); PostSettle(); return; }
            var d = Dialogs.LastOrDefault(x => x.IsShowing && x.Owner == Top);
            if (d != null) { if (d.Cancelable) d.Dismiss(); return; }
            TopActivity?.OnBackPressed();
        }

        internal static void RequestPermissions(Activity a, string[] perms, int code)
        {
            PendingPermission = new PermissionRequest { Activity = a, Permissions = perms, RequestCode = code };
            if (a.State == Activity.LifeState.Resumed) Ui.Post(() => { if (a.State == Activity.LifeState.Resumed) a.DoPause(); });
        }

        /// <summary>The phone's user answers the open permission request.</summary>
        public static void AnswerPermission(bool grant)
        {
            var p = PendingPermission;
            if (p == null) throw new InvalidOperationException("no permission request is open");
            PendingPermission = null;
            foreach (var s in p.Permissions)
            {
                if (grant) Granted.Add(s); else DeniedOnce.Add(s);
            }
            File.WriteAllLines(PermissionsFile, Granted.Select(x => "granted " + x).Concat(DeniedOnce.Select(x => "denied " + x)));
            var results = p.Permissions.Select(s => Granted.Contains(s) ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied).ToArray();
            p.Activity.OnRequestPermissionsResult(p.RequestCode, p.Permissions, results);
            PostSettle();
        }

        // ---- notifications, services, receivers ----

        internal static void Notify(int id, Notification n)
        {
            // As on Android 8+, a notification without a created channel is not posted.
            if (n.ChannelId == null || !Channels.Contains(n.ChannelId)) return;
            lock (Notifications)
            {
                Notifications.RemoveAll(x => x.Id == id);
                Notifications.Add(new PostedNotification { Id = id, Notification = n });
            }
            Touch();
        }

        /// <summary>The user taps a notification: its PendingIntent is sent; auto-cancel removes it.</summary>
        public static void OpenNotification(PostedNotification p)
        {
            if (p.Notification.AutoCancel) lock (Notifications) Notifications.Remove(p);
            p.Notification.ContentIntent?.Send();
        }

        static IEnumerable<Type> Registered<T>(string action) => AppTypes<T>().Where(t =>
            t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(action)));

        /// <summary>Delivers a broadcast to the receivers registered for its action (on the UI thread).</summary>
        public static void Broadcast(Intent intent)
        {
            foreach (var t in Registered<BroadcastReceiver>(intent.Action).ToList())
                Ui.Invoke(() => ((BroadcastReceiver)Activator.CreateInstance(t)).OnReceive(Application, intent));
        }

        /// <summary>Creates the services registered for an action and runs a call on each, on a worker thread.</summary>
        public static void RunService<T>(string action, Action<T> call) where T : Service
        {
            foreach (var t in Registered<T>(action).Where(t => t.GetCustomAttribute<ServiceAttribute>() != null).ToList())
            {
                var th = new Thread(() =>
                {
                    // A new service instance is made on each call, unlike Android, which keeps one
                    // instance of a started service while it runs.
                    try { call((T)Activator.CreateInstance(t)); }
                    catch (Exception e) { Crash(e); }
                    Touch();
                }) { IsBackground = true };
                th.Start();
                th.Join();
            }
        }
    }

    /// <summary>Counts HTTP requests in flight, as the HTTP handler reports them.</summary>
    static class HttpWatch
    {
        static bool on;

        public static void Init()
        {
            if (on) return;
            on = true;
            DiagnosticListener.AllListeners.Subscribe(new Obs<DiagnosticListener>(l =>
            {
                if (l.Name == "HttpHandlerDiagnosticListener") l.Subscribe(new Obs<KeyValuePair<string, object>>(Event), (n, a, b) => true);
            }));
        }

        static void Event(KeyValuePair<string, object> e)
        {
            if (e.Key == "System.Net.Http.HttpRequestOut.Start") Add(1);
            else if (e.Key == "System.Net.Http.HttpRequestOut.Stop") Add(-1);
        }

        /// <summary>Counts a request in flight (n = 1) or ended (n = -1).</summary>
        internal static void Add(int n)
        {
            Interlocked.Add(ref Host.httpInFlight, n);
            Host.Touch();
        }

        sealed class Obs<T> : IObserver<T>
        {
            readonly Action<T> next;
            public Obs(Action<T> next) { this.next = next; }
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            public void OnNext(T value) => next(value);
        }
    }
}
