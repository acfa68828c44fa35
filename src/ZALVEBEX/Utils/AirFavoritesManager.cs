using System;
using Android.Content;

namespace ZALVEBEX.Utils
{
    public enum AddNewFavoriteResult
    {
        OK,
        ALREADY_ADDED,
        INVALID_IPADDRESS,
        INVALID_PORT
    }

    /// <summary>
    /// The user's favourite panels, entered by hand or taken over from discovery.
    /// </summary>
    public class AirFavoritesManager : FavoritesManager
    {
        private static AirFavoritesManager instance = null;
        private static readonly object instanceLock = new object ();

        public static AirFavoritesManager Instance {
            get {
                lock(instanceLock) {
                    if (instance == null) {
                        instance = new AirFavoritesManager ();
                    }
                    return instance;
                }
            }
        }

        private AirFavoritesManager ()
        {
        }

        /// <summary>
        /// The address is checked before the port; a favourite with the same host string and port
        /// is not added twice.
        /// </summary>
        public AddNewFavoriteResult AddNewFavorite (string name, string address, string port)
        {
            if (!Util.IsValidHostString (address)) {
                return AddNewFavoriteResult.INVALID_IPADDRESS;
            }

            ushort? portNumber = Util.ParsePortNumber (port);
            if (portNumber == null) {
                return AddNewFavoriteResult.INVALID_PORT;
            }

            AirApplication app = new AirApplication (name, address, portNumber.Value);

            lock(favoriteList) {
                if (favoriteList.Exists (item => app.Matches (item))) {
                    return AddNewFavoriteResult.ALREADY_ADDED;
                }
                AddOrUpdate (app);
            }

            return AddNewFavoriteResult.OK;
        }

        /// <summary>
        /// Puts edited in current's place. When the address and port stay the same, edited keeps
        /// the discovered info, such as the thumbnail's HTTP port.
        /// </summary>
        public AddNewFavoriteResult Replace (AirApplication current, AirApplication edited)
        {
            if (!Util.IsValidHostString (edited.HostString)) {
                return AddNewFavoriteResult.INVALID_IPADDRESS;
            }

            if (Util.ParsePortNumber (edited.RemoteDisplayPort.ToString ()) == null) {
                return AddNewFavoriteResult.INVALID_PORT;
            }

            if (edited.Matches (current)) {
                edited.CopyDiscoveryInfo (current);
            }

            lock(favoriteList) {
                int idx = favoriteList.IndexOf (current);
                if (idx >= 0) {
                    favoriteList [idx] = edited;
                }
            }

            OnFavoriteListUpdate ();
            return AddNewFavoriteResult.OK;
        }

        /// <summary>
        /// The discovered app keeps its address as its host string, so it still connects after a
        /// restart, when the address itself is not restored.
        /// </summary>
        public void AddDiscoveryToFavorites (AirApplication app)
        {
            app.CreateUserInfo ();
            AddOrUpdate (app);

            if (Discovery != null) {
                Discovery.AddToFavorites (app);
            }
        }

        /// <summary>
        /// A matching favourite takes the discovered info, and the discovered app is then not
        /// shown as nearby.
        /// </summary>
        public override bool HandlesDiscoveredItem (RemoteApplication ra)
        {
            lock(favoriteList) {
                int idx = favoriteList.FindIndex (item => ra.Matches (item));
                if (idx < 0) {
                    return false;
                }
                favoriteList [idx].CopyDiscoveryInfo (ra);
            }

            OnFavoriteListUpdate ();
            return true;
        }

        /// <summary>
        /// Favourites written by an earlier release may be plain RemoteApplications; each becomes an
        /// AirApplication with the same discovery info and host string.
        /// </summary>
        public void CheckSp2Favoritedata (Context context)
        {
            bool changed = false;

            lock(favoriteList) {
                for (int i = 0; i < favoriteList.Count; i++) {
                    RemoteApplication old = favoriteList [i];
                    if (!(old is AirApplication)) {
                        AirApplication app = new AirApplication (old);
                        app.CreateUserInfo (old.HostString);
                        favoriteList [i] = app;
                        changed = true;
                    }
                }
            }

            if (changed) {
                Save ();
            }
        }
    }
}
