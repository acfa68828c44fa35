// Stands in for Mono.Android's Android.Content (Context, Intent, SharedPreferences, Resources, PackageManager),
// Android.OS.Bundle and Android.Net.Uri.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Runtime;
using Android.Views;

namespace Android.Content
{
    public enum FileCreationMode { Private = 0 }

    public class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";

        static Java.IO.File Dir(string name) {
            var dir = Path.Combine(Application.DataDir, name);
            Directory.CreateDirectory(dir);
            return new Java.IO.File(dir);
        }

        public Java.IO.File FilesDir => Dir("files");
        public Java.IO.File CacheDir => Dir("cache");
        public Java.IO.File ExternalCacheDir => Dir(Path.Combine("external", "cache"));

        public virtual Resources Resources => Resources.System;
        public string PackageName => Manifest.Package;
        public PackageManager PackageManager => new PackageManager();

        public string GetString(int resId) => Resources.GetString(resId);
        public string GetString(int resId, params object[] formatArgs) => Resources.GetString(resId, formatArgs);

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Open(name);

        /// <summary>
        /// Any name other than InputMethodService gives null in this stub. Android also returns
        /// services for its other names.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) =>
            name == InputMethodService ? new Android.Views.InputMethods.InputMethodManager() : null;

        public virtual void StartActivity(Intent intent) { Device.StartActivity(intent, null, -1); }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public interface IDialogInterface
    {
        void Cancel();
        void Dismiss();
    }

    public interface IDialogInterfaceOnDismissListener
    {
        void OnDismiss(IDialogInterface dialog);
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        public Intent(string action) { Action = action; }
        public Intent(Context context, Type type) { Component = type; }

        public string Action { get; set; }
        public Type Component { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public Android.OS.Bundle Extras { get; } = new Android.OS.Bundle();

        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent PutExtra(string name, string value) { Extras.Put(name, value); return this; }
        public Intent PutExtra(string name, Java.Lang.Object value) { Extras.Put(name, value); return this; }

        public static Intent CreateChooser(Intent target, string title) =>
            new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        public override string ToString() {
            var parts = new List<string>();
            if (Action != null) parts.Add("act=" + Action);
            if (Component != null) parts.Add("cmp=" + Component.FullName);
            if (Data != null) parts.Add("dat=" + Data);
            if (Type != null) parts.Add("typ=" + Type);
            if (Extras.Count > 0) parts.Add("extras=" + Extras);
            return "Intent { " + string.Join(" ", parts) + " }";
        }
    }

    public interface ISharedPreferences
    {
        int GetInt(string key, int defValue);
        bool GetBoolean(string key, bool defValue);
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
        bool Commit();
        void Apply();
    }

    // A preferences file: DataDir/shared_prefs/NAME.xml in Android's own format, one instance a file.
    class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();
        readonly string path;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static SharedPreferences Open(string name) {
            string path = Path.GetFullPath(Path.Combine(Application.DataDir, "shared_prefs", name + ".xml"));
            lock (open) {
                if (!open.TryGetValue(path, out var prefs))
                    open[path] = prefs = new SharedPreferences(path);
                return prefs;
            }
        }

        internal static void CloseAll() { lock (open) open.Clear(); }

        SharedPreferences(string path) {
            this.path = path;
            if (!File.Exists(path))
                return;
            // Only int, boolean and string entries are read here. Long, float and string-set
            // entries, which Android also loads, are skipped.
            foreach (var e in XDocument.Load(path).Root.Elements()) {
                string key = (string)e.Attribute("name"), value = (string)e.Attribute("value");
                if (e.Name == "int") values[key] = int.Parse(value);
                else if (e.Name == "boolean") values[key] = bool.Parse(value);
                else if (e.Name == "string") values[key] = e.Value;
            }
        }

        T Get<T>(string key, T defValue) {
            lock (values)
                return values.TryGetValue(key, out var v) && v is T t ? t : defValue;
        }

