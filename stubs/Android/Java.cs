// Stand-in for the Java types the app uses through Xamarin's bindings (Java.Lang, Java.IO,
// Java.Util, Java.Interop) and for Org.Json (over Newtonsoft.Json.Linq).
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Java.Lang
{
    public class Object
    {
        public static implicit operator Object(string value) => value == null ? null : new String(value);
        public static explicit operator string(Object value) => value?.ToString();
    }

    public sealed class String : Object
    {
        readonly string value;
        public String(string value) { this.value = value; }
        public override string ToString() => value;
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    public class IllegalStateException : Exception
    {
        public IllegalStateException(string message) : base(message) { }
    }
}

namespace Java.Interop
{
    public class JavaObject
    {
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        readonly Guid value;
        UUID(Guid value) { this.value = value; }
        public static UUID RandomUUID() => new UUID(Guid.NewGuid());
        public override string ToString() => value.ToString("D");
    }
}

namespace Java.IO
{
    /// <summary>A path in the file system, as java.io.File.</summary>
    public class File : Java.Lang.Object
    {
        readonly string path;

        public File(string pathname) { path = pathname; }
        public File(File parent, string child) : this(System.IO.Path.Combine(parent.path, child)) { }

        /// <summary>
        /// A bare name with no folder in it gives an empty string here, where
        /// java.io.File.getParent gives null.
        /// </summary>
        public string Parent => System.IO.Path.GetDirectoryName(path.TrimEnd('/'));
        public bool IsDirectory => Directory.Exists(path);
        public bool IsFile => System.IO.File.Exists(path);

        /// <summary>The names in this directory; null when it is not a directory.</summary>
        public string[] List() => IsDirectory ? Directory.GetFileSystemEntries(path).Select(System.IO.Path.GetFileName).ToArray() : null;

        /// <summary>Deletes a file or an empty directory.</summary>
        public bool Delete()
        {
            try
            {
                if (IsFile) { System.IO.File.Delete(path); return true; }
                if (IsDirectory && !Directory.EnumerateFileSystemEntries(path).Any()) { Directory.Delete(path); return true; }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return false;
        }
    }
}

namespace Org.Json
{
    public class JSONException : Java.Lang.Exception
    {
        public JSONException(string message) : base(message) { }
    }

    public class JSONObject : Java.Lang.Object
    {
        readonly JObject o;

        internal JSONObject(JObject o) { this.o = o; }

        public JSONObject(string json)
        {
            try { o = JObject.Parse(json); }
            catch (Newtonsoft.Json.JsonException e) { throw new JSONException(e.Message); }
        }

        JToken Get(string name) => o.TryGetValue(name, out var t) ? t : throw new JSONException("No value for " + name);

        /// <summary>The value as a string: numbers and booleans are turned into text, as Android does.</summary>
        public string GetString(string name)
        {
            var t = Get(name);
            if (t is JValue v && v.Type != JTokenType.Null) return v.Type == JTokenType.Boolean ? ((bool)v ? "true" : "false") : Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture);
            if (t.Type == JTokenType.Null) return "null";
            return t.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>True when the name is missing or its value is JSON null.</summary>
        public bool IsNull(string name) => !o.TryGetValue(name, out var t) || t.Type == JTokenType.Null;

        public JSONArray GetJSONArray(string name) =>
            Get(name) is JArray a ? new JSONArray(a) : throw new JSONException("Value at " + name + " is not a JSONArray");
    }

    public class JSONArray : Java.Lang.Object
    {
        readonly JArray a;

        internal JSONArray(JArray a) { this.a = a; }

        public int Length() => a.Count;

        JToken Get(int index) => index >= 0 && index < a.Count ? a[index] : throw new JSONException("Index " + index + " out of range [0.." + a.Count + ")");

        public JSONObject GetJSONObject(int index) =>
            Get(index) is JObject j ? new JSONObject(j) : throw new JSONException("Value at " + index + " is not a JSONObject");
    }
}
