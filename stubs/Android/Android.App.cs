// Stand-in for Android.App: activities and their lifecycle, the application, services, dialogs,
// notifications and pending intents, and the manifest attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.StandIn;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool NoHistory { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPathPrefix { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    public class Activity : Context
    {
        internal enum LifeState { None, Created, Started, Resumed, Paused, Stopped, Destroyed }
        internal LifeState State;
        internal bool MenuCreated, MenuShown;
        internal readonly MenuImpl OptionsMenu = new MenuImpl();
        internal View ContentView;

        public Intent Intent { get; set; }
        public bool IsFinishing { get; internal set; }

        internal void DoCreate() { State = LifeState.Created; OnCreate(null); }
        /// <summary>
        /// Unlike Android, which also calls OnStart, OnStop and OnDestroy, this stub's start, stop
        /// and destroy steps only record the state, so only create, resume and pause reach the
        /// activity's overrides.
        /// </summary>
        internal void DoStart() { State = LifeState.Started; }
        internal void DoResume() { State = LifeState.Resumed; OnResume(); }
        internal void DoPause() { OnPause(); State = LifeState.Paused; }
        internal void DoStop() { State = LifeState.Stopped; }
        internal void DoDestroy() { State = LifeState.Destroyed; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }

        public virtual void OnBackPressed() => Finish();
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults) { }

        public void SetContentView(int layoutResID) { ContentView = LayoutInflater.Inflate(layoutResID, null); }
        public View FindViewById(int id) => ContentView?.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        readonly Looper looper = Host.Ui;

        public void RunOnUiThread(Action action)
        {
            if (looper.IsCurrent) action(); else looper.Post(action);
        }

        public void Finish()
        {
            IsFinishing = true;
            Host.PostSettle();
        }

        public void FinishAffinity()
        {
            foreach (var a in Host.Stack.OfType<Activity>()) a.IsFinishing = true;
            Host.PostSettle();
        }

        /// <summary>
        /// Empty in this stub, so no transition is set, unlike Android, which uses the given
        /// animations for the next activity change.
        /// </summary>
        public void OverridePendingTransition(int enterAnim, int exitAnim) { }

        public MenuInflater MenuInflater => new MenuInflater(this);
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public IWindowManager WindowManager => new WindowManagerImpl();

        public void RequestPermissions(string[] permissions, int requestCode) => Host.RequestPermissions(this, permissions, requestCode);
        public bool ShouldShowRequestPermissionRationale(string permission) =>
            Host.DeniedOnce.Contains(permission) && !Host.Granted.Contains(permission);
    }

    public class Application : Context
    {
        public static Context Context => Host.Application;
    }

    public abstract class Service : Context
    {
    }

    // Present as a type (an app file imports its static members); the app uses the support ActionBar.
    public abstract class ActionBar : Java.Lang.Object
    {
    }

    public class Dialog : Java.Lang.Object
    {
        internal readonly Context Owner;
        internal string Title;
        internal bool Cancelable = true;
        internal View CustomView;

        public Dialog(Context context) { Owner = context; }

        public bool IsShowing { get; private set; }

        public virtual void Show()
        {
            IsShowing = true;
            if (!Host.Dialogs.Contains(this)) Host.Dialogs.Add(this);
            Host.Touch();
        }

        public void Hide() { IsShowing = false; Host.Touch(); }

        public void Dismiss()
        {
            IsShowing = false;
            Host.Dialogs.Remove(this);
            Host.Touch();
        }

        public void SetCancelable(bool flag) { Cancelable = flag; }
        /// <summary>
        /// The argument is ignored in this stub, unlike Android, which records whether a touch
        /// outside the dialog cancels it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel) { }
    }

    public class AlertDialog : Dialog
    {
        internal string Message;
        internal readonly List<(string Text, EventHandler<DialogClickEventArgs> Handler, int Which)> Buttons =
            new List<(string, EventHandler<DialogClickEventArgs>, int)>();

        protected AlertDialog(Context context) : base(context) { }

        public virtual void SetMessage(string message) { Message = message; Host.Touch(); }
        public void SetView(View view) { CustomView = view; }

        /// <summary>The user presses a button: its handler runs, then the dialog goes.</summary>
        internal void Press(int index)
        {
            var b = Buttons[index];
            b.Handler?.Invoke(this, new DialogClickEventArgs());
            Dismiss();
        }

        public class Builder
        {
            readonly AlertDialog d;

            public Builder(Context context) { d = new AlertDialog(context); }

            public Builder SetTitle(string title) { d.Title = title; return this; }
            public Builder SetMessage(string message) { d.Message = message; return this; }
            public Builder SetCancelable(bool cancelable) { d.Cancelable = cancelable; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(text, handler, -1);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(text, handler, -2);

            Builder Button(string text, EventHandler<DialogClickEventArgs> handler, int which)
            {
                d.Buttons.RemoveAll(b => b.Which == which);
                d.Buttons.Add((text, handler, which));
                return this;
            }

            /// <summary>
            /// Create returns the one dialog this builder made, so two calls give the same object,
            /// unlike Android's Builder, which makes a new dialog on each call.
            /// </summary>
            public AlertDialog Create() => d;

            public AlertDialog Show()
            {
                d.Show();
                return d;
            }
        }
    }

    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) : base(context) { }
        public bool Indeterminate { get; set; }
    }

    public class Notification : Java.Lang.Object
    {
        internal string ChannelId, Title, Text;
        internal bool AutoCancel;
        internal PendingIntent ContentIntent;
    }

    public enum NotificationImportance
    {
        Default = 3
    }

    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// Only the id is kept in this stub; the name and importance that Android stores on the
        /// channel are ignored.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; }

        public string Id { get; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal NotificationManager() { }

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            // The system keeps an app's channels, so they outlast the app's process.
            if (Host.Channels.Add(channel.Id)) System.IO.File.AppendAllLines(Host.ChannelsFile, new[] { channel.Id });
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x8000000
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        int requestCode;
        Intent intent;

        PendingIntent() { }

        /// <summary>
        /// As on Android: the same request code and an intent equal in component, action and data
        /// give the same PendingIntent; UpdateCurrent replaces its extras with the new ones.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            lock (Host.PendingIntents)
            {
                var p = Host.PendingIntents.FirstOrDefault(x => x.requestCode == requestCode && x.intent.FilterEquals(intent));
                if (p == null)
                {
                    p = new PendingIntent { requestCode = requestCode, intent = new Intent(intent) };
                    Host.PendingIntents.Add(p);
                }
                else if ((flags & PendingIntentFlags.UpdateCurrent) != 0) p.intent.ReplaceExtras(intent);
                return p;
            }
        }

        public void Send() => Host.Launch(new Intent(intent));
    }
}
