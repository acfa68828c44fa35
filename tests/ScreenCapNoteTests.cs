/*
 * Tests screenshot notes by opening ScreenCapNoteActivity in the host over a grey 320x200 PNG,
 * written to a folder made for each instance, and driving it with typed commands. Touch turns
 * screenshot coordinates into view coordinates, using a scale read from the note view's width.
 * Stroke draws a horizontal line in a chosen colour. Share taps the share button and loads the
 * JPEG named by the chooser's inner send intent, so the marks are checked at the picture's own
 * size. Near and TextPixels compare colours loosely enough to allow for JPEG loss. xUnit builds a
 * new instance and host for each test, and Dispose removes both.
 */
using System;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Runtime;
using AndroidHost;
using RemoteViewer;
using Xunit;
using ZALVEBEX.Utils;
using SD = System.Drawing;

namespace Tests
{
	/// <summary>
	/// Screenshot notes (ScreenCapNoteActivity with its NoteView) in the host, driven by typed
	/// commands over a plain grey 320x200 screenshot; the marks are checked in the shared JPEG.
	/// </summary>
	public class ScreenCapNoteTests : IDisposable
	{
		static readonly SD.Color Grey = SD.Color.FromArgb (128, 128, 128);
		/// <summary>
		/// A unique folder for each test instance, deleted in Dispose.
		/// </summary>
		readonly string dir = Path.Combine (Path.GetTempPath (), "rv-note-" + Guid.NewGuid ().ToString ("N"));
		readonly Host host;
		readonly float scale;

		public ScreenCapNoteTests ()
		{
			Directory.CreateDirectory (dir);
			string png = Path.Combine (dir, "ScreenShot.png");
			using (var image = new SD.Bitmap (320, 200))
			using (var g = SD.Graphics.FromImage (image)) {
				g.Clear (Grey);
				image.Save (png, SD.Imaging.ImageFormat.Png);
			}
			host = new Host (TestData.Dir);
			host.Start ();
			var home = host.CurrentActivity;
			home.StartActivity (new Intent (home, typeof (ScreenCapNoteActivity)).PutExtra ("ScreenShot", png));
			// Executing an empty command is what makes the started activity current before the
			// assertion.
			host.Execute ("");
			Assert.IsType<ScreenCapNoteActivity> (host.CurrentActivity);
			// View pixels per screenshot pixel. For example, a view 800 wide gives 2.5.
			scale = host.CurrentActivity.FindViewById<NoteView> (Resource.Id.screencapNoteView).LayoutParameters.Width / 320f;
		}

		public void Dispose ()
		{
			host.Dispose ();
			Directory.Delete (dir, true);
		}

		void Run (params string[] commands)
		{
			foreach (string command in commands) {
				host.Execute (command);
			}
		}

		// A touch on a view at a point of the screenshot.
		string Touch (string id, string action, int x, int y)
		{
			// Truncates to whole view pixels. With scale 2.5, the point 40,150 becomes 100,375.
			return "touch " + id + " " + action + " " + (int)(x * scale) + " " + (int)(y * scale);
		}

		void Stroke (string color, int y)
		{
			// Picks the colour from the colour button's choices and enters draw mode. It then
			// drags along row y from x 40 through 160 to 280, so 160,y lies on the line.
			Run ("tap CapNote_colorButton", "tap " + color, "tap CapNote_buttonDraw",
				Touch ("screencapNoteView", "down", 40, y), Touch ("screencapNoteView", "move", 160, y),
				Touch ("screencapNoteView", "up", 280, y));
		}

