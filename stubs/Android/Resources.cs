// Stands in for the Android resource system: the app's Resource class (found by reflection in the app's assembly),
// its Resources/ folder copied beside that assembly (values/*.xml strings, layout/*.xml) and the framework's own resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android
{
    /// <summary>
    /// Resource ids come from reflection over the int fields of the app's Resource nested classes
    /// and these framework ones. Strings are read from values XML files, and layouts are inflated
    /// by constructing each view class through its (Context, IAttributeSet) constructor.
    /// </summary>
    public static class Resource
    {
        public static class String
        {
            /// <summary>
            /// Only four framework strings exist here, and their texts are fixed English, while
            /// Android defines many more and gives them in the device's language.
            /// </summary>
            public const int Cancel = 17039360, No = 17039369, Ok = 17039370, Yes = 17039379;
        }

        public static class Drawable
        {
            public const int IcDialogAlert = 17301543, IcDialogInfo = 17301659;
        }

        internal static readonly Dictionary<int, string> Texts = new Dictionary<int, string> {
            { String.Cancel, "Cancel" }, { String.No, "No" }, { String.Ok, "OK" }, { String.Yes, "Yes" },
        };
    }
}

namespace Android.Runtime
{
    public static class ResourceTable
    {
        static Assembly app;
        static Dictionary<int, string> names;
        static Dictionary<string, int> ids;
        static Dictionary<string, string> strings;

        // The app's assembly: set by the host, else the loaded assembly holding NAME.Resource.
        public static Assembly AppAssembly {
            get => app ?? (app = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetType(a.GetName().Name + ".Resource") != null));
            set { app = value; names = null; ids = null; strings = null; }
        }

        // Where the assembly was loaded from (a shadow copy leaves the resources there).
        public static string Folder => Path.GetDirectoryName(new Uri(AppAssembly.CodeBase).LocalPath);

        static void Load() {
            if (names != null)
                return;
            var n = new Dictionary<int, string>();
            var i = new Dictionary<string, int>();
            var resource = AppAssembly.GetType(AppAssembly.GetName().Name + ".Resource");
            foreach (var kind in resource.GetNestedTypes().Concat(typeof(Android.Resource).GetNestedTypes()))
                foreach (var f in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int))) {
                    string name = kind.Name + "/" + f.Name;
                    int id = (int)f.GetValue(null);
                    n[id] = name;
                    i[name] = id;
                }
            var s = new Dictionary<string, string>();
            foreach (var file in Directory.GetFiles(Path.Combine(Folder, "Resources", "values"), "*.xml"))
                foreach (var e in XDocument.Load(file).Root.Elements("string"))
                    s[(string)e.Attribute("name")] = Unescape(e.Value);
            strings = s;
            ids = i;
            names = n;
        }

        static string Unescape(string text) {
            text = text.Trim();
            if (text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"')
                text = text.Substring(1, text.Length - 2);
            // Only backslash-n, backslash-quote and backslash-apostrophe are unescaped, and inner
            // whitespace is kept, unlike Android, which also handles tabs and unicode escapes and
            // collapses runs of whitespace.
            return text.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"");
        }

        // "Kind/name" (Id/okButton, Drawable/thumbnail_add, String/Ok...) of a resource id, or null.
        public static string Name(int id) {
            Load();
            return names.TryGetValue(id, out var name) ? name : null;
        }

        public static int Id(string kind, string name) {
            Load();
            if (ids.TryGetValue(kind + "/" + name, out int id))
                return id;
            throw new Resources.NotFoundException("Resource." + kind + "." + name);
        }

        public static string GetString(int id) {
            if (Android.Resource.Texts.TryGetValue(id, out var framework))
                return framework;
            string name = Name(id);
            if (name == null || !name.StartsWith("String/") || !strings.TryGetValue(name.Substring(7), out var text))
                throw new Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
            return text;
        }

        public static string LayoutFile(int id) {
            string name = Name(id);
            if (name == null || !name.StartsWith("Layout/"))
                throw new Resources.NotFoundException("Layout resource ID #0x" + id.ToString("x"));
            return Path.Combine(Folder, "Resources", "layout", name.Substring(7) + ".xml");
        }
    }
}

