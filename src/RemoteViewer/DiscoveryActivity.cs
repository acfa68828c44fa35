/*
 * Runs the start screen of the trial viewer, which shows two grids: saved favorites and devices
 * found by network discovery. Each grid has a leading tile at position 0, which is add in one grid
 * and refresh in the other. Tapping an entry calls StartConnection. It passes a cooldown gate and
 * a warning-dialog gate, rebuilds the application's protocol object and waits for OnConnect,
 * OnError or OnLoginRequired. OnConnect starts the remote view for a result. Shared preferences
 * track a cooldown timer and counters of resumes and returns that ask the user to purchase every
 * fifth time. Manager events are subscribed in OnResume and removed in OnPause, and each handler
 * posts its work to the UI thread.
 */
using System;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Widget;
using MELNOTRA.Shared.Common.Analytics;
using ZALVEBEX;
using ZALVEBEX.Utils;
using Java.Lang;
using MonoDroid.ActionBarSample;
using RemoteViewer.Protocol;
using AndroidUri = Android.Net.Uri;
using RemoteViewer;
using ZALVEBEX.Views;
using Android.Content.Res;

namespace RemoteViewer
{

    /// <summary>
    /// Orientation and keyboard-hidden changes are handled by the activity itself, so rotating the
    /// device calls OnConfigurationChanged instead of recreating the activity and its managed
    /// dialogs.
    /// </summary>
    [Activity(Label = "@string/app_name_trial", Icon = "@drawable/mobile_icon_trial", MainLauncher = true, ConfigurationChanges=Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.KeyboardHidden)]
    public class DiscoveryActivity : Activity, RemoteViewer.Protocol.IProtocolListener
    {
        private const string TAG = "DiscoveryActivity";
        /// <summary>
        /// Application object that owns the current protocol instance and the WarningDialogAccepted
        /// flag that StartConnection checks before any full-control connection.
        /// </summary>
        private RemoteViewerApplication mApp;
        private AirFavoritesManager mFavoriteManager;
        private AirDiscoveryManager mDiscoveryManager;
        private AirPreferenceManager mPreferenceManager;
        private GoogleAnalyticsManager mAnalyticsManager;
        private ThumbnailManager mThumbnailManager;
        /// <summary>
        /// Always this activity; the closures and the nested login listener use it as their
        /// context.
        /// </summary>
        private DiscoveryActivity mContext;

        private ExpandableGridView gridViewFavorite;
        private FavoriteAdapter favoriteAdapter;
        private GridView gridViewNearby;
        private NearbyAdapter nearbyAdapter;

        /// <summary>
        /// Connection progress dialog. OnConnect and OnError act only while it is non-null, and a
        /// cancelled login also dismisses it through LoginOnDismissListener.
        /// </summary>
        private ProgressDialog progressDialog;
        /// <summary>
        /// Built lazily and set back to null by destroyLoginDialog after each dismissal, so
        /// OnLoginRequired builds a fresh one when the next login request arrives.
        /// </summary>
        private AlertDialog loginDialog;
        private AlertDialog mUpdateDialog = null;

        /// <summary>
        /// Kept so HandleSettingsDialog can dismiss it after the input is valid; it stays open
        /// otherwise.
        /// </summary>
        private AlertDialog settingsDialog;

        private MonoDroid.ActionBarSample.ActionBar fakeActionBar;

        private TextView favoriteEmptyTextView;
        private TextView nearbyEmptyTextView;

        // for dialogs
        private const int CONNECTION_ADD_ENTRY_DIALOG = 1;
        private const int CONNECTION_EDIT_ENTRY_DIALOG = 2;
        private const int LONG_PRESS_FAVORITE_ITEM_LIST_DIALOG = 3;
        private const int LONG_PRESS_NEARBY_ITEM_LIST_DIALOG = 4;
        /// <summary>
        /// SETTINGS_DIALOG is handled differently from the other ids in OnCreateDialog, which shows
        /// it at once to reach its positive button.
        /// </summary>
        private const int SETTINGS_DIALOG = 5;
        private const int PURCHASE_DIALOG = 6;

        // for settings

        private const int MIN_RETRY_TIMEOUT = 5;
        /// <summary>
        /// Inclusive bounds for the retry timeout that HandleSettingsDialog accepts. A value
        /// outside them, or text that does not parse, keeps the settings dialog open with a toast.
        /// </summary>
        private const int MAX_RETRY_TIMEOUT = 60;

        /// <summary>
        /// Port used when a caller gives none, and pre-filled in the add-favorite dialog by
        /// OnPrepareDialog.
        /// </summary>
        public const ushort DEFAULT_PORT = 6002;

        // for add/edit dialog window, created in onCreate
        private EditText addNameEditText;
        /// <summary>
        /// The add and edit dialog factories set these each time they build their dialog.
        /// OnPrepareDialog and the OK handlers read them, so they hold views only after the
        /// matching dialog has been created once.
        /// </summary>
        private EditText addAddresseEditText;
        private EditText addPortEditText;
        private EditText editNameEditText;
        private EditText editAddresseEditText;
        private EditText editPortEditText;

        // for settings window, created in onCreate
        private EditText editRetryTimeoutEditText;
        private CheckBox showDiagnosisCheckBox;
        private CheckBox touchVisualFeedbackCheckBox;
        private CheckBox beepWhenTouchCheckBox;
        private CheckBox wakelockCheckBox;
        private CheckBox viewOnlyCheckBox;
        private CheckBox showStatusbarCheckBox;
        private CheckBox showScreencapCheckBox;

        private Button analyticsNoticeButton;
        private Button securityRecommendationsButton;

        private Dialog mAnalyticsDialog = null;
        private Dialog mSecurityRecommendationsDialog = null;

        /// <summary>
        /// Adapter positions of the last long-pressed entries. They are always at least 1, because
        /// position 0 is the add or refresh tile. The long-press menus, the edit dialog and
        /// OnPrepareDialog read them later.
        /// </summary>
        private int mLongPressFavoriteItemPosition;
        private int mLongPressNearbyItemPosition;

        private EditText editText_username;
        private EditText editText_password;

        private Dialog mWarningDialog = null;

        /// <summary>
        /// The warning dialog's state is copied into these fields so OnSaveInstanceState can save
        /// it and OnResume can reopen the dialog with the same target and checkbox state.
        /// </summary>
        private bool mIsWarningDialogShowing;
        private bool mIsCheckboxChecked;
        private string mWarningDialogAddress;
        private ushort mWarningDialogPort;

        /// <summary>
        /// Handlers are built once in OnCreate and kept in fields, so the same delegate instances
        /// can be added in OnResume and removed in OnPause.
        /// </summary>
        private Action<RemoteApplication> thumbnailUpdate;
        private Action favoriteUpdate;
        private Action discoveryUpdate;

        private Action<DiscoveryState> discoveryComplete;


        WaterMark freeText;
        LinearLayout freeTextLinearLayout;
        /// <summary>
        /// Created in OnCreate from the stored remaining time. Its IsCooling state blocks
        /// StartConnection, and OnConnect and OnActivityResult drive it.
        /// </summary>
        TimerManager mTimerManager = null;
        private TextView coolDownText = null;
        /// <summary>
        /// Set by OnActivityResult so the OnResume that follows skips the resume counter; OnResume
        /// clears it again.
        /// </summary>
        private bool returnedFromRemote = false;

        private TextView copyright = null;
        private Button upgrade = null;
        private LinearLayout upgradeLayout = null;
        private string version = "";
        private Button privNotice = null;
        private LinearLayout privNoticeLayout = null;
        private LinearLayout statusBarLayout = null;
        private LinearLayout screenCapLayout = null;
        private LinearLayout showAnalyticsNoticeLayout = null;

        void hidePurchaseUI()
        {
            hidePurchaseButtons();
            if (fakeActionBar != null)
                fakeActionBar.SetTitle(Resource.String.app_name_trial);
            if (copyright != null) {
                copyright.Text = string.Format("{0} {1} {2}\n{3}", GetString(Resource.String.app_name_trial), GetString(Resource.String.as_is), version, GetString(Resource.String.disclaimer));
            }

        }

        /// <summary>
        /// Order matters here. Managers and views are fetched before the adapters are created,
        /// because the adapter constructors read manager snapshots and the empty-text views, and
        /// NearbyAdapter also reads fakeActionBar.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            mContext = this;

            mApp = (RemoteViewerApplication)mContext.Application;

            // Acceptance is cleared on each creation, so the warning dialog comes back before the
            // first full-control connection. If the activity is being restored,
            // OnRestoreInstanceState runs later and brings back the saved value.
            mApp.WarningDialogAccepted = false;
            // Set screen preferred orientation to landscape
            mApp.PreferredWidth = WindowManager.DefaultDisplay.Width;
            mApp.PreferredHeight = WindowManager.DefaultDisplay.Height;
            // Swaps the values so the width is the longer side; for example, a 720x1280 portrait
            // display is stored as 1280 wide by 720 high.
            if (mApp.PreferredHeight > mApp.PreferredWidth)
            {
                int preferredHeight = mApp.PreferredHeight;
                mApp.PreferredHeight = mApp.PreferredWidth;
                mApp.PreferredWidth = preferredHeight;
            }

