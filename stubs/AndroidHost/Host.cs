// Stands in for the Android device: loads the app, starts it, and takes the user's touches as typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Graphics;
using Path = System.IO.Path;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace AndroidHost
{
    public class Host : IDisposable
    {
        int toastsSeen, intentsSeen;
        StringBuilder output;

        public Host(string dataDir)
        {
            Application.DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(Application.DataDir);
        }

        public Activity CurrentActivity => Device.Current;

        public void Start()
        {
            var app = Assembly.Load("RemoteViewer");
            ResourceTable.AppAssembly = app;
            Device.UiThread = Thread.CurrentThread;
            var appType = app.GetTypes().First(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
            Device.App = (Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            Device.App.OnCreate();
            var main = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Device.App.StartActivity(new Intent(Device.App, main));
            Device.Drain();
        }

        public string Execute(string commandLine)
        {
            output = new StringBuilder();
            string[] w = commandLine.Trim().Split(new[] { ' ' }, 2);
            string rest = w.Length > 1 ? w[1].Trim() : "";
            string[] a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Device.Drain();
            string form;
            if (usage.TryGetValue(w[0], out form) && a.Length < form.Split(' ').Count(x => !x.StartsWith("["))) {
                Print("usage: " + w[0] + " " + form);
                return output.ToString();
            }
            switch (w[0]) {
                case "": break;
                case "screen": Screen(true); break;
                case "tap": Tap(Unquote(rest)); break;
                case "item": Item(a, false); break;
                case "long": Item(a, true); break;
                case "type": Type(a[0], rest.Length > a[0].Length ? Unquote(rest.Substring(a[0].Length).Trim()) : ""); break;
                case "button": DialogButton(a[0]); break;
                case "choose": Choose(int.Parse(a[0])); break;
                case "touch": Touch(a); break;
                case "back": Device.Back(); break;
                case "rotate": Device.Rotate(); Print("display " + new Display().Width + "x" + new Display().Height); break;
                case "wait": Wait(int.Parse(a[0]), null); break;
                case "until": Until(a); break;
                case "shot": Shot(a[0], a[1]); break;
                case "quit": Dispose(); break;
                default: Print("unknown command: " + w[0]); break;
            }
            Device.Drain();
            return output.ToString();
        }

        public void Dispose()
        {
            Device.Reset();
            toastsSeen = intentsSeen = 0;
        }

        static readonly Dictionary<string, string> usage = new Dictionary<string, string> {
            { "tap", "ID|\"TEXT\"" }, { "item", "ID POS" }, { "long", "ID POS" }, { "type", "ID [TEXT]" }, { "button", "positive|negative|neutral" },
            { "choose", "N" }, { "touch", "ID down|move|up X Y" }, { "wait", "MS" }, { "until", "TEXT [MS]" }, { "shot", "ID FILE.png" },
        };

        void Print(string line) { output.AppendLine(line); }

        static string Unquote(string s) => s.Length > 1 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        // ---- screen ----

        static readonly HashSet<string> plainContainers = new HashSet<string> { "LinearLayout", "FrameLayout", "RelativeLayout", "TableLayout", "TableRow", "ScrollView" };

        string Screen(bool markSeen)
        {
            var activity = Device.Current;
            if (activity == null) {
                Print("no activity: the app has ended");
                return output.ToString();
            }
            Print("activity " + activity.GetType().Name + (activity.Window.Flags != 0 ? " [" + activity.Window.Flags + "]" : ""));
            Tree(activity.ContentView, 1);
            foreach (var d in Device.Dialogs) {
                var alert = d as AlertDialog;
                Print("dialog " + d.GetType().Name + (d.Title != null ? " " + Quote(d.Title) : "") + (alert?.IconId > 0 ? " icon=" + Res(alert.IconId) : ""));
                if (alert?.Message != null)
                    Print("  message " + Quote(alert.Message));
                for (int i = 0; alert?.Items != null && i < alert.Items.Length; i++)
                    Print("  item " + i + " " + Quote(alert.Items[i]));
                Tree(d.View, 1);
                foreach (var b in alert?.Buttons ?? Enumerable.Empty<KeyValuePair<DialogButtonType, Button>>())
                    Print("  button " + b.Key.ToString().ToLowerInvariant() + " " + Quote(b.Value.Text) + (b.Value.Enabled ? "" : " [disabled]"));
            }
            lock (Device.Toasts)
                foreach (var t in Device.Toasts.Skip(toastsSeen))
                    Print("toast " + Quote(t.Text));
            lock (Device.Intents)
                foreach (var i in Device.Intents.Skip(intentsSeen))
                    Print("intent " + i);
            if (markSeen) {
                toastsSeen = Device.Toasts.Count;
                intentsSeen = Device.Intents.Count;
            }
            return output.ToString();
        }

        void Tree(View v, int depth)
        {
            if (v == null || v.Visibility != ViewStates.Visible)
                return;
            var group = v as ViewGroup;
            bool plain = group != null && v.Id == 0 && plainContainers.Contains(v.GetType().Name);
            if (!plain)
                Print(new string(' ', 2 * depth) + Describe(v));
            int inner = plain ? depth : depth + 1;
            if (v is AdapterView grid) {
                var items = grid.GetItemViews();
                for (int i = 0; i < items.Count; i++) {
                    Print(new string(' ', 2 * inner) + "item " + i);
                    Tree(items[i], inner + 1);
                }
            } else if (group != null) {
                for (int i = 0; i < group.ChildCount; i++)
                    Tree(group.GetChildAt(i), inner);
            }
        }

        static string Describe(View v)
        {
            var s = new StringBuilder(v.GetType().Name);
            if (v.Id != 0)
                s.Append(" #").Append(Res(v.Id));
            if (v is TextView t) {
                if (t.Text.Length > 0) s.Append(' ').Append(Quote(t.Text));
                else if (t.Hint != null) s.Append(" hint=").Append(Quote(t.Hint));
            }
            if (v is CheckBox c)
                s.Append(c.Checked ? " [x]" : " [ ]");
            if (v is ImageView i) {
                if (i.ImageBitmap != null) s.Append(" bitmap=").Append(i.ImageBitmap.Width).Append('x').Append(i.ImageBitmap.Height);
                else if (i.ImageResource != 0) s.Append(" image=").Append(Res(i.ImageResource));
            }
            if (v.BackgroundResource != 0)
                s.Append(" bg=").Append(Res(v.BackgroundResource));
            if (!v.Enabled)
                s.Append(" [disabled]");
            if (v.Pressed)
                s.Append(" [pressed]");
            return s.ToString();
        }

        static string Res(int id)
        {
            string name = ResourceTable.Name(id);
            return name == null ? "0x" + id.ToString("x") : name.Substring(name.IndexOf('/') + 1);
        }

        static string Quote(string s) => "\"" + s.Replace("\n", "\\n") + "\"";

        // ---- finding views: the top dialog first, then the current activity; only what is visible ----

        IEnumerable<View> Roots()
        {
            foreach (var d in Device.Dialogs.Reverse())
                if (d.View != null)
                    yield return d.View;
            if (Device.Current?.ContentView != null)
                yield return Device.Current.ContentView;
        }

        // Each visible view with the grid item (grid, position) it belongs to, if any.
        static IEnumerable<Tuple<View, AdapterView, int>> Visible(View v, AdapterView grid, int pos)
        {
            if (v == null || v.Visibility != ViewStates.Visible)
                yield break;
            yield return Tuple.Create(v, grid, pos);
            if (v is AdapterView g) {
                var items = g.GetItemViews();
                for (int i = 0; i < items.Count; i++)
                    foreach (var x in Visible(items[i], g, i)) yield return x;
            } else if (v is ViewGroup group) {
                for (int i = 0; i < group.ChildCount; i++)
                    foreach (var x in Visible(group.GetChildAt(i), grid, pos)) yield return x;
            }
        }

        Tuple<View, AdapterView, int> Find(string target)
        {
            int id = 0;
            try { id = ResourceTable.Id("Id", target); } catch (Android.Content.Res.Resources.NotFoundException) { }
            foreach (var root in Roots()) {
                var hit = Visible(root, null, -1).FirstOrDefault(x => (id != 0 && x.Item1.Id == id) || (x.Item1 as TextView)?.Text == target);
                if (hit != null)
                    return hit;
            }
            Print("no view: " + target);
            return null;
        }

        T FindById<T>(string idName) where T : View
        {
            var hit = Find(idName);
            if (hit != null && !(hit.Item1 is T)) {
                Print(idName + " is a " + hit.Item1.GetType().Name + ", not a " + typeof(T).Name);
                return null;
            }
            return hit?.Item1 as T;
        }

        // ---- commands ----

        void Tap(string target)
        {
            var dialog = Device.Dialogs.LastOrDefault() as AlertDialog;
            var button = dialog?.Buttons.FirstOrDefault(b => b.Value.Text == target || b.Key.ToString().ToLowerInvariant() == target);
            if (button?.Value != null) {
                dialog.Click(button.Value.Key);
                return;
            }
            int item = Array.IndexOf(dialog?.Items ?? new string[0], target);
            if (item >= 0) {
                dialog.ChooseItem(item);
                return;
            }
            var hit = Find(target);
            if (hit == null)
                return;
            if (hit.Item2 != null) {
                hit.Item2.PerformItemClick(hit.Item1, hit.Item3, hit.Item3);
                return;
            }
            // A tap goes straight to the matched view as Down then Up at (0,0), with no pause
            // between them. It is not routed from the window through the parent groups, as a touch
            // on a device is.
            hit.Item1.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, 0, 0, 0));
            hit.Item1.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Up, 0, 0, 0));
        }

        void Item(string[] a, bool longClick)
        {
            var grid = FindById<AdapterView>(a[0]);
            if (grid == null)
                return;
            int pos = int.Parse(a[1]);
            var items = grid.GetItemViews();
            if (pos < 0 || pos >= items.Count) {
                Print("no item " + pos + " in " + a[0] + " (" + items.Count + " items)");
                return;
            }
            if (longClick)
                grid.PerformItemLongClick(items[pos], pos, pos);
            else
                grid.PerformItemClick(items[pos], pos, pos);
        }

        void Type(string idName, string text)
        {
            var edit = FindById<EditText>(idName);
            if (edit != null)
                edit.Text = text;
        }

        void DialogButton(string which)
        {
            var dialog = Device.Dialogs.LastOrDefault() as AlertDialog;
            DialogButtonType type;
            if (dialog == null || !Enum.TryParse(which, true, out type) || !dialog.Buttons.Any(b => b.Key == type))
                Print("no " + which + " button showing");
            else
                dialog.Click(type);
        }

        void Choose(int n)
        {
            var dialog = Device.Dialogs.LastOrDefault() as AlertDialog;
            if (dialog?.Items == null || n < 0 || n >= dialog.Items.Length)
                Print("no item " + n + " showing");
            else
                dialog.ChooseItem(n);
        }

        void Touch(string[] a)
        {
            var view = FindById<View>(a[0]);
            MotionEventActions action;
            if (view == null || !Enum.TryParse(a[1], true, out action))
                return;
            view.DispatchTouchEvent(MotionEvent.Obtain(0, 0, action, float.Parse(a[2]), float.Parse(a[3]), 0));
        }

        // Runs the UI queue for ms milliseconds, or until the screen shows text.
        bool Wait(int ms, string text)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (true) {
                Device.Drain();
                if (text != null) {
                    var saved = output;
                    output = new StringBuilder();
                    bool found = Screen(false).Contains(text);
                    output = saved;
                    if (found)
                        return true;
                }
                if (DateTime.UtcNow >= end)
                    return false;
                Thread.Sleep(10);
            }
        }

        void Until(string[] a)
        {
            string rest = string.Join(" ", a);
            int ms = 10000;
            if (a.Length > 1 && int.TryParse(a[a.Length - 1], out int given) && !rest.EndsWith("\"")) {
                ms = given;
                rest = string.Join(" ", a.Take(a.Length - 1));
            }
            string text = Unquote(rest);
            Print(Wait(ms, text) ? "found " + Quote(text) : "not found after " + ms + " ms: " + Quote(text));
        }

        void Shot(string idName, string file)
        {
            var view = FindById<View>(idName);
            if (view == null)
                return;
            Bitmap bitmap = (view as ImageView)?.ImageBitmap;
            if (bitmap == null) {
                // Android's Bitmap.createBitmap throws for a zero width or height, so a view with
                // no size gives a 1x1 picture.
                bitmap = Bitmap.CreateBitmap(Math.Max(view.Width, 1), Math.Max(view.Height, 1), Bitmap.Config.Argb8888);
                using (var canvas = new Canvas(bitmap))
                    view.Draw(canvas);
            }
            using (var fs = File.Create(file))
                bitmap.Compress(Bitmap.CompressFormat.Png, 100, fs);
            Print("saved " + file + " (" + bitmap.Width + "x" + bitmap.Height + ")");
        }
    }
}
