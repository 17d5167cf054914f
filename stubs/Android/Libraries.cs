// Stand-in for the Android-only libraries the app uses: Firebase (instance id, messaging,
// analytics), Google Play services availability, Plugin.Geolocator, Xamarin.Essentials
// Preferences and the Infteh ComboSeekBar widget.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Android.Content;
using Android.StandIn;

namespace Firebase.Iid
{
    public class FirebaseInstanceId : Java.Lang.Object
    {
        static FirebaseInstanceId instance;

        FirebaseInstanceId() { }

        public static FirebaseInstanceId Instance => instance ??= new FirebaseInstanceId();

        internal static void Reset() { instance = null; }

        static string TokenFile => Path.Combine(Host.SystemDir, "firebase_token");

        /// <summary>The phone's registration token: generated once per data folder, kept there.</summary>
        public string Token
        {
            get
            {
                // Unlike Firebase, which gets the token from its servers and gives null until it
                // has one, this stub makes a random token on first read and keeps it in a file
                // under Host.SystemDir.
                if (!File.Exists(TokenFile))
                {
                    string Part(int n) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(n)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
                    File.WriteAllText(TokenFile, Part(16).Substring(0, 22) + ":APA91b" + Part(101).Substring(0, 134));
                }
                return File.ReadAllText(TokenFile);
            }
        }

        internal static bool HasToken => File.Exists(TokenFile);
        internal static void SetToken(string token) => File.WriteAllText(TokenFile, token);
    }

    public abstract class FirebaseInstanceIdService : Android.App.Service
    {
        public virtual void OnTokenRefresh() { }
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object
    {
        readonly Notification notification;

        internal RemoteMessage(Notification notification, IDictionary<string, string> data, string messageId)
        {
            this.notification = notification; Data = data; MessageId = messageId;
        }

        public IDictionary<string, string> Data { get; }
        public string MessageId { get; }
        public Notification GetNotification() => notification;

        public class Notification : Java.Lang.Object
        {
            internal Notification(string title, string body) { Title = title; Body = body; }
            public string Title { get; }
            public string Body { get; }
        }
    }

    public abstract class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnMessageReceived(RemoteMessage message) { }
    }
}

namespace Firebase.Analytics
{
    public sealed class FirebaseAnalytics : Java.Lang.Object
    {
        FirebaseAnalytics() { }

        /// <summary>
        /// A new object on each call, where Firebase hands back one shared instance.
        /// </summary>
        public static FirebaseAnalytics GetInstance(Context context) => new FirebaseAnalytics();

        static void Record(string s) { lock (Host.Analytics) Host.Analytics.Add(s); }

        public void LogEvent(string name, Android.OS.Bundle parameters)
        {
            var s = name;
            // Events only go into Host.Analytics as text: the name, then key=value for each
            // parameter read with GetString. Nothing is sent.
            if (parameters != null) foreach (var k in parameters.KeySet()) s += " " + k + "=" + parameters.GetString(k);
            Record(s);
        }

        public void SetAnalyticsCollectionEnabled(bool enabled) => Record("collection_enabled=" + enabled);
        public void SetMinimumSessionDuration(long milliseconds) => Record("minimum_session_duration=" + milliseconds);
        public void SetSessionTimeoutDuration(long milliseconds) => Record("session_timeout_duration=" + milliseconds);
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        GoogleApiAvailability() { }

        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        // The stand-in phone has Google Play services.
        public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
        /// <summary>
        /// Any code but Success counts as resolvable here, where Google Play services says so only
        /// for some codes.
        /// </summary>
        public bool IsUserResolvableError(int errorCode) => errorCode != ConnectionResult.Success;
        public string GetErrorString(int errorCode) => errorCode == ConnectionResult.Success ? "SUCCESS" : "UNKNOWN_ERROR_CODE(" + errorCode + ")";
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public Position(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public enum GeolocationError
    {
        PositionUnavailable, Unauthorized
    }

    public class GeolocationException : Exception
    {
        public GeolocationException(GeolocationError error) : base("A geolocation error occured: " + error) { }
    }

    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        Task<Position> GetPositionAsync();
    }
}

namespace Plugin.Geolocator
{
    using Plugin.Geolocator.Abstractions;

    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new Geolocator();

        sealed class Geolocator : IGeolocator
        {
            /// <summary>
            /// Kept but never read here.
            /// </summary>
            public double DesiredAccuracy { get; set; } = 100;

            /// <summary>The phone's position, after a short fix; fails without permission or with the location off.</summary>
            public async Task<Position> GetPositionAsync()
            {
                await Task.Delay(50).ConfigureAwait(false);
                if (!Host.Granted.Contains(Android.Manifest.Permission.AccessFineLocation) && !Host.Granted.Contains(Android.Manifest.Permission.AccessCoarseLocation))
                    throw new GeolocationException(GeolocationError.Unauthorized);
                if (!Host.LocationOn) throw new GeolocationException(GeolocationError.PositionUnavailable);
                return new Position(Host.Latitude, Host.Longitude);
            }
        }
    }
}

namespace Xamarin.Essentials
{
    /// <summary>Preferences over the app's shared preferences: the default store, or a named one.</summary>
    public static class Preferences
    {
        /// <summary>
        /// Only null picks the default store here; Xamarin.Essentials treats an empty or blank name
        /// that way too.
        /// </summary>
        static ISharedPreferences Store(string sharedName) => sharedName == null
            ? Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Host.Application)
            : Host.Application.GetSharedPreferences(sharedName, FileCreationMode.Private);

        public static string Get(string key, string defaultValue) => Get(key, defaultValue, null);
        public static string Get(string key, string defaultValue, string sharedName) => Store(sharedName).GetString(key, defaultValue);
        public static void Set(string key, string value) => Set(key, value, null);

        public static void Set(string key, string value, string sharedName)
        {
            var e = Store(sharedName).Edit();
            if (value == null) e.Remove(key); else e.PutString(key, value);
            e.Apply();
        }

        public static void Remove(string key) => Store(null).Edit().Remove(key).Apply();
    }
}

namespace Infteh
{
    /// <summary>A seek bar with one labelled stop per adapter item.</summary>
    public class ComboSeekBar : Android.Widget.SeekBar
    {
        internal IList<string> Labels = new List<string>();

        public ComboSeekBar(Context context) : base(context) { }

        public void SetAdapter(IList<string> items)
        {
            Labels = new List<string>(items);
            Max = Math.Max(0, Labels.Count - 1);
            if (Progress > Max) Progress = Max;
        }

        /// <summary>
        /// The colour is ignored here.
        /// </summary>
        public void SetColor(int color) { }
    }
}