            mFavoriteManager = AirFavoritesManager.Instance;
            mFavoriteManager.CheckSp2Favoritedata(this);
            mDiscoveryManager = AirDiscoveryManager.Instance;
            mPreferenceManager = AirPreferenceManager.Instance;
            mThumbnailManager = ThumbnailManager.Instance;
            mAnalyticsManager = GoogleAnalyticsManager.Instance;


            SetContentView(Resource.Layout.DiscoveryActivity);

            gridViewFavorite = FindViewById<ExpandableGridView>(Resource.Id.gridViewFavorite);
            gridViewNearby = FindViewById<GridView>(Resource.Id.gridViewNearby);

            fakeActionBar = FindViewById<MonoDroid.ActionBarSample.ActionBar>(Resource.Id.test_actionbar);

            favoriteEmptyTextView = FindViewById<TextView>(Resource.Id.favoriteEmptyTextView);
            nearbyEmptyTextView = FindViewById<TextView>(Resource.Id.nearbyEmptyTextView);

            this.freeTextLinearLayout = FindViewById<LinearLayout>(Resource.Id.freeTextLinearLayout);
            this.coolDownText = FindViewById<TextView>(Resource.Id.coolingTimeText);
            // The cooldown label starts hidden and is handed to the TimerManager created below.
            coolDownText.Visibility = ViewStates.Invisible;
            ZALVEBEX.Utils.Util.PrepareFreeText(this, freeTextLinearLayout, ref freeText, Resource.Drawable.HumanPresence, Resource.String.usage_warning_trial, 0);
            freeTextLinearLayout.Visibility = ViewStates.Visible;
            // The remaining cooldown time is kept across launches; when no value has been stored,
            // the timer starts from the full COOL_DOWN_TIME_MAX.
            var time = GetSharedPreferences(TimerManager.PRES_COOLDOWN, FileCreationMode.Private).GetInt(TimerManager.KEY_REMAIN_TIME, TimerManager.COOL_DOWN_TIME_MAX);

            // Initialize and start cooldown timer
            mTimerManager = new TimerManager(this, time, this.coolDownText, Resource.String.cooling_time, TimerIndex.TIMER_1);

            // PrepareCoolingFlag writes this flag on every pause and right after a connection. If
            // the app stopped during a cooldown, the countdown resumes here with the stored
            // remaining time.
            var isCooling = GetSharedPreferences(TimerManager.PRES_COOLDOWN, FileCreationMode.Private).GetBoolean(TimerManager.KEY_COOLDOWN_COOLING_FLAG, false);
            if (isCooling)
            {
                // Need to resume cool down
                StartCoolDown();
            }

            // Sets the title and action icons; later changes to view-only mode rebuild them
            // through RefreshFakeActionBar.
            BuildFakeActionBar();            

            favoriteAdapter = new FavoriteAdapter(this);
            gridViewFavorite.Adapter = favoriteAdapter;
            // Position 0 is the add tile, so a tap there opens the add dialog. Real favorites
            // start at position 1, and the adapter maps position p to list item p-1.
            gridViewFavorite.ItemClick += delegate(object sender, AdapterView.ItemClickEventArgs e)
            {
                if (e.Position > 0)
                {
                    AirApplication serverToConnect = favoriteAdapter[e.Position];
                    StartConnection(serverToConnect.HostString, serverToConnect.RemoteDisplayPort);

                }
                else
                {
                    ShowDialog(CONNECTION_ADD_ENTRY_DIALOG);
                }
            };
            // A long press on the add tile is ignored. For an entry, the position is saved before
            // the menu is shown, because the managed menu dialog is built once and reads the field
            // only when an item is picked.
            gridViewFavorite.ItemLongClick += delegate(object sender, AdapterView.ItemLongClickEventArgs e)
            {
                if (e.Position > 0)
                {
                    mLongPressFavoriteItemPosition = e.Position;
                    ShowDialog(LONG_PRESS_FAVORITE_ITEM_LIST_DIALOG);
                }
            };

            nearbyAdapter = new NearbyAdapter(this);
            gridViewNearby.Adapter = nearbyAdapter;
            // A discovery pass starts as soon as the adapter exists; later passes start from the
            // refresh tile at position 0.
            nearbyAdapter.StartDiscovery();
            gridViewNearby.ItemClick += delegate(object sender, AdapterView.ItemClickEventArgs e)
            {
                // Tapping position 0 restarts discovery. Nearby entries connect on the port
                // they announced, as the long-press "connect" action does.
                if (e.Position > 0)
                {
                    StartConnection(nearbyAdapter[e.Position].HostString, nearbyAdapter[e.Position].RemoteDisplayPort);
                }
                else
                {
                    nearbyAdapter.StartDiscovery();
                }
            };
            gridViewNearby.ItemLongClick += delegate(object sender, AdapterView.ItemLongClickEventArgs e)
            {
                if (e.Position > 0)
                {
                    mLongPressNearbyItemPosition = e.Position;
                    ShowDialog(LONG_PRESS_NEARBY_ITEM_LIST_DIALOG);
                }
            };

            // Builds the login dialog ahead of time so OnLoginRequired can show it straight away;
            // it is rebuilt whenever destroyLoginDialog has cleared the field.
            RunOnUiThread(delegate()
            {
                if (loginDialog == null)
                {
                    loginDialog = generateLoginDialog();
                }
            });

            // A changed thumbnail belongs to either a favorite or a nearby device. Favorites are
            // checked first, and the nearby list is checked only when no favorite matched, so a
            // device in both lists refreshes only the favorites grid.
            thumbnailUpdate = delegate(RemoteApplication ra)
            {
                RunOnUiThread(delegate()
                {
                    if (favoriteAdapter.CheckUpdate(ra) == false)
                    {
                        nearbyAdapter.CheckUpdate(ra);
                    }
                });
            };

            favoriteUpdate = delegate()
            {
                RunOnUiThread(delegate()
                {
                    favoriteAdapter.NotifyDataSetChanged();
                });
            };

            discoveryUpdate = delegate()
            {
                RunOnUiThread(delegate()
                {
                    nearbyAdapter.NotifyDataSetChanged();
                });
            };

            // Runs when a discovery pass ends. It clears the searching state and shows a toast for
            // an internal failure, a network failure, or a normal finish. It then queues every
            // favorite for a thumbnail refresh, including those that discovery did not find.
            discoveryComplete = delegate(DiscoveryState s)
            {
                RunOnUiThread(delegate()
                {
                    // StopDiscovery acts only while a pass is running. It hides the action-bar
                    // progress indicator, and if the list is still empty it switches the empty
                    // text to the no-service message.
                    nearbyAdapter.StopDiscovery();

                    string errorMessage = null;
                    switch (s)
                    {
                        case DiscoveryState.INTERNAL_FAILURE:
                            errorMessage = GetString(Resource.String.internal_failure);
                            break;
                        case DiscoveryState.NETWORK_FAILURE:
                            errorMessage = GetString(Resource.String.network_failure);
                            break;
                        default:
                            errorMessage = GetString(Resource.String.remote_service_discovery_completed);
                            break;
                    }
                    Toast.MakeText(this, errorMessage, ToastLength.Short).Show();

                    // refresh thumbnail in favorite for offline device
                    mThumbnailManager.ResetRefreshList();
                    mThumbnailManager.AddToRefreshList(AirFavoritesManager.Instance.GetSnapshot());
                });
            };

            // FirstUse stays true until the analytics dialog's OK button clears it, so the notice
            // comes back on every creation until the user confirms it.
            if (mPreferenceManager.FirstUse)
            {
                //Code for first user notice.
                ShowAnalyticsDialog();
            }

        }

        /// <summary>
        /// The activity is not recreated on rotation, so the action bar and the usage-warning
        /// banner are rebuilt here after the configuration change.
        /// </summary>
        public override void OnConfigurationChanged(Configuration newConfig)
        {
            //calling function to reset actionbar
            RefreshFakeActionBar();
            ZALVEBEX.Utils.Util.PrepareFreeText(this, freeTextLinearLayout, ref freeText, Resource.Drawable.HumanPresence, Resource.String.usage_warning_trial, 0);
            base.OnConfigurationChanged(newConfig);
        }

        /// <summary>
        /// Adds actions without clearing the existing ones, so every call after OnCreate must go
        /// through RefreshFakeActionBar to avoid duplicate icons. The view-only icon has no click
        /// handler and only shows the mode; the settings icon opens the managed settings dialog.
        /// </summary>
        private void BuildFakeActionBar()
        {
            fakeActionBar.SetTitle(Resource.String.app_name);
            fakeActionBar.SetHomeAction(new ActionBarAction(this, Resource.Drawable.mobile_icon_trial, null, null));
            
            if (mPreferenceManager.ViewOnlyEnabled)
            {
                fakeActionBar.AddAction(new ActionBarAction(this, Resource.Drawable.ic_view_only_selected, GetString(Resource.String.view_only_configuration), null));
            }

            fakeActionBar.AddAction(new ActionBarAction(this, Resource.Drawable.ic_menu_preferences, GetString(Resource.String.settings), delegate(View a)
            {
                ShowDialog(SETTINGS_DIALOG);
            }));
        }

        private void RefreshFakeActionBar()
        {
            fakeActionBar.RemoveAllActions();
            BuildFakeActionBar();
        }

