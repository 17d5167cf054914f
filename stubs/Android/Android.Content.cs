// Stand-in for Android.Content (contexts, intents, shared preferences, broadcast receivers),
// Android.Content.PM (package manager, permissions) and Android.Content.Res (resources).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.StandIn;
using Newtonsoft.Json;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string LocationService = "location";
        public const string NotificationService = "notification";

        public void StartActivity(Intent intent) => Host.RequestStart(this, intent);
        public void StartActivity(Type type) => StartActivity(new Intent(this, type));

        public string PackageName => Host.PackageName;
        public PackageManager PackageManager => new PackageManager();
        public Resources Resources => Host.Res;
        public Java.IO.File FilesDir => new Java.IO.File(System.IO.Path.Combine(Host.DataDir, "files"));

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Get(name);

        public bool DeleteDatabase(string name)
        {
            var path = System.IO.Path.Combine(Host.DataDir, "databases", name);
            if (!System.IO.File.Exists(path)) return false;
            System.IO.File.Delete(path);
            foreach (var x in new[] { "-journal", "-wal", "-shm" }) System.IO.File.Delete(path + x);
            return true;
        }

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case LocationService: return new Android.Locations.LocationManager();
                case NotificationService: return new NotificationManager();
                // Only location and notification are known in this stub; any other name gives
                // null, even for services that Android provides.
                default: return null;
            }
        }

        public Permission CheckSelfPermission(string permission) =>
            Host.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000
    }

    public enum FileCreationMode
    {
        Private = 0
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";

        Bundle extras;

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, System.Type type) { Component = type; }

        public Intent(Intent o)
        {
            Component = o.Component; Action = o.Action; Data = o.Data; Flags = o.Flags; Type = o.Type;
            if (o.extras != null) extras = new Bundle(o.extras);
        }

        /// <summary>The activity class the intent names; null for the system's own screens.</summary>
        internal System.Type Component { get; set; }
        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string DataString => Data?.ToString();
        public ActivityFlags Flags { get; set; }
        public string Type { get; set; }
        public Bundle Extras => extras == null ? null : new Bundle(extras);

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

        public Intent PutExtra(string name, string value) { (extras ??= new Bundle()).PutString(name, value); return this; }
        internal Intent PutExtra(string name, object value) { (extras ??= new Bundle()).Put(name, value); return this; }
        public string GetStringExtra(string name) => extras?.GetString(name);

        public static Intent CreateChooser(Intent target, string title) =>
            new Intent(ActionChooser).PutExtra(ExtraIntent, (object)target).PutExtra(ExtraTitle, title);

        internal bool FilterEquals(Intent o) => Component == o.Component && Action == o.Action && DataString == o.DataString && Type == o.Type;
        internal void ReplaceExtras(Intent o) { extras = o.extras == null ? null : new Bundle(o.extras); }
    }

    public class DialogClickEventArgs : EventArgs
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string Permission { get; set; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        bool Contains(string key);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
        void Apply();
    }

    /// <summary>A preferences file in the data folder: shared_prefs/&lt;name&gt;.json.</summary>
    sealed class SharedPreferences : ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();
        readonly string path;
        readonly Dictionary<string, string> values;

        SharedPreferences(string name)
        {
            // Preferences are stored as JSON in this stub, unlike Android, which keeps them as XML
            // files under shared_prefs.
            path = System.IO.Path.Combine(Host.DataDir, "shared_prefs", name + ".json");
            values = System.IO.File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(path))
                : new Dictionary<string, string>();
        }

        internal static void Reset() { lock (open) open.Clear(); }

        internal static SharedPreferences Get(string name)
        {
            lock (open)
            {
                if (!open.TryGetValue(name, out var p)) open[name] = p = new SharedPreferences(name);
                return p;
            }
        }

        public string GetString(string key, string defValue) { lock (values) return values.TryGetValue(key, out var v) ? v : defValue; }
        public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
        public ISharedPreferencesEditor Edit() => new Editor(this);

        sealed class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences p;
            readonly List<Action<Dictionary<string, string>>> edits = new List<Action<Dictionary<string, string>>>();

            public Editor(SharedPreferences p) { this.p = p; }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                edits.Add(d => { if (value == null) d.Remove(key); else d[key] = value; });
                return this;
            }

            public ISharedPreferencesEditor Remove(string key) { edits.Add(d => d.Remove(key)); return this; }

            /// <summary>
            /// Unlike Android, whose Apply updates memory at once and writes the file in the
            /// background, this Apply writes the JSON file before it returns.
            /// </summary>
            public void Apply()
            {
                lock (p.values)
                {
                    foreach (var e in edits) e(p.values);
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p.path));
                    System.IO.File.WriteAllText(p.path, JsonConvert.SerializeObject(p.values, Formatting.Indented));
                }
                edits.Clear();
            }
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenSize = 0x400
    }

    public enum Permission
    {
        Denied = -1, Granted = 0
    }

    public enum PackageInfoFlags
    {
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        internal PackageManager() { }

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // In this stub only the app's own package name is found, and any other name throws,
            // unlike Android, which answers for any installed package.
            if (packageName != Host.PackageName) throw new NameNotFoundException(packageName);
            return new PackageInfo { VersionName = Host.VersionName, VersionCode = Host.VersionCode };
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>
    /// The app's resources: ids from its Resource class (found through ResourceDesignerAttribute),
    /// files from the Resources folder next to the app assembly.
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        internal static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly Dictionary<string, Dictionary<string, int>> byName = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<int, (string Kind, string Name)> byId = new Dictionary<int, (string, string)>();
        Dictionary<string, string> colors, strings;

        internal Resources(Assembly app)
        {
            var attr = app.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>()
                ?? throw new InvalidOperationException("the app has no ResourceDesignerAttribute");
            var type = app.GetType(attr.FullName, true);
            foreach (var kind in type.GetNestedTypes())
            {
                var map = byName[kind.Name] = new Dictionary<string, int>();
                foreach (var f in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                {
                    var v = (int)f.GetValue(null);
                    map[f.Name] = v;
                    byId[v] = (kind.Name, f.Name);
                }
            }
        }

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        public Android.Graphics.Color GetColor(int id)
        {
            colors ??= Values("color");
            var name = Name(id, "Color");
            if (!colors.TryGetValue(name, out var v)) throw new NotFoundException("color/" + name + " is not in Resources/values");
            return Android.Graphics.Color.ParseColor(v);
        }

        Dictionary<string, string> Values(string element)
        {
            var d = new Dictionary<string, string>();
            // Only the unqualified values folder is read in this stub; qualified folders such as
            // values-night, which Android picks by device configuration, are ignored.
            var dir = System.IO.Path.Combine(Host.AppDir, "Resources", "values");
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*.xml"))
                    foreach (var e in XDocument.Load(f).Root.Elements(element))
                        d[(string)e.Attribute("name")] = e.Value.Trim();
            return d;
        }

        /// <summary>The name of a resource id of the given kind (Layout, Id, Color, Menu, Xml, ...).</summary>
        internal string Name(int id, string kind)
        {
            if (byName.TryGetValue(kind, out var map))
                foreach (var kv in map) if (kv.Value == id) return kv.Key;
            throw new NotFoundException("Resource ID #0x" + id.ToString("x") + " is not a " + kind);
        }

        /// <summary>The name of an id from Resource.Id, or null.</summary>
        internal string IdName(int id) => byId.TryGetValue(id, out var x) && x.Kind == "Id" ? x.Name : null;

        internal string KindOf(int id) => byId.TryGetValue(id, out var x) ? x.Kind : null;

        internal int Find(string kind, string name)
        {
            if (byName.TryGetValue(kind, out var map) && map.TryGetValue(name, out var v)) return v;
            throw new NotFoundException(kind + "." + name + " is not in the app's Resource class");
        }

        /// <summary>Text of an attribute: a literal or @string/name.</summary>
        internal string Text(string value)
        {
            if (value == null || !value.StartsWith("@string/")) return value;
            strings ??= Values("string");
            var name = value.Substring(8);
            return strings.TryGetValue(name, out var v) ? v : throw new NotFoundException("string/" + name + " is not in Resources/values");
        }

        /// <summary>Loads Resources/&lt;folder&gt;/&lt;name&gt;.xml for a resource id.</summary>
        internal XElement Xml(int id, string kind, string folder)
        {
            var name = Name(id, kind);
            var path = System.IO.Path.Combine(Host.AppDir, "Resources", folder, name + ".xml");
            if (!System.IO.File.Exists(path)) throw new FileNotFoundException("missing resource file Resources/" + folder + "/" + name + ".xml", path);
            return XDocument.Load(path).Root;
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}