		// Taps Share and reads back the JPEG that the share chooser's intent points to.
		SD.Bitmap Share ()
		{
			// Counting the intents first lets Single check that the tap sent exactly one new
			// intent.
			int before = Device.Intents.Count;
			Run ("tap CapNote_buttonShare");
			Intent chooser = Device.Intents.Skip (before).Single ();
			Assert.Equal (Intent.ActionChooser, chooser.Action);
			var send = (Intent)chooser.Extras.Get (Intent.ExtraIntent);
			Assert.Equal ("image/jpeg", send.Type);
			string uri = send.Extras.Get (Intent.ExtraStream).ToString ();
			Assert.EndsWith ("/ToShare.jpg", uri);
			// Removing the file scheme from the stream URI leaves the local path.
			using (var image = SD.Image.FromFile (uri.Substring ("file://".Length))) {
				Assert.Equal (SD.Imaging.ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
				// Copies the image into a new Bitmap so the file is released when the loaded image
				// is disposed. The caller owns and disposes the copy.
				return new SD.Bitmap (image);
			}
		}

		static bool Near (SD.Color c, SD.Color want)
		{
			// A summed channel difference under 90 allows for JPEG drift. Grey against blue
			// differs by 128+128+127 = 383, so the two are not near.
			return Math.Abs (c.R - want.R) + Math.Abs (c.G - want.G) + Math.Abs (c.B - want.B) < 90;
		}

		// How many pixels of the text's area (placed at 40,150) are of the given colour.
		static int TextPixels (SD.Bitmap image, SD.Color color)
		{
			int count = 0;
			// Scans 100 columns by 35 rows, which is 3500 pixels, from 30 rows above the placement
			// row to 4 rows below it.
			for (int x = 40; x < 140; x++) {
				for (int y = 120; y < 155; y++) {
					count += Near (image.GetPixel (x, y), color) ? 1 : 0;
				}
			}
			return count;
		}

		[Fact]
		public void StrokeAndTextShowInTheSharedJpegAndUndoRedoTakeThemBackAndForth ()
		{
			Stroke ("CapNote_Blue", 40);
			// The text takes the green colour, which is checked below as Lime (0,255,0).
			Run ("tap CapNote_colorButton", "tap CapNote_Green", "tap CapNote_buttonText",
				"type CapNote_editTextLine MMMM",
				// The move handle forwards its touches to the note view.
				Touch ("CapNote_moveSelectionCircle", "down", 40, 150), Touch ("CapNote_moveSelectionCircle", "up", 40, 150),
				"tap CapNote_addTextButton");
			// Adding the text closes its entry line.
			Assert.DoesNotContain ("CapNote_editTextLine", host.Execute ("screen"));

			using (var shared = Share ()) {
				// The shared picture keeps the screenshot's size, not the view's.
				Assert.Equal (new SD.Size (320, 200), shared.Size);
				Assert.True (Near (shared.GetPixel (160, 40), SD.Color.Blue));
				// Row 100 stays grey because the stroke does not reach it.
				Assert.True (Near (shared.GetPixel (160, 100), Grey));
				Assert.True (TextPixels (shared, SD.Color.Lime) > 30);
			}
			string shot = Path.Combine (dir, "f.png");
			Run ("shot screencapNoteView " + shot);
			using (var image = new SD.Bitmap (shot)) {
				// The on-screen view shows the stroke at the scaled point as well.
				Assert.True (Near (image.GetPixel ((int)(160 * scale), (int)(40 * scale)), SD.Color.Blue));
			}

			// Two undos take back both the text and the stroke.
			Run ("tap CapNote_buttonUndo", "tap CapNote_buttonUndo");
			using (var shared = Share ()) {
				Assert.True (Near (shared.GetPixel (160, 40), Grey));
				Assert.Equal (0, TextPixels (shared, SD.Color.Lime));
			}

			// Two redos bring both marks back.
			Run ("tap CapNote_buttonRedo", "tap CapNote_buttonRedo");
			using (var shared = Share ()) {
				Assert.True (Near (shared.GetPixel (160, 40), SD.Color.Blue));
				Assert.True (TextPixels (shared, SD.Color.Lime) > 30);
			}
		}

		[Fact]
		public void NewStrokeEmptiesRedoAndCancelledTextAddsNothing ()
		{
			Stroke ("CapNote_Red", 40);
			Run ("tap CapNote_buttonUndo");
			// This new stroke comes after an undo, so the redo below has nothing to restore and
			// row 40 stays grey.
			Stroke ("CapNote_Red", 100);
			// The cancelled text would have been red, the colour still selected, so no red may
			// appear in its box.
			Run ("tap CapNote_buttonRedo",
				"tap CapNote_buttonText", "type CapNote_editTextLine MMMM",
				Touch ("screencapNoteView", "down", 40, 150), "tap CapNote_cancelTextButton");

			using (var shared = Share ()) {
				Assert.True (Near (shared.GetPixel (160, 40), Grey));
				Assert.True (Near (shared.GetPixel (160, 100), SD.Color.Red));
				Assert.Equal (0, TextPixels (shared, SD.Color.Red));
			}
		}

		[Fact]
		public void RotationFitsTheViewToTheNewDisplayAndKeepsTheMarks ()
		{
			Stroke ("CapNote_Yellow", 40);
			// The rotate command answers with the new display size.
			Assert.Equal ("display 800x1280", host.Execute ("rotate").Trim ());

			var noteView = host.CurrentActivity.FindViewById<NoteView> (Resource.Id.screencapNoteView);
			Assert.Equal (800, noteView.LayoutParameters.Width);
			// The view fits the 800-wide display, so 320x200 scales by 2.5 to 800x500.
			Assert.Equal (500, noteView.LayoutParameters.Height);
			string shot = Path.Combine (dir, "r.png");
			Run ("shot screencapNoteView " + shot);
			using (var image = new SD.Bitmap (shot)) {
				// Point 160,40 scaled by 2.5 is 400,100.
				Assert.True (Near (image.GetPixel (400, 100), SD.Color.Yellow));
			}
			using (var shared = Share ()) {
				// The shared JPEG stays 320x200 after the rotation.
				Assert.Equal (new SD.Size (320, 200), shared.Size);
				Assert.True (Near (shared.GetPixel (160, 40), SD.Color.Yellow));
			}
		}
	}
}