        /// <summary>
        /// Gates run in order. During a cooldown, a purchase prompt appears and nothing connects.
        /// Otherwise the warning dialog takes over unless it was accepted or view-only mode is on,
        /// and its buttons call back here once the user chooses. Only after both gates is any
        /// earlier protocol instance stopped and destroyed, and a new one created for this address
        /// and port.
        /// </summary>
        private void StartConnection(string address, ushort port = DEFAULT_PORT)
        {

            if (mTimerManager.IsCooling)
            {
                askPurchase(Resource.String.coolingDlgMsg);

                return;
            }

            // Because ViewOnlyEnabled is checked here, view-only connections never show the
            // warning. Turning view-only off in settings resets acceptance, so the warning appears
            // again.
            if(mApp.WarningDialogAccepted == false && mPreferenceManager.ViewOnlyEnabled == false)
            {
                ShowWarningDialog(address, port);
                return;
            }
            mApp.StopGeniusProtocol(this);
            mApp.DestroyGeniusProtocol();
            mApp.CreateGeniusProtocol(address, port);
            progressDialog = new ProgressDialog(mContext);

            progressDialog.SetMessage(GetString(Resource.String.progress_dialog_connection));
            // Cancel stops and destroys the protocol instance created just above.
            progressDialog.SetButton(GetString(Android.Resource.String.Cancel), delegate(object a, DialogClickEventArgs b)
            {
                mApp.StopGeniusProtocol(this);
                mApp.DestroyGeniusProtocol();
            });
            progressDialog.Show();

            // Started last, after progressDialog is set, because OnConnect and OnError do their
            // work only while the progress dialog exists.
            mApp.StartGeniusProtocol(this);
        }

        /// <summary>
        /// The managed-dialog mechanism calls this once per id and reuses the result;
        /// OnPrepareDialog refills it before each showing. Unknown ids return null.
        /// </summary>
        protected override Dialog OnCreateDialog(int id)
        {

            switch (id)
            {
                case CONNECTION_ADD_ENTRY_DIALOG:
                    return createAddEntryDialog();
                case CONNECTION_EDIT_ENTRY_DIALOG:
                    return createEditEntryDialog();
                case LONG_PRESS_FAVORITE_ITEM_LIST_DIALOG:
                    return createLongPressFavoriteItemDialog();
                case LONG_PRESS_NEARBY_ITEM_LIST_DIALOG:
                    return createLongPressNearbyItemDialog();
                case SETTINGS_DIALOG:
                    // An AlertDialog's buttons exist only after it has been shown, so the dialog
                    // is shown here before GetButton. Attaching Click directly to the button takes
                    // over its default click-then-dismiss behavior, so HandleSettingsDialog
                    // decides when the dialog closes.
                    settingsDialog = createSettingsDialog();
                    settingsDialog.Show();

                    settingsDialog.GetButton((int)DialogButtonType.Positive).Click += HandleSettingsDialog;
                    return settingsDialog;

                default:
                    return null;
            }
        }



        /// <summary>
        /// AddNewFavorite receives the raw text and does the validation. A duplicate, a bad address
        /// or a bad port comes back as a result code and is reported in a toast; on success,
        /// nothing more is done here.
        /// </summary>
        private Dialog createAddEntryDialog()
        {
            var dialogView = LayoutInflater.From(mContext).Inflate(Resource.Layout.ConnectionEntryDialog, null);
            addNameEditText = dialogView.FindViewById<EditText>(Resource.Id.EditTextDialogName);
            addAddresseEditText = dialogView.FindViewById<EditText>(Resource.Id.EditTextDialogAddress);
            addPortEditText = dialogView.FindViewById<EditText>(Resource.Id.EditTextDialogPort);
            return new AlertDialog.Builder(mContext).SetTitle(GetString(Resource.String.add_favorite_dialog_title)).SetView(dialogView).
                SetPositiveButton(Android.Resource.String.Ok, delegate(object sender, DialogClickEventArgs e)
                {
                    var result = mFavoriteManager.AddNewFavorite(addNameEditText.Text, addAddresseEditText.Text, addPortEditText.Text);
                    // Result codes with no case here, such as OK, leave the message empty; the
                    // check below shows a toast only for results other than OK.
                    string errorMessage = "";
                    switch (result)
                    {
                        case AddNewFavoriteResult.ALREADY_ADDED:
                            errorMessage = GetString(Resource.String.address_already_exist);
                            break;
                        case AddNewFavoriteResult.INVALID_IPADDRESS:
                            errorMessage = GetString(Resource.String.invalid_address);
                            break;
                        case AddNewFavoriteResult.INVALID_PORT:
                            errorMessage = GetString(Resource.String.invalid_port);
                            break;
                    }
                    if (result != AddNewFavoriteResult.OK)
                    {
                        Toast.MakeText(mContext, errorMessage, ToastLength.Short).Show();
                    }
                }).SetNegativeButton(Android.Resource.String.Cancel, delegate(object sender, DialogClickEventArgs e) { }).Create();
        }

        /// <summary>
        /// The edited entry is built before validation, so ushort.Parse throws for text such as abc
        /// or 70000 (above 65535). The catch then reports any exception from the block as an
        /// invalid port. Replace checks the address and port and returns a result code.
        /// </summary>
        private Dialog createEditEntryDialog()
        {
            var dialogView = LayoutInflater.From(mContext).Inflate(Resource.Layout.ConnectionEntryDialog, null);
            editNameEditText = dialogView.FindViewById<EditText>(Resource.Id.EditTextDialogName);
            editAddresseEditText = dialogView.FindViewById<EditText>(Resource.Id.EditTextDialogAddress);
            editPortEditText = dialogView.FindViewById<EditText>(Resource.Id.EditTextDialogPort);
            Android.Util.Log.Debug(TAG, "mLongPressFavoriteItemPosition: " + mLongPressFavoriteItemPosition);
            return new AlertDialog.Builder(mContext).SetTitle(GetString(Resource.String.edit_favorite_dialog_title)).SetView(dialogView).
                SetPositiveButton(Android.Resource.String.Ok, delegate(object sender, DialogClickEventArgs e)
                {
                    try
                    {
                        // The saved long-press position is read when OK is pressed, not when the
                        // dialog was built, so the reused dialog always edits the favorite that
                        // was long-pressed last.
                        AirApplication current = favoriteAdapter[mLongPressFavoriteItemPosition];
                        AirApplication edited = new AirApplication(editNameEditText.Text, editAddresseEditText.Text, ushort.Parse(editPortEditText.Text));
                        var result = mFavoriteManager.Replace(current, edited);
                        string errorMessage = "";
                        switch (result)
                        {
                            case AddNewFavoriteResult.INVALID_IPADDRESS:
                                errorMessage = GetString(Resource.String.invalid_address);
                                break;
                            case AddNewFavoriteResult.INVALID_PORT:
                                errorMessage = GetString(Resource.String.invalid_port);
                                break;
                        }
                        if (result != AddNewFavoriteResult.OK)
                        {
                            Toast.MakeText(mContext, errorMessage, ToastLength.Short).Show();
                        }
                    }
                    catch
                    {
                        Toast.MakeText(mContext, GetString(Resource.String.invalid_port), ToastLength.Short).Show();
                    }
                }).SetNegativeButton(Android.Resource.String.Cancel, delegate(object sender, DialogClickEventArgs e) { }).Create();
        }

        /// <summary>
        /// The item order fixes the Which values: 0 connects, 1 edits, 2 removes. The favorite is
        /// looked up by the saved position at click time.
        /// </summary>
        private Dialog createLongPressFavoriteItemDialog()
        {
            return new AlertDialog.Builder(mContext).SetItems(new string[] { GetString(Resource.String.connect), GetString(Resource.String.edit), GetString(Resource.String.remove) },
                delegate(object sender, DialogClickEventArgs e)
                {
                    AirApplication currentItem = favoriteAdapter[mLongPressFavoriteItemPosition];
                    switch (e.Which)
                    {
                        case 0:
                            StartConnection(currentItem.HostString, currentItem.RemoteDisplayPort);
                            break;

                        case 1:
                            // Editing opens a second managed dialog, which OnPrepareDialog fills
                            // from the same saved position before it appears.
                            ShowDialog(CONNECTION_EDIT_ENTRY_DIALOG);
                            break;

                        case 2:
                            mFavoriteManager.RemoveFromFavorites(currentItem);
                            break;
                    }
                }).Create();
        }

