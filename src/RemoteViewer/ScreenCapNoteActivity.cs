/*
 * Lets the user annotate a captured screenshot and share the result. OnCreate decodes the image
 * file named by the "ScreenShot" intent extra and gives a mutable ARGB copy to a NoteView. It then
 * wires the toolbar: draw, text entry, colour, undo, redo, help and share. The pressed states of
 * the draw and text buttons follow noteView.allowDrawing. Any running GeniusProtocol communication
 * is stopped in OnStart and restarted in OnStop, and rotation is handled in place by resizing the
 * NoteView and flipping the toolbar orientation.
 */
using System;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Graphics;
using Android.Widget;
using Android.Content;
using Android.Net;
using Android.Content.PM;
using Android.Text;
using Android.Util;

using Java.IO;
using Orientation = Android.Content.Res.Orientation;

using System.IO;
using ZALVEBEX.Utils;
using Android.Views.InputMethods;
using Android.Content.Res;
using Android.Text.Method;


namespace RemoteViewer
{
	/// <summary>
	/// Orientation and screen size changes are delivered to OnConfigurationChanged instead of
	/// recreating the activity, so fields such as noteView, sharefile and globalLayoutAdded keep
	/// their values across rotation.
	/// </summary>
	[Activity(ConfigurationChanges =
		Android.Content.PM.ConfigChanges.Orientation | 
		Android.Content.PM.ConfigChanges.ScreenSize)]
	public class ScreenCapNoteActivity : Activity
	{
		LinearLayout screencapNoteViewBar;
		LinearLayout screencapNoteViewBarContainer;
		RelativeLayout noteViewContainer;

		ImageButton shareButton;
		ImageButton drawButton;
		ImageButton textButton;
		ImageButton undoButton;
		ImageButton redoButton;
		ImageButton helpButton;

		FrameLayout noteEditTextFrame;
		EditText editText;
		NoteView noteView;

		/// <summary>
		/// The decoded original; NoteView draws on a mutable Argb8888 copy of it, because
		/// BitmapFactory.DecodeFile returns an immutable bitmap by default.
		/// </summary>
		Bitmap capturedBitmap;

		RemoteViewerApplication mApp;
		Button addText;
		Button cancelText;
		Button colorButton;
		Button moveCircle;
		InputMethodManager keyboardManager;

		Dialog helpDialog;
		AlertDialog colorDialog;


		/// <summary>
		/// Set on the first share and overwritten by later shares; OnDestroy deletes it.
		/// </summary>
		Java.IO.File sharefile;
		/// <summary>
		/// Guards the one-time registration of the soft keyboard GlobalLayout handler in the text
		/// button handler.
		/// </summary>
		bool globalLayoutAdded;
        private ScreenCapNoteActivity mContext;

        protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
            mContext = this;
            mApp = (RemoteViewerApplication)mContext.Application;
			SetContentView (Resource.Layout.ScreenCapNote);

			noteEditTextFrame = FindViewById<FrameLayout>(Resource.Id.CapNote_noteEditTextFrame);
			noteView = FindViewById<NoteView>(Resource.Id.screencapNoteView);
			screencapNoteViewBar = FindViewById<LinearLayout>(Resource.Id.screencapNoteViewBar);
			screencapNoteViewBarContainer = FindViewById<LinearLayout>(Resource.Id.screencapNoteViewBarContainer);
			noteViewContainer = (RelativeLayout)FindViewById(Resource.Id.screencapNoteViewContainer);

			// The intent must carry the "ScreenShot" extra as a file path; if decoding fails,
			// DecodeFile returns null and the Copy call below throws.
			capturedBitmap = BitmapFactory.DecodeFile(Intent.Extras.Get("ScreenShot").ToString());


			noteView.initNoteView(capturedBitmap.Copy(Bitmap.Config.Argb8888, true), mContext);

			keyboardManager = (InputMethodManager)GetSystemService(Context.InputMethodService);

			editText = FindViewById<EditText>(Resource.Id.CapNote_editTextLine);
			moveCircle = FindViewById<Button>(Resource.Id.CapNote_moveSelectionCircle);
			// Forwards the move button's touch events straight to NoteView, so dragging it is
			// handled by NoteView's own touch logic.
			moveCircle.Touch += (sender, e) => {
				noteView.DispatchTouchEvent(e.Event);
			};

