// Stands in for Mono.Android's Android.Widget: widgets keep their state; adapters are read by the host.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public enum ToastLength { Short = 0, Long = 1 }

    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : this(context, attrs, 0) { }
        public TextView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs) {
            if (attrs is LayoutAttributes a) {
                text = a.Text("text") ?? "";
                Hint = a.Text("hint");
            }
        }

        public string Text {
            get => text;
            set {
                text = value ?? "";
                // The event arguments carry nothing here. Xamarin's TextChangedEventArgs carries
                // the text, the start and the before and after counts.
                TextChanged?.Invoke(this, new Android.Text.TextChangedEventArgs());
            }
        }
        public string Hint { get; set; }
        public float TextSize { get; set; } = 14f;
        public GravityFlags Gravity { get; set; }
        public Typeface Typeface { get; set; } = Typeface.Default;
        public PaintFlags PaintFlags { get; set; }
        public int CurrentTextColor { get; private set; } = unchecked((int)0xff000000);
        /// <summary>
        /// The baseline equals the text size here. Android derives it from the font metrics and
        /// padding.
        /// </summary>
        public int Baseline => (int)TextSize;
        public Android.Text.Method.IMovementMethod MovementMethod { get; set; }

        public event EventHandler<Android.Text.TextChangedEventArgs> TextChanged;

        public void SetText(int resid) { Text = Context.GetString(resid); }
        public void SetTextColor(Color color) { CurrentTextColor = color.ToArgb(); }
        public void SetHeight(int pixels) { }
        public void SetMinWidth(int minpixels) { }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class CheckBox : Button
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) {
            if (attrs is LayoutAttributes a)
                Checked = a["checked"] == "true";
        }

        public bool Checked { get; set; }
        protected internal override bool Clickable => true;

        // Toggles, then runs the Click handlers.
        public override bool PerformClick() {
            Checked = !Checked;
            base.PerformClick();
            // This returns true even with no Click handler. Android's CompoundButton returns
            // whether a listener handled the click.
            return true;
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) {
            if (attrs is LayoutAttributes a && a["src"] != null)
                ImageResource = a.ResourceId(a["src"]);
        }

        // What the view shows: a drawable resource, or a bitmap.
        public int ImageResource { get; private set; }
        public Bitmap ImageBitmap { get; private set; }

        public void SetImageResource(int resId) { ImageResource = resId; ImageBitmap = null; }
        public void SetImageBitmap(Bitmap bm) { ImageBitmap = bm; ImageResource = 0; }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected internal override bool Clickable => true;
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class LinearLayout : ViewGroup
    {
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }

        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) {
            if (attrs is LayoutAttributes a && a["orientation"] == "vertical")
                Orientation = Orientation.Vertical;
        }

        public Orientation Orientation { get; set; }
        /// <summary>
        /// Children get wrap_content on both sides here. Android's LinearLayout gives match_parent
        /// width when the layout is vertical.
        /// </summary>
        internal override ViewGroup.LayoutParams GenerateLayoutParams() => new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
    }

    public class TableLayout : LinearLayout
    {
        /// <summary>
        /// The orientation stays horizontal unless the layout asks for vertical. Android's
        /// TableLayout is vertical by default.
        /// </summary>
        public TableLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class TableRow : LinearLayout
    {
        public TableRow(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        /// <summary>
        /// This does nothing here. On Android it notifies the registered observers.
        /// </summary>
        public virtual void NotifyDataSetChanged() { }
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public class AdapterView : ViewGroup
    {
        public class ItemClickEventArgs : EventArgs
        {
            /// <summary>
            /// Only the position is kept here. The parent, view and id are dropped.
            /// </summary>
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Position = position; }
            public int Position { get; }
        }

        public class ItemLongClickEventArgs : ItemClickEventArgs
        {
            public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id) : base(parent, view, position, id) { Handled = handled; }
            public bool Handled { get; set; }
        }

        BaseAdapter adapter;
        readonly List<View> items = new List<View>();

        public AdapterView(Context context) : base(context) { }
        public AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public BaseAdapter Adapter {
            get => adapter;
            set { adapter = value; items.Clear(); }
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

        // The item views as the grid would show them now, built through the adapter (recycling the previous views).
        public IList<View> GetItemViews() {
            int count = adapter?.Count ?? 0;
            for (int i = 0; i < count; i++) {
                var old = i < items.Count ? items[i] : null;
                if (old != null) old.Parent = null;
                var view = adapter.GetView(i, old, this);
                view.Parent = this;
                if (i < items.Count) items[i] = view; else items.Add(view);
            }
            if (items.Count > count)
                items.RemoveRange(count, items.Count - count);
            return items;
        }

        public bool PerformItemClick(View view, int position, long id) {
            if (ItemClick == null)
                return false;
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        public bool PerformItemLongClick(View view, int position, long id) {
            var args = new ItemLongClickEventArgs(true, this, view, position, id);
            ItemLongClick?.Invoke(this, args);
            return ItemLongClick != null && args.Handled;
        }
    }

    public class GridView : AdapterView
    {
        public GridView(Context context) : base(context) { }
        public GridView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class Toast : Java.Lang.Object
    {
        public string Text { get; private set; }
        /// <summary>
        /// The context and duration are ignored here, and Show records the toast instead of
        /// displaying it.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { Text = text };
        public void Show() { Device.Record(this); }
    }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs { }
}

namespace Android.Text.Method
{
    public interface IMovementMethod { }
    public class LinkMovementMethod : Java.Lang.Object, IMovementMethod { }
}
