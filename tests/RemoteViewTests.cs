/*
 * Drives the host through adding a favourite, connecting and viewing: first against an in-process
 * PanelServer of 320x200 RGB565, then against a fake panel that stops answering after one reply.
 * Each test turns a list of commands into one string of host output with the run lambda, then
 * checks screen dumps for activities, dialogs and texts. The first test compares the shown picture
 * with the panel's pixels, checks how touches are mapped and checks the cooldown after Back. The
 * second checks that a progress dialog stays up after the login. Both remove their favourite in
 * finally, because the favourites manager is a shared singleton.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using AndroidHost;
using Panel;
using Xunit;
using ZALVEBEX.Utils;

namespace Tests
{
    // The connect flow and the remote view in the host, against an in-process panel.
    public class RemoteViewTests
    {
        [Fact]
        public void ConnectShowsThePanelSendsTouchesAndBackStartsTheCooldown ()
        {
            // Preferences are singletons kept across tests, so every flag this test depends on is
            // set here instead of assumed.
            var preferences = AirPreferenceManager.Instance;
            preferences.FirstUse = false;
            preferences.ViewOnlyEnabled = false;
            // Port 0 for both listeners leaves the port choice to the panel, and panel.Port gives
            // the port the favourite must use.
            using (var panel = new PanelServer ("--port", "0", "--http", "0", "--color", "rgb565", "--size", "320x200"))
            using (var host = new Host (TestData.Dir)) {
                panel.Start ();
                host.Start ();
                Func<string[], string> run = commands => string.Concat (commands.Select (host.Execute));
                try {
                    // Adds a favourite through the dialog opened from the first grid item. Its
                    // label is the address followed by the port in brackets.
                    run (new[] { "item gridViewFavorite 0", "type EditTextDialogName P", "type EditTextDialogAddress 127.0.0.1",
                        "type EditTextDialogPort " + panel.Port, "button positive" });
                    // The connect dialog's OK button stays disabled until the analytics box is
                    // ticked on the next step.
                    Assert.Contains ("Button #okButton \"OK\" [disabled]", run (new[] { "tap \"127.0.0.1 (" + panel.Port + ")\"", "screen" }));
                    // "until bitmap=320x200" waits until the remote view holds a frame of the
                    // panel's size, so the dump and the shot below see a real picture.
                    string screen = run (new[] { "tap checkBoxAllowAnalytics", "tap okButton", "until bitmap=320x200", "screen" });
                    Assert.Contains ("activity RemoteViewActivity", screen);
                    Assert.Contains ("#cooldownText \"Session time left: ", screen);

                    // The picture shown is the panel's screen (RGB565 widened to 8 bits a channel).
                    string shot = Path.Combine (TestData.Dir, "shot.png");
                    run (new[] { "shot remoteImageView " + shot });
                    byte[] pixels = panel.Pixels ();
                    using (var image = new Bitmap (shot)) {
                        for (int i = 0; i < 320 * 200; i += 97) {
                            Color c = image.GetPixel (i % 320, i / 320);
                            // Pixels holds two bytes per pixel, low byte first. Shifting the 8-bit
                            // channels right by 3, 2 and 3 gets back the 5-6-5 fields. A step of
                            // 97 samples 660 pixels: for example, i = 388 reads x 68, y 1.
                            Assert.Equal (pixels [2 * i] | pixels [2 * i + 1] << 8, (c.R >> 3) << 11 | (c.G >> 2) << 5 | c.B >> 3);
                        }
                    }

                    // The view is the 1280x800 display: its middle is the panel's middle.
                    run (new[] { "touch remoteImageView down 640 400", "touch remoteImageView up 1280 0" });
                    // Touches reach the panel asynchronously, so this polls up to 50 times at 100
                    // ms until both have arrived.
                    for (int i = 0; i < 50 && panel.Touches.Length < 2; i++)
                        Thread.Sleep (100);
                    // The 1280x800 view is four times the panel's size. So 640,400 maps to
                    // 160,100, and the far edge 1280,0 lands on the last column, 319.
                    Assert.Equal (new[] { "True 160,100", "False 319,0" }, panel.Touches.Select (t => t.Down + " " + t.X + "," + t.Y));

                    screen = run (new[] { "back", "screen" });
                    Assert.Contains ("activity DiscoveryActivity", screen);
                    // The pattern lets the seven-minute clock tick down by up to ten seconds
                    // before the dump.
                    Assert.Matches ("#coolingTimeText \"Cooling down: (7:00|6:5[0-9])\"", screen);
                } finally {
                    // This runs even after a failed assertion, so later tests start with no
                    // favourites.
                    foreach (var app in AirFavoritesManager.Instance.GetSnapshot ())
                        AirFavoritesManager.Instance.RemoveFromFavorites (app);
                }
            }
        }

        [Fact]
        public void AfterTheLoginTheProgressStaysUntilThePanelAnswers ()
        {
            AirPreferenceManager.Instance.FirstUse = false;
            // View-only mode is on for this test only; finally turns it off again.
            AirPreferenceManager.Instance.ViewOnlyEnabled = true;
            // No cooldown from an earlier session.
            if (Directory.Exists (Path.Combine (TestData.Dir, "shared_prefs")))
                Directory.Delete (Path.Combine (TestData.Dir, "shared_prefs"), true);
            // The panel asks for a login and then never answers it.
            var server = ProtocolTests.FakePanel (s => {
                // Reads the 16 bytes the host opens with and sends the single reply. It then
                // blocks in a large read, which keeps the socket open without answering.
                ProtocolTests.Read (s, 16);
                ProtocolTests.Write (s, 0x0101, 6, 0, 1, 0, 0, 0, 0);
                ProtocolTests.Read (s, 1 << 16);
            });
            // The port is read back from the listener instead of being fixed.
            int port = ((System.Net.IPEndPoint)server.LocalEndpoint).Port;
            using (var host = new Host (TestData.Dir)) {
                host.Start ();
                Func<string[], string> run = commands => string.Concat (commands.Select (host.Execute));
                try {
                    run (new[] { "item gridViewFavorite 0", "type EditTextDialogAddress 127.0.0.1", "type EditTextDialogPort " + port, "button positive",
                        "tap \"127.0.0.1 (" + port + ")\"", "until \"Log in to the panel\"", "type username admin", "type password secret" });
                    // Submitting the login closes that dialog. Because the panel never answers,
                    // the host must keep showing Connecting... with a Cancel button.
                    string screen = run (new[] { "button positive", "screen" });
                    Assert.DoesNotContain ("Log in to the panel", screen);
                    Assert.Contains ("dialog ProgressDialog\n  message \"Connecting...\"\n  button positive \"Cancel\"", screen);
                    // Presses Cancel to drop the pending connection before the host is disposed.
                    run (new[] { "button positive" });
                } finally {
                    AirPreferenceManager.Instance.ViewOnlyEnabled = false;
                    TestData.RemoveFavorites ();
                    server.Stop ();
                }
            }
        }
    }
}
