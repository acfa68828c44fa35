/*
 * Holds a list of favorite RemoteApplication objects, read from a binary file when an instance is
 * built and written back on each change. AddOrUpdate and RemoveFromFavorites change the list, then
 * OnFavoriteListUpdate saves it and raises FavoriteListUpdate. When a DiscoveryManager is attached
 * through Discovery, the matching discovered entry is also moved out of, or back into, its visible
 * list. The favoriteList object itself is the lock for list access and for saving.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;


//***********************
// ZALVEBEX.Utils.FavoritesManager
// Implements an abstract base class that allows for a single interface to store favorites
//************************
namespace ZALVEBEX.Utils
{

    public abstract class FavoritesManager
    {
        public abstract bool HandlesDiscoveredItem (RemoteApplication ra);
        /// <summary>
        /// The static Load fills this when the instance is constructed, and gives an empty list if
        /// the file is missing or unreadable.
        /// </summary>
        protected List<RemoteApplication> favoriteList = Load ();

        protected readonly object eventMutex = new object ();
        private event System.Action _favoriteListUpdate = delegate { };
        public event System.Action FavoriteListUpdate {
            add {
                lock(eventMutex) {
                    _favoriteListUpdate += value;
                }
            }
            remove {
                lock(eventMutex) {
                    _favoriteListUpdate -= value;
                }
            }
        }

        /// <summary>
        /// Static, so every subclass instance reads and writes the same file.
        /// </summary>
        protected static readonly string favFilePath = Util.GetPrivateApplicationFolder () + "/favorite.bin";

        /// <summary>
        /// Saves before notifying, so listeners run after the file has been rewritten.
        /// </summary>
        public void OnFavoriteListUpdate ()
        {
            Save ();

            lock(eventMutex) {
                if (this._favoriteListUpdate != null) {
                    this._favoriteListUpdate ();
                }
            }
        }


        /// <summary>
        /// Failures are only traced and the in-memory list stays as it is. Callers already holding
        /// the favoriteList lock may call this because C# locks are reentrant.
        /// </summary>
        protected void Save ()
        {
            lock(favoriteList) {
                try {
                    using (Stream stream = File.Create(favFilePath)) {
                        BinaryFormatter binaryFormatter = new BinaryFormatter ();
                        binaryFormatter.Serialize (stream, this.favoriteList);
                        stream.Close ();
                    }
                } catch (Exception e) {
                    Trace.Debug ("Save favorites fail: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Never returns null. A missing file, a read error, or content that is not a
        /// List&lt;RemoteApplication&gt; each give a new empty list.
        /// </summary>
        private static List<RemoteApplication> Load ()
        {
            List<RemoteApplication> result = null;
            if (File.Exists (favFilePath)) {
                try {
                    using (Stream stream = File.OpenRead(favFilePath)) {
                        BinaryFormatter binaryFormatter = new BinaryFormatter ();
                        result = (binaryFormatter.Deserialize (stream) as List<RemoteApplication>);
                        stream.Close ();
                    }
                } catch (Exception e) {
                    Trace.Debug ("Load favorites fail: " + e.Message);
                }
            }

            if (result == null) {
                result = new List<RemoteApplication> ();
            }

            return result;
        }

        /// <summary>
        /// Returns true when an existing favorite matched. That stored object keeps its identity
        /// and takes the discovery info from app, and the discovery side hides its matching visible
        /// entry. Otherwise app is appended and Discovery is not called. In both cases the list is
        /// saved and FavoriteListUpdate is raised.
        /// </summary>
        protected bool AddOrUpdate (RemoteApplication app)
        {
            bool matched = false;
            lock(favoriteList) {
                int idx = favoriteList.FindIndex(item => app.Matches(item));
                if (idx != -1) {
                    favoriteList [idx].CopyDiscoveryInfo (app);
                    matched = true;
                } else {
                    favoriteList.Add (app);
                }
            }

            OnFavoriteListUpdate ();

            if (matched && this.Discovery != null) {
                Discovery.AddToFavorites (app);
            }

            return matched;
        }

        public List<RemoteApplication> GetSnapshot ()
        {
            lock(favoriteList) {
                return new List<RemoteApplication> (favoriteList);
            }
        }

        /// <summary>
        /// Removes with List.Remove, which uses Equals rather than Matches. Only a successful
        /// removal strips the user info, saves the file, notifies listeners and hands the entry
        /// back to the discovery side.
        /// </summary>
        public virtual void RemoveFromFavorites (RemoteApplication ra)
        {
            bool removed = false;

            lock(favoriteList) {
                removed = favoriteList.Remove (ra);
                if (removed) {
                    ra.RemoveUserInfo ();
                    OnFavoriteListUpdate ();
                }
            }

            if (removed && Discovery != null) {
                Discovery.RemoveFromFavorites (ra);
            }
        }

        public DiscoveryManager Discovery { get; set; }
    }

    /// <summary>
    /// Carries one Success flag, fixed by a subclass at construction.
    /// </summary>
    public abstract class AddFavoritesResult
    {
        public bool Success { get; private set; }

        protected AddFavoritesResult (bool success)
        {
            Success = success;
        }
    }
}
