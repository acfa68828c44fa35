/*
 * Drives GeniusProtocol over loopback TCP against a PanelServer in this process, or against a bare
 * TcpListener that answers from a fixed script. The Listener records each callback in a wait
 * handle, and the tests wait on those handles with timeouts instead of polling the protocol.
 * Frames are compared with the panel's pixels for each colour mode, login is tried with a right
 * and a wrong password, touches are followed to the panel and back into later frames, and refused
 * or closed connections are matched to the errors they report. One test goes through
 * RemoteViewerApplication to check that a protocol destroyed without stopping does not block the
 * next one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android.Runtime;
using Panel;
using RemoteViewer;
using RemoteViewer.Protocol;
using Xunit;

namespace Tests
{
    // GeniusProtocol against an in-process panel on the loopback interface.
    public class ProtocolTests
    {
        class Listener : IProtocolListener
        {
            /// <summary>
            /// Connection and login stay signalled once set, so a late WaitOne still sees them.
            /// </summary>
            public readonly ManualResetEvent Connected = new ManualResetEvent (false), LoginRequired = new ManualResetEvent (false);
            /// <summary>
            /// Frames and errors can repeat, so these reset on each successful wait and the next
            /// WaitOne waits for a new one.
            /// </summary>
            public readonly AutoResetEvent Framed = new AutoResetEvent (false), Failed = new AutoResetEvent (false);
            /// <summary>
            /// Written on the protocol's thread and read on the test thread; volatile makes each
            /// read see the latest frame.
            /// </summary>
            public volatile byte[] Frame;
            public ProtocolError Error;
            public bool Terminates;

            public void OnConnect () { Connected.Set (); }
            /// <summary>
            /// Keeps a copy taken at callback time instead of the array handed in.
            /// </summary>
            public void OnFrame (byte[] frameData) { Frame = (byte[])frameData.Clone (); Framed.Set (); }
            public void OnError (ProtocolError error, bool willThreadTerminate) { Error = error; Terminates = willThreadTerminate; Failed.Set (); }
            public void OnLoginRequired () { LoginRequired.Set (); }
        }

        static GeniusProtocol Start (int port, Listener listener)
        {
            // The listener is added before StartCommunication, so no early callback is missed.
            var protocol = new GeniusProtocol ("127.0.0.1", port, 2000, 2000);
            protocol.AddProtocolListener (listener);
            protocol.StartCommunication ();
            return protocol;
        }

        static PanelServer StartPanel (params string[] args)
        {
            // The fixed arguments come first and the test's own follow; every panel is 64 by 48
            // and uses free ports.
            var panel = new PanelServer (new[] { "--port", "0", "--http", "0", "--size", "64x48" }.Concat (args).ToArray ());
            panel.Start ();
            return panel;
        }

        // A panel that takes one connection and answers it as serve writes; for answers the stand-in never gives.
        internal static TcpListener FakePanel (Action<NetworkStream> serve)
        {
            // Port 0 lets the system pick; callers read the chosen port from LocalEndpoint.
            var server = new TcpListener (IPAddress.Loopback, 0);
            server.Start ();
            // A background thread does not keep the test process alive if the script never ends.
            new Thread (() => {
                try {
                    using (var client = server.AcceptTcpClient ())
                        serve (client.GetStream ());
                } catch (IOException) {
                }
            }) { IsBackground = true }.Start ();
            return server;
        }

        internal static void Read (NetworkStream s, int count)
        {
            var buffer = new byte [count];
            // NetworkStream.Read may return fewer bytes than asked, so the loop repeats until
            // count bytes have arrived; a return of 0 means the peer closed. The bytes read are
            // discarded.
            for (int n = 0, r; n < count; n += r) {
                r = s.Read (buffer, n, count - n);
                if (r == 0)
                    throw new IOException ();
            }
        }

        internal static void Write (NetworkStream s, params ushort[] words)
        {
            foreach (ushort w in words)
                s.Write (BitConverter.GetBytes (w), 0, 2);
        }

        [Theory]
        [InlineData ("gray", ColorMode.GrayScale8Bit)]
        [InlineData ("rgb565", ColorMode.RGB565)]
        [InlineData ("jpeg", ColorMode.RGB888)]
        public void DeliveredFrameIsThePanelsScreen (string color, ColorMode mode)
        {
            using (var panel = StartPanel ("--color", color)) {
                var listener = new Listener ();
                var protocol = Start (panel.Port, listener);
                try {
                    Assert.True (listener.Framed.WaitOne (5000));
                    Assert.Equal (mode, protocol.ColorMode);
                    Assert.Equal (64, protocol.ScreenWidth);
                    byte[] screen = panel.Pixels (), frame = listener.Frame;
                    // Grey and RGB565 frames are expected to equal the raw screen bytes exactly.
                    if (mode != ColorMode.RGB888) {
                        Assert.Equal (screen, frame);
                        return;
                    }
                    // The frame holds the JPEG's length, then the JPEG; it decodes close to the screen.
                    int length = BitConverter.ToInt32 (frame, 0);
                    using (var jpeg = new Bitmap (new MemoryStream (frame, 4, length))) {
                        long difference = 0;
                        for (int i = 0; i < screen.Length / 3; i++) {
                            // Pixel i of the 3-byte-per-pixel screen lies at x = i % 64, y = i /
                            // 64 on the 64-wide screen.
                            Color c = jpeg.GetPixel (i % 64, i / 64);
                            difference += Math.Abs (c.R - screen [3 * i]) + Math.Abs (c.G - screen [3 * i + 1]) + Math.Abs (c.B - screen [3 * i + 2]);
                        }
                        // Summed over all three channels and divided by screen.Length, 64 × 48 × 3
                        // = 9216, this is the mean difference per channel, which must stay under
                        // 16.
                        Assert.True (difference / screen.Length < 16, "mean difference " + difference / screen.Length);
                    }
                } finally {
                    protocol.AbortConnection ();
                }
            }
        }

        [Theory]
        [InlineData ("secret", null)]
        [InlineData ("wrong", ProtocolError.IncorrectCredentials)]
        public void LoginIsAcceptedOrRefused (string password, ProtocolError? error)
        {
            using (var panel = StartPanel ("--user", "admin", "--password", "secret")) {
                var listener = new Listener ();
                var protocol = Start (panel.Port, listener);
                try {
                    Assert.True (listener.LoginRequired.WaitOne (5000));
                    // Before login, no connection is reported within 300 ms.
                    Assert.False (listener.Connected.WaitOne (300));
                    protocol.Login ("admin", password);
                    if (error == null) {
                        Assert.True (listener.Framed.WaitOne (5000));
                        Assert.Equal (panel.Pixels (), listener.Frame);
                    } else {
                        Assert.True (listener.Failed.WaitOne (5000));
                        Assert.Equal (error, listener.Error);
                        // A refused login ends the protocol's thread and never reports a
                        // connection.
                        Assert.True (listener.Terminates);
                        Assert.False (listener.Connected.WaitOne (0));
                    }
                } finally {
                    protocol.AbortConnection ();
                }
            }
        }

        [Fact]
        public void TouchReachesThePanelAndChangesItsNextFrames ()
        {
            using (var panel = StartPanel ("--color", "rgb565")) {
                var listener = new Listener ();
                var protocol = Start (panel.Port, listener);
                try {
                    Assert.True (listener.Framed.WaitOne (5000));
                    byte[] before = listener.Frame;
                    Assert.True (protocol.OnTouchDown (10, 20));
                    // A second touch-down while one is already down is refused; the panel is
                    // expected to record only the first down and the up.
                    Assert.False (protocol.OnTouchDown (11, 21));
                    Assert.True (protocol.OnTouchUp (12, 22));
                    // Polls for at most 50 × 100 ms until the panel has seen both touches.
                    for (int i = 0; i < 50 && panel.Touches.Length < 2; i++)
                        Thread.Sleep (100);
                    Assert.Equal (new[] { "True 10,20", "False 12,22" }, panel.Touches.Select (t => t.Down + " " + t.X + "," + t.Y));

                    byte[] after = panel.Pixels ();
                    Assert.NotEqual (before, after);
                    // Frames already under way may still show the old screen, so up to 50 waits of
                    // 100 ms pass before the latest frame must match.
                    for (int i = 0; i < 50 && !after.SequenceEqual (listener.Frame); i++)
                        listener.Framed.WaitOne (100);
                    Assert.Equal (after, listener.Frame);
                } finally {
                    protocol.AbortConnection ();
                }
            }
        }

        [Fact]
        public void UncompressedSectionIsTheFrame ()
        {
            byte[] pixels = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // The script reads a 16-byte request and then an 8-byte one, answering each with fixed
            // words, and after that answers every 2-byte request with fixed words followed by the
            // same 8 pixel bytes.
            var server = FakePanel (s => {
                Read (s, 16);
                Write (s, 0x0101, 6, 0, 0, 0, 0, 0, 0);
                Read (s, 8);
                Write (s, 0x0103, 4, 2, 1);
                while (true) {
                    Read (s, 2);
                    Write (s, 0x0105, 1, 1, 0, 8, 0);
                    s.Write (pixels, 0, 8);
                }
            });
            var listener = new Listener ();
            var protocol = Start (((IPEndPoint)server.LocalEndpoint).Port, listener);
            try {
                Assert.True (listener.Framed.WaitOne (5000));
                Assert.Equal (pixels, listener.Frame);
                // A second frame shows that the protocol sends another 2-byte request after the
                // first frame.
                Assert.True (listener.Framed.WaitOne (5000));
            } finally {
                protocol.AbortConnection ();
                server.Stop ();
            }
        }

        [Fact]
        public void PanelClosingTheConnectionGivesStreamReadTimeOut ()
        {
            // The script reads the opening 16 bytes and returns, which closes the connection
            // without an answer.
            var server = FakePanel (s => Read (s, 16));
            var listener = new Listener ();
            var protocol = Start (((IPEndPoint)server.LocalEndpoint).Port, listener);
            try {
                Assert.True (listener.Failed.WaitOne (5000));
                // The test expects StreamReadTimeOut, not ConnectionError, for a connection closed
                // after it was made.
                Assert.Equal (ProtocolError.StreamReadTimeOut, listener.Error);
            } finally {
                protocol.AbortConnection ();
                server.Stop ();
            }
        }

        [Fact]
        public void AProtocolDestroyedWithoutStopIsStartedAgainByTheNextOne ()
        {
            TestData.Use ();
            // The application is built from a zero handle with no Java object behind it, and
            // OnCreate is called by hand.
            var app = new RemoteViewerApplication (IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            app.OnCreate ();
            using (var panel = StartPanel ()) {
                app.CreateGeniusProtocol ("127.0.0.1", panel.Port);
                app.StartGeniusProtocol (new Listener ());
                // The first protocol is destroyed without being stopped; the second one below must
                // still reach the panel and deliver a frame.
                app.DestroyGeniusProtocol ();

                var listener = new Listener ();
                app.CreateGeniusProtocol ("127.0.0.1", panel.Port);
                app.StartGeniusProtocol (listener);
                try {
                    Assert.True (listener.Framed.WaitOne (5000));
                } finally {
                    app.DestroyGeniusProtocol ();
                }
            }
        }

        [Fact]
        public void ClosedPortGivesConnectionError ()
        {
            // Binding to port 0 and stopping again yields a port that most likely has nothing
            // listening on it.
            var free = new TcpListener (IPAddress.Loopback, 0);
            free.Start ();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop ();

            var listener = new Listener ();
            var protocol = Start (port, listener);
            try {
                // Up to 10 seconds for the refused connection to be reported.
                Assert.True (listener.Failed.WaitOne (10000));
                Assert.Equal (ProtocolError.ConnectionError, listener.Error);
                Assert.True (listener.Terminates);
                Assert.False (protocol.IsConnected ());
            } finally {
                protocol.AbortConnection ();
            }
        }
    }
}
