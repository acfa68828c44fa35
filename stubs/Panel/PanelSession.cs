// Stands in for a remote display panel's side of the display protocol, for one connected client:
// init, login, config, update (run-length or JPEG sections), refresh and touch; little-endian.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Panel
{
	class PanelSession
	{
		const ushort Version = 6;
		// A run covers at most 16383 pixels: the pixel count sits in the code's upper 14 bits.
		const int MaxRun = 0x3FFF;
		const int Raw = 0, Repeat = 1, Above = 2, Keep = 3;

		readonly PanelServer panel;
		readonly TcpClient client;
		readonly string who;
		bool loggedIn;
		// What this client's frame buffer holds: the last frame sent to it (zeros after config).
		byte[] previous;
		int sentVersion = -1;

		public PanelSession (PanelServer panel, TcpClient client)
		{
			this.panel = panel;
			this.client = client;
			who = client.Client.RemoteEndPoint.ToString ();
			loggedIn = panel.User == null;
		}

		public void Serve ()
		{
			panel.Log ("connection from {0}", who);
			try {
				var s = client.GetStream ();
				var r = new BinaryReader (s);
				var w = new BinaryWriter (new BufferedStream (s));
				while (Answer (r.ReadUInt16 (), r, w))
					w.Flush ();
			} catch (Exception) {
			}
			panel.Log ("disconnection of {0}", who);
		}

		bool Answer (ushort id, BinaryReader r, BinaryWriter w)
		{
			int bpp = panel.ColorMode; // modes 1, 2 and 3 take 1, 2 and 3 bytes a pixel
			switch (id) {
			case 1: // init: u32 magic, u16 client version, u64 key
				r.ReadBytes (14);
				Write (w, 0x0101, Version, 0, panel.User != null ? 1 : 0);
				w.Write (0UL);
				return true;
			case 2: // login: user and password, each u16 length + UTF-16LE
				string user = Encoding.Unicode.GetString (r.ReadBytes (2 * r.ReadUInt16 ()));
				string password = Encoding.Unicode.GetString (r.ReadBytes (2 * r.ReadUInt16 ()));
				loggedIn = user == panel.User && password == panel.Password;
				panel.Log ("login of {0} as {1} {2}", who, user, loggedIn ? "accepted" : "refused");
				Write (w, 0x0102, loggedIn ? 0 : 1);
				return true;
			case 3: // config: u16 wanted width, u16 wanted height, u16 3; the panel keeps its own size
				r.ReadBytes (6);
				if (!loggedIn)
					return false;
				Write (w, 0x0103, panel.Width, panel.Height, panel.ColorMode);
				previous = new byte[panel.Width * panel.Height * bpp];
				return true;
			case 4: // refresh: one frame as the client's frame buffer holds it, no coding
				if (previous == null)
					return false;
				Write (w, 0x0104);
				previous = panel.ColorMode == 3 ? JpegFrame () : panel.Screen.Pixels (panel.ColorMode, out sentVersion);
				w.Write (previous);
				return true;
			case 5: // update: one section
				if (previous == null)
					return false;
				// Nothing new for this client: wait a little for a change rather than spin.
				panel.Screen.WaitChange (sentVersion, 100);
				Write (w, 0x0105, 1);
				if (panel.ColorMode == 3) {
					var jpeg = panel.Screen.Jpeg (out sentVersion);
					w.Write (4u);
					w.Write ((uint)jpeg.Length);
					w.Write (jpeg);
					return true;
				}
				var frame = panel.Screen.Pixels (panel.ColorMode, out sentVersion);
				var coded = Encode (frame, previous, bpp, panel.Width);
				if (coded.Length <= frame.Length) {
					w.Write (2u);
					w.Write ((uint)coded.Length);
					w.Write (coded);
				} else {
					// Type 1: the client skips `size` bytes, then reads a whole raw frame.
					w.Write (1u);
					w.Write (0u);
					w.Write (frame);
				}
				previous = frame;
				return true;
			case 6: // touch: u16 0, u16 1 down | 2 up, u16 x, u16 y; no answer
				r.ReadUInt16 ();
				bool down = r.ReadUInt16 () == 1;
				int x = r.ReadUInt16 (), y = r.ReadUInt16 ();
				panel.AddTouch (down, x, y);
				return true;
			default:
				panel.Log ("unknown message {0} from {1}", id, who);
				return false;
			}
		}

		static void Write (BinaryWriter w, params int[] values)
		{
			foreach (int v in values)
				w.Write ((ushort)v);
		}

		/// <summary>The frame buffer as updates leave it in jpeg mode: u32 size, the JPEG, zeros.</summary>
		byte[] JpegFrame ()
		{
			var jpeg = panel.Screen.Jpeg (out sentVersion);
			var frame = new byte[panel.Width * panel.Height * 3];
			BitConverter.GetBytes ((uint)jpeg.Length).CopyTo (frame, 0);
			Array.Copy (jpeg, 0, frame, 4, Math.Min (jpeg.Length, frame.Length - 4));
			return frame;
		}

		/// <summary>
		/// Run-length codes cur against prev (the client's frame) as the client decodes it: u16 codes,
		/// pixels = code >> 2, kind = code & 3 (raw pixels follow, repeat the last pixel, copy from the
		/// line above, keep the previous frame), one position running through all lines; code 0 ends.
		/// </summary>
		static byte[] Encode (byte[] cur, byte[] prev, int bpp, int width)
		{
			var ms = new MemoryStream ();
			var w = new BinaryWriter (ms);
			int n = cur.Length / bpp;
			for (int i = 0; i < n;) {
				int kind = Keep;
				while (kind > Raw && !Fits (kind, i, cur, prev, bpp, width))
					kind = kind == Keep ? Repeat : kind == Repeat ? Above : Raw;
				int end = i + 1;
				while (end < n && end - i < MaxRun && (kind == Raw
					? !Fits (Keep, end, cur, prev, bpp, width) && !Fits (Repeat, end, cur, prev, bpp, width) && !Fits (Above, end, cur, prev, bpp, width)
					: Fits (kind, end, cur, prev, bpp, width)))
					end++;
				w.Write ((ushort)((end - i) << 2 | kind));
				if (kind == Raw)
					w.Write (cur, i * bpp, (end - i) * bpp);
				i = end;
			}
			w.Write ((ushort)0);
			return ms.ToArray ();
		}

		static bool Fits (int kind, int i, byte[] cur, byte[] prev, int bpp, int width)
		{
			switch (kind) {
			case Keep:
				return Same (cur, i, prev, i, bpp);
			case Repeat:
				return i > 0 && Same (cur, i, cur, i - 1, bpp);
			default:
				return i >= width && Same (cur, i, cur, i - width, bpp);
			}
		}

		static bool Same (byte[] a, int i, byte[] b, int j, int bpp)
		{
			for (int k = 0; k < bpp; k++)
				if (a [i * bpp + k] != b [j * bpp + k])
					return false;
			return true;
		}
	}
}