			/*
			 * Share Button
			 */
			shareButton = FindViewById<ImageButton>(Resource.Id.CapNote_buttonShare);
			shareButton.Click += (sender, eve) => {
				// The drawn bitmap is written as a quality-100 JPEG to a fixed cache file, which
				// File.Create truncates on each share; the using block closes the stream before
				// the chooser starts, so the file is complete when another app reads it.
				noteView.BuildDrawingCache(true);
				Bitmap drawnBitmap = noteView.GetBitmap();
				sharefile = new Java.IO.File(Util.GetCacheDirectory(), "ToShare.jpg");
				using (FileStream fs = System.IO.File.Create(sharefile.AbsolutePath))
				{
					drawnBitmap.Compress(Bitmap.CompressFormat.Jpeg, 100, fs);
				}
				// Create the Share Intent
				Intent sendIntent = new Intent(Intent.ActionSend);
				sendIntent.SetType("image/jpeg");
				sendIntent.PutExtra(Intent.ExtraStream, Android.Net.Uri.FromFile(sharefile));
				// Start the intent
				this.StartActivity(Intent.CreateChooser(sendIntent, GetString(Resource.String.ShareIconHelpText)));
			};

			/*
			 * Draw Button
			 */
			drawButton = FindViewById<ImageButton>(Resource.Id.CapNote_buttonDraw);
			// This uses Touch rather than Click, so EnableDrawing runs for every touch event on
			// the button, not only on release.
			drawButton.Touch += (sender, eve) => {
				EnableDrawing();
			};

			/*
			 * Color Button
			 */
			colorButton = FindViewById<Button>(Resource.Id.CapNote_colorButton);
			colorButton.Click += (sender, eve) => {
				ShowColorDialog();
			};

			/*
			 * Text Button
			 */
			textButton = FindViewById<ImageButton>(Resource.Id.CapNote_buttonText);
			textButton.Touch += (sender, eve) => {
				textButton.Pressed = true;
				noteView.InitDrawText(noteEditTextFrame, editText);
				// Reads allowDrawing after InitDrawText, so the draw button shows whatever mode
				// NoteView is in now.
				drawButton.Pressed = noteView.allowDrawing;
				EnableNoteEditTextFrame();

				// Add a global layout listener to listen for soft keyboard
				View rootview = this.Window.DecorView;
				// The GlobalLayout handler is added on the first touch of the text button only, so
				// each layout pass runs it once.
				if (!globalLayoutAdded) {
					globalLayoutAdded = true;
					// GlobalLayout fires on every layout pass, including when the soft keyboard
					// resizes the window. For example, a visible frame with Top 0 and Bottom 1100
					// passes 1100 to CenterNoteEditTextFrame. The handler stays registered for the
					// life of the activity.
					rootview.ViewTreeObserver.GlobalLayout += (s, e) => {
						Rect r = new Rect();
						//doc: The visible display frame _this_ tells how much of the window that the client area is visible.
						rootview.GetWindowVisibleDisplayFrame(r);
						int visibleHeight = r.Bottom - r.Top;
						noteView.CenterNoteEditTextFrame(visibleHeight);
					};
				}
			};

			/*
			 * Add Text Button
			 */
			addText = FindViewById<Button>(Resource.Id.CapNote_addTextButton);
			addText.Click += (sender, e) => {
				// DrawText must read editText.Text before EnableDrawing, because EnableDrawing
				// empties the field through DismissNoteEditTextFrame.
				noteView.DrawText(editText.Text);
				EnableDrawing();
			};

			/*
			 * Cancel Text Button
			 */
			cancelText = FindViewById<Button>(Resource.Id.CapNote_cancelTextButton);
			cancelText.Click += (sender, e) => {
				// Cancelling discards the typed text and returns to drawing mode without drawing
				// anything.
				EnableDrawing();
			};

			/*
			 * Undo Button
			 */
			undoButton = FindViewById<ImageButton>(Resource.Id.CapNote_buttonUndo);
			undoButton.Click += (sender, eve) => {
				noteView.UndoDraw();
			};

			/*
			 * Redo Button
			 */
			redoButton = FindViewById<ImageButton>(Resource.Id.CapNote_buttonRedo);
			redoButton.Click += (sender, eve) => {
				noteView.RedoDraw();
			};

			/*
			 * Help button
			 */
			helpButton = FindViewById<ImageButton>(Resource.Id.CapNote_buttonHelp);
			helpButton.Click += (sender, eve) => {
				ShowHelpDialog();
			};

            // Posting defers this until after layout, so GetHitRect returns real bounds instead of
            // an empty rect. Each side grows by 50 pixels; for example, a hit rect of
            // (100,200,300,260) becomes (50,150,350,310). Touches in that area on
            // noteEditTextFrame go to the add button.
            noteEditTextFrame.Post(new Java.Lang.Runnable(() =>
                {
				    // Extend add button touch delegate
				    Rect delegateArea = new Rect();
				    this.addText.GetHitRect(delegateArea);
				    delegateArea.Top -= 50;
				    delegateArea.Left -= 50;
				    delegateArea.Right += 50;
				    delegateArea.Bottom += 50;
				    this.noteEditTextFrame.TouchDelegate = new TouchDelegate(delegateArea, this.addText);
                }
            ));

