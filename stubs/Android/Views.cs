// Stands in for Mono.Android's Android.Views: views keep their state (no drawing of widgets, no measure/layout pass).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { Left = 3, Center = 17 }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

    public class MotionEvent : Java.Lang.Object
    {
        float x, y;
        public MotionEventActions Action { get; private set; }
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) =>
            new MotionEvent { Action = action, x = x, y = y };
        public float GetX() => x;
        public float GetY() => y;
        /// <summary>
        /// X and Y also serve as RawX and RawY here. On Android the raw values are screen
        /// coordinates, which differ from GetX and GetY once the view is not at the screen's
        /// origin.
        /// </summary>
        public float RawX => x;
        public float RawY => y;
    }

    public class View : Java.Lang.Object
    {
        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        readonly Dictionary<int, Java.Lang.Object> tags = new Dictionary<int, Java.Lang.Object>();

        public View(Context context) { Context = context; }

        public View(Context context, IAttributeSet attrs) : this(context) {
            var a = attrs as LayoutAttributes;
            if (a == null)
                return;
            if (a["id"] != null) Id = a.ResourceId(a["id"]);
            if (a["visibility"] != null) Visibility = (ViewStates)Enum.Parse(typeof(ViewStates), a["visibility"], true);
            if (a["enabled"] != null) Enabled = a["enabled"] == "true";
            if (a["background"] != null && a["background"].StartsWith("@")) BackgroundResource = a.ResourceId(a["background"]);
        }

        public View(Context context, IAttributeSet attrs, int defStyle) : this(context, attrs) { }

        public Context Context { get; }
        public Resources Resources => Context.Resources;
        /// <summary>
        /// A view with no id has 0 here, not Android's View.NO_ID (-1). So FindViewById(0) returns
        /// the first view that has no id, where Android returns null.
        /// </summary>
        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Pressed { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public ViewGroup Parent { get; internal set; }
        public Android.Views.Animations.Animation Animation { get; set; }
        public TouchDelegate TouchDelegate { get; set; }
        public ViewTreeObserver ViewTreeObserver { get; } = new ViewTreeObserver();
        /// <summary>
        /// This is always null here, even for an attached view. On Android an attached view returns
        /// its window's token.
        /// </summary>
        public Android.OS.IBinder WindowToken => null;
        // The resource given by SetBackgroundResource or android:background, for the host to show.
        public int BackgroundResource { get; private set; }

        // No layout pass: a view is as large as its layout parameters say, match_parent takes the parent's size.
        public int Width => Size(LayoutParameters?.Width ?? ViewGroup.LayoutParams.WrapContent, Parent?.Width ?? Display.Size.X);
        public int Height => Size(LayoutParameters?.Height ?? ViewGroup.LayoutParams.WrapContent, Parent?.Height ?? Display.Size.Y);
        static int Size(int spec, int parent) => spec >= 0 ? spec : spec == ViewGroup.LayoutParams.MatchParent ? parent : 0;

        public event EventHandler Click;
        public event EventHandler<TouchEventArgs> Touch;

        /// <summary>
        /// Any int is accepted as a key here. Android throws IllegalArgumentException for a key
        /// that is not an application resource id.
        /// </summary>
        public void SetTag(int key, Java.Lang.Object tag) { tags[key] = tag; }
        public Java.Lang.Object GetTag(int key) => tags.TryGetValue(key, out var t) ? t : null;

        public void SetBackgroundResource(int resid) { BackgroundResource = resid; }
        public void SetMinimumWidth(int minWidth) { }
        public bool RequestFocus() => true;
        public void ClearFocus() { }
        public void Invalidate() { }
        public void BuildDrawingCache(bool autoScale) { }

        /// <summary>
        /// Both rectangles start at (0,0) here. On Android the hit rectangle is in the parent's
        /// coordinates, and the screen location is the view's real offset.
        /// </summary>
        public void GetHitRect(Rect outRect) { outRect.Set(0, 0, Width, Height); }
        public void GetLocationOnScreen(int[] location) { location[0] = 0; location[1] = 0; }
        public void GetWindowVisibleDisplayFrame(Rect outRect) { outRect.Set(0, 0, Display.Size.X, Display.Size.Y); }

        public bool Post(Java.Lang.IRunnable action) { Device.Post(action.Run); return true; }
        public bool Post(Action action) { Device.Post(action); return true; }

        public View FindViewById(int id) => id == Id ? this : (this as ViewGroup)?.Children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public virtual bool PerformClick() {
            if (Click == null)
                return false;
            Click(this, EventArgs.Empty);
            return true;
        }

        protected internal virtual bool Clickable => Click != null;

        // A disabled view takes the touch and does nothing; a Touch handler comes before OnTouchEvent.
        public virtual bool DispatchTouchEvent(MotionEvent e) {
            if (!Enabled)
                return Clickable;
            if (Touch != null) {
                var args = new TouchEventArgs(true, e);
                Touch(this, args);
                if (args.Handled)
                    return true;
            }
            return OnTouchEvent(e);
        }

        /// <summary>
        /// Only Up matters here: Down never sets Pressed, and the click runs at once. Android sets
        /// the pressed state on Down and posts the click after Up.
        /// </summary>
        public virtual bool OnTouchEvent(MotionEvent e) {
            if (e.Action == MotionEventActions.Up && Clickable)
                PerformClick();
            return Clickable;
        }

        /// <summary>
        /// Only OnDraw runs here. Android's draw also paints the background and, for a group, its
        /// children.
        /// </summary>
        public void Draw(Canvas canvas) { OnDraw(canvas); }
        protected virtual void OnDraw(Canvas canvas) { }
        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
    }

    public class ViewGroup : View
    {
        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, FillParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
            public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
        }

        internal readonly List<View> Children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public int ChildCount => Children.Count;
        public View GetChildAt(int index) => index >= 0 && index < Children.Count ? Children[index] : null;
        public int IndexOfChild(View child) => Children.IndexOf(child);

        public void AddView(View child) { AddView(child, child.LayoutParameters ?? GenerateLayoutParams()); }
        public void AddView(View child, LayoutParams lp) {
            if (child.Parent != null)
                throw new InvalidOperationException("The specified child already has a parent.");
            child.LayoutParameters = lp;
            child.Parent = this;
            Children.Add(child);
        }
        public void RemoveView(View view) {
            if (Children.Remove(view))
                view.Parent = null;
        }
        public void RemoveAllViews() {
            foreach (var c in Children) c.Parent = null;
            Children.Clear();
        }

        /// <summary>
        /// Groups default to MarginLayoutParams here. Android's ViewGroup default is a plain
        /// LayoutParams that wraps content on both sides.
        /// </summary>
        internal virtual LayoutParams GenerateLayoutParams() => new MarginLayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
    }

    public class ViewTreeObserver : Java.Lang.Object
    {
        /// <summary>
        /// This event is never raised here, because there is no layout pass.
        /// </summary>
        public event EventHandler GlobalLayout;
    }

    public class TouchDelegate : Java.Lang.Object
    {
        public TouchDelegate(Rect bounds, View delegateView) { }
    }

    // The device's display: 1280x800, its sides swapped by a rotation.
    public class Display : Java.Lang.Object
    {
        internal static Point Size = new Point(1280, 800);
        public int Width => Size.X;
        public int Height => Size.Y;
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    class WindowManagerImpl : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay => new Display();
    }

    [Flags]
    public enum WindowManagerFlags { Fullscreen = 0x400, KeepScreenOn = 0x80 }

    public class Window : Java.Lang.Object
    {
        internal Window(Context context) {
            DecorView = new Android.Widget.FrameLayout(context) { LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent) };
        }
        public WindowManagerFlags Flags { get; private set; }
        public View DecorView { get; }
        public IWindowManager WindowManager { get; } = new WindowManagerImpl();
        public void AddFlags(WindowManagerFlags flags) { Flags |= flags; }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;
        LayoutInflater(Context context) { this.context = context; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);
        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
        public View Inflate(int resource, ViewGroup root, bool attachToRoot) {
            var view = LayoutAttributes.Inflate(context, resource, root);
            if (root != null && attachToRoot) {
                root.AddView(view);
                return root;
            }
            return view;
        }
    }
}

namespace Android.Views.Animations
{
    public class Animation : Java.Lang.Object
    {
        public bool FillAfter { get; set; }
    }

    public class RotateAnimation : Animation
    {
        public RotateAnimation(float fromDegrees, float toDegrees, float pivotX, float pivotY) { }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }
    public enum ShowFlags { Implicit = 1, Forced = 2 }

    // The soft keyboard: text comes from typed commands, so there is nothing to show or hide.
    public class InputMethodManager : Java.Lang.Object
    {
        public bool ShowSoftInput(View view, ShowFlags flags) => true;
        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) => true;
    }
}