        public int GetInt(string key, int defValue) => Get(key, defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public string GetString(string key, string defValue) => Get(key, defValue);
        public ISharedPreferencesEditor Edit() => new Editor(this);

        class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            public Editor(SharedPreferences prefs) { this.prefs = prefs; }

            public ISharedPreferencesEditor PutInt(string key, int value) { changes[key] = value; return this; }
            public ISharedPreferencesEditor PutBoolean(string key, bool value) { changes[key] = value; return this; }
            public ISharedPreferencesEditor PutString(string key, string value) { changes[key] = value; return this; }
            public ISharedPreferencesEditor Remove(string key) { changes[key] = null; return this; }
            /// <summary>
            /// Writes the file synchronously. Android's Apply updates memory at once and writes the
            /// file in the background.
            /// </summary>
            public void Apply() { Commit(); }

            public bool Commit() {
                lock (prefs.values) {
                    foreach (var c in changes)
                        if (c.Value == null) prefs.values.Remove(c.Key); else prefs.values[c.Key] = c.Value;
                    var map = new XElement("map", prefs.values.Select(v =>
                        v.Value is string s ? new XElement("string", new XAttribute("name", v.Key), s)
                        : new XElement(v.Value is bool ? "boolean" : "int", new XAttribute("name", v.Key),
                            new XAttribute("value", v.Value is bool b ? (b ? "true" : "false") : v.Value.ToString()))));
                    Directory.CreateDirectory(Path.GetDirectoryName(prefs.path));
                    new XDocument(map).Save(prefs.path);
                }
                // Always true here, because a failed write throws instead. Android's Commit
                // returns false when the write fails.
                return true;
            }
        }
    }
}

namespace Android.Content.Res
{
    public enum Orientation { Portrait = 1, Landscape = 2 }

    public class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; }
    }

    public partial class Resources : Java.Lang.Object
    {
        internal static readonly Resources System = new Resources();

        public Android.Util.DisplayMetrics DisplayMetrics => new Android.Util.DisplayMetrics();
        public Configuration Configuration => new Configuration { Orientation = Display.Size.X >= Display.Size.Y ? Orientation.Landscape : Orientation.Portrait };

        public string GetString(int id) => ResourceTable.GetString(id);
        /// <summary>
        /// Formats with .NET placeholders such as {0}. Android uses Java format specifiers such as
        /// %1$s.
        /// </summary>
        public string GetString(int id, params object[] formatArgs) => string.Format(ResourceTable.GetString(id), formatArgs);
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { KeyboardHidden = 0x20, Orientation = 0x80, ScreenSize = 0x400 }

    public enum PackageInfoFlags { }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName;
        public string VersionName;
        public int VersionCode;
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// Any package name gets the app's own manifest values, and the flags are ignored. Android
        /// throws NameNotFoundException for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) =>
            new PackageInfo { PackageName = packageName, VersionName = Manifest.VersionName, VersionCode = Manifest.VersionCode };
    }

    // Properties/AndroidManifest.xml beside the app's assembly.
    static class Manifest
    {
        static XElement root;
        static XElement Root => root ?? (root = XDocument.Load(Path.Combine(ResourceTable.Folder, "Properties", "AndroidManifest.xml")).Root);
        static readonly XNamespace ns = "http://schemas.android.com/apk/res/android";
        public static string Package => (string)Root.Attribute("package");
        public static string VersionName => (string)Root.Attribute(ns + "versionName");
        public static int VersionCode => (int)Root.Attribute(ns + "versionCode");
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();
        public int Count => map.Count;
        internal void Put(string key, object value) { map[key] = value; }
        public object Get(string key) => map.TryGetValue(key, out var v) ? v : null;
        public void PutBoolean(string key, bool value) { map[key] = value; }
        public void PutInt(string key, int value) { map[key] = value; }
        public void PutString(string key, string value) { map[key] = value; }
        public bool GetBoolean(string key, bool defaultValue) => Get(key) is bool b ? b : defaultValue;
        public int GetInt(string key, int defaultValue) => Get(key) is int i ? i : defaultValue;
        public string GetString(string key) => Get(key) as string;
        public override string ToString() => "{" + string.Join(", ", map.Select(p => p.Key + "=" + p.Value)) + "}";
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        /// <summary>
        /// The path is inserted as is. Android percent-encodes characters such as spaces in the
        /// URI's text.
        /// </summary>
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
        public override string ToString() => text;
    }
}
