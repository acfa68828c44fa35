/*
 * Runs discovery and thumbnail downloads against panels started in this process and checks what
 * the managers make of them. Each test starts a PanelServer with its own name and ports, runs one
 * discovery to completion through the shared discovery singleton, and looks its panel up by name
 * in the result. One test checks that a panel already saved as a favourite is left out of the
 * nearby list. Another follows a thumbnail from download to removal once its panel stops
 * answering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Panel;
using Xunit;
using ZALVEBEX;
using ZALVEBEX.Utils;

namespace Tests
{
    /// <summary>
    /// Discovery and thumbnails against an in-process panel; run inside rvphone, where the
    /// discovery broadcast reaches the panel and its reply comes from 10.77.0.1.
    /// </summary>
    public class PanelDiscoveryTests : IDisposable
    {
        readonly AirFavoritesManager favorites;
        readonly AirDiscoveryManager discovery;

        public PanelDiscoveryTests ()
        {
            // Here TestData.UseManagers runs before the singletons are read.
            TestData.UseManagers ();
            favorites = AirFavoritesManager.Instance;
            discovery = AirDiscoveryManager.Instance;
        }

        public void Dispose ()
        {
            // Favourites are saved, so any added here are removed to keep other tests' favourite
            // lists empty.
            TestData.RemoveFavorites ();
        }

        static PanelServer StartPanel (params string[] args)
        {
            // The caller owns the returned panel and disposes it, in these tests through using.
            var panel = new PanelServer (args);
            panel.Start ();
            return panel;
        }

        /// <summary>One discovery run to its end; returns the nearby list (it may also hold panels
        /// started in rvpanel).</summary>
        List<RemoteApplication> Discover ()
        {
            // Null until the handler runs, so an unfinished run cannot pass as DISCOVERY_COMPLETE.
            var state = (DiscoveryState?)null;
            var done = new ManualResetEventSlim ();
            Action<DiscoveryState> onComplete = s => {
                state = s;
                done.Set ();
            };
            discovery.DiscoveryComplete += onComplete;
            try {
                discovery.StartDiscovery ();
                Assert.True (done.Wait (20000), "discovery did not complete");
            } finally {
                discovery.DiscoveryComplete -= onComplete;
            }
            Assert.Equal (DiscoveryState.DISCOVERY_COMPLETE, state);
            return discovery.GetSnapshot ();
        }

        [Theory]
        [InlineData ("v02")]
        [InlineData ("v01")]
        public void DiscoveryListsThePanelWithItsPorts (string replyFormat)
        {
            // Port 0 for both servers lets the system choose free ports, read back afterwards
            // through panel.Port and panel.HttpPort.
            using (var panel = StartPanel ("--name", "Line 3", "--port", "0", "--http", "0", "--discovery", replyFormat)) {
                var found = Discover ().Single (a => a.DeviceName == "Line 3");

                // Both reply formats are expected to produce an AirApplication with the same
                // fields.
                Assert.IsType<AirApplication> (found);
                Assert.Equal ("Line 3", found.DeviceName);
                Assert.Equal (panel.Port, found.RemoteDisplayPort);
                Assert.Equal (panel.HttpPort, found.HttpPort);
                Assert.Equal (RemoteApplication.AIR_THUMBNAIL_FILENAME, found.ThumbnailFilename);
                // The thumbnail URL is built from the address the reply came from, the panel's
                // HTTP port and a fixed path.
                Assert.Equal ("http://10.77.0.1:" + panel.HttpPort + "/tablet/thumbnail_air.png", found.ThumbnailUrl.ToString ());
            }
        }

        [Fact]
        public void AFavouritePanelIsTakenByTheFavouritesNotListedNearby ()
        {
            using (var panel = StartPanel ("--name", "Line 4", "--port", "0", "--http", "0")) {
                // The favourite is added under its own name for the panel's address and port
                // before discovery runs.
                Assert.Equal (AddNewFavoriteResult.OK, favorites.AddNewFavorite ("Press", "10.77.0.1", panel.Port.ToString ()));

                Assert.DoesNotContain (Discover (), a => a.DeviceName == "Line 4");

                var favourite = favorites.GetSnapshot ().Single ();
                Assert.Equal ("Press", favourite.DeviceName);
                // The favourite keeps the user's name but takes the HTTP port that discovery
                // learnt from the panel.
                Assert.Equal (panel.HttpPort, favourite.HttpPort);
            }
        }

        [Fact]
        public void ThumbnailIsDownloadedThenDroppedWhenThePanelIsGone ()
        {
            var thumbnails = ThumbnailManager.Instance;
            // The panel is not in a using of its own, so it can be disposed halfway through while
            // the finally block still runs.
            var panel = StartPanel ("--port", "0", "--http", "0", "--size", "400x240");
            var app = new RemoteApplication ("Line 5", IPAddress.Loopback, (ushort)panel.HttpPort, (ushort)panel.Port, RemoteApplication.AIR_THUMBNAIL_FILENAME);
            string file = Util.GetThumbnailFolder () + app.UniqueKey + "/cache.png";
            var updated = new SemaphoreSlim (0);
            // Reacts only to updates for this app; other apps' updates do not release the
            // semaphore.
            Action<RemoteApplication> onUpdate = ra => {
                if (ra == app)
                    updated.Release ();
            };
            thumbnails.ThumbnailUpdated += onUpdate;
            try {
                using (panel) {
                    thumbnails.AddToRefreshList (new List<RemoteApplication> { app });
                    Assert.True (updated.Wait (10000), "no thumbnail update");

                    Assert.True (File.Exists (file));
                    var image = thumbnails.GetThumbnail (app);
                    Assert.NotNull (image);
                    // The panel screen is 400 wide, but the stored thumbnail is expected to be 100
                    // wide.
                    Assert.Equal (100, image.Width);
                }

                // A new checker asks again: the HEAD request fails, the file goes, listeners are told.
                thumbnails.ResetRefreshList ();
                thumbnails.AddToRefreshList (new List<RemoteApplication> { app });
                Assert.True (updated.Wait (10000), "no update on failure");

                Assert.False (File.Exists (file));
                Assert.Null (thumbnails.GetThumbnail (app));
            } finally {
                thumbnails.ThumbnailUpdated -= onUpdate;
                // Leaves the singleton with no apps to refresh, so later tests see no updates from
                // this one.
                thumbnails.ResetRefreshList ();
            }
        }
    }
}
