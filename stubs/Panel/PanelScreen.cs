// Stands in for a remote display panel's screen: drawn here (a title with the panel's name and a
// few buttons); each touch down leaves a mark, so the frames after it differ.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Panel
{
	class PanelScreen
	{
		readonly Bitmap bitmap;
		readonly object sync = new object ();
		int version;
		byte[] jpeg, png;
		int jpegVersion = -1, pngVersion = -1;

		public int Width { get; }
		public int Height { get; }
		/// <summary>UTC time of the last change, sent as the thumbnail's Last-Modified.</summary>
		public DateTime Changed { get; private set; }

		public PanelScreen (string name, int width, int height)
		{
			Width = width;
			Height = height;
			bitmap = new Bitmap (width, height, PixelFormat.Format32bppArgb);
			using (var g = Graphics.FromImage (bitmap))
			using (var font = new Font (FontFamily.GenericSansSerif, Math.Max (8, height / 16), GraphicsUnit.Pixel))
			using (var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
				g.Clear (Color.FromArgb (24, 48, 96));
				int bar = Math.Max (12, height / 8);
				g.FillRectangle (Brushes.Gainsboro, 0, 0, width, bar);
				g.DrawString (name, font, Brushes.Black, new RectangleF (0, 0, width, bar), centred);
				string[] labels = { "Start", "Stop", "Menu" };
				Brush[] colours = { Brushes.ForestGreen, Brushes.Firebrick, Brushes.Goldenrod };
				int gap = width / 16, bw = (width - 4 * gap) / 3;
				for (int i = 0; i < labels.Length; i++) {
					var r = new Rectangle (gap + i * (bw + gap), height / 2, bw, height / 5);
					g.FillRectangle (colours [i], r);
					g.DrawString (labels [i], font, Brushes.White, r, centred);
				}
			}
			Changed = DateTime.UtcNow;
		}

		public int Version { get { lock (sync) return version; } }

		/// <summary>Draws a mark centred on x,y.</summary>
		public void Mark (int x, int y)
		{
			lock (sync) {
				int r = Math.Max (3, Math.Min (Width, Height) / 40);
				using (var g = Graphics.FromImage (bitmap))
					g.FillEllipse (Brushes.Yellow, x - r, y - r, 2 * r, 2 * r);
				version++;
				Changed = DateTime.UtcNow;
				Monitor.PulseAll (sync);
			}
		}

		/// <summary>Waits up to ms for the screen to move past the given version.</summary>
		public void WaitChange (int seen, int ms)
		{
			lock (sync) {
				if (version == seen)
					Monitor.Wait (sync, ms);
			}
		}

		/// <summary>
		/// The screen in a colour mode: 1 gray (1 byte a pixel), 2 RGB565 (2 bytes, little-endian),
		/// 3 RGB888 (R, G, B).
		/// </summary>
		public byte[] Pixels (int mode, out int atVersion)
		{
			int[] argb = new int[Width * Height];
			lock (sync) {
				var data = bitmap.LockBits (new Rectangle (0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				for (int y = 0; y < Height; y++)
					Marshal.Copy (data.Scan0 + y * data.Stride, argb, y * Width, Width);
				bitmap.UnlockBits (data);
				atVersion = version;
			}
			int bpp = mode;
			var frame = new byte[argb.Length * bpp];
			for (int i = 0; i < argb.Length; i++) {
				int r = (argb [i] >> 16) & 0xFF, g = (argb [i] >> 8) & 0xFF, b = argb [i] & 0xFF;
				if (mode == 1) {
					frame [i] = (byte)((r * 299 + g * 587 + b * 114) / 1000);
				} else if (mode == 2) {
					int p = ((r >> 3) << 11) | ((g >> 2) << 5) | (b >> 3);
					frame [2 * i] = (byte)p;
					frame [2 * i + 1] = (byte)(p >> 8);
				} else {
					frame [3 * i] = (byte)r;
					frame [3 * i + 1] = (byte)g;
					frame [3 * i + 2] = (byte)b;
				}
			}
			return frame;
		}

		public byte[] Jpeg (out int atVersion)
		{
			lock (sync) {
				if (jpegVersion != version) {
					jpeg = Encode (bitmap, ImageFormat.Jpeg);
					jpegVersion = version;
				}
				atVersion = version;
				return jpeg;
			}
		}

		/// <summary>A quarter-size PNG of the screen.</summary>
		public byte[] Thumbnail ()
		{
			lock (sync) {
				if (pngVersion != version) {
					using (var small = new Bitmap (bitmap, Math.Max (1, Width / 4), Math.Max (1, Height / 4)))
						png = Encode (small, ImageFormat.Png);
					pngVersion = version;
				}
				return png;
			}
		}

		static byte[] Encode (Image image, ImageFormat format)
		{
			using (var ms = new MemoryStream ()) {
				image.Save (ms, format);
				return ms.ToArray ();
			}
		}
	}
}
