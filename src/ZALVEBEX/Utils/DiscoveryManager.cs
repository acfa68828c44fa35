/*
 * Keeps the applications found by a DiscoveryClient in two lists and lets listeners and a
 * favorites store react to changes. The constructor sends the client's ServerFound and
 * DiscoveryComplete events to abstract handlers. Subclasses implement those handlers along with
 * StartDiscovery and StopDiscovery, fill visibleList and raise DiscoveryListUpdate. AddToFavorites
 * and RemoveFromFavorites move a matching entry between visibleList and nonVisibleList under
 * dataMutex, so GetSnapshot leaves out entries that AddToFavorites moved aside.
 */
using System;
using System.Collections.Generic;


//***********************
// ZALVEBEX.Utils.DiscoveryManager
// Implements an abstract base class that allows for a single interface to discover remote applications
// Platform specific implementations will add the apps to the visibleList and notify of any updates.
//************************
namespace ZALVEBEX.Utils
{
    public abstract class DiscoveryManager
    {
        /// <summary>
        /// Holds entries moved aside by AddToFavorites until RemoveFromFavorites returns them to
        /// visibleList. dataMutex guards both lists.
        /// </summary>
        protected List<RemoteApplication> visibleList = new List<RemoteApplication> ();
        protected List<RemoteApplication> nonVisibleList = new List<RemoteApplication> ();

        protected DiscoveryClient client = new DiscoveryClient ();

        /// <summary>
        /// eventMutex guards subscribing to and raising both events; dataMutex guards the two
        /// lists. The list methods raise DiscoveryListUpdate while holding dataMutex, so handlers
        /// run with both locks held.
        /// </summary>
        protected readonly object eventMutex = new object ();
        protected readonly object dataMutex = new object ();


        /// <summary>
        /// Starts with an empty handler, so the event is not null even when nobody has subscribed.
        /// </summary>
        private event System.Action _discoveryListUpdate = delegate { };
        public event System.Action DiscoveryListUpdate {
            add {
                lock(eventMutex) {
                    _discoveryListUpdate += value;
                }
            }
            remove {
                lock(eventMutex) {
                    _discoveryListUpdate -= value;
                }
            }
        }

        private event System.Action<DiscoveryState> _discoveryComplete = delegate { };
        public event System.Action<DiscoveryState> DiscoveryComplete {
            add {
                lock(eventMutex) {
                    _discoveryComplete += value;
                }
            }
            remove {
                lock(eventMutex) {
                    _discoveryComplete -= value;
                }
            }
        }

        public FavoritesManager Favorites { get; set; }


        public DiscoveryManager ()
        {
            // Forwards the client's events to the abstract handlers. These subscriptions are made
            // once per instance and are not removed here.
            client.ServerFound += (RemoteApplication ra) =>
                {
                    HandleDiscoveryEvent(ra);
                };

            client.DiscoveryComplete += (object s, DiscoveryCompleteEventArgs e) =>
                {
                    HandleDiscoveryClientComplete(e.State);
                };
        }

        public abstract void StartDiscovery ();
        public abstract void StopDiscovery ();

        protected virtual void OnDiscoveryComplete (DiscoveryState state)
        {
            lock(eventMutex) {
                if (this._discoveryComplete != null) {
                    this._discoveryComplete (state);
                }
            }
        }

        protected abstract void HandleDiscoveryEvent (RemoteApplication ra);
        protected abstract void HandleDiscoveryClientComplete (DiscoveryState state);

        protected void OnDiscoveryListUpdate ()
        {
            lock(eventMutex) {
                if (_discoveryListUpdate != null) {
                    _discoveryListUpdate ();
                }
            }
        }

        /// <summary>
        /// Returns a copy so callers can iterate without holding dataMutex. The RemoteApplication
        /// objects themselves are still shared with the list.
        /// </summary>
        public List<RemoteApplication> GetSnapshot ()
        {
            lock(dataMutex) {
                return new List<RemoteApplication> (visibleList);
            }
        }

        /// <summary>
        /// Finds the entry with Matches rather than by reference, strips its user info and returns
        /// it to visibleList. If nothing matches, nothing changes and no event fires.
        /// </summary>
        public virtual void RemoveFromFavorites (RemoteApplication ra)
        {
            lock(dataMutex) {
                int idx = nonVisibleList.FindIndex(item => ra.Matches(item));
                if (idx >= 0) {
                    RemoteApplication item = nonVisibleList [idx];
                    nonVisibleList.RemoveAt (idx);

                    item.RemoveUserInfo ();
                    this.visibleList.Add (item);
                    OnDiscoveryListUpdate ();
                }
            }
        }

        /// <summary>
        /// FavoritesManager.AddOrUpdate calls this when a stored favorite matches. Only the first
        /// matching entry leaves visibleList, and later snapshots no longer show it.
        /// </summary>
        public virtual void AddToFavorites (RemoteApplication ra)
        {
            lock(dataMutex) {
                int idx = visibleList.FindIndex(item => ra.Matches(item));

                if (idx >= 0) {
                    RemoteApplication item = visibleList [idx];
                    visibleList.RemoveAt (idx);
                    nonVisibleList.Add (item);

                    OnDiscoveryListUpdate ();
                }
            }
        }



    }
}
