/*
 * Exercises the favourites, discovery and preference managers through their shared singletons,
 * resetting before and after each test so no favourite or changed preference carries over. Saving
 * is checked by building a second instance through a non-public constructor, which reads the files
 * the singleton wrote, as the next start of the app would. The favourites tests cover input
 * checks, duplicate detection, replace and remove, and moving a discovered panel into the
 * favourites and back. The preference tests cover values kept across a reload and the defaults
 * taken when a stored entry has the wrong type or is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Panel;
using Xunit;
using ZALVEBEX;
using ZALVEBEX.Utils;

namespace Tests
{
    /// <summary>
    /// The managers are process-wide singletons bound to the app's data folder on first use;
    /// each test starts and ends with no favourites and default preferences.
    /// </summary>
    public class ManagerTests : IDisposable
    {
        /// <summary>
        /// Cached from the singletons, so every test in the class shares these instances with any
        /// other test class that reads them.
        /// </summary>
        readonly AirFavoritesManager favorites;
        readonly AirDiscoveryManager discovery;
        readonly AirPreferenceManager preferences;

        /// <summary>
        /// A static constructor runs once, before the first instance constructor, so TestData.Use
        /// is called before the managers' Instance properties are first read.
        /// </summary>
        static ManagerTests ()
        {
            TestData.Use ();
        }

        public ManagerTests ()
        {
            favorites = AirFavoritesManager.Instance;
            discovery = AirDiscoveryManager.Instance;
            preferences = AirPreferenceManager.Instance;
            TestData.UseManagers ();
            // Resetting here and again in Dispose gives each test a clean start even when the test
            // before it failed before cleaning up.
            Reset ();
        }

        public void Dispose ()
        {
            Reset ();
        }

        void Reset ()
        {
            TestData.RemoveFavorites ();
            // Each preference is set explicitly; later tests compare against these values, for
            // example TouchFeedback true and RetryTimeout 10.
            preferences.FirstUse = true;
            preferences.AllowAnalytics = false;
            preferences.ShowDiagnosis = false;
            preferences.TouchFeedback = true;
            preferences.BeepWhenTouch = false;
            preferences.WakeLock = true;
            preferences.ViewOnlyEnabled = false;
            preferences.ShowStatusbar = false;
            preferences.ShowScreencap = true;
            preferences.RetryTimeout = 10;
        }

        static string FileOf (Type manager, string field)
        {
            // The field is private and static, hence NonPublic | Static and GetValue(null); if the
            // field is renamed, GetField returns null and this line throws.
            return (string)manager.GetField (field, BindingFlags.NonPublic | BindingFlags.Static).GetValue (null);
        }

        /// <summary>
        /// A new instance reads the saved file, as the next start of the app does.
        /// </summary>
        static T LoadAgain<T> ()
        {
            // The true argument lets Activator call a non-public constructor.
            return (T)Activator.CreateInstance (typeof (T), true);
        }

        [Fact]
        public void AddNewFavoriteChecksAddressPortAndDuplicates ()
        {
            // Counts FavoriteListUpdate events: the test expects one per accepted add, two in all,
            // and none for a refused one.
            int updates = 0;
            Action counter = () => updates++;
            favorites.FavoriteListUpdate += counter;
            try {
                Assert.Equal (AddNewFavoriteResult.OK, favorites.AddNewFavorite ("Line 1", "10.77.0.2", "5900"));
                // An empty name and a host name in place of a numeric address are both accepted.
                Assert.Equal (AddNewFavoriteResult.OK, favorites.AddNewFavorite ("", "panel.local", "5900"));
                // The same address and port count as a duplicate even under another name.
                Assert.Equal (AddNewFavoriteResult.ALREADY_ADDED, favorites.AddNewFavorite ("Again", "10.77.0.2", "5900"));
                Assert.Equal (AddNewFavoriteResult.INVALID_IPADDRESS, favorites.AddNewFavorite ("Bad", "panel one", "5900"));
                Assert.Equal (AddNewFavoriteResult.INVALID_PORT, favorites.AddNewFavorite ("Bad", "10.77.0.3", "0"));
                // 70000 lies above the largest TCP port, 65535, and is refused like 0.
                Assert.Equal (AddNewFavoriteResult.INVALID_PORT, favorites.AddNewFavorite ("Bad", "10.77.0.3", "70000"));
            } finally {
                // Unsubscribed in finally because the singleton outlives the test and would
                // otherwise keep the handler.
                favorites.FavoriteListUpdate -= counter;
            }
            Assert.Equal (2, updates);

            var loaded = LoadAgain<AirFavoritesManager> ().GetSnapshot ().Cast<AirApplication> ().ToList ();
            // The empty name survives the reload, giving the leading space in the second string;
            // the order is the order of adding.
            Assert.Equal (new[] { "Line 1 10.77.0.2 5900", " panel.local 5900" },
                loaded.Select (a => a.DeviceName + " " + a.HostString + " " + a.RemoteDisplayPort));
        }

        [Fact]
        public void ReplaceAndRemoveAreSaved ()
        {
            favorites.AddNewFavorite ("Old", "10.77.0.2", "5900");
            favorites.AddNewFavorite ("Other", "10.77.0.3", "5900");
            var current = (AirApplication)favorites.GetSnapshot () [0];

            Assert.Equal (AddNewFavoriteResult.INVALID_IPADDRESS, favorites.Replace (current, new AirApplication ("New", "", 5901)));
            Assert.Equal (AddNewFavoriteResult.INVALID_PORT, favorites.Replace (current, new AirApplication ("New", "10.77.0.4", 0)));
            // A refused replacement leaves the same object in place.
            Assert.Same (current, favorites.GetSnapshot () [0]);

            var edited = new AirApplication ("New", "10.77.0.4", 5901);
            Assert.Equal (AddNewFavoriteResult.OK, favorites.Replace (current, edited));
            // An accepted replacement takes the old entry's position, so "New" stays ahead of
            // "Other".
            Assert.Equal (new[] { "New", "Other" }, LoadAgain<AirFavoritesManager> ().GetSnapshot ().Select (a => a.DeviceName));

            favorites.RemoveFromFavorites (edited);
            Assert.Equal (new[] { "Other" }, LoadAgain<AirFavoritesManager> ().GetSnapshot ().Select (a => a.DeviceName));
        }

        [Fact]
        public void DiscoveredPanelMovesToFavoritesAndBack ()
        {
            using (var panel = new PanelServer ("--name", "Line 6", "--port", "7006", "--http", "8086")) {
                panel.Start ();
                // Discover waits for a whole run; Single with the predicate ignores any other
                // panel that is found.
                var found = (AirApplication)Assert.Single (Discover (), a => a.DeviceName == "Line 6");
                string address = found.Address.ToString ();

                favorites.AddDiscoveryToFavorites (found);
                // Adding a discovered panel takes it out of the discovery list and puts the same
                // object into favourites.
                Assert.DoesNotContain (found, discovery.GetSnapshot ());
                Assert.Same (found, Assert.Single (favorites.GetSnapshot ()));

                // After a restart the address is gone, but the host string was kept for it.
                var saved = Assert.Single (LoadAgain<AirFavoritesManager> ().GetSnapshot ());
                Assert.Null (saved.Address);
                Assert.Equal (address + " 7006 Line 6", saved.HostString + " " + saved.RemoteDisplayPort + " " + saved.DeviceName);

                favorites.RemoveFromFavorites (found);
                // Removing it hands it back to the discovery list, still carrying its address as
                // its host string.
                Assert.Contains (found, discovery.GetSnapshot ());
                Assert.Equal (address, found.HostString);
            }
        }

        [Fact]
        public void AnAppWithNoAddressMatchesNothing ()
        {
            // An app made with no address is expected to match nothing, not even an app with the
            // loopback address.
            Assert.False (new RemoteApplication ().Matches (new RemoteApplication ("Panel", System.Net.IPAddress.Loopback, 8080, 6002)));
        }

        List<RemoteApplication> Discover ()
        {
            var done = new ManualResetEventSlim ();
            // INTERNAL_FAILURE is only a starting value: if the handler never runs, Wait fails
            // first; if it runs, state holds what it reported.
            DiscoveryState state = DiscoveryState.INTERNAL_FAILURE;
            Action<DiscoveryState> complete = s => { state = s; done.Set (); };
            discovery.DiscoveryComplete += complete;
            try {
                discovery.StopDiscovery ();
                discovery.StartDiscovery ();
                // 15 seconds at most for the run to report completion.
                Assert.True (done.Wait (15000));
            } finally {
                discovery.DiscoveryComplete -= complete;
            }
            Assert.Equal (DiscoveryState.DISCOVERY_COMPLETE, state);
            return discovery.GetSnapshot ();
        }

        [Fact]
        public void PreferencesAreSavedAndLoadedAgain ()
        {
            preferences.RetryTimeout = 30;
            preferences.WakeLock = false;
            preferences.ViewOnlyEnabled = true;

            // The new instance is discarded; the checks go through the singleton field.
            LoadAgain<AirPreferenceManager> ();
            Assert.Equal (30, preferences.RetryTimeout);
            Assert.False (preferences.WakeLock);
            Assert.True (preferences.ViewOnlyEnabled);
            // TouchFeedback was not changed here, so it keeps the value Reset gave it.
            Assert.True (preferences.TouchFeedback);
        }

        [Fact]
        public void WrongTypedOrMissingPreferenceTakesItsDefault ()
        {
            // RetryTimeout is stored as a string and ShowDiagnosis as an int, while WakeLock has
            // the right type and FirstUse is absent.
            var stored = new Dictionary<string, object> { { "RetryTimeout", "30" }, { "ShowDiagnosis", 1 }, { "WakeLock", false } };
            // Overwrites the preference file the manager reads, located through its private static
            // field.
            using (var stream = File.Create (FileOf (typeof (PreferenceManager), "prefFilePath"))) {
                new BinaryFormatter ().Serialize (stream, stored);
            }

            LoadAgain<AirPreferenceManager> ();
            // The string "30" is not taken, so RetryTimeout gets 10.
            Assert.Equal (10, preferences.RetryTimeout);
            Assert.False (preferences.ShowDiagnosis);
            // WakeLock is false although Reset set it true, so the correctly typed entry was read;
            // FirstUse, absent from the file, comes back true.
            Assert.False (preferences.WakeLock);
            Assert.True (preferences.FirstUse);
        }
    }
}