			// Update button layout parameter
			ViewGroup.MarginLayoutParams lps = (ViewGroup.MarginLayoutParams) shareButton.LayoutParameters;
			// Normalises the margins taken from the layout. Large top and bottom margins become 10
			// with no side margins, and large side margins become 10 with no top or bottom
			// margins. Any other combination is left unchanged.
			if (lps.BottomMargin > 10 && lps.TopMargin > 10) {
				lps.TopMargin = 10;
				lps.BottomMargin = 10;
				lps.LeftMargin = 0;
				lps.RightMargin = 0;
			} else if (lps.LeftMargin > 10 && lps.RightMargin > 10) {
				lps.TopMargin = 0;
				lps.BottomMargin = 0;
				lps.LeftMargin = 10;
				lps.RightMargin = 10;
			}

			// The same LayoutParams instance is assigned to all seven buttons, so later edits to
			// lps, as in UpdateScreenPlacement, affect every one of them.
			shareButton.LayoutParameters = lps;
			drawButton.LayoutParameters = lps;
			textButton.LayoutParameters = lps;
			colorButton.LayoutParameters = lps;
			undoButton.LayoutParameters = lps;
			redoButton.LayoutParameters = lps;
			helpButton.LayoutParameters = lps;
		}

		protected override void OnStart()
		{
			base.OnStart();

			/*
			 * Stop continuous screen sharing if running
			 */
			if (mApp.GeniusProtocol != null) {
				// Paired with StartCommunication in OnStop, so communication is paused only while
				// this activity is started.
				mApp.GeniusProtocol.StopCommunication();
			}
		}



        protected override void OnResume()
		{
			// Re-syncs the draw button when returning to the foreground, for example after the
			// share chooser.
			drawButton.Pressed = noteView.allowDrawing;
			base.OnResume();
		}

		protected override void OnPause()
		{
			base.OnPause();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			// The share file is deleted only when the activity is really finishing, not during a
			// configuration change.
			if(!IsChangingConfigurations && sharefile!= null)
			{
				sharefile.Delete();
			}
		}

		public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
		{
			base.OnConfigurationChanged(newConfig);
			// NoteView is resized before the toolbar is rearranged for the new orientation.
			noteView.ResizeView(newConfig);
			UpdateScreenPlacement(newConfig);
		}

		public void UpdateScreenPlacement(Android.Content.Res.Configuration newConfig)
		{
			ViewGroup.MarginLayoutParams lps = (ViewGroup.MarginLayoutParams)shareButton.LayoutParameters;

			// In portrait the bar is MATCH_PARENT wide (-1) and WRAP_CONTENT tall (-2), with
			// horizontal buttons above or below the note view. Landscape swaps both dimensions and
			// both orientations. Any other orientation leaves the bar unchanged but still
			// reapplies lps to all buttons.
			if(newConfig.Orientation == Orientation.Portrait){
				this.screencapNoteViewBar.LayoutParameters = new LinearLayout.LayoutParams(-1,-2);
				screencapNoteViewBar.Orientation = Android.Widget.Orientation.Horizontal;
				screencapNoteViewBarContainer.Orientation = Android.Widget.Orientation.Vertical;

				lps.TopMargin = 0;
				lps.BottomMargin = 0;
				lps.LeftMargin = 10;
				lps.RightMargin = 10;

				shareButton.LayoutParameters = lps;
			}else if(newConfig.Orientation == Orientation.Landscape){
				this.screencapNoteViewBar.LayoutParameters = new LinearLayout.LayoutParams(-2,-1);
				screencapNoteViewBar.Orientation = Android.Widget.Orientation.Vertical;
				screencapNoteViewBarContainer.Orientation = Android.Widget.Orientation.Horizontal;

				lps.TopMargin = 10;
				lps.BottomMargin = 10;
				lps.LeftMargin = 0;
				lps.RightMargin = 0;
			}
			shareButton.LayoutParameters = lps;
			drawButton.LayoutParameters = lps;
			textButton.LayoutParameters = lps;
			colorButton.LayoutParameters = lps;
			undoButton.LayoutParameters = lps;
			redoButton.LayoutParameters = lps;
			helpButton.LayoutParameters = lps;
		}

		protected override void OnStop()
		{
			/*
			 * If we were in the middle of sharing the screen, restart
			 */
			if (mApp.GeniusProtocol != null) {
				mApp.GeniusProtocol.StartCommunication();
			}
			base.OnStop();
		}

