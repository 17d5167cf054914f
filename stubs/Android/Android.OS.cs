// Stand-in for the smaller Android namespaces the app uses: Android (Manifest, Resource),
// Android.OS, Android.Util, Android.Runtime, Android.Preferences, Android.Provider, Android.Net,
// Android.Locations, Android.Icu.Text, and namespaces the app imports without using a type.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.StandIn;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
        }
    }

    public static class Resource
    {
        public static class Id
        {
            public const int Home = 16908332;
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> map;

        public Bundle() { map = new Dictionary<string, object>(); }
        public Bundle(Bundle b) { map = new Dictionary<string, object>(b.map); }

        public void PutString(string key, string value) => map[key] = value;
        public string GetString(string key) => map.TryGetValue(key, out var v) ? v as string : null;
        public ICollection<string> KeySet() => new List<string>(map.Keys);
        internal void Put(string key, object value) => map[key] = value;
        internal object GetObject(string key) => map.TryGetValue(key, out var v) ? v : null;
    }

    public enum BuildVersionCodes
    {
        M = 23, O = 26, P = 28
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always API 28 (P) in this stub, unlike Android, where SdkInt reports the running
            /// device's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        /// <summary>
        /// Writes nothing and returns 0 in this stub, unlike Android's Log.Debug, which writes to
        /// the system log and returns the number of bytes written.
        /// </summary>
        public static int Debug(string tag, string msg) => 0;
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        // The stand-in phone's screen: 720 x 1280 pixels at density 2 (xhdpi).
        internal static readonly DisplayMetrics Screen = new DisplayMetrics();
        public float Density => 2f;
        public int WidthPixels => 720;
    }

    public class AndroidRuntimeException : Exception
    {
        public AndroidRuntimeException(string message) : base(message) { }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) =>
            context.GetSharedPreferences(Host.PackageName + "_preferences", FileCreationMode.Private);
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public string Scheme => Part(0);
        public string Host => Part(1);

        string Part(int which)
        {
            int c = text.IndexOf(':');
            if (c < 0) return null;
            if (which == 0) return text.Substring(0, c);
            if (!text.Substring(c + 1).StartsWith("//")) return null;
            var rest = text.Substring(c + 3);
            int end = rest.IndexOfAny(new[] { '/', '?', '#' });
            return end < 0 ? rest : rest.Substring(0, end);
        }

        public override string ToString() => text;
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";

        internal LocationManager() { }

        /// <summary>Both providers follow the phone's location switch.</summary>
        public bool IsProviderEnabled(string provider) => Host.LocationOn;
    }
}

namespace Android.Icu.Text
{
    public sealed class ListFormatter
    {
        ListFormatter() { }
    }
}

// Namespaces the app imports but takes no type from.
namespace Android.Text { sealed class Unused { } }
namespace Android.Database { sealed class Unused { } }
namespace Android.Database.Sqlite { sealed class Unused { } }
namespace Android.Support.V4.View { sealed class Unused { } }
namespace Android.Gms.Common.Apis { sealed class Unused { } }
namespace Java.Security { sealed class Unused { } }
