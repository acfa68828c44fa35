using System;

namespace ZALVEBEX.Utils
{
    /// <summary>
    /// Discovers remote viewer panels. Each found server is wrapped as an AirApplication; one that
    /// is a favourite is kept out of the visible list.
    /// </summary>
    public class AirDiscoveryManager : DiscoveryManager
    {
        private static AirDiscoveryManager instance = null;
        private static readonly object instanceLock = new object ();

        public static AirDiscoveryManager Instance {
            get {
                lock(instanceLock) {
                    if (instance == null) {
                        instance = new AirDiscoveryManager ();
                    }
                    return instance;
                }
            }
        }

        private AirDiscoveryManager ()
        {
        }

        /// <summary>
        /// Each run starts from empty lists, so panels that no longer answer disappear.
        /// </summary>
        public override void StartDiscovery ()
        {
            lock(dataMutex) {
                visibleList.Clear ();
                nonVisibleList.Clear ();
            }
            OnDiscoveryListUpdate ();

            client.StartDiscovery (DiscoverableServices.REMOTEVIEWER);
        }

        public override void StopDiscovery ()
        {
            client.StopDiscovery ();
        }

        /// <summary>
        /// The favourites are asked first and outside dataMutex, so the two managers' locks are
        /// never nested.
        /// </summary>
        protected override void HandleDiscoveryEvent (RemoteApplication ra)
        {
            AirApplication app = new AirApplication (ra);
            bool isFavorite = Favorites != null && Favorites.HandlesDiscoveredItem (app);

            lock(dataMutex) {
                if (isFavorite) {
                    nonVisibleList.Add (app);
                } else {
                    int idx = visibleList.FindIndex (item => app.Matches (item));
                    if (idx >= 0) {
                        visibleList [idx] = app;
                    } else {
                        visibleList.Add (app);
                    }
                }
            }

            OnDiscoveryListUpdate ();
        }

        protected override void HandleDiscoveryClientComplete (DiscoveryState state)
        {
            OnDiscoveryComplete (state);
        }
    }
}
