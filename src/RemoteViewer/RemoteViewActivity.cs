using System;
using System.IO;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using RemoteViewer.Protocol;
using ZALVEBEX.Utils;

namespace RemoteViewer
{
    /// <summary>
    /// The panel's screen, live. DiscoveryActivity starts it once the protocol is connected; it
    /// joins the running protocol as a listener, shows each frame and sends the user's touches.
    /// </summary>
    [Activity(ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class RemoteViewActivity : Activity, IProtocolListener
    {
        private RemoteViewerApplication mApp;
        private AirPreferenceManager mPreferenceManager;

        private ImageView remoteImageView;
        private TextView errorMessageTextView;
        private ProgressBar indicatorProgressBar;
        private TableLayout diagTableLayout;
        private TextView resolutionTextView;
        private TextView colorModeTextView;
        private TextView frameRateTextView;
        private LinearLayout screencapBar;
        private TextView cooldownText;

        private TimerManager mTimerManager;
        private Timer diagnosisTimer;
        private MediaPlayer beepPlayer;

        // The frame on screen (UI thread only), and the next one, converted on the protocol's
        // thread and waiting for the UI thread to take it.
        private Bitmap currentBitmap;
        private Bitmap pendingBitmap;
        private readonly object frameLock = new object();
        // Where the held touch landed, in the panel's coordinates; null when nothing is held.
        private Point touchPoint;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            mApp = (RemoteViewerApplication)Application;
            mPreferenceManager = AirPreferenceManager.Instance;

            if (mPreferenceManager.WakeLock)
                Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            if (!mPreferenceManager.ShowStatusbar)
                Window.AddFlags(WindowManagerFlags.Fullscreen);

            SetContentView(Resource.Layout.remote_view_layout);
            remoteImageView = FindViewById<ImageView>(Resource.Id.remoteImageView);
            errorMessageTextView = FindViewById<TextView>(Resource.Id.errorMessageTextView);
            indicatorProgressBar = FindViewById<ProgressBar>(Resource.Id.indicatorProgressBar);
            diagTableLayout = FindViewById<TableLayout>(Resource.Id.diagTableLayout);
            resolutionTextView = FindViewById<TextView>(Resource.Id.resolutionTextView);
            colorModeTextView = FindViewById<TextView>(Resource.Id.colorModeTextView);
            frameRateTextView = FindViewById<TextView>(Resource.Id.frameRateTextView);
            screencapBar = FindViewById<LinearLayout>(Resource.Id.screencapBar);
            cooldownText = FindViewById<TextView>(Resource.Id.cooldownText);

            remoteImageView.Touch += OnScreenTouch;
            FindViewById<ImageButton>(Resource.Id.shareButton).Click += delegate { CaptureScreen(); };
            screencapBar.Visibility = mPreferenceManager.ShowScreencap ? ViewStates.Visible : ViewStates.Gone;

            if (mPreferenceManager.ShowDiagnosis)
            {
                diagTableLayout.Visibility = ViewStates.Visible;
                diagnosisTimer = new Timer(delegate { RunOnUiThread(UpdateDiagnosis); }, null, 1000, 1000);
            }
            if (mPreferenceManager.BeepWhenTouch)
                beepPlayer = MediaPlayer.Create(this, Resource.Raw.beep);

            // The session's time left was stored by DiscoveryActivity when the connection was made.
            int time = GetSharedPreferences(TimerManager.PRES_RUNTIME, FileCreationMode.Private).GetInt(TimerManager.KEY_REMAIN_TIME, TimerManager.RUN_TIME_MAX);
            mTimerManager = new TimerManager(this, time, cooldownText, Resource.String.session_time, TimerIndex.TIMER_2);
            mTimerManager.RunTimeUp += delegate
            {
                Toast.MakeText(this, GetString(Resource.String.session_time_over), ToastLength.Long).Show();
                Finish();
            };
            mTimerManager.StartCoolDownTimer();

            // The indicator shows until the first frame arrives.
            indicatorProgressBar.Visibility = ViewStates.Visible;
            mApp.StartGeniusProtocol(this);
        }

        public override void OnBackPressed()
        {
            Finish();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (diagnosisTimer != null)
                diagnosisTimer.Dispose();
            if (beepPlayer != null)
                beepPlayer.Release();
            // DiscoveryActivity's OnActivityResult then starts the cooldown.
            mApp.StopGeniusProtocol(this);
            mApp.DestroyGeniusProtocol();
        }

        private void OnScreenTouch(object sender, View.TouchEventArgs e)
        {
            GeniusProtocol protocol = mApp.GeniusProtocol;
            if (protocol == null || mPreferenceManager.ViewOnlyEnabled || remoteImageView.Width == 0 || remoteImageView.Height == 0)
                return;

            // The picture fills the view, so the touch is scaled from the view's size to the panel's.
            int x = Math.Max(0, Math.Min(protocol.ScreenWidth - 1, (int)(e.Event.GetX() * protocol.ScreenWidth / remoteImageView.Width)));
            int y = Math.Max(0, Math.Min(protocol.ScreenHeight - 1, (int)(e.Event.GetY() * protocol.ScreenHeight / remoteImageView.Height)));
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    if (protocol.OnTouchDown(x, y))
                    {
                        touchPoint = new Point(x, y);
                        if (beepPlayer != null)
                            beepPlayer.Start();
                        ShowFrame();
                    }
                    break;
                case MotionEventActions.Up:
                    protocol.OnTouchUp(x, y);
                    touchPoint = null;
                    ShowFrame();
                    break;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Shows currentBitmap; with TouchFeedback, a copy with a ring where the held touch landed.
        /// </summary>
        private void ShowFrame()
        {
            Bitmap shown = currentBitmap;
            if (shown == null)
                return;
            if (touchPoint != null && mPreferenceManager.TouchFeedback)
            {
                shown = currentBitmap.Copy(Bitmap.Config.Argb8888, true);
                Paint paint = new Paint();
                paint.Color = Color.Red;
                paint.StrokeWidth = 3;
                paint.SetStyle(Paint.Style.Stroke);
                new Canvas(shown).DrawCircle(touchPoint.X, touchPoint.Y, Math.Max(8, shown.Width / 40), paint);
            }
            remoteImageView.SetImageBitmap(shown);
        }

        /// <summary>
        /// Saves the screen as a PNG in the cache folder and opens it for notes.
        /// </summary>
        private void CaptureScreen()
        {
            if (currentBitmap == null)
                return;
            Java.IO.File file = new Java.IO.File(Util.GetCacheDirectory(), "ScreenShot.png");
            using (FileStream fs = System.IO.File.Create(file.AbsolutePath))
            {
                currentBitmap.Compress(Bitmap.CompressFormat.Png, 100, fs);
            }
            Intent intent = new Intent(this, typeof(ScreenCapNoteActivity));
            intent.PutExtra("ScreenShot", file.AbsolutePath);
            StartActivity(intent);
        }

        private void UpdateDiagnosis()
        {
            GeniusProtocol protocol = mApp.GeniusProtocol;
            if (protocol == null || !protocol.IsConnected())
                return;
            int colorModeId = protocol.ColorMode == ColorMode.GrayScale8Bit ? Resource.String.eight_bit_grayscale
                : protocol.ColorMode == ColorMode.RGB565 ? Resource.String.sixteen_bit_rgb565 : Resource.String.twentyfour_bit;
            resolutionTextView.Text = string.Format("{0}: {1} x {2}", GetString(Resource.String.resolution), protocol.ScreenWidth, protocol.ScreenHeight);
            colorModeTextView.Text = string.Format("{0}: {1}", GetString(Resource.String.color_mode), GetString(colorModeId));
            frameRateTextView.Text = string.Format("{0}: {1:0.0}", GetString(Resource.String.fps), protocol.FramesPerSecond);
        }

        #region Protocol listener

        public void OnConnect()
        {
            // A reconnect: the indicator stays until frames come again.
            RunOnUiThread(delegate
            {
                errorMessageTextView.Visibility = ViewStates.Gone;
            });
        }

        /// <summary>
        /// Runs on the protocol's thread, which reuses frameData once this returns, so the frame is
        /// converted here. While the UI thread has not yet taken the last frame, new ones are skipped.
        /// </summary>
        public void OnFrame(byte[] frameData)
        {
            GeniusProtocol protocol = mApp.GeniusProtocol;
            lock (frameLock)
            {
                if (pendingBitmap != null || protocol == null)
                    return;
            }
            Bitmap bitmap = ToBitmap(frameData, protocol.ScreenWidth, protocol.ScreenHeight, protocol.ColorMode);
            lock (frameLock)
            {
                pendingBitmap = bitmap;
            }
            RunOnUiThread(delegate
            {
                Bitmap previous = currentBitmap;
                lock (frameLock)
                {
                    currentBitmap = pendingBitmap;
                    pendingBitmap = null;
                }
                ShowFrame();
                if (previous != null)
                    previous.Recycle();
                indicatorProgressBar.Visibility = ViewStates.Gone;
                errorMessageTextView.Visibility = ViewStates.Gone;
            });
        }

        /// <summary>
        /// GrayScale8Bit and RGB565 (little-endian) frames are raw pixels; an RGB888 frame is the
        /// JPEG's length (u32) followed by the JPEG.
        /// </summary>
        public static Bitmap ToBitmap(byte[] frameData, int width, int height, ColorMode colorMode)
        {
            if (colorMode == ColorMode.RGB888)
                return BitmapFactory.DecodeByteArray(frameData, 4, BitConverter.ToInt32(frameData, 0));

            int[] pixels = new int[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                int r, g, b;
                if (colorMode == ColorMode.GrayScale8Bit)
                {
                    r = g = b = frameData[i];
                }
                else
                {
                    int p = frameData[2 * i] | frameData[2 * i + 1] << 8;
                    r = (p >> 11) << 3 | p >> 13;
                    g = (p >> 5 & 0x3F) << 2 | (p >> 9 & 3);
                    b = (p & 0x1F) << 3 | (p >> 2 & 7);
                }
                pixels[i] = unchecked((int)0xFF000000) | r << 16 | g << 8 | b;
            }
            return Bitmap.CreateBitmap(pixels, width, height, Bitmap.Config.Argb8888);
        }

        public void OnError(ProtocolError error, bool willThreadTerminate)
        {
            RunOnUiThread(delegate
            {
                string message = DiscoveryActivity.ProtocolErrorMessage(this, error);
                if (willThreadTerminate)
                {
                    Toast.MakeText(this, message, ToastLength.Short).Show();
                    Finish();
                }
                else
                {
                    // The protocol reconnects; the indicator shows until frames come again.
                    errorMessageTextView.Text = message;
                    errorMessageTextView.Visibility = ViewStates.Visible;
                    indicatorProgressBar.Visibility = ViewStates.Visible;
                }
            });
        }

        /// <summary>
        /// A reconnect found the panel asking for credentials that are no longer stored.
        /// </summary>
        public void OnLoginRequired()
        {
            RunOnUiThread(Finish);
        }

        #endregion
    }
}
