/*
 * A threading Timer fires once a second and hands Tick to the UI thread, which lowers RemainTime,
 * shows it as minutes and seconds and stores it with the cooling flag. Nothing counts until
 * StartCoolDownTimer is called. RemoteViewActivity reads the stored run time back from
 * PRES_RUNTIME and KEY_REMAIN_TIME before it builds its own timer. At zero the timer stops and
 * hides its text, and only a TIMER_2 timer raises RunTimeUp.
 */
using System;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace RemoteViewer
{
    /// <summary>
    /// Picks the preferences file that Store writes to, and whether reaching zero raises RunTimeUp.
    /// </summary>
    public enum TimerIndex
    {
        // The cooldown between sessions, kept in PRES_COOLDOWN.
        TIMER_1,
        // A session's run time, kept in PRES_RUNTIME.
        TIMER_2
    }

    /// <summary>
    /// The trial's timers. The time left counts down once a second on the UI thread, is shown in
    /// the text view and is stored in the timer's preferences, so it survives a restart.
    /// </summary>
    public class TimerManager
    {
        public const string PRES_COOLDOWN = "PRES_COOLDOWN";
        public const string PRES_RUNTIME = "PRES_RUNTIME";
        public const string KEY_REMAIN_TIME = "KEY_REMAIN_TIME";
        public const string KEY_COOLDOWN_COOLING_FLAG = "KEY_COOLDOWN_COOLING_FLAG";
        public const string KEY_RETURNED_FROM_REMOTE_COUNTER = "KEY_RETURNED_FROM_REMOTE_COUNTER";
        public const string KEY_COOLDOWN_RESUME_TIMES = "KEY_COOLDOWN_RESUME_TIMES";

        // In seconds.
        public const int COOL_DOWN_TIME_MAX = 420;
        /// <summary>
        /// The run time RemoteViewActivity falls back to when none is stored; 600 seconds shows as
        /// 10:00.
        /// </summary>
        public const int RUN_TIME_MAX = 600;

        /// <summary>Raised on the UI thread when a run-time timer reaches zero.</summary>
        public event Action RunTimeUp;

        public bool IsCooling { get; set; }
        public int RemainTime { get; set; }

        private readonly Activity mActivity;
        private readonly TextView mTextView;
        private readonly int mStringId;
        private readonly TimerIndex mIndex;
        /// <summary>
        /// Null while stopped; Tick checks it so that callbacks already queued after a stop do
        /// nothing.
        /// </summary>
        private Timer mTimer;

        public TimerManager(Activity activity, int seconds, TextView textView, int stringId, TimerIndex index)
        {
            mActivity = activity;
            RemainTime = seconds;
            mTextView = textView;
            mStringId = stringId;
            mIndex = index;
        }

        public void StartCoolDownTimer()
        {
            IsCooling = true;
            ShowRemainTime();
            // A second call only resets IsCooling and the display, without starting a second
            // timer.
            if (mTimer == null)
            {
                // The callback runs on a pool thread, so Tick is posted to the UI thread that owns
                // the text view.
                mTimer = new Timer(delegate { mActivity.RunOnUiThread(Tick); }, null, 1000, 1000);
            }
        }

        private void Tick()
        {
            if (mTimer == null)
                return;
            // A finishing activity stops the count without storing, so the saved time stays at the
            // last stored tick.
            if (mActivity.IsFinishing)
            {
                StopTimer();
                return;
            }

            RemainTime--;
            // Example: with 2 seconds left, one tick shows and stores 1, and the next reaches 0.
            if (RemainTime > 0)
            {
                ShowRemainTime();
                Store();
                return;
            }

            // A timer built with zero or fewer seconds also ends on its first tick, and the value
            // is clamped to 0.
            RemainTime = 0;
            IsCooling = false;
            StopTimer();
            mTextView.Visibility = ViewStates.Invisible;
            Store();
            if (mIndex == TimerIndex.TIMER_2 && RunTimeUp != null)
                RunTimeUp();
        }

        private void StopTimer()
        {
            // Exchange lets only one caller take and dispose the timer.
            Timer timer = Interlocked.Exchange(ref mTimer, null);
            if (timer != null)
                timer.Dispose();
        }

        private void ShowRemainTime()
        {
            // Example: 125 seconds becomes 2:05, passed as the first argument to the string
            // resource.
            int seconds = Math.Max(RemainTime, 0);
            mTextView.Text = string.Format(mActivity.GetString(mStringId), string.Format("{0}:{1:00}", seconds / 60, seconds % 60));
            mTextView.Visibility = ViewStates.Visible;
        }

        private void Store()
        {
            string prefs = mIndex == TimerIndex.TIMER_1 ? PRES_COOLDOWN : PRES_RUNTIME;
            mActivity.GetSharedPreferences(prefs, FileCreationMode.Private).Edit()
                .PutInt(KEY_REMAIN_TIME, RemainTime)
                .PutBoolean(KEY_COOLDOWN_COOLING_FLAG, IsCooling)
                .Commit();
        }
    }
}
