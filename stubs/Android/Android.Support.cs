// Stand-in for the Android support libraries the app uses: AppCompatActivity with its support
// action bar, Toolbar, SwitchCompat, SwipeRefreshLayout, NotificationCompat and WakefulBroadcastReceiver.
using System;
using Android.App;
using Android.Content;
using Android.StandIn;
using Android.Views;

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Activity
    {
        public ActionBar SupportActionBar { get; private set; }

        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
            SupportActionBar = toolbar == null ? null : new ActionBar();
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        internal bool HomeAsUp;

        internal ActionBar() { }

        /// <summary>
        /// These three setters do nothing in this stub, unlike the support library's ActionBar,
        /// which changes the bar; of its setters only SetDisplayHomeAsUpEnabled keeps its value.
        /// </summary>
        public void SetHomeButtonEnabled(bool enabled) { }
        public void SetDisplayShowTitleEnabled(bool showTitle) { }
        public void SetHomeAsUpIndicator(int resId) { }
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) { HomeAsUp = showHomeAsUp; }
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
        internal readonly MenuImpl MenuItems = new MenuImpl();

        public Toolbar(Context context) : base(context) { }

        public void InflateMenu(int resId) => new MenuInflater(Context).Inflate(resId, MenuItems);
    }

    public class SwitchCompat : Android.Widget.CompoundButton
    {
        public SwitchCompat(Context context) : base(context) { }
    }
}

namespace Android.Support.V4.Widget
{
    public class SwipeRefreshLayout : ViewGroup
    {
        bool refreshing;
        internal IOnRefreshListener Listener;

        public SwipeRefreshLayout(Context context) : base(context) { }

        public bool Refreshing
        {
            get => refreshing;
            set { refreshing = value; Host.Touch(); }
        }

        public void SetOnRefreshListener(IOnRefreshListener listener) { Listener = listener; }
        public void SetColorScheme(params int[] colors) { }

        public interface IOnRefreshListener
        {
            void OnRefresh();
        }
    }
}

namespace Android.Support.V4.App
{
    public static class NotificationCompat
    {
        public class Builder
        {
            readonly Notification n = new Notification();

            public Builder(Context context, string channelId) { n.ChannelId = channelId; }

            /// <summary>
            /// The icon is ignored in this stub, whereas the support library's builder stores it on
            /// the notification.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentTitle(string title) { n.Title = title; return this; }
            public Builder SetContentText(string text) { n.Text = text; return this; }
            public Builder SetAutoCancel(bool autoCancel) { n.AutoCancel = autoCancel; return this; }
            public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
            public Notification Build() => n;
        }
    }

    public class NotificationManagerCompat : Java.Lang.Object
    {
        NotificationManagerCompat() { }

        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();

        public void Notify(int id, Notification notification) => Host.Notify(id, notification);
    }
}

namespace Android.Support.V4.Content
{
    public abstract class WakefulBroadcastReceiver : BroadcastReceiver
    {
    }
}
