/*
 * Exercises the app's home screen end to end: each test starts from reset shared state, starts a
 * Host on the one data folder, sends it text commands and checks the text it returns, along with
 * the process-wide favourites and preferences managers and the cooldown shared preferences. Start
 * can be called again within a test to replay an app restart over the same saved data. Favourites
 * and Nearby split a screen dump at the nearby grid, so an assertion about one grid cannot match
 * text from the other. One test runs a PanelServer on free ports so that discovery and the
 * thumbnail have a real peer.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using AndroidHost;
using Panel;
using RemoteViewer;
using Xunit;
using ZALVEBEX.Utils;
using ZALVEBEX.Views;

namespace Tests
{
    /// <summary>
    /// The home screen (DiscoveryActivity) in the host, driven by typed commands. The app's managers
    /// are process-wide and keep the files folder they first saw, so the data folder stays for the
    /// whole run and each test starts with no favourites, default settings and no trial counters.
    /// </summary>
    public class HomeScreenTests : IDisposable
    {
        static readonly string dataDir = TestData.Dir;
        /// <summary>
        /// These are singletons and are not recreated per test, so Reset has to put their values
        /// back by hand.
        /// </summary>
        readonly AirFavoritesManager favorites = AirFavoritesManager.Instance;
        readonly AirPreferenceManager preferences = AirPreferenceManager.Instance;
        Host host;

        static HomeScreenTests ()
        {
            TestData.Use ();
        }

        public HomeScreenTests ()
        {
            // Runs before each test body, so a test that sets FirstUse or adds a favourite does so
            // over a known baseline.
            Reset ();
        }

        public void Dispose ()
        {
            // Null when a test never called Start, as in the watermark test.
            host?.Dispose ();
            Reset ();
        }

        void Reset ()
        {
            // Removes the shared preferences files, so the trial counters read through
            // CooldownPrefs start empty in every test.
            if (Directory.Exists (Path.Combine (dataDir, "shared_prefs"))) {
                Directory.Delete (Path.Combine (dataDir, "shared_prefs"), true);
            }
            TestData.RemoveFavorites ();
            // The preferences are set rather than deleted; the settings test expects RetryTimeout
            // 10 to survive a refused entry.
            preferences.FirstUse = false;
            preferences.AllowAnalytics = false;
            preferences.BeepWhenTouch = false;
            preferences.ViewOnlyEnabled = false;
            preferences.RetryTimeout = 10;
        }

        // Starts the app again in this test's data folder; seed runs before the app starts.
        void Start (Action<ISharedPreferencesEditor> seed = null)
        {
            // Each call replaces the running host, so a test can count several starts or check
            // what survived a restart.
            host?.Dispose ();
            host = new Host (dataDir);
            if (seed != null) {
                // The seed's values are committed before host.Start, so the app reads them on its
                // first screen, as the cooling-down test needs.
                var editor = CooldownPrefs ().Edit ();
                seed (editor);
                editor.Commit ();
            }
            host.Start ();
        }

        static ISharedPreferences CooldownPrefs ()
        {
            return Application.Context.GetSharedPreferences (TimerManager.PRES_COOLDOWN, FileCreationMode.Private);
        }

        string Run (params string[] commands)
        {
            // Outputs are joined in command order with nothing between them, so one string holds
            // every toast and the screen from a final "screen" command.
            return string.Concat (commands.Select (c => host.Execute (c)));
        }

        static string Favourites (string screen)
        {
            // The favourites grid comes before #gridViewNearby in the dump; a dump without that
            // marker makes IndexOf return -1, and Substring then throws
            // ArgumentOutOfRangeException.
            return screen.Substring (0, screen.IndexOf ("#gridViewNearby"));
        }

        static string Nearby (string screen)
        {
            return screen.Substring (screen.IndexOf ("#gridViewNearby"));
        }

        [Fact]
        public void StartShowsTheHomeScreenAndTheAnalyticsNoticeOnFirstUseOnly ()
        {
            // This is set after the constructor's Reset, so only this test sees the first-use
            // notice; the View only button is absent because Reset turned ViewOnlyEnabled off.
            preferences.FirstUse = true;
            Start ();
            string s = host.Execute ("screen");
            Assert.StartsWith ("activity DiscoveryActivity", s);
            Assert.Contains ("ActionBar #test_actionbar\n    ImageView image=mobile_icon_trial\n    TextView \"RemoteViewer\"", s);
            Assert.Contains ("Button \"Settings\" bg=ic_menu_preferences", s);
            Assert.DoesNotContain ("Button \"View only\"", s);
            Assert.Contains ("#gridViewFavorite\n    item 0\n      ImageView #airbaseImageView image=thumbnail_add\n      TextView #labelTextView \"Add favourite\"", s);
            Assert.Contains ("#gridViewNearby\n    item 0\n      ImageView #airbaseImageView image=thumbnail_refresh\n      TextView #labelTextView \"Refresh\"", s);
            Assert.Contains ("WaterMark \"Trial edition:", s);
            Assert.Contains ("CheckBox #checkBoxAllowAnalytics \"Allow anonymous usage data\" [x]", s);

            // The checkbox starts ticked, so one tap clears it, and OK saves AllowAnalytics as
            // false along with FirstUse.
            Run ("tap checkBoxAllowAnalytics", "tap okButton");
            Assert.False (preferences.FirstUse);
            Assert.False (preferences.AllowAnalytics);
            Assert.DoesNotContain ("checkBoxAllowAnalytics", host.Execute ("screen"));

            // After a restart with FirstUse saved as false, the notice must not appear.
            Start ();
            Assert.DoesNotContain ("checkBoxAllowAnalytics", host.Execute ("screen"));
        }

        [Fact]
        public void AnOutlinedWaterMarkWithNoTextIsDrawn ()
        {
            // Built as Util.PrepareFreeText builds the trial banner.
            var mark = new WaterMark (new Activity (), 2f, true, 0x4B00FF00, 0f) { Text = "" };
            // Drawing runs on a task, so a draw that never returns fails after five seconds
            // instead of hanging the run.
            var draw = Task.Run (() => mark.Draw (new Android.Graphics.Canvas (Android.Graphics.Bitmap.CreateBitmap (200, 40, Android.Graphics.Bitmap.Config.Argb8888))));
            Assert.True (draw.Wait (5000));
        }

        [Fact]
        public void AValidFavouriteAppearsInTheGridAndBadInputGivesItsToast ()
        {
            Start ();
            // Item 0 of the favourites grid is the Add favourite tile, so the new favourite lands
            // at item 1; the port field is left alone and the entry shows 6002.
            string s = Run ("item gridViewFavorite 0", "type EditTextDialogName Lab", "type EditTextDialogAddress 10.77.0.9", "button positive", "screen");
            Assert.Contains ("item 1\n      ImageView #airbaseImageView image=thumbnail_error\n      TextView #labelTextView \"Lab\"\n      TextView #remoteServiceAddressTextView \"10.77.0.9 (6002)\"", Favourites (s));
            Assert.DoesNotContain ("favoriteEmptyTextView", s);

            // Each case reopens the add dialog; the third repeats the address and port just saved,
            // so it must be refused as a duplicate.
            var cases = new[] {
                new[] { "bad host!", "6002", "Invalid address." },
                new[] { "10.77.0.8", "70000", "Invalid port." },
                new[] { "10.77.0.9", "6002", "This address is already a favourite." },
            };
            foreach (var c in cases) {
                s = Run ("item gridViewFavorite 0", "type EditTextDialogAddress " + c [0], "type EditTextDialogPort " + c [1], "button positive", "screen");
                Assert.Contains ("toast \"" + c [2] + "\"", s);
            }
            // Only the first favourite is saved, because all three entries were refused.
            Assert.Single (favorites.GetSnapshot ());
        }

        [Fact]
        public void AFavouriteIsEditedAndRemoved ()
        {
            // The favourite is added before Start so the app finds it on its first screen, at item
            // 1 after the Add tile.
            favorites.AddNewFavorite ("Lab", "10.77.0.9", "6002");
            Start ();
            string s = Run ("long gridViewFavorite 1", "tap Edit", "screen");
            Assert.Contains ("EditText #EditTextDialogName \"Lab\"\n  EditText #EditTextDialogAddress \"10.77.0.9\"\n  EditText #EditTextDialogPort \"6002\"", s);

            // A port that is not a number is refused, and the tile keeps 6002.
            s = Run ("type EditTextDialogPort many", "button positive", "screen");
            Assert.Contains ("toast \"Invalid port.\"", s);
            Assert.Contains ("\"10.77.0.9 (6002)\"", s);

            s = Run ("long gridViewFavorite 1", "tap Edit", "type EditTextDialogName Line 2", "type EditTextDialogPort 6003", "button positive", "screen");
            Assert.Contains ("TextView #labelTextView \"Line 2\"\n      TextView #remoteServiceAddressTextView \"10.77.0.9 (6003)\"", s);

            // Removing the last favourite shows the empty text view and leaves the manager with no
            // favourites.
            s = Run ("long gridViewFavorite 1", "tap Remove", "screen");
            Assert.DoesNotContain ("10.77.0.9", Favourites (s));
            Assert.Contains ("TextView #favoriteEmptyTextView", s);
            Assert.Empty (favorites.GetSnapshot ());
        }

        [Fact]
        public void ADiscoveredPanelAppearsNearbyAndMovesToFavourites ()
        {
            // Port 0 makes the panel take free ports; panel.Port is read back after Start to build
            // the expected address text.
            using (var panel = new PanelServer ("--name", "Panel 7", "--port", "0", "--http", "0")) {
                panel.Start ();
                Start ();
                // Each until result must start with found; the second waits for a tile image to
                // appear as a bitmap= entry instead of a named image.
                Assert.StartsWith ("found", host.Execute ("until \"Search for panels completed.\""));
                Assert.StartsWith ("found", host.Execute ("until bitmap="));
                string s = host.Execute ("screen");
                Assert.DoesNotContain ("ProgressBar", s);
                s = Nearby (s);
                string entry = "TextView #labelTextView \"Panel 7\"\n      TextView #remoteServiceAddressTextView \"10.77.0.1 (" + panel.Port + ")\"";
                Assert.Contains ("ImageView #airbaseImageView bitmap=", s);
                Assert.Contains (entry, s);

                // The panel's grid position, from the "item N" line above its name.
                string before = s.Substring (0, s.IndexOf (entry));
                // For example, if before ends in "item 2\n      ImageView ...", LastIndexOf finds
                // that "item ", skipping 5 characters gives "2\n...", and the split leaves "2";
                // the index is read from the dump because the test does not fix the tile order.
                string item = before.Substring (before.LastIndexOf ("item ") + 5).Split ('\n') [0];
                s = Run ("long gridViewNearby " + item, "tap \"Add to favourites\"", "screen");
                Assert.Contains (entry, Favourites (s));
                Assert.DoesNotContain ("Panel 7", Nearby (s));
                Assert.Equal ("Panel 7", favorites.GetSnapshot ().Single ().DeviceName);
            }
        }

        [Fact]
        public void SettingsAreSavedWithARetryTimeoutInRangeAndRefusedOutOfRange ()
        {
            Start ();
            // 61 is out of range, so the dialog stays open and nothing in it is saved, not even
            // the beep box ticked in the same dialog.
            string s = Run ("tap Settings", "type settingRetryTimeout 61", "tap settingBeepWhenTouch", "button positive", "screen");
            Assert.Contains ("toast \"Give a retry timeout from 5 to 60 seconds.\"", s);
            Assert.Contains ("dialog AlertDialog \"Settings\"", s);
            Assert.Equal (10, preferences.RetryTimeout);
            Assert.False (preferences.BeepWhenTouch);

            // 60, the top of the range, is accepted, and the beep tick still pending in the open
            // dialog is saved with it.
            s = Run ("type settingRetryTimeout 60", "button positive", "screen");
            Assert.DoesNotContain ("dialog", s);
            Assert.Equal (60, preferences.RetryTimeout);
            Assert.True (preferences.BeepWhenTouch);

            Start ();
            s = Run ("tap Settings", "screen");
            Assert.Contains ("CheckBox #settingBeepWhenTouch \"Beep on touch\" [x]", s);
            Assert.Contains ("EditText #settingRetryTimeout \"60\"", s);
        }

        [Fact]
        public void TheViewOnlyIconFollowsTheSetting ()
        {
            Start ();
            // Turning view-only on adds the View only button, with its selected icon, just before
            // Settings.
            string s = Run ("tap Settings", "tap settingViewOnly", "button positive", "screen");
            Assert.Contains ("Button \"View only\" bg=ic_view_only_selected\n    Button \"Settings\"", s);

            // Leaving view-only asks for the warning to be accepted again.
            RemoteViewerApplication.Instance.WarningDialogAccepted = true;
            // WarningDialogAccepted was set true above, so reading it as false shows that turning
            // view-only off cleared it.
            s = Run ("tap Settings", "tap settingViewOnly", "button positive", "screen");
            Assert.DoesNotContain ("View only", s);
            Assert.False (RemoteViewerApplication.Instance.WarningDialogAccepted);
        }

        [Fact]
        public void TheFifthResumePromptsAPurchase ()
        {
            // Four starts pass with no dialog; Reset cleared the counter, so the fifth start is
            // the one that prompts.
            for (int i = 1; i < 5; i++) {
                Start ();
                Assert.DoesNotContain ("dialog", host.Execute ("screen"));
            }
            Start ();
            string s = host.Execute ("screen");
            Assert.Contains ("dialog AlertDialog \"Trial edition\"\n  TextView \"RemoteViewer Trial waits 7 minutes between sessions.", s);
            // The -1 default makes a missing key fail this check; 0 shows the counter was written
            // back after the prompt.
            Assert.Equal (0, CooldownPrefs ().GetInt (TimerManager.KEY_COOLDOWN_RESUME_TIMES, -1));

            s = Run ("tap Yes", "screen");
            Assert.Contains ("intent Intent { act=android.intent.action.VIEW dat=market://details?id=com.example.remoteviewfull }", s);
            Assert.Contains ("WaterMark \"Trial edition:", s);
        }

        [Fact]
        public void ConnectingWhileCoolingPromptsAPurchaseAndConnectsNothing ()
        {
            favorites.AddNewFavorite ("Lab", "10.77.0.9", "6002");
            // The app was left with 3 seconds of its cooldown to go.
            Start (prefs => prefs.PutBoolean (TimerManager.KEY_COOLDOWN_COOLING_FLAG, true).PutInt (TimerManager.KEY_REMAIN_TIME, 3));
            // Tapping the favourite while cooling down shows the countdown and the trial dialog
            // instead of the warning, and no protocol object is created.
            string s = Run ("item gridViewFavorite 1", "screen");
            Assert.Contains ("TextView #coolingTimeText \"Cooling down: 0:0", s);
            Assert.Contains ("dialog AlertDialog \"Trial edition\"\n  TextView \"RemoteViewer Trial is cooling down between sessions.", s);
            Assert.DoesNotContain ("checkBoxAllowAnalytics", s);
            Assert.Null (RemoteViewerApplication.Instance.GeniusProtocol);

            // Waiting 4000 ms outlasts the 3 seconds seeded, so the cooldown ends; the true
            // default for the flag makes a missing key fail the check that follows.
            s = Run ("tap No", "wait 4000", "screen");
            Assert.DoesNotContain ("coolingTimeText", s);
            Assert.False (CooldownPrefs ().GetBoolean (TimerManager.KEY_COOLDOWN_COOLING_FLAG, true));
            Assert.Equal (0, CooldownPrefs ().GetInt (TimerManager.KEY_REMAIN_TIME, -1));

            // Once cooled down, connecting goes on to the warning.
            s = Run ("item gridViewFavorite 1", "screen");
            Assert.Contains ("CheckBox #checkBoxAllowAnalytics", s);
            Run ("tap cancelButton");
        }
    }
}