        /// <summary>
        /// Nearby menu: 0 connects on the port the device announced, and 1 copies the discovered
        /// device into the favorites list.
        /// </summary>
        private Dialog createLongPressNearbyItemDialog()
        {
            return new AlertDialog.Builder(mContext).SetItems(new string[] { GetString(Resource.String.connect), GetString(Resource.String.add_to_favorites) },
                delegate (object sender, DialogClickEventArgs e)
                {
                    AirApplication currentItem = nearbyAdapter[mLongPressNearbyItemPosition];
                    switch (e.Which)
                    {
                        case 0:
                            StartConnection(currentItem.HostString, currentItem.RemoteDisplayPort);
                            break;

                        case 1:
                            mFavoriteManager.AddDiscoveryToFavorites(currentItem);
                            break;
                    }
                }).Create();
        }
        // Couple of methods to help manage cool downing, timer and purchase
        void askPurchase(int resId, bool isQuit = false)
        {
            // resId must name a format string with one placeholder, which is filled with the trial
            // app name. Yes opens the store listing; when isQuit is set, either answer also
            // finishes this activity.
            AlertDialog resultDialog;

            TextView message = new TextView(this);
            message.Text = string.Format(GetString(resId), GetString(Resource.String.app_name_trial));

            LinearLayout layout = new LinearLayout(this);
            message.Gravity = GravityFlags.Left;
            message.TextSize = 18;
            message.SetTextColor(Android.Graphics.Color.White);

            // The message is a TextView in a layout with side margins of 10, which lets it set its
            // own size, color and alignment.
            LinearLayout.LayoutParams p = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
            p.SetMargins(10, 0, 10, 0);

            layout.AddView(message, p);

            resultDialog = new AlertDialog.Builder(mContext)
            .SetTitle(GetString(Resource.String.remainingTimeDlgTitle))
            .SetView(layout)
            .SetPositiveButton(Android.Resource.String.Yes, delegate(object sender, DialogClickEventArgs e)
            {
                PurchaseIt();
                if (isQuit)
                {
                    mContext.Finish();
                }

            })
            .SetNegativeButton(Android.Resource.String.No, delegate(object sender, DialogClickEventArgs e)
            {
                if (isQuit)
                {
                    mContext.Finish();
                }
            })
            .Create();

            resultDialog.Show();
        }

        /// <summary>
        /// Saves the current IsCooling value so a later OnCreate knows whether to resume the
        /// countdown. It runs on every pause and right after OnConnect sets IsCooling.
        /// </summary>
        void PrepareCoolingFlag()
        {
            GetSharedPreferences(TimerManager.PRES_COOLDOWN, FileCreationMode.Private)
                .Edit().PutBoolean(TimerManager.KEY_COOLDOWN_COOLING_FLAG, mTimerManager.IsCooling).Commit();
        }

        void StartCoolDown()
        {
            mTimerManager.StartCoolDownTimer();
        }

        /// <summary>
        /// Request code 101 is the remote view started by OnConnect. The result code and data are
        /// not read, so every return counts. Each return starts the cooldown, and every fifth one
        /// also shows a purchase prompt: the counter goes from 4 to 5, the prompt appears, and 0 is
        /// written back.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
        {
            if (requestCode == 101)
            {
                int returnedFromRemoteCounter = GetSharedPreferences(TimerManager.PRES_COOLDOWN, FileCreationMode.Private).GetInt(TimerManager.KEY_RETURNED_FROM_REMOTE_COUNTER, 0);
                returnedFromRemoteCounter++;

                if (returnedFromRemoteCounter >= 5)
                {
                    returnedFromRemoteCounter = 0;
                    askPurchase(Resource.String.usage10mins);
                }
                GetSharedPreferences(TimerManager.PRES_COOLDOWN, FileCreationMode.Private).Edit().PutInt(TimerManager.KEY_RETURNED_FROM_REMOTE_COUNTER, returnedFromRemoteCounter).Commit();

                StartCoolDown();
                // Marks this return so the OnResume that follows does not also count as a resume.
                returnedFromRemote = true;
            }
        }

        /// <summary>
        /// Does nothing until the settings dialog has created the upgrade button. Making a view
        /// invisible alone would keep its space, so its height and layout params are set to zero to
        /// collapse the row.
        /// </summary>
        void hidePurchaseButtons()
        {
            if (upgrade == null)
                return;
            upgrade.Visibility = ViewStates.Invisible;
            upgrade.SetHeight(0);
            upgradeLayout.LayoutParameters = new LinearLayout.LayoutParams(0, 0);
            upgradeLayout.Visibility = ViewStates.Invisible;
            if (coolDownText != null)
                coolDownText.Visibility = ViewStates.Invisible;
            if(freeTextLinearLayout != null)
                freeTextLinearLayout.Visibility = ViewStates.Invisible;
        }

        /// <summary>
        /// Opens the full version's store listing with a view intent and a market URI.
        /// </summary>
        void PurchaseIt()
        {
            Intent purchase = new Intent(Intent.ActionView);
            purchase.SetData(Android.Net.Uri.Parse("market://details?id=com.example.remoteviewfull"));
            this.StartActivity(purchase);
        }

        private AlertDialog createSettingsDialog()
        {
            var dialogView = LayoutInflater.From(mContext).Inflate(Resource.Layout.Settings, null);
            dialogView.SetMinimumWidth(Window.WindowManager.DefaultDisplay.Width);


            PackageInfo packageInfo = PackageManager.GetPackageInfo(this.PackageName, 0);
            version = packageInfo.VersionName;
            copyright = (TextView)dialogView.FindViewById(Resource.Id.CopyrightText);
            copyright.Text = string.Format("{0} {1} {2}\n{3}", GetString(Resource.String.app_name), GetString(Resource.String.as_is), version, GetString(Resource.String.disclaimer));

            if (mContext.WindowManager.DefaultDisplay.Width < 460)
                copyright.SetMinWidth(mContext.WindowManager.DefaultDisplay.Width);

            showDiagnosisCheckBox = dialogView.FindViewById<CheckBox>(Resource.Id.settingShowDiagnosis);
            touchVisualFeedbackCheckBox = dialogView.FindViewById<CheckBox>(Resource.Id.settingTouchFeedback);
            beepWhenTouchCheckBox = dialogView.FindViewById<CheckBox>(Resource.Id.settingBeepWhenTouch);
            wakelockCheckBox = dialogView.FindViewById<CheckBox>(Resource.Id.settingWakelock);
            viewOnlyCheckBox = dialogView.FindViewById<CheckBox>(Resource.Id.settingViewOnly);
            showStatusbarCheckBox = dialogView.FindViewById<CheckBox>(Resource.Id.settingshowStatusbar);
            showScreencapCheckBox = dialogView.FindViewById<CheckBox>(Resource.Id.settingshowScreencap);
            analyticsNoticeButton = dialogView.FindViewById<Button>(Resource.Id.analyticsNoticeButton);
            securityRecommendationsButton = dialogView.FindViewById<Button>(Resource.Id.securityRecommendationsButton);
            editRetryTimeoutEditText = dialogView.FindViewById<EditText>(Resource.Id.settingRetryTimeout);
            upgrade = dialogView.FindViewById<Button>(Resource.Id.upgrade);
            upgradeLayout = (LinearLayout)dialogView.FindViewById(Resource.Id.upgradeLayout);
            upgrade.Click += delegate(object sender, System.EventArgs e)
            {
                PurchaseIt();
            };
            privNotice = dialogView.FindViewById<Button>(Resource.Id.privacyNotice);
            privNoticeLayout = (LinearLayout)dialogView.FindViewById(Resource.Id.privacyNoticeLayout);
            //Code to hide some misc things:
            privNotice.Visibility = ViewStates.Invisible;
            // A zero height and zero-size layout params collapse the privacy-notice row instead of
            // leaving an empty gap where it was.
            privNotice.SetHeight(0);
            privNoticeLayout.LayoutParameters = new LinearLayout.LayoutParams(0, 0);
            privNoticeLayout.Visibility = ViewStates.Invisible;
            statusBarLayout = (LinearLayout)dialogView.FindViewById(Resource.Id.statusBarLayout);
            screenCapLayout = (LinearLayout)dialogView.FindViewById(Resource.Id.screenCapLayout);
            showAnalyticsNoticeLayout = (LinearLayout)dialogView.FindViewById(Resource.Id.showAnalyticsNoticeLayout);
            analyticsNoticeButton.Click += delegate(object sender, System.EventArgs e)
            {
                ShowAnalyticsDialog();
            };
            securityRecommendationsButton.Click += delegate(object sender, System.EventArgs e)
            {
                ShowSecurityDialog();
            };
            // OK gets no listener here; after the dialog is shown, OnCreateDialog attaches
            // HandleSettingsDialog directly to that button.
            return new Android.App.AlertDialog.Builder(mContext).SetTitle(GetString(Resource.String.settings))
                .SetView(dialogView)
                .SetIcon(Android.Resource.Drawable.IcDialogInfo)
                .SetPositiveButton(Android.Resource.String.Ok, (System.EventHandler<DialogClickEventArgs>)null)
                .SetNegativeButton(Android.Resource.String.Cancel, new System.EventHandler<DialogClickEventArgs>(delegate (object sender, DialogClickEventArgs e)
                {
                    // Cancel only takes focus away from the timeout field. Unsaved checkbox
                    // changes are dropped because OnPrepareDialog reloads every control from
                    // preferences before the next showing.
                    editRetryTimeoutEditText.ClearFocus();
                })).Create();
        }