		private void DismissNoteEditTextFrame(){
			noteEditTextFrame.Visibility = ViewStates.Gone;
			// With NotAlways, the keyboard shown implicitly by EnableNoteEditTextFrame is hidden;
			// clearing the text readies the frame for the next entry.
			keyboardManager.HideSoftInputFromWindow(editText.WindowToken, HideSoftInputFlags.NotAlways);
			editText.Text = "";
		}

		private void EnableNoteEditTextFrame() {
			noteEditTextFrame.Visibility = ViewStates.Visible;
			// Focus is requested first, because ShowSoftInput acts on the view that the input
			// method is serving.
			editText.RequestFocus();
			keyboardManager.ShowSoftInput(editText, ShowFlags.Implicit);
		}

		/// <summary>
		/// This is the common exit from text entry, used by the draw, add, cancel and help OK
		/// buttons. It marks draw as pressed and text as not, then hides the entry frame.
		/// </summary>
		private void EnableDrawing() {
			noteView.EnableDrawing();
			drawButton.Pressed = true;
			textButton.Pressed = false;
			DismissNoteEditTextFrame();
        }

		private void ShowHelpDialog(){
			// A new dialog is built on each call, unlike the colour dialog, which is reused.
			// LinkMovementMethod makes links in the licence text clickable when that view exists.
			helpDialog = new Dialog(mContext, Resource.Style.theme_HelpDialog);
			helpDialog.SetContentView (Resource.Layout.CapNote_Help_Dialog);

			Button okButton = (Button)helpDialog.FindViewById (Resource.Id.CapNote_Help_Dialog_OK_Button);

			TextView termsLink = (TextView)helpDialog.FindViewById (Resource.Id.CapNote_Help_License);
			if (termsLink != null) {
				termsLink.MovementMethod = new LinkMovementMethod();
			}

			okButton.Click += (sender, eve) => {
				helpDialog.Dismiss ();
				EnableDrawing ();
			};

			helpDialog.Show ();
		}

		private void ShowColorDialog(){
            // The colour dialog is built lazily on first use and kept. Each colour button sets the
            // NoteView paint, changes the colour button's circle background and dismisses the
            // dialog. Cancel only re-syncs the button states.
            if (colorDialog == null) {
				View view = LayoutInflater.From(mContext).Inflate(Resource.Layout.Capnote_Color_Dialog, null);

				Button red = view.FindViewById<Button>(Resource.Id.CapNote_Red);
				red.Click += (s, e) => {
                    noteView.SetPaintColor(Color.Red);
					colorButton.SetBackgroundResource(Resource.Drawable.circle_red);
					DismissColorDialog();
				};

				Button green = view.FindViewById<Button>(Resource.Id.CapNote_Green);
				green.Click += (s, e) => {
                    noteView.SetPaintColor(Color.Green);
					colorButton.SetBackgroundResource(Resource.Drawable.circle_green);
					DismissColorDialog();
				};

				Button blue = view.FindViewById<Button>(Resource.Id.CapNote_Blue);
				blue.Click += (s, e) => {
                    noteView.SetPaintColor(Color.Blue);
					colorButton.SetBackgroundResource(Resource.Drawable.circle_blue);
					DismissColorDialog();
				};

				Button yellow = view.FindViewById<Button>(Resource.Id.CapNote_Yellow);
				yellow.Click += (s, e) => {
                    noteView.SetPaintColor(Color.Yellow);
					colorButton.SetBackgroundResource(Resource.Drawable.circle_yellow);
					DismissColorDialog();
				};

				Button black = view.FindViewById<Button>(Resource.Id.CapNote_Black);
				black.Click += (s, e) => {
                    noteView.SetPaintColor(Color.Black);
					colorButton.SetBackgroundResource(Resource.Drawable.circle_black);
					DismissColorDialog();
				};

				Button white = view.FindViewById<Button>(Resource.Id.CapNote_White);
				white.Click += (s, e) => {
                    noteView.SetPaintColor(Color.White);
					colorButton.SetBackgroundResource(Resource.Drawable.circle_white);
					DismissColorDialog();
				};

                colorDialog = new AlertDialog.Builder(mContext)
					.SetTitle(GetString(Resource.String.CapNote_SelectColor))
					.SetView(view)
					.SetNegativeButton(Android.Resource.String.Cancel, (s, e) => {
						drawButton.Pressed = noteView.allowDrawing;
						textButton.Pressed = !noteView.allowDrawing;
					})
					.Create();
			}

			colorDialog.Show ();
		}

		private void DismissColorDialog(){
			// The draw button shows pressed exactly when drawing is allowed and the text button
			// otherwise, so the two buttons always end up in opposite states.
			drawButton.Pressed = noteView.allowDrawing;
			textButton.Pressed = !noteView.allowDrawing;
			colorDialog.Dismiss ();
		}
	}
}
