/*
 * A TextView that draws its text centred horizontally, either as an outline with an optional fill
 * colour on top or normally when the stroke width is zero. The text is sized to most of the screen
 * width and held at a fixed rotation. Settings come from the five-argument constructor or from
 * positional layout attributes. Paints are built lazily in OnDraw and rebuilt when the display
 * width changes.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Color = Android.Graphics.Color;
using Point = Android.Graphics.Point;
using Rect = Android.Graphics.Rect;
using Paint = Android.Graphics.Paint;
using Canvas = Android.Graphics.Canvas;
using RectF = Android.Graphics.RectF;

using Android.Graphics;
using Android.Views.Animations;
using Android.Util;

namespace ZALVEBEX.Views
{
	public class WaterMark :TextView
	{

		private float strokeWidth;
		private bool ifFillColor;
		private int fillColor;
		private float rotateAngle;

		private Paint strokePaint;
		private Paint fillPaint;

		private int widthScreen;
		private Context mContext;

		private bool isSizeOK;

		public WaterMark (Context context)
			: base (context) {
			mContext = context;
			this.Initialize (null);
		}

		public WaterMark (Context context, float strokeWidth, bool ifFillColor, int fillColor, float rotateAngle)
			: base (context) {
			this.strokeWidth = strokeWidth;
			this.ifFillColor = ifFillColor;
			this.fillColor = fillColor;
			this.rotateAngle = rotateAngle;
			mContext = context;

			this.Initialize (null);
		}

		public WaterMark (Context context, IAttributeSet attrs)
			: base (context, attrs) {
			mContext = context;
			this.Initialize (attrs);
		}

		public WaterMark (Context context, IAttributeSet attrs, int defStyle)
			: base (context, attrs, defStyle) {
			mContext = context;
			this.Initialize (attrs);
		}

		void InitializeStrokePaint () {
			strokePaint = new Paint ();
			strokePaint.SetStyle (Paint.Style.Stroke);

			strokePaint.StrokeWidth = strokeWidth;

			strokePaint.SetTypeface (this.Typeface);

			strokePaint.Flags = this.PaintFlags;


			// The width is converted to density-independent units: 1080 pixels at density 3 gives
			// 360, and 80% of that, 288, is the target. The result also becomes the view's own
			// text size.
			int screenWidth = (int)(this.Resources.DisplayMetrics.WidthPixels / this.Resources.DisplayMetrics.Density);

			this.TextSize = GetFontSizeToFitWidth (this.Text, strokePaint, screenWidth * 0.8f);

			strokePaint.TextSize = this.TextSize;

			strokePaint.SetARGB (Color.GetAlphaComponent (this.CurrentTextColor), Color.GetRedComponent (this.CurrentTextColor), Color.GetGreenComponent (this.CurrentTextColor), Color.GetBlueComponent (this.CurrentTextColor));

		}


		void InitializeFillPaint () {
			fillPaint = new Paint ();
			fillPaint.SetStyle (Paint.Style.Fill);
			fillPaint.SetTypeface (this.Typeface);

			fillPaint.Flags = this.PaintFlags;

			int screenWidth = (int)(this.Resources.DisplayMetrics.WidthPixels / this.Resources.DisplayMetrics.Density);

			// Measures with strokePaint, so it must run after InitializeStrokePaint, which is the
			// order OnDraw follows.
			this.TextSize = GetFontSizeToFitWidth (this.Text, strokePaint, screenWidth * 0.8f);

			fillPaint.TextSize = this.TextSize;

			fillPaint.SetARGB (Color.GetAlphaComponent (fillColor), Color.GetRedComponent (fillColor), Color.GetGreenComponent (fillColor), Color.GetBlueComponent (fillColor));
		}

		
		void Initialize (IAttributeSet attrs) {
			// The context must be an Activity; this width is compared in OnDraw to detect display
			// changes.
			widthScreen = ((Activity)mContext).WindowManager.DefaultDisplay.Width;

			if (attrs != null && attrs.AttributeCount >= 14) {
				// Reads the attributes by position from index 11, when there are that many: fill
				// flag, fill color, stroke width, then an optional rotation angle.
				int i = 11;
				ifFillColor = attrs.GetAttributeBooleanValue (i++, false);
				fillColor = attrs.GetAttributeIntValue (i++, 0);
				strokeWidth = attrs.GetAttributeIntValue (i++, 0);

				if (i < attrs.AttributeCount) {
					rotateAngle = attrs.GetAttributeIntValue (i, 0);
				}
			}
		}

		protected override void OnSizeChanged (int w, int h, int oldw, int oldh) {

			// Runs once. It doubles the width the view first got, 300 becoming 600, and the flag
			// stops the resulting size change from doubling it again.
			if(!isSizeOK)
			{
				isSizeOK = true;				
				this.LayoutParameters = new LinearLayout.LayoutParams (this.Width * 2, LinearLayout.LayoutParams.WrapContent);
			}

			base.OnSizeChanged (w, h, oldw, oldh);

			// Rotating from and to the same angle gives no motion. FillAfter keeps the pose, and
			// rebuilding on each size change keeps the pivot at the new centre.
			if (rotateAngle != 0 && this.Visibility == ViewStates.Visible) {
				var rotate = new RotateAnimation (rotateAngle, rotateAngle, this.Width / 2, this.Height / 2);
				rotate.FillAfter = true;
				this.Animation = rotate;
			}
		}



		/// <summary>
		/// Grows the size one step at a time until the text is wider than desiredWidth, then backs
		/// off one step; it stops past 90 and caps the result at 90. The paint's own size is put
		/// back afterward.
		/// </summary>
		protected int GetFontSizeToFitWidth (string text, Paint paint, float desiredWidth) {
			int savedTextSize = (int)paint.TextSize;
			int testTextSize = 1;
			Rect r = new Rect ();
			bool sizeFound = false;

			// For example, if size 20 is the first whose bounds exceed the target, the loop stops
			// at 19. Empty text never exceeds it and gets 90.
			while (!sizeFound && testTextSize <= 90) {
				paint.TextSize = testTextSize;
				paint.GetTextBounds (text, 0, text.Length, r);
				int width = r.Width ();
				if (desiredWidth < width) {
					testTextSize--;
					sizeFound = true;
				} else {
					testTextSize++;
				}
			}

			testTextSize = (testTextSize > 90) ? 90 : testTextSize;

			paint.TextSize = savedTextSize;

			return testTextSize;
		}


		protected override void OnDraw (Canvas canvas) {

			if (strokeWidth != 0) {


				// A different display width discards both paints so the text size is recomputed.
				if (((Activity)mContext).WindowManager.DefaultDisplay.Width != widthScreen) {
					widthScreen = ((Activity)mContext).WindowManager.DefaultDisplay.Width;

					strokePaint?.Dispose ();
					strokePaint = null;

					fillPaint?.Dispose ();
					fillPaint = null;
				}

				if (strokePaint == null) {
					InitializeStrokePaint ();
				}

				// Centred by spare width, so a 600-pixel view with 400-pixel text starts at x =
				// 100.
				canvas.DrawText (this.Text, (this.Width - strokePaint.MeasureText (this.Text)) / 2, this.Baseline, strokePaint);

				if (ifFillColor) {
					if (fillPaint == null) {
						InitializeFillPaint ();
					}
					// The fill uses the same x and baseline, so it lies exactly over the outline.
					canvas.DrawText (this.Text, (this.Width - strokePaint.MeasureText (this.Text)) / 2, this.Baseline, fillPaint);
				}

			} else {
				base.OnDraw (canvas);
			}
		}
	}


}