        /// <summary>
        /// Validates before saving anything, and text that does not parse becomes 0 and is
        /// rejected. For example, 3 or an empty field keeps the dialog open with a toast naming the
        /// range 5 to 60. An entry of 30 saves every checkbox and the timeout, then dismisses the
        /// dialog.
        /// </summary>
        private void HandleSettingsDialog(object sender, System.EventArgs e)
        {
            int retryTimeout;
            if (!int.TryParse(editRetryTimeoutEditText.Text, out retryTimeout))
                retryTimeout = 0;
            if(retryTimeout >= MIN_RETRY_TIMEOUT && retryTimeout <= MAX_RETRY_TIMEOUT) {
                // Read before the save, so a change from view-only back to full control can be
                // detected afterwards.
                bool wasInViewOnly = mPreferenceManager.ViewOnlyEnabled;
                mPreferenceManager.ShowDiagnosis = showDiagnosisCheckBox.Checked;
                mPreferenceManager.TouchFeedback = touchVisualFeedbackCheckBox.Checked;
                mPreferenceManager.BeepWhenTouch = beepWhenTouchCheckBox.Checked;
                mPreferenceManager.WakeLock = wakelockCheckBox.Checked;
                mPreferenceManager.ViewOnlyEnabled = viewOnlyCheckBox.Checked;
                mPreferenceManager.ShowStatusbar = showStatusbarCheckBox.Checked;
                mPreferenceManager.ShowScreencap = showScreencapCheckBox.Checked;

                mPreferenceManager.RetryTimeout = retryTimeout;

                if (wasInViewOnly && !mPreferenceManager.ViewOnlyEnabled) {
                    // force the user to accept disclaimer if return to full featured
                    mApp.WarningDialogAccepted = false;
                }

                // Rebuilds the action bar so the view-only icon matches the setting just saved.
                mContext.RefreshFakeActionBar();

                editRetryTimeoutEditText.ClearFocus();
                settingsDialog.Dismiss();
            } else {
                editRetryTimeoutEditText.RequestFocus();
                var message = string.Format(GetString(Resource.String.provide_retry_in_a_range), MIN_RETRY_TIMEOUT, MAX_RETRY_TIMEOUT);
                Toast.MakeText(this, message, ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Runs before each showing of a managed dialog, so a reused dialog never shows stale
        /// input. The add dialog gets blank fields and the default port 6002. The edit dialog is
        /// filled from the favorite at the saved long-press position. The settings dialog reloads
        /// every control from preferences.
        /// </summary>
        protected override void OnPrepareDialog(int id, Dialog dialog)
        {
            switch (id)
            {
                case CONNECTION_ADD_ENTRY_DIALOG:
                    addNameEditText.Text = null;
                    addAddresseEditText.Text = null;
                    addPortEditText.Text = DEFAULT_PORT.ToString();
                    break;
                case CONNECTION_EDIT_ENTRY_DIALOG:
                    editNameEditText.Text = favoriteAdapter[mLongPressFavoriteItemPosition].DeviceName;
                    editAddresseEditText.Text = favoriteAdapter[mLongPressFavoriteItemPosition].HostString;
                    editPortEditText.Text = favoriteAdapter[mLongPressFavoriteItemPosition].RemoteDisplayPort.ToString();
                    break;
                case SETTINGS_DIALOG:
                    showDiagnosisCheckBox.Checked = mPreferenceManager.ShowDiagnosis;
                    touchVisualFeedbackCheckBox.Checked = mPreferenceManager.TouchFeedback;
                    beepWhenTouchCheckBox.Checked = mPreferenceManager.BeepWhenTouch;
                    wakelockCheckBox.Checked = mPreferenceManager.WakeLock;
                    viewOnlyCheckBox.Checked = mPreferenceManager.ViewOnlyEnabled;
                    showStatusbarCheckBox.Checked = mPreferenceManager.ShowStatusbar;
                    showScreencapCheckBox.Checked = mPreferenceManager.ShowScreencap;
                    editRetryTimeoutEditText.Text = mPreferenceManager.RetryTimeout.ToString();
                    break;
                default:
                    // Nothing to do
                    break;
            }
        }

        #region RFB handlers

        /// <summary>
        /// The protocol invokes this, so the UI work is posted to the UI thread. The activity
        /// removes itself as protocol listener before handing over to the remote view. If the
        /// progress dialog is gone, nothing further happens.
        /// </summary>
        public void OnConnect()
        {
            RunOnUiThread(delegate()
            {
                mApp.GeniusProtocol.RemoveProtocolListener(this);
                if (progressDialog != null)
                {

                    progressDialog.Dismiss();

                    // Before the remote session starts, the stored cooldown is reset to its full
                    // length and the runtime allowance to RUN_TIME_MAX. IsCooling is set and
                    // saved, so a restart during the session resumes the cooldown in OnCreate.
                    Intent subActivity = new Intent(this, typeof(RemoteViewActivity));
                    
                    GetSharedPreferences(TimerManager.PRES_COOLDOWN, FileCreationMode.Private)
                    .Edit().PutInt(TimerManager.KEY_REMAIN_TIME, TimerManager.COOL_DOWN_TIME_MAX).Commit();
                    mTimerManager.RemainTime = TimerManager.COOL_DOWN_TIME_MAX;
                    GetSharedPreferences(TimerManager.PRES_RUNTIME, FileCreationMode.Private)
                    .Edit().PutInt(TimerManager.KEY_REMAIN_TIME, TimerManager.RUN_TIME_MAX).Commit();
                    mTimerManager.IsCooling = true;

                    // Save cooling flag
                    PrepareCoolingFlag();

                    // OnActivityResult matches on this request code 101.
                    StartActivityForResult(subActivity, 101);
                }
            });
        }

        public void OnFrame(byte[] frameData)
        {
            // Nothing to do as we're not connected

        }

        /// <summary>
        /// Tears down the protocol at once on the calling thread, then reports on the UI thread,
        /// and only while the connection progress dialog exists. A newer server version opens the
        /// update dialog instead of a toast; ProtocolErrorMessage turns every other error into
        /// text.
        /// </summary>
        public void OnError(ProtocolError error, bool willThreadTerminate)
        {
            mApp.StopGeniusProtocol(this);
            mApp.DestroyGeniusProtocol();
            RunOnUiThread(delegate()
            {
                if (progressDialog != null)
                {

                    progressDialog.Dismiss();

                    if (error == ProtocolError.NewVersionAvailable)
                    {
                        // buildUpdateDialog already shows the dialog, so the following
                        // showUpdateDialog finds it showing and does nothing more.
                        buildUpdateDialog();
                        showUpdateDialog();
                        return;
                    }

                    string errorMessage = ProtocolErrorMessage(mContext, error);

                    Toast.MakeText(mContext, errorMessage, ToastLength.Short).Show();
                }
            });
        }












        /// <summary>
        /// The message shown for a protocol error, here and in the remote view.
        /// </summary>
        internal static string ProtocolErrorMessage(Context context, ProtocolError error)
        {
            // Each known error maps to its own resource string. Any other value gets the generic
            // undefined-error text, a space and the enum name; NewVersionAvailable would end up
            // there, since OnError handles it before calling this.
            string errorMessage = null;
            switch (error)
            {
                case ProtocolError.Timeout:
                    errorMessage = context.GetString(Resource.String.remoteview_protocol_timeout);
                    break;
                case ProtocolError.IncorrectCredentials:
                    errorMessage = context.GetString(Resource.String.remoteview_protocol_error_incorrect_credentials);
                    break;
                case ProtocolError.InsufficientRights:
                    errorMessage = context.GetString(Resource.String.remoteview_protocol_error_insufficient_rights);
                    break;
                case ProtocolError.DisabledByUser:
                    errorMessage = context.GetString(Resource.String.remoteview_protocol_error_disabled_by_user);
                    break;
                case ProtocolError.MaximumConnectionsExceeded:
                    errorMessage = context.GetString(Resource.String.remoteview_protocol_error_maximum_connections_exceeded);
                    break;
                case ProtocolError.AirPlusConnected:
                    errorMessage = context.GetString(Resource.String.remoteview_protocol_error_air_plus_connected);
                    break;
                case ProtocolError.InvalidProtocolVersionNumber:
                    errorMessage = context.GetString(Resource.String.remoteview_protocol_error_invalid_protocol_version_number);
                    break;
                case ProtocolError.ConnectionError:
                    errorMessage = context.GetString(Resource.String.remoteview_protocol_error_connection_error);
                    break;

                default:
                    errorMessage = context.GetString(Resource.String.remoteview_protocol_error_undefined) + " " + error.ToString();
                    break;
            }
            return errorMessage;
        }

        /* dialogs for Analytics, Security, Warning, and login */

        // display analytics notice dialog
        public void ShowAnalyticsDialog()
        {
            // Builds a new dialog on every call, either from OnCreate on first use or from the
            // settings button. On first use the checkbox keeps its layout default; after that, it
            // shows the stored choice. OK clears FirstUse and stores the checkbox as
            // AllowAnalytics, which OnResume and OnDestroy check before sending anything.
            mAnalyticsDialog = new Dialog(mContext, Resource.Style.NoTitleDialog);

            // Add the XML layout to the window
            mAnalyticsDialog.SetContentView(Resource.Layout.AnalyticsDialog);

            // Add "Ok action" to close the dialog window
            Button okButton = (Button)mAnalyticsDialog.FindViewById(Resource.Id.okButton);

            // Checkbox checked by default unless not first use then use setting
            CheckBox cb = (CheckBox)mAnalyticsDialog.FindViewById(Resource.Id.checkBoxAllowAnalytics);

            TextView tv_link = (TextView)mAnalyticsDialog.FindViewById(Resource.Id.textViewAllowAnalytics);
            if (tv_link != null)
            {
                // Lets links in the notice text respond to taps.
                tv_link.MovementMethod = new LinkMovementMethod();
            }

            //Preference now set on first use if statement on discovery page.
            if (!mPreferenceManager.FirstUse)
                cb.Checked = mPreferenceManager.AllowAnalytics;

            okButton.Click += delegate(object sender, System.EventArgs e)
            {
                if (mPreferenceManager.FirstUse)
                {
                    mPreferenceManager.FirstUse = false;
                }

                mPreferenceManager.AllowAnalytics = cb.Checked;
                mAnalyticsDialog.Dismiss();
            };
            mAnalyticsDialog.Show();
        }

        // display security dialog
        public void ShowSecurityDialog()
        {
            // Information only: a new dialog on each call, whose OK button just dismisses it.
            mSecurityRecommendationsDialog = new Dialog(mContext, Resource.Style.NoTitleDialog);

            // Add the XML layout to the window
            mSecurityRecommendationsDialog.SetContentView(Resource.Layout.SecurityRecommendationsDialog);

            // Add "Ok action" to close the dialog window
            Button okButton = (Button)mSecurityRecommendationsDialog.FindViewById(Resource.Id.okButton);

            okButton.Click += delegate(object sender, System.EventArgs e)
            {
                mSecurityRecommendationsDialog.Dismiss();
            };
            mSecurityRecommendationsDialog.Show();
        }

        /// <summary>
        /// Builds the warning dialog once and reuses it afterwards. The button handlers read
        /// mWarningDialogAddress and mWarningDialogPort when clicked, so they act on the target
        /// that ShowWarningDialog stored last.
        /// </summary>
        public void GenerateWarningDialog(string address, ushort port = DEFAULT_PORT, bool isChecked = false)
        {
            if (mWarningDialog == null)
            {
                mWarningDialog = new Dialog(mContext, Resource.Style.NoTitleDialog);

                // Add the XML layout to the window
                mWarningDialog.SetContentView(Resource.Layout.WarningDialog);

                // Add "Ok action" to close the dialog window
                Button okButton = (Button)mWarningDialog.FindViewById(Resource.Id.okButton);
                Button cancelButton = (Button)mWarningDialog.FindViewById(Resource.Id.cancelButton);
                Button viewOnlyButton = (Button)mWarningDialog.FindViewById(Resource.Id.viewOnlyButton);

                okButton.Click += delegate(object sender, System.EventArgs e)
                {
                    WarningOkButtonOnClick(null, mWarningDialogAddress, mWarningDialogPort);
                };

                cancelButton.Click += delegate(object sender, System.EventArgs e)
                {
                    WarningCancelButtonOnClick(null);
                };

                viewOnlyButton.Click += delegate(object sender, System.EventArgs e)
                {
                    WarningViewOnlyButtonOnClick(null, mWarningDialogAddress, mWarningDialogPort);
                };

                // The acceptance checkbox enables the OK button and copies its state into
                // mIsCheckboxChecked for saving and restoring; the view-only button works whether
                // or not it is checked.
                CheckBox checkBox = (CheckBox)mWarningDialog.FindViewById(Resource.Id.checkBoxAllowAnalytics);
                checkBox.Click += delegate(object sender, System.EventArgs e)
                    {
                        okButton.Enabled = checkBox.Checked;
                        mIsCheckboxChecked = checkBox.Checked;
                    }; 
            }
        }
        /// <summary>
        /// The checkbox, the OK button and the stored target are reset only when the dialog is not
        /// already showing, so a second tap while it is open keeps the first target. OnResume calls
        /// this with the restored state to reopen the dialog.
        /// </summary>
        public void ShowWarningDialog(string address, ushort port = DEFAULT_PORT, bool isChecked = false){

            GenerateWarningDialog(address, port, isChecked);
                    
            if (mWarningDialog.IsShowing == false)
            {
                CheckBox checkBox = (CheckBox)mWarningDialog.FindViewById(Resource.Id.checkBoxAllowAnalytics);
                checkBox.Checked = isChecked;
                Button okButton = (Button)mWarningDialog.FindViewById(Resource.Id.okButton);

                okButton.Enabled = checkBox.Checked;
                mIsWarningDialogShowing = true;
                mIsCheckboxChecked = isChecked;
                mWarningDialogAddress = address;
                mWarningDialogPort = port;
                mWarningDialog.Show();
            }


        }

        /// <summary>
        /// Clears all the copied state even when the dialog was never built, so a later save and
        /// restore does not reopen it.
        /// </summary>
        public void DismissWarningDialog()
        {
            if (mWarningDialog != null)
            {
                if (mWarningDialog.IsShowing == true)
                {
                    mWarningDialog.Dismiss();
                }
            }
            mIsWarningDialogShowing = false;
            mIsCheckboxChecked = false;
            mWarningDialogAddress = null;
            mWarningDialogPort = 0;
        }

        /// <summary>
        /// Dismiss listener that carries whether closing the login dialog counts as a cancelled
        /// login.
        /// </summary>
        class LoginOnDismissListener : Java.Lang.Object, IDialogInterfaceOnDismissListener
        {
            private DiscoveryActivity mSelfActivity;
            private bool mCancelLogin;

            public LoginOnDismissListener(DiscoveryActivity selfActivity, bool cancelLogin)
            {
                mSelfActivity = selfActivity;
                mCancelLogin = cancelLogin;
            }

            /// <summary>
            /// A cancelled login also closes the connection progress dialog; after OK it stays until
            /// the connection succeeds or fails. Either way the login dialog is dropped, and the
            /// next login request builds a fresh one.
            /// </summary>
            public void OnDismiss(IDialogInterface i)
            {
                if (mCancelLogin)
                    mSelfActivity.progressDialog.Dismiss();
                mSelfActivity.destroyLoginDialog();
            }
        }

        /// <summary>
        /// Stores the new dialog in loginDialog as well as returning it. Pressing OK sends the
        /// credentials and swaps in a listener that leaves the progress dialog open. Cancel asks
        /// the protocol to cancel and keeps the listener that also closes the progress dialog.
        /// </summary>
        public AlertDialog generateLoginDialog()
        {

            var dialogView = LayoutInflater.From(mContext).Inflate(Resource.Layout.LoginDialog, null);
            editText_username = dialogView.FindViewById<EditText>(Resource.Id.username);
            editText_password = dialogView.FindViewById<EditText>(Resource.Id.password);

            loginDialog = new AlertDialog.Builder(mContext).Create();
            loginDialog.SetTitle(Resource.String.login_dialog_title);
            loginDialog.SetView(dialogView);
            loginDialog.SetIcon(Android.Resource.Drawable.IcDialogInfo);
            loginDialog.SetButton(mContext.GetString(Android.Resource.String.Ok), new System.EventHandler<DialogClickEventArgs>(delegate(object a, DialogClickEventArgs b)
            {
                // The credentials go to the protocol instance currently on the application, which
                // is the one StartConnection created.
                mApp.GeniusProtocol.Login(editText_username.Text, editText_password.Text);
                // After clicking OK button, login or cancel login will return,
                // then display connection progress dialog
                loginDialog.SetOnDismissListener(new LoginOnDismissListener(mContext, false));
            }));

            loginDialog.SetButton2(mContext.GetString(Android.Resource.String.Cancel), new System.EventHandler<DialogClickEventArgs>(delegate(object a, DialogClickEventArgs b)
            {
                mApp.GeniusProtocol.CancelLogin();
                // After clicking Cancel, genius protocol thread will be destroyed.
                loginDialog.SetOnDismissListener(new LoginOnDismissListener(mContext, true));
            }));

            // Default listener, used when the dialog closes without either button, for example by
            // the back key. That counts as a cancel and also closes the connection progress
            // dialog.
            loginDialog.SetOnDismissListener(new LoginOnDismissListener(mContext, true));

            return loginDialog;
        }

        /// <summary>
        /// Cancels the dialog, dismisses it if it is still showing, then drops the reference.
        /// OnLoginRequired builds a new dialog whenever this field is null.
        /// </summary>
        public void destroyLoginDialog()
        {
            if (loginDialog != null)
            {
                if (loginDialog.IsShowing)
                    loginDialog.Cancel();

                if (loginDialog.IsShowing)
                    loginDialog.Dismiss();
                loginDialog = null;
            }
        }

        /// <summary>
        /// Checks the checkbox again, then records acceptance before calling StartConnection, so
        /// the warning gate there lets the connection through this time.
        /// </summary>
        public void WarningOkButtonOnClick(View view, string address, ushort port)
        {
            if (((CheckBox)mWarningDialog.FindViewById(Resource.Id.checkBoxAllowAnalytics)).Checked)
            {
                mApp.WarningDialogAccepted = true;
                DismissWarningDialog();
                StartConnection(address, port);
            }
        }

        public void WarningCancelButtonOnClick(View view)
        {
            DismissWarningDialog();
        }

        /// <summary>
        /// Turning on view-only also passes StartConnection's warning gate, because that gate is
        /// skipped while ViewOnlyEnabled is true. The action bar is rebuilt first so it shows the
        /// view-only icon.
        /// </summary>
        public void WarningViewOnlyButtonOnClick(View view, string address, ushort port)
        {
            mPreferenceManager.ViewOnlyEnabled = true;
            RefreshFakeActionBar();
            DismissWarningDialog();
            StartConnection(address, port);
        }

        /// <summary>
        /// Called from the protocol side, so the dialog is created, if needed, and shown on the UI
        /// thread; an earlier dismissal will have destroyed any previous one.
        /// </summary>
        public void OnLoginRequired()
        {
            RunOnUiThread(delegate()
            {
                if (loginDialog == null)
                {
                    loginDialog = generateLoginDialog();
                }
                loginDialog.Show();
            });
        }

        /// <summary>
        /// Creates the dialog once, then sets its title, message and buttons again on each call and
        /// shows it. OK opens this package's store page, No dismisses it, and touching outside the
        /// dialog does not close it.
        /// </summary>
        public void buildUpdateDialog()
        {
            if (mUpdateDialog == null)
                mUpdateDialog = new AlertDialog.Builder(this).Create();

            mUpdateDialog.SetTitle(GetString(Resource.String.new_version_title));
            mUpdateDialog.SetMessage(string.Format(GetString(Resource.String.new_version_message), GetString(Resource.String.app_name_trial)));
            mUpdateDialog.SetCanceledOnTouchOutside(false);
            mUpdateDialog.SetButton(GetString(Android.Resource.String.Ok), delegate(object a, DialogClickEventArgs b)
            {
                Intent intent = new Intent(Intent.ActionView);
                intent.SetData(Android.Net.Uri.Parse("market://details?id=" + PackageName));
                StartActivity(intent);
            });
            mUpdateDialog.SetButton2(GetString(Android.Resource.String.No), delegate(object a, DialogClickEventArgs b)
            {
                dismissUpdateDialog();
            });
            mUpdateDialog.SetIcon(Android.Resource.Drawable.IcDialogAlert);
            mUpdateDialog.Show();
        }

        public void showUpdateDialog()
        {
            if (mUpdateDialog != null)
            {
                if (mUpdateDialog.IsShowing == false)
                {
                    mUpdateDialog.Show();
                }
            }
        }

        public void dismissUpdateDialog()
        {
            if (mUpdateDialog != null)
            {
                if (mUpdateDialog.IsShowing == true)
                {
                    mUpdateDialog.Dismiss();
                }
            }
        }
        /* Save Instance and Restore Instance to maintain internal state of dialog window when exiting/resuming the app */

        protected override void OnSaveInstanceState(Bundle SavedInstanceState)
        {
            // Saves the warning dialog state and the application's acceptance flag under fixed
            // keys; OnRestoreInstanceState reads the same keys, and OnResume reopens the dialog
            // from them.
            SavedInstanceState.PutBoolean("IsWarningDialogShowing", mIsWarningDialogShowing);
            SavedInstanceState.PutBoolean("IsCheckboxChecked", mIsCheckboxChecked);
            SavedInstanceState.PutString("WarningDialogAddress", mWarningDialogAddress);
            // The ushort port is stored as an int and cast back on restore; DismissWarningDialog
            // resets it to 0.
            SavedInstanceState.PutInt("WarningDialogPort", mWarningDialogPort);
            SavedInstanceState.PutBoolean("WarningDialogAccepted", mApp.WarningDialogAccepted);
        }

        protected override void OnRestoreInstanceState(Bundle SavedInstanceState)
        {
            base.OnRestoreInstanceState(SavedInstanceState);
            mIsWarningDialogShowing = SavedInstanceState.GetBoolean("IsWarningDialogShowing", false);
            mIsCheckboxChecked = SavedInstanceState.GetBoolean("IsCheckboxChecked", false);
            mWarningDialogAddress = SavedInstanceState.GetString("WarningDialogAddress");
            mWarningDialogPort = (ushort)SavedInstanceState.GetInt("WarningDialogPort", 0);
            mApp.WarningDialogAccepted = SavedInstanceState.GetBoolean("WarningDialogAccepted", false);
        }

        #endregion

        protected override void OnResume()
        {
            // Counts resumes that are not returns from the remote view. Every fifth such resume
            // shows a purchase prompt: a stored 4 becomes 5, the prompt appears, and 0 is written
            // back.
            if (!returnedFromRemote)
            {
                var timesResumed = GetSharedPreferences(TimerManager.PRES_COOLDOWN, FileCreationMode.Private).GetInt(TimerManager.KEY_COOLDOWN_RESUME_TIMES, 0);
                timesResumed++;

                if (timesResumed >= 5)
                {
                    timesResumed = 0;
                    askPurchase(Resource.String.coolingtime7mins);
                }
                GetSharedPreferences(TimerManager.PRES_COOLDOWN, FileCreationMode.Private).Edit().PutInt(TimerManager.KEY_COOLDOWN_RESUME_TIMES, timesResumed).Commit();
            }
            returnedFromRemote = false;

            base.OnResume();

            // OnPause removes each of these subscriptions again, so each handler is subscribed
            // once while the activity is in the foreground.
            mDiscoveryManager.DiscoveryComplete += discoveryComplete;
            mDiscoveryManager.DiscoveryListUpdate += discoveryUpdate;
            mFavoriteManager.FavoriteListUpdate += favoriteUpdate;
            mThumbnailManager.ThumbnailUpdated += thumbnailUpdate;

            // After a restore, reopens the warning dialog with the saved target and checkbox
            // state.
            if (mIsWarningDialogShowing == true)
            {
                ShowWarningDialog(mWarningDialogAddress, mWarningDialogPort, mIsCheckboxChecked);
            }

            if (mPreferenceManager.AllowAnalytics)
            {
                mAnalyticsManager.SetScreenName(AnalyticsManager.Screens.DiscoveryView);
            }
        }

        /// <summary>
        /// Saves the cooling flag first, then stops discovery and thumbnail updates and removes the
        /// subscriptions made in OnResume, so no manager event reaches the adapters while the
        /// activity is paused.
        /// </summary>
        protected override void OnPause()
        {
            PrepareCoolingFlag();

            base.OnPause();
            nearbyAdapter.StopDiscovery();
            mThumbnailManager.StopUpdates();
            mDiscoveryManager.DiscoveryComplete -= discoveryComplete;
            mDiscoveryManager.DiscoveryListUpdate -= discoveryUpdate;
            mFavoriteManager.FavoriteListUpdate -= favoriteUpdate;
            mThumbnailManager.ThumbnailUpdated -= thumbnailUpdate;
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        /// <summary>
        /// Only when analytics is allowed, sends the favorites count, and the discovery count if it
        /// is not zero. It then closes any open dialogs and stops and destroys the protocol, as
        /// StartConnection does before making a new one.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (mPreferenceManager.AllowAnalytics)
            {
                mAnalyticsManager.SendUsageData(mFavoriteManager.GetSnapshot().Count, AnalyticsManager.Action.NumberInFavorites);
                if (mDiscoveryManager.GetSnapshot().Count != 0)
                {
                    mAnalyticsManager.SendUsageData(mDiscoveryManager.GetSnapshot().Count, AnalyticsManager.Action.NumberInDiscovery);
                }
            }

            if (progressDialog != null)
            {
                progressDialog.Dismiss();
            }
            if (loginDialog != null)
            {
                destroyLoginDialog();
            }
            mApp.StopGeniusProtocol(this);
            mApp.DestroyGeniusProtocol();
        }

        #region Favorite & Nearby adapters

        /// <summary>
        /// Grid adapter over a snapshot of the favorites list, with an add tile at position 0.
        /// Count is the list size plus one, and the indexer maps position p to list item p-1, so
        /// position 0 must never be passed to it.
        /// </summary>
        public class FavoriteAdapter : BaseAdapter<AirApplication>
        {

            private readonly DiscoveryActivity mActivity;
            private readonly AirFavoritesManager mFavoriteManager;
            private System.Collections.Generic.List<AirApplication> favList;

            public FavoriteAdapter(DiscoveryActivity a)
            {
                mActivity = a;
                mFavoriteManager = AirFavoritesManager.Instance;
                // ToList makes a separate list, so the adapter's data changes only when
                // NotifyDataSetChanged takes a new snapshot.
                favList = mFavoriteManager.GetSnapshot().Cast<AirApplication>().ToList();
                refreshTextViewVisibility();
            }

            private void refreshTextViewVisibility()
            {
                // Count includes the add tile, so a Count of 1 means no favorites and shows the
                // empty text.
                if (Count > 1)
                {
                    mActivity.favoriteEmptyTextView.Visibility = ViewStates.Gone;
                }
                else
                {
                    mActivity.favoriteEmptyTextView.Visibility = ViewStates.Visible;
                }
            }

            public override int Count
            {
                get
                {
                    return favList.Count + 1;
                }
            }

            public override AirApplication this[int position]
            {
                get { return favList[position - 1]; }
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// Two layouts share this grid. An entry view carries a tag under labelTextView that
            /// holds its child views, and the add tile never has one. A recycled view is reused
            /// only when its tag matches the kind of view needed; otherwise a new one is inflated.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {

                if (position == 0)
                {
                    // the add setting button
                    if (convertView == null || convertView.GetTag(Resource.Id.labelTextView) != null)
                    {
                        convertView = mActivity.LayoutInflater.Inflate(Resource.Layout.RemoteServiceNameElement, parent, false);
                        TextView labelTextView = convertView.FindViewById<TextView>(Resource.Id.labelTextView);
                        labelTextView.SetText(Resource.String.add_favorite_dialog_title);
                        ImageView imageView = convertView.FindViewById<ImageView>(Resource.Id.airbaseImageView);
                        imageView.SetImageResource(Resource.Drawable.thumbnail_add);
                    }
                    return convertView;
                }
                else
                {
                    TextView nameTextView;
                    TextView remoteServiceAddressTextView;
                    ImageView imageView;

                    // Keeping the child views in tags avoids FindViewById each time a recycled
                    // entry view is bound again.
                    if (convertView == null || convertView.GetTag(Resource.Id.labelTextView) == null)
                    {
                        convertView = mActivity.LayoutInflater.Inflate(Resource.Layout.RemoteServiceEntryElement, parent, false);

                        nameTextView = convertView.FindViewById<TextView>(Resource.Id.labelTextView);
                        convertView.SetTag(Resource.Id.labelTextView, nameTextView);

                        remoteServiceAddressTextView = convertView.FindViewById<TextView>(Resource.Id.remoteServiceAddressTextView);
                        convertView.SetTag(Resource.Id.remoteServiceAddressTextView, remoteServiceAddressTextView);

                        imageView = convertView.FindViewById<ImageView>(Resource.Id.airbaseImageView);
                        convertView.SetTag(Resource.Id.airbaseImageView, imageView);
                    }
                    else
                    {
                        nameTextView = (TextView)convertView.GetTag(Resource.Id.labelTextView);
                        remoteServiceAddressTextView = (TextView)convertView.GetTag(Resource.Id.remoteServiceAddressTextView);
                        imageView = (ImageView)convertView.GetTag(Resource.Id.airbaseImageView);
                    }

                    AirApplication ra = this[position];

                    nameTextView.Text = ra.DeviceName;
                    remoteServiceAddressTextView.Text = string.Format("{0} ({1})", ra.HostString, ra.RemoteDisplayPort);

                    Bitmap thumbnail = mActivity.mThumbnailManager.GetThumbnail(this[position]);

                    // With no cached thumbnail, the error image is shown. When the thumbnail
                    // manager raises ThumbnailUpdated for this entry, CheckUpdate refreshes the
                    // grid and the thumbnail replaces it.
                    if (thumbnail == null)
                    {
                        imageView.SetImageResource(Resource.Drawable.thumbnail_error);
                    }
                    else
                    {
                        imageView.SetImageBitmap(thumbnail);
                    }

                    return convertView;
                }
            }

            /// <summary>
            /// Takes a new snapshot before notifying the grid, so the rebinding reads current data,
            /// then updates the empty text.
            /// </summary>
            public override void NotifyDataSetChanged()
            {
                favList = mFavoriteManager.GetSnapshot().Cast<AirApplication>().ToList();
                base.NotifyDataSetChanged();
                refreshTextViewVisibility();
            }

            /// <summary>
            /// Refreshes the whole grid when any favorite Matches the application whose thumbnail
            /// changed, and tells the caller whether it did.
            /// </summary>
            internal bool CheckUpdate(RemoteApplication ra)
            {
                if (favList.Find(item => item.Matches(ra)) != null)
                {
                    NotifyDataSetChanged();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Uses the same layout scheme as FavoriteAdapter, with a refresh tile at position 0, over
        /// the discovery snapshot. isPopulating records whether a discovery pass is running; it
        /// drives the progress indicator and the empty text.
        /// </summary>
        public class NearbyAdapter : BaseAdapter<AirApplication>
        {
            private readonly DiscoveryActivity mActivity;
            private readonly DiscoveryManager mDiscoveryManager;
            private System.Collections.Generic.List<AirApplication> mApplicationServerList;
            private readonly MonoDroid.ActionBarSample.ActionBar mFakeActionBar;
            private bool isPopulating;
            public NearbyAdapter(DiscoveryActivity a)
            {
                Log.Debug(TAG, "NearbyAdapter constructor");
                mActivity = a;
                // Reads the action bar from the activity, so the activity must find fakeActionBar
                // before it creates this adapter.
                mFakeActionBar = a.fakeActionBar;
                mDiscoveryManager = AirDiscoveryManager.Instance;
                mApplicationServerList = mDiscoveryManager.GetSnapshot().Cast<AirApplication>().ToList();
            }

            private void refreshTextViewVisibility()
            {
                if (Count > 1)
                {
                    mActivity.nearbyEmptyTextView.Visibility = ViewStates.Gone;
                }
                else
                {
                    // While a pass is running, an empty list shows the searching message; after it
                    // ends, an empty list shows the no-service message.
                    if (isPopulating)
                    {
                        mActivity.nearbyEmptyTextView.SetText(Resource.String.populating_remote_service_list);
                    }
                    else
                    {
                        mActivity.nearbyEmptyTextView.SetText(Resource.String.no_remote_service_available);
                    }
                    mActivity.nearbyEmptyTextView.Visibility = ViewStates.Visible;
                }
            }

            /// <summary>
            /// Ignored while a pass is running, so repeated taps on the refresh tile do not restart
            /// it. Starting a pass also queues every favorite for a thumbnail refresh.
            /// </summary>
            public void StartDiscovery()
            {
                if (!isPopulating)
                {
                    isPopulating = true;
                    mFakeActionBar.SetProgressBarVisibility(ViewStates.Visible);
                    mActivity.mThumbnailManager.ResetRefreshList();
                    mActivity.mThumbnailManager.AddToRefreshList(AirFavoritesManager.Instance.GetSnapshot());
                    mDiscoveryManager.StartDiscovery();
                }
            }

            /// <summary>
            /// Ignored when no pass is running. Otherwise it stops the manager, hides the progress
            /// indicator and updates the empty text; discoveryComplete and OnPause both call it.
            /// </summary>
            public void StopDiscovery()
            {
                if (isPopulating)
                {
                    isPopulating = false;
                    mDiscoveryManager.StopDiscovery();
                    mFakeActionBar.SetProgressBarVisibility(ViewStates.Gone);
                    refreshTextViewVisibility();
                }
            }

            public override int Count
            {
                get
                {
                    return mApplicationServerList.Count + 1;
                }
            }

            public override AirApplication this[int position]
            {
                get { return mApplicationServerList[position - 1]; }
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// Works like FavoriteAdapter.GetView, with the refresh tile at position 0 in place of
            /// the add tile.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                if (position == 0)
                {
                    // the refresh button
                    if (convertView == null || convertView.GetTag(Resource.Id.labelTextView) != null)
                    {
                        convertView = mActivity.LayoutInflater.Inflate(Resource.Layout.RemoteServiceNameElement, parent, false);
                        TextView labelTextView = convertView.FindViewById<TextView>(Resource.Id.labelTextView);
                        labelTextView.SetText(Resource.String.refresh);
                        ImageView imageView = convertView.FindViewById<ImageView>(Resource.Id.airbaseImageView);
                        imageView.SetImageResource(Resource.Drawable.thumbnail_refresh);
                    }
                    return convertView;
                }
                else
                {
                    TextView nameTextView;
                    TextView remoteServiceAddressTextView;
                    ImageView imageView;

                    if (convertView == null || convertView.GetTag(Resource.Id.labelTextView) == null)
                    {
                        convertView = mActivity.LayoutInflater.Inflate(Resource.Layout.RemoteServiceEntryElement, parent, false);

                        nameTextView = convertView.FindViewById<TextView>(Resource.Id.labelTextView);
                        convertView.SetTag(Resource.Id.labelTextView, nameTextView);

                        remoteServiceAddressTextView = convertView.FindViewById<TextView>(Resource.Id.remoteServiceAddressTextView);
                        convertView.SetTag(Resource.Id.remoteServiceAddressTextView, remoteServiceAddressTextView);

                        imageView = convertView.FindViewById<ImageView>(Resource.Id.airbaseImageView);
                        convertView.SetTag(Resource.Id.airbaseImageView, imageView);
                    }
                    else
                    {
                        nameTextView = (TextView)convertView.GetTag(Resource.Id.labelTextView);
                        remoteServiceAddressTextView = (TextView)convertView.GetTag(Resource.Id.remoteServiceAddressTextView);
                        imageView = (ImageView)convertView.GetTag(Resource.Id.airbaseImageView);
                    }

                    AirApplication ra = this[position];

                    nameTextView.Text = ra.DeviceName;
                    remoteServiceAddressTextView.Text = string.Format("{0} ({1})", ra.HostString, ra.RemoteDisplayPort);

                    Bitmap thumbnail = mActivity.mThumbnailManager.GetThumbnail(this[position]);

                    if (thumbnail == null)
                    {
                        imageView.SetImageResource(Resource.Drawable.thumbnail_error);
                    }
                    else
                    {
                        imageView.SetImageBitmap(thumbnail);
                    }

                    return convertView;
                }
            }

            /// <summary>
            /// Takes a new discovery snapshot before notifying the grid, then updates the empty
            /// text for the current searching state.
            /// </summary>
            public override void NotifyDataSetChanged()
            {
                mApplicationServerList = mDiscoveryManager.GetSnapshot().Cast<AirApplication>().ToList();
                base.NotifyDataSetChanged();
                refreshTextViewVisibility();
            }

            /// <summary>
            /// Refreshes the whole grid when any discovered device Matches the application whose
            /// thumbnail changed, and reports whether it did.
            /// </summary>
            internal bool CheckUpdate(RemoteApplication ra)
            {
                if (mApplicationServerList.Find(item => item.Matches(ra)) != null)
                {
                    NotifyDataSetChanged();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        #endregion
    }
}
