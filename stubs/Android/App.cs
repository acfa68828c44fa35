// Stands in for Mono.Android's Android.App: the application, activities with their lifecycle, dialogs.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Icon { get; set; }
        public string Theme { get; set; }
        public string Label { get; set; }
        public bool Enabled { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public enum Result { Canceled = 0, Ok = -1 }

    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public class Application : Context
    {
        // The app's data folder (files/, cache/, external/cache/, shared_prefs/), set by the host or a test.
        public static string DataDir = System.IO.Path.GetFullPath("data");
        static Context fallback;

        public static Context Context => (Context)Device.App ?? fallback ?? (fallback = new Context());

        /// <summary>
        /// Both arguments are ignored in this stub. In Mono.Android this constructor passes them to
        /// its base class to bind the object to its Java peer.
        /// </summary>
        public Application(IntPtr javaReference, JniHandleOwnership transfer) { }
        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        readonly Dictionary<int, Dialog> managedDialogs = new Dictionary<int, Dialog>();
        internal Activity Caller;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        // The device was reset (the process is gone): what the activity still posts is dropped.
        internal bool Killed;

        public Activity() { Window = new Window(this); }

        public Application Application => Device.App;
        public Intent Intent { get; set; }
        public Window Window { get; }
        public IWindowManager WindowManager => Window.WindowManager;
        public LayoutInflater LayoutInflater => LayoutInflater.From(this);
        public bool IsFinishing { get; internal set; }
        /// <summary>
        /// Always false in this stub. On Android it is true while the activity is being destroyed
        /// so that it can be recreated for a configuration change.
        /// </summary>
        public bool IsChangingConfigurations => false;
        // The root of the views set by SetContentView.
        public View ContentView => ((ViewGroup)Window.DecorView).GetChildAt(0);

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnStart() { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnStop() { }
        protected internal virtual void OnDestroy() { }
        protected internal virtual void OnSaveInstanceState(Bundle outState) { }
        protected internal virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnConfigurationChanged(Configuration newConfig) { }
        public virtual void OnBackPressed() { Finish(); }

        public void SetContentView(int layoutResID) { SetContentView(LayoutInflater.Inflate(layoutResID, null)); }
        public void SetContentView(View view) {
            var decor = (ViewGroup)Window.DecorView;
            decor.RemoveAllViews();
            decor.AddView(view, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        }

        public View FindViewById(int id) => ContentView?.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        // From the UI thread the action runs at once; from another thread it waits on the UI queue.
        public void RunOnUiThread(Action action) {
            if (Killed)
                return;
            if (Device.IsUiThread)
                action();
            else
                Device.Post(action);
        }

        public override void StartActivity(Intent intent) { Device.StartActivity(intent, this, -1); }
        public void StartActivityForResult(Intent intent, int requestCode) { Device.StartActivity(intent, this, requestCode); }

        public void SetResult(Result resultCode) { SetResult(resultCode, null); }
        public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }

        public void Finish() {
            if (IsFinishing)
                return;
            IsFinishing = true;
            Device.Finish(this);
        }

        // Created by OnCreateDialog once per id, prepared by OnPrepareDialog on every show.
        public void ShowDialog(int id) {
            if (!managedDialogs.TryGetValue(id, out var dialog)) {
                dialog = OnCreateDialog(id);
                if (dialog == null)
                    throw new ArgumentException("Activity#onCreateDialog did not create a dialog for id " + id);
                managedDialogs[id] = dialog;
            }
            OnPrepareDialog(id, dialog);
            dialog.Show();
        }

        protected virtual Dialog OnCreateDialog(int id) => null;
        protected virtual void OnPrepareDialog(int id, Dialog dialog) { }
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        IDialogInterfaceOnDismissListener dismissListener;
        View content;

        /// <summary>
        /// The theme argument is ignored in this stub. Android styles the dialog with it.
        /// </summary>
        public Dialog(Context context, int theme) { Context = context; }

        public Context Context { get; }
        public bool IsShowing { get; private set; }
        public string Title { get; protected set; }
        // The dialog's own views: the content view, or for an AlertDialog its custom view.
        public virtual View View => content;

        public void SetContentView(int layoutResID) { content = LayoutInflater.From(Context).Inflate(layoutResID, null); }
        public void SetContentView(View view) { content = view; }
        public View FindViewById(int id) => View?.FindViewById(id);

        public void SetTitle(int titleId) { Title = Context.GetString(titleId); }
        public void SetTitle(string title) { Title = title; }
        /// <summary>
        /// Does nothing in this stub. On Android it sets whether a touch outside the dialog cancels
        /// it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel) { }
        public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener) { dismissListener = listener; }

        public virtual void Show() {
            if (IsShowing)
                return;
            IsShowing = true;
            Device.ShowDialog(this);
        }

        public void Dismiss() {
            if (!IsShowing)
                return;
            IsShowing = false;
            Device.HideDialog(this);
            dismissListener?.OnDismiss(this);
        }

        /// <summary>
        /// Only dismisses in this stub. Android's Cancel also notifies a cancel listener, and this
        /// stub offers no way to set one.
        /// </summary>
        public void Cancel() { Dismiss(); }
    }

    public class AlertDialog : Dialog
    {
        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog;
            public Builder(Context context) { dialog = new AlertDialog(context); }

            public Builder SetTitle(string title) { dialog.SetTitle(title); return this; }
            public Builder SetView(View view) { dialog.SetView(view); return this; }
            public Builder SetIcon(int iconId) { dialog.SetIcon(iconId); return this; }
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { dialog.Items = items; dialog.itemHandler = handler; return this; }
            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Positive, dialog.Context.GetString(textId), handler);
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Negative, dialog.Context.GetString(textId), handler);
            Builder SetButton(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler) { dialog.SetButton(which, text, handler); return this; }

            public AlertDialog Create() => dialog;
        }

        readonly Dictionary<DialogButtonType, KeyValuePair<string, EventHandler<DialogClickEventArgs>>> buttons = new Dictionary<DialogButtonType, KeyValuePair<string, EventHandler<DialogClickEventArgs>>>();
        readonly Dictionary<DialogButtonType, Button> buttonViews = new Dictionary<DialogButtonType, Button>();
        EventHandler<DialogClickEventArgs> itemHandler;
        View customView;

        protected AlertDialog(Context context) : base(context, 0) { }

        public string Message { get; private set; }
        public int IconId { get; private set; }
        public string[] Items { get; private set; }
        public override View View => customView ?? base.View;

        public void SetMessage(string message) { Message = message; }
        public void SetView(View view) { customView = view; }
        public void SetIcon(int iconId) { IconId = iconId; }
        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) { SetButton(DialogButtonType.Positive, text, handler); }
        public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler) { SetButton(DialogButtonType.Negative, text, handler); }
        void SetButton(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler) {
            buttons[which] = new KeyValuePair<string, EventHandler<DialogClickEventArgs>>(text, handler);
            buttonViews.Remove(which);
        }

        // A button exists once the dialog has been shown.
        public Button GetButton(int whichButton) {
            buttonViews.TryGetValue((DialogButtonType)whichButton, out var b);
            return b;
        }

        public override void Show() {
            foreach (var b in buttons)
                if (!buttonViews.ContainsKey(b.Key))
                    buttonViews[b.Key] = new Button(Context) { Text = b.Value.Key };
            base.Show();
        }

        // The buttons in order positive, negative, neutral with their views.
        public IEnumerable<KeyValuePair<DialogButtonType, Button>> Buttons => buttonViews.OrderBy(b => -(int)b.Key);

        // A click on a button: its own Click handlers if any were added, else the handler given with it, then dismiss.
        public void Click(DialogButtonType which) {
            var view = buttonViews[which];
            if (!view.Enabled || view.PerformClick())
                return;
            buttons[which].Value?.Invoke(this, new DialogClickEventArgs((int)which));
            Dismiss();
        }

        public void ChooseItem(int which) {
            itemHandler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
        }
    }

    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) : base(context) { }
    }
}
