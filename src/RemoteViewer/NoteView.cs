using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace RemoteViewer
{
	/// <summary>
	/// Shows the screenshot and the strokes and texts drawn over it. Marks are kept in the
	/// screenshot's own pixels, so they survive a resize and GetBitmap returns them at the
	/// screenshot's size.
	/// </summary>
	public class NoteView : View
	{
		class Mark
		{
			public Path Stroke;	// null for a text
			public string Text;
			public float X, Y;
			public Color Color;
		}

		public bool allowDrawing = true;

		Bitmap screenshot;
		Activity activity;
		float scale = 1;

		readonly List<Mark> marks = new List<Mark> ();
		readonly List<Mark> undone = new List<Mark> ();
		Path stroke;
		Color color = Color.Red;
		Paint strokePaint;
		Paint textPaint;

		FrameLayout editTextFrame;
		EditText editText;
		float textX, textY;

		public NoteView (Context context) : base (context)
		{
		}

		public NoteView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public void initNoteView (Bitmap bitmap, Activity activity)
		{
			screenshot = bitmap;
			this.activity = activity;

			strokePaint = new Paint (PaintFlags.AntiAlias);
			strokePaint.SetStyle (Paint.Style.Stroke);
			strokePaint.StrokeWidth = Math.Max (4f, bitmap.Width / 200f);
			strokePaint.StrokeCap = Paint.Cap.Round;
			strokePaint.StrokeJoin = Paint.Join.Round;

			textPaint = new Paint (PaintFlags.AntiAlias);
			textPaint.SetStyle (Paint.Style.Fill);
			textPaint.TextSize = Math.Max (24f, bitmap.Height / 15f);

			ResizeView (activity.Resources.Configuration);
		}

		/// <summary>
		/// Fits the view into the display for the given orientation, keeping the screenshot's
		/// aspect ratio.
		/// </summary>
		public void ResizeView (Configuration newConfig)
		{
			DisplayMetrics metrics = activity.Resources.DisplayMetrics;
			int width = metrics.WidthPixels;
			int height = metrics.HeightPixels;
			// The longer side is the width in landscape, whichever way the metrics still are.
			if ((newConfig.Orientation == Android.Content.Res.Orientation.Landscape) != (width > height)) {
				width = metrics.HeightPixels;
				height = metrics.WidthPixels;
			}
			scale = Math.Min ((float)width / screenshot.Width, (float)height / screenshot.Height);

			ViewGroup.LayoutParams lp = LayoutParameters;
			lp.Width = (int)(screenshot.Width * scale);
			lp.Height = (int)(screenshot.Height * scale);
			LayoutParameters = lp;
			Invalidate ();
		}

		public void EnableDrawing ()
		{
			allowDrawing = true;
			Invalidate ();
		}

		/// <summary>
		/// Text mode: touches now place the text, which shows at the touched point while typed.
		/// </summary>
		public void InitDrawText (FrameLayout frame, EditText edit)
		{
			if (editText == null) {
				edit.TextChanged += (sender, e) => Invalidate ();
			}
			editTextFrame = frame;
			editText = edit;
			if (allowDrawing) {
				textX = screenshot.Width / 4f;
				textY = screenshot.Height / 2f;
			}
			allowDrawing = false;
			Invalidate ();
		}

		/// <summary>
		/// Centres the text frame in the height left above the soft keyboard.
		/// </summary>
		public void CenterNoteEditTextFrame (int visibleHeight)
		{
			ViewGroup.MarginLayoutParams lp = (ViewGroup.MarginLayoutParams)editTextFrame.LayoutParameters;
			lp.TopMargin = Math.Max (0, (visibleHeight - editTextFrame.Height) / 2);
			editTextFrame.LayoutParameters = lp;
		}

		public void DrawText (string text)
		{
			if (!string.IsNullOrEmpty (text)) {
				AddMark (new Mark { Text = text, X = textX, Y = textY, Color = color });
			}
		}

		public void SetPaintColor (Color newColor)
		{
			color = newColor;
			Invalidate ();
		}

		public void UndoDraw ()
		{
			Move (marks, undone);
		}

		public void RedoDraw ()
		{
			Move (undone, marks);
		}

		void Move (List<Mark> from, List<Mark> to)
		{
			if (from.Count > 0) {
				to.Add (from [from.Count - 1]);
				from.RemoveAt (from.Count - 1);
				Invalidate ();
			}
		}

		void AddMark (Mark mark)
		{
			marks.Add (mark);
			undone.Clear ();
			Invalidate ();
		}

		/// <summary>
		/// The screenshot with the kept marks, at the screenshot's size.
		/// </summary>
		public Bitmap GetBitmap ()
		{
			Bitmap result = Bitmap.CreateBitmap (screenshot.Width, screenshot.Height, Bitmap.Config.Argb8888);
			DrawMarks (new Canvas (result));
			return result;
		}

		void DrawMarks (Canvas canvas)
		{
			canvas.DrawBitmap (screenshot, 0, 0, null);
			foreach (Mark mark in marks) {
				if (mark.Stroke != null) {
					strokePaint.Color = mark.Color;
					canvas.DrawPath (mark.Stroke, strokePaint);
				} else {
					textPaint.Color = mark.Color;
					canvas.DrawText (mark.Text, mark.X, mark.Y, textPaint);
				}
			}
		}

		protected override void OnDraw (Canvas canvas)
		{
			if (screenshot == null) {
				return;
			}
			canvas.Save ();
			canvas.Scale (scale, scale);
			DrawMarks (canvas);
			if (stroke != null) {
				strokePaint.Color = color;
				canvas.DrawPath (stroke, strokePaint);
			}
			if (!allowDrawing) {
				textPaint.Color = color;
				canvas.DrawText (editText.Text, textX, textY, textPaint);
			}
			canvas.Restore ();
		}

		public override bool OnTouchEvent (MotionEvent e)
		{
			// Raw coordinates, so touches forwarded from the text frame's move handle land where
			// the finger is over this view.
			int[] location = new int[2];
			GetLocationOnScreen (location);
			float x = (e.RawX - location [0]) / scale;
			float y = (e.RawY - location [1]) / scale;

			if (!allowDrawing) {
				textX = x;
				textY = y;
			} else if (e.Action == MotionEventActions.Down) {
				stroke = new Path ();
				stroke.MoveTo (x, y);
			} else if (stroke != null && e.Action == MotionEventActions.Move) {
				stroke.LineTo (x, y);
			} else if (stroke != null && e.Action == MotionEventActions.Up) {
				stroke.LineTo (x, y);
				AddMark (new Mark { Stroke = stroke, Color = color });
				stroke = null;
			}
			Invalidate ();
			return true;
		}
	}
}
