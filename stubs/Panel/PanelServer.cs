// Stands in for a remote display panel on the network: answers discovery queries on UDP 5001,
// serves its thumbnail over HTTP and speaks the display protocol on TCP (PanelSession).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Panel
{
	public class PanelServer : IDisposable
	{
		public const string Usage = "Panel [--name NAME] [--port 6002] [--http 8080] [--user U --password P] " +
			"[--color gray|rgb565|jpeg] [--size 800x480] [--discovery v01|v02]";
		const int DiscoveryPort = 5001;
		const string ThumbnailPath = "/tablet/thumbnail_air.png";
		// The v01 reply's service flags: the remote viewer, with a thumbnail.
		const ushort ServiceFlags = 0x0001 | 0x0004;

		public string Name = "Panel";
		/// <summary>Display protocol and HTTP ports; 0 takes a free port, read back after Start.</summary>
		public int Port = 6002, HttpPort = 8080;
		public string User, Password = "";
		/// <summary>1 gray, 2 RGB565, 3 RGB888 sent as JPEG frames.</summary>
		public int ColorMode = 1;
		public int Width = 800, Height = 480;
		public bool ReplyV01;

		internal PanelScreen Screen;
		UdpClient udp;
		TcpListener display, http;
		volatile bool running;
		readonly List<TcpClient> clients = new List<TcpClient> ();
		readonly List<Touch> touches = new List<Touch> ();

		public struct Touch
		{
			public bool Down;
			public int X, Y;
		}

		public PanelServer (params string[] args)
		{
			for (int i = 0; i < args.Length; i += 2) {
				if (i + 1 >= args.Length)
					throw new ArgumentException ("missing value for " + args [i]);
				string v = args [i + 1];
				switch (args [i]) {
				case "--name": Name = v; break;
				case "--port": Port = Number (v); break;
				case "--http": HttpPort = Number (v); break;
				case "--user": User = v; break;
				case "--password": Password = v; break;
				case "--color":
					ColorMode = Array.IndexOf (new[] { "gray", "rgb565", "jpeg" }, v) + 1;
					if (ColorMode == 0)
						throw new ArgumentException ("--color takes gray, rgb565 or jpeg");
					break;
				case "--size":
					var wh = v.Split ('x');
					if (wh.Length != 2 || (Width = Number (wh [0])) == 0 || (Height = Number (wh [1])) == 0)
						throw new ArgumentException ("--size takes WxH");
					break;
				case "--discovery":
					if (v != "v01" && v != "v02")
						throw new ArgumentException ("--discovery takes v01 or v02");
					ReplyV01 = v == "v01";
					break;
				default:
					throw new ArgumentException ("unknown option " + args [i]);
				}
			}
		}

		static int Number (string v)
		{
			ushort n;
			if (!ushort.TryParse (v, out n))
				throw new ArgumentException ("not a number from 0 to 65535: " + v);
			return n;
		}

		/// <summary>The current screen in the panel's colour mode (RGB888 in jpeg mode).</summary>
		public byte[] Pixels ()
		{
			int v;
			return Screen.Pixels (ColorMode, out v);
		}

		/// <summary>The touches received so far, oldest first.</summary>
		public Touch[] Touches {
			get { lock (touches) return touches.ToArray (); }
		}

		public void Start ()
		{
			Screen = new PanelScreen (Name, Width, Height);
			udp = new UdpClient ();
			udp.Client.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			udp.Client.Bind (new IPEndPoint (IPAddress.Any, DiscoveryPort));
			display = Listen (ref Port);
			http = Listen (ref HttpPort);
			running = true;
			Run (Discovery);
			Run (() => Accept (display, c => new PanelSession (this, c).Serve ()));
			Run (() => Accept (http, ServeHttp));
			Log ("{0}: display port {1}, http port {2}, {3}x{4}, colour mode {5}, {6} discovery replies",
				Name, Port, HttpPort, Width, Height, ColorMode, ReplyV01 ? "v01" : "v02");
		}

		public void Stop ()
		{
			if (!running)
				return;
			running = false;
			udp.Close ();
			display.Stop ();
			http.Stop ();
			lock (clients) {
				foreach (var c in clients)
					c.Close ();
			}
		}

		public void Dispose ()
		{
			Stop ();
		}

		internal void Log (string format, params object[] args)
		{
			Console.WriteLine (format, args);
		}

		internal void AddTouch (bool down, int x, int y)
		{
			lock (touches)
				touches.Add (new Touch { Down = down, X = x, Y = y });
			if (down)
				Screen.Mark (x, y);
			Log ("touch {0} {1},{2}", down ? "down" : "up", x, y);
		}

		[DllImport ("libc")]
		static extern int setsockopt (IntPtr socket, int level, int name, ref int value, int length);

		static TcpListener Listen (ref int port)
		{
			var l = new TcpListener (IPAddress.Any, port);
			// SO_REUSEADDR alone, so a restarted panel gets its port back while closed connections
			// linger; Mono's ReuseAddress also sets SO_REUSEPORT, which would let two panels share it.
			int on = 1;
			setsockopt (l.Server.Handle, 1, 2, ref on, sizeof (int));
			l.Start ();
			port = ((IPEndPoint)l.LocalEndpoint).Port;
			return l;
		}

		static void Run (ThreadStart body)
		{
			new Thread (body) { IsBackground = true }.Start ();
		}

		void Accept (TcpListener listener, Action<TcpClient> serve)
		{
			while (running) {
				TcpClient c;
				try {
					c = listener.AcceptTcpClient ();
				} catch (Exception) {
					continue;
				}
				lock (clients)
					clients.Add (c);
				Run (() => {
					try {
						serve (c);
					} catch (Exception) {
					} finally {
						lock (clients)
							clients.Remove (c);
						c.Close ();
					}
				});
			}
		}

		void Discovery ()
		{
			while (running) {
				var from = new IPEndPoint (IPAddress.Any, 0);
				byte[] q;
				try {
					q = udp.Receive (ref from);
				} catch (Exception) {
					continue;
				}
				// Queries: FE ED 00 02, then v01 flags (6 bytes in all) or a v02 JSON length and JSON.
				if (q.Length < 6 || q [0] != 0xFE || q [1] != 0xED)
					continue;
				bool v01 = q.Length == 6;
				bool wanted = v01 ? (q [5] & 0x01) != 0
					: Encoding.UTF8.GetString (q, 6, Math.Min (q.Length - 6, q [4] << 8 | q [5])).Contains ("\"air\"");
				if (!wanted)
					continue;
				var reply = ReplyV01 ? V01Reply () : V02Reply ();
				try {
					udp.Send (reply, reply.Length, from);
				} catch (Exception) {
					continue;
				}
				Log ("discovery {0} query from {1}: {2} reply", v01 ? "v01" : "v02", from, ReplyV01 ? "v01" : "v02");
			}
		}

		// AC DC 00 01, then big-endian flags, HTTP port, display port, name length; the name in UTF-16LE.
		byte[] V01Reply ()
		{
			var name = Encoding.Unicode.GetBytes (Name);
			var b = new byte[12 + name.Length];
			int[] fields = { 0xACDC, 0x0001, ServiceFlags, HttpPort, Port, Name.Length };
			for (int i = 0; i < fields.Length; i++) {
				b [2 * i] = (byte)(fields [i] >> 8);
				b [2 * i + 1] = (byte)fields [i];
			}
			name.CopyTo (b, 12);
			return b;
		}

		// AC DC 00 02, big-endian JSON length, then the JSON.
		byte[] V02Reply ()
		{
			var name = new StringBuilder ();
			foreach (char ch in Name)
				name.Append (ch == '"' || ch == '\\' || ch < ' ' ? string.Format ("\\u{0:x4}", (int)ch) : ch.ToString ());
			var json = Encoding.UTF8.GetBytes (string.Format (
				"{{\"devicename\":\"{0}\",\"services\":[{{\"name\":\"air\",\"port\":{1},\"thumbnailport\":{2}}}]}}",
				name, Port, HttpPort));
			var b = new byte[6 + json.Length];
			b [0] = 0xAC; b [1] = 0xDC; b [2] = 0x00; b [3] = 0x02;
			b [4] = (byte)(json.Length >> 8);
			b [5] = (byte)json.Length;
			json.CopyTo (b, 6);
			return b;
		}

		// A minimal HTTP/1.1 responder: GET and HEAD of the thumbnail, 404 for anything else.
		void ServeHttp (TcpClient c)
		{
			c.ReceiveTimeout = 5000;
			var s = c.GetStream ();
			var reader = new StreamReader (s, Encoding.ASCII);
			var request = (reader.ReadLine () ?? "").Split (' ');
			for (string line = reader.ReadLine (); !string.IsNullOrEmpty (line); line = reader.ReadLine ()) {
			}
			string method = request [0];
			bool found = request.Length > 1 && request [1] == ThumbnailPath && (method == "GET" || method == "HEAD");
			byte[] body = found ? Screen.Thumbnail () : Encoding.ASCII.GetBytes ("not found");
			var head = new StringBuilder ();
			head.Append (found ? "HTTP/1.1 200 OK\r\nContent-Type: image/png\r\n" : "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\n");
			if (found)
				head.AppendFormat ("Last-Modified: {0:R}\r\n", Screen.Changed);
			head.AppendFormat ("Content-Length: {0}\r\nConnection: close\r\n\r\n", body.Length);
			var h = Encoding.ASCII.GetBytes (head.ToString ());
			s.Write (h, 0, h.Length);
			if (method != "HEAD")
				s.Write (body, 0, body.Length);
			s.Flush ();
			Log ("http {0} {1} from {2}: {3}", method, request.Length > 1 ? request [1] : "", c.Client.RemoteEndPoint, found ? 200 : 404);
		}
	}
}
