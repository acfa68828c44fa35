// Stands in for the Android system around the app: the UI thread's queue, the activity stack, the showing
// dialogs and windows, and the record of toasts and of intents for other apps. The host drives it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Views;
using Android.Widget;

namespace Android.Runtime
{
    public static class Device
    {
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly List<Activity> activities = new List<Activity>();
        static readonly List<Dialog> dialogs = new List<Dialog>();

        public static Application App { get; set; }
        // The UI thread: set by the host; until then every thread counts as the UI thread.
        public static Thread UiThread { get; set; }
        public static bool IsUiThread => UiThread == null || UiThread == Thread.CurrentThread;

        public static readonly List<Toast> Toasts = new List<Toast>();
        public static readonly List<Intent> Intents = new List<Intent>();

        public static Activity Current { get { lock (activities) return activities.LastOrDefault(); } }
        public static IList<Activity> Activities { get { lock (activities) return activities.ToList(); } }

        // The current activity's showing dialogs, the last shown on top.
        public static IList<Dialog> Dialogs {
            get {
                var current = Current;
                lock (dialogs) return dialogs.Where(d => d.Context == current).ToList();
            }
        }

        public static void Post(Action action) {
            lock (queue) queue.Enqueue(action);
        }

        // Runs what waits on the UI queue, including what those actions post; returns how many ran.
        public static int Drain() {
            int ran = 0;
            while (true) {
                Action next;
                lock (queue) {
                    if (queue.Count == 0)
                        return ran;
                    next = queue.Dequeue();
                }
                next();
                ran++;
            }
        }

        internal static void Record(Toast toast) { lock (Toasts) Toasts.Add(toast); }

        internal static void ShowDialog(Dialog dialog) { lock (dialogs) dialogs.Add(dialog); }
        internal static void HideDialog(Dialog dialog) { lock (dialogs) dialogs.Remove(dialog); }

        // An intent naming an activity class starts it (on the UI queue, as Android does); any other is
        // for another app and is only recorded.
        internal static void StartActivity(Intent intent, Activity caller, int requestCode) {
            if (intent.Component == null || !typeof(Activity).IsAssignableFrom(intent.Component)) {
                lock (Intents) Intents.Add(intent);
                return;
            }
            Post(delegate {
                var next = (Activity)Activator.CreateInstance(intent.Component);
                next.Intent = intent;
                next.Caller = caller;
                next.RequestCode = requestCode;
                var previous = Current;
                previous?.OnPause();
                lock (activities) activities.Add(next);
                next.OnCreate(null);
                if (next.IsFinishing)
                    return;
                next.OnStart();
                next.OnResume();
                previous?.OnSaveInstanceState(new Android.OS.Bundle());
                previous?.OnStop();
            });
        }

        internal static void Finish(Activity activity) {
            Post(delegate {
                bool top = activity == Current;
                if (top)
                    activity.OnPause();
                lock (activities) activities.Remove(activity);
                lock (dialogs) dialogs.RemoveAll(d => d.Context == activity);
                var previous = Current;
                if (top && previous != null) {
                    previous.OnStart();
                    if (activity.RequestCode >= 0 && activity.Caller == previous)
                        previous.OnActivityResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
                    previous.OnResume();
                }
                activity.OnStop();
                activity.OnDestroy();
            });
        }

        // The app's activities are destroyed, and all is as before the app started (tests start several hosts in one process).
        public static void Reset() {
            var stack = Activities;
            foreach (var a in stack)
                a.IsFinishing = a.Killed = true;
            for (int i = stack.Count - 1; i >= 0; i--) {
                if (i == stack.Count - 1)
                    stack[i].OnPause();
                stack[i].OnStop();
                stack[i].OnDestroy();
            }
            lock (queue) queue.Clear();
            lock (activities) activities.Clear();
            lock (dialogs) dialogs.Clear();
            lock (Toasts) Toasts.Clear();
            lock (Intents) Intents.Clear();
            App = null;
            UiThread = null;
            Display.Size = new Android.Graphics.Point(1280, 800);
            SharedPreferences.CloseAll();
        }

        // The back key: cancels the top dialog, else goes to the activity.
        public static void Back() {
            var dialog = Dialogs.LastOrDefault();
            if (dialog != null) {
                dialog.Cancel();
            } else {
                Current?.OnBackPressed();
            }
        }

        // Turns the device: the display's sides swap and each activity hears of the new configuration.
        public static void Rotate() {
            Display.Size = new Android.Graphics.Point(Display.Size.Y, Display.Size.X);
            var config = Resources.System.Configuration;
            foreach (var a in Activities.Reverse())
                a.OnConfigurationChanged(config);
        }
    }
}