namespace Android.Views
{
    // The attributes of one element of a layout file, by name (android: dropped) and in order.
    class LayoutAttributes : IAttributeSet
    {
        readonly List<KeyValuePair<string, string>> list;
        LayoutAttributes(XElement e) { list = e.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new KeyValuePair<string, string>(a.Name.LocalName, a.Value)).ToList(); }

        public string this[string name] => list.FirstOrDefault(a => a.Key == name).Value;
        public int AttributeCount => list.Count;

        public bool GetAttributeBooleanValue(int index, bool defaultValue) =>
            index < list.Count && bool.TryParse(list[index].Value, out bool b) ? b : defaultValue;

        public int GetAttributeIntValue(int index, int defaultValue) {
            if (index >= list.Count)
                return defaultValue;
            string v = list[index].Value;
            if (v.StartsWith("#"))
                return Convert.ToInt32(v.Substring(1), 16);
            return int.TryParse(v, out int i) ? i : defaultValue;
        }

        // "@+id/x", "@string/x", "@drawable/x" to the app's resource id.
        public int ResourceId(string reference) {
            string[] parts = reference.TrimStart('@', '+').Split('/');
            string kind = parts[0] == "id" ? "Id" : char.ToUpperInvariant(parts[0][0]) + parts[0].Substring(1);
            return Android.Runtime.ResourceTable.Id(kind, parts[1]);
        }

        public string Text(string name) {
            string v = this[name];
            return v != null && v.StartsWith("@string/") ? Android.Runtime.ResourceTable.GetString(ResourceId(v)) : v;
        }

        static readonly string[] widgets = { "LinearLayout", "RelativeLayout", "FrameLayout", "TextView", "EditText", "Button",
            "ImageButton", "ImageView", "CheckBox", "GridView", "ProgressBar", "TableLayout", "TableRow", "ScrollView" };

        static Type ViewType(string name) {
            if (name == "View")
                return typeof(View);
            if (widgets.Contains(name))
                return typeof(TextView).Assembly.GetType("Android.Widget." + name);
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
                ?? throw new InflateException("Error inflating class " + name);
        }

        static int Dimension(string v) {
            if (v == null || v == "wrap_content") return ViewGroup.LayoutParams.WrapContent;
            if (v == "match_parent" || v == "fill_parent") return ViewGroup.LayoutParams.MatchParent;
            return (int)float.Parse(v.Replace("dip", "").Replace("dp", "").Replace("px", "").Replace("sp", ""), System.Globalization.CultureInfo.InvariantCulture);
        }

        public static View Inflate(Context context, int layoutId, ViewGroup root) =>
            Create(context, XDocument.Load(Android.Runtime.ResourceTable.LayoutFile(layoutId)).Root, root);

        static View Create(Context context, XElement e, ViewGroup parent) {
            var attrs = new LayoutAttributes(e);
            var ctor = ViewType(e.Name.LocalName).GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) })
                ?? throw new InflateException("Error inflating class " + e.Name.LocalName + ": no (Context, IAttributeSet) constructor");
            View view;
            try {
                view = (View)ctor.Invoke(new object[] { context, attrs });
            } catch (TargetInvocationException ex) {
                throw ex.InnerException;
            }
            var lp = parent?.GenerateLayoutParams() ?? new ViewGroup.MarginLayoutParams(0, 0);
            lp.Width = Dimension(attrs["layout_width"]);
            lp.Height = Dimension(attrs["layout_height"]);
            if (lp is ViewGroup.MarginLayoutParams m) {
                int all = attrs["layout_margin"] != null ? Dimension(attrs["layout_margin"]) : 0;
                m.SetMargins(attrs["layout_marginLeft"] != null ? Dimension(attrs["layout_marginLeft"]) : all,
                    attrs["layout_marginTop"] != null ? Dimension(attrs["layout_marginTop"]) : all,
                    attrs["layout_marginRight"] != null ? Dimension(attrs["layout_marginRight"]) : all,
                    attrs["layout_marginBottom"] != null ? Dimension(attrs["layout_marginBottom"]) : all);
            }
            view.LayoutParameters = lp;
            foreach (var child in e.Elements())
                ((ViewGroup)view).AddView(Create(context, child, (ViewGroup)view));
            return view;
        }
    }

    public class InflateException : Exception
    {
        public InflateException(string message) : base(message) { }
    }
}

namespace Android.Content.Res
{
    public partial class Resources
    {
        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}
