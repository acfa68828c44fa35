/*
 * Keeps a disk cache of application thumbnail images and refreshes it from each application's
 * thumbnail URL on a background thread. One lazily created instance holds an index from UniqueKey
 * to cache entries, read from and written to a binary file. Each entry records the image path and
 * the Last-Modified value of its last download, and keeps the decoded Bitmap in memory only.
 * GetThumbnailObject returns what the cache has and queues the application with a
 * ThumbnailUpdateChecker, whose thread checks Last-Modified with a HEAD request, downloads changed
 * images, saves the index and raises ThumbnailUpdated. ResetRefreshList drops the current checker,
 * and the next queued application starts a new one.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;

using Android.App;
using Android.Graphics;


namespace ZALVEBEX.Utils
{
    /// <summary>
    /// ThumbnailManager
    /// This class caches thumbnail images locally and regularly
    /// refreshes them in another thread.
    /// </summary>
    /// 
    public class ThumbnailManager
    {
        [Serializable] 
        private class ThumbnailCacheItem
        {
            /// <summary>
            /// Excluded from serialization, so after the index is loaded every entry starts without
            /// a bitmap and decodes it from ThumbPath on first use.
            /// </summary>
            [NonSerialized]
            private object _thumbnail;
            
            public string ThumbName { get; set; }
            public string ThumbPath { get; set; }
            /// <summary>
            /// The Last-Modified header of the image now at ThumbPath. Null means the file is not
            /// known to be good: GetThumbnailObject returns nothing for it, and the next check
            /// counts as changed.
            /// </summary>
            public string LastModified { get; set; }
            public object Thumbnail {
                get {
                    return _thumbnail;
                }
                set {
                    _thumbnail = value;
                }
            }

            public ThumbnailCacheItem (RemoteApplication ra)
            {
                // Each application gets its own folder under the thumbnail folder, named by its
                // UniqueKey, holding cache.png.
                ThumbPath = string.Format("{0}{1}/cache.png", Util.GetThumbnailFolder(), ra.UniqueKey);
            }
        }


        private static ThumbnailManager instance = null;
        private static readonly object instanceLock = new object ();

        /// <summary>
        /// Created on first access under instanceLock, which also guards the checker field and the
        /// event.
        /// </summary>
        public static ThumbnailManager Instance {
            get {
                lock(instanceLock) {
                    if (instance == null) {
                        instance = new ThumbnailManager ();
                    }
                    return instance;
                }
            }
        }

        private static readonly string cacheListPath = Util.GetPrivateApplicationFolder () + "/thumbs.bin";
        /// <summary>
        /// Loaded when the instance is created. The dictionary object itself is the lock for all
        /// access to it.
        /// </summary>
        private Dictionary<string, ThumbnailCacheItem> cacheList = Load();

        private ThumbnailUpdateChecker mUpdateChecker;
        /// <summary>
        /// One temp file serves every download; a checker writes it only under the manager's lock.
        /// </summary>
        private static readonly string tempThumb = Util.GetPrivateApplicationFolder () + "/thumb.tmp";

        /// <summary>
        /// Retry delays: 30 seconds after a failed timestamp check, and 5 seconds after a download
        /// attempt that threw.
        /// </summary>
        private static TimeSpan MEDIUM_REFRESH = new TimeSpan (0, 0, 30);
        private static TimeSpan SHORT_REFRESH = new TimeSpan (0, 0, 5);

        private event Action<RemoteApplication> mThumbnailUpdated;
        public event Action<RemoteApplication> ThumbnailUpdated {
            add {
                lock(instanceLock) {
                    mThumbnailUpdated += value;
                }
            }
            remove {
                lock(instanceLock) {
                    mThumbnailUpdated -= value;
                }
            }
        }

        private ThumbnailManager ()
        {
        }

        public Android.Graphics.Bitmap GetThumbnail (RemoteApplication app)
        {
            return GetThumbnailObject (app) as Android.Graphics.Bitmap;
        }

        /// <summary>
        /// Uses the bitmap already held, or decodes the file and keeps the result. If decoding
        /// gives nothing, LastModified is cleared so that the next refresh sees a change and
        /// downloads the image again.
        /// </summary>
        private object RetrieveThumbnailFromCacheOrDisk (ThumbnailCacheItem item)
        {
            if (item.Thumbnail != null) {
                return item.Thumbnail;
            }

            Bitmap thumbnail = BitmapFactory.DecodeFile(item.ThumbPath);
            if (thumbnail != null) {
                return item.Thumbnail = thumbnail;
            }

            item.LastModified = null;
            return null;
        }

        /// <summary>
        /// Listeners run on the calling thread while instanceLock is held; for refreshes that
        /// thread is the checker's background thread.
        /// </summary>
        private void HandleThumbnailUpdate (RemoteApplication ra)
        {
            lock(instanceLock) {
                if (mThumbnailUpdated != null) {
                    mThumbnailUpdated (ra);
                }
            }
        }

        /// <summary>
        /// Disposing only flags the checker and wakes its thread, so a download already under way
        /// can still finish.
        /// </summary>
        public void ResetRefreshList ()
        {
            lock(instanceLock) {
                if (mUpdateChecker != null) {
                    mUpdateChecker.Dispose ();
                    mUpdateChecker = null;
                }
            }
        }

        /// <summary>
        /// Creates a cache entry for every application, but queues only those with a
        /// ThumbnailFilename.
        /// </summary>
        public void AddToRefreshList (List<RemoteApplication> apps)
        {
            if (apps == null)
                return;

            foreach (RemoteApplication app in apps) {
                ThumbnailCacheItem item = GetCacheItem(app);
                if (app.ThumbnailFilename != null) {
                    AddApplicationToRefreshQueue (app, item);
                }
            }
        }

        public void StopUpdates ()
        {
            ResetRefreshList ();
            Save (); //new thumbs get saved when they are fresh
        }

        /// <summary>
        /// For an application without a ThumbnailFilename, the cached file is deleted and the
        /// bitmap dropped. Otherwise the entry is found or created, and a bitmap is returned only
        /// if a download has been recorded. The application is then queued; queuing it again is
        /// ignored while the same checker runs. The item lock keeps this read apart from the
        /// checker's updates to LastModified and Thumbnail.
        /// </summary>
        private object GetThumbnailObject (RemoteApplication ra)
        {
            if (ra.ThumbnailFilename == null) {
                RemoveCacheItem (ra);
                return null;    //explicit return
            }

            object result = null;

            ThumbnailCacheItem item = GetCacheItem (ra);
            lock(item) {
                if (item.LastModified != null) {
                    result = RetrieveThumbnailFromCacheOrDisk (item);
                }
                AddApplicationToRefreshQueue (ra, item);
            }

            return result;
        }

        private ThumbnailCacheItem GetCacheItem (RemoteApplication ra)
        {
            lock(cacheList) {
                if (!cacheList.ContainsKey (ra.UniqueKey)) {
                    cacheList [ra.UniqueKey] = new ThumbnailCacheItem (ra);
                }

                return cacheList [ra.UniqueKey];
            }
        }

        /// <summary>
        /// The entry stays in cacheList; only its file and bitmap are removed. File errors are
        /// traced and ignored.
        /// </summary>
        private void RemoveCacheItem (RemoteApplication ra)
        {
            lock(cacheList) {
                if (cacheList.ContainsKey (ra.UniqueKey)) {
                    try {
                        FileInfo fi = new FileInfo (cacheList [ra.UniqueKey].ThumbPath);
                        if (fi.Exists) {
                            fi.Delete ();
                        }
                    } catch (Exception e) {
                        Trace.Debug (e.Message);
                    }

                    cacheList [ra.UniqueKey].Thumbnail = null;
                }
            }
        }

        /// <summary>
        /// Starts a checker, and with it a new thread, when none exists.
        /// </summary>
        private void AddApplicationToRefreshQueue (RemoteApplication ra, ThumbnailCacheItem item)
        {
            lock(instanceLock) {
                if (mUpdateChecker == null) {
                    mUpdateChecker = new ThumbnailUpdateChecker (this);
                }
                mUpdateChecker.QueueThumbnailUpdate (ra, item);
            }
        }

        /// <summary>
        /// The index is serialized under the cacheList lock so it cannot change mid-write. Failures
        /// are only traced.
        /// </summary>
        private void Save ()
        {
            try {
                using (Stream stream = File.Create(cacheListPath)) {
                    BinaryFormatter binaryFormatter = new BinaryFormatter ();

                    lock(cacheList) {
                        binaryFormatter.Serialize (stream, this.cacheList);
                    }

                    stream.Close ();
                }
            } catch (Exception e) {
                Trace.Debug ("Save thumbnail cache fail: " + e.Message);
            }
        }

        /// <summary>
        /// When no index can be read, the whole thumbnail folder is deleted, ignoring errors, so no
        /// images are left on disk without an entry. An empty index is then returned.
        /// </summary>
        private static Dictionary<string, ThumbnailCacheItem> Load ()
        {
            if (File.Exists (cacheListPath)) {
                try {
                    using(Stream stream = File.OpenRead(cacheListPath)) {
                        BinaryFormatter binaryFormatter = new BinaryFormatter ();
                        var result = (binaryFormatter.Deserialize (stream) as Dictionary<string, ThumbnailCacheItem>);
                        stream.Close ();
                        if (result != null)
                            return result;
                    }
                } catch (Exception e) {
                    Trace.Debug ("Load thumbnail cache fail: " + e.Message);
                }
            }
            try {
                Directory.Delete (Util.GetThumbnailFolder (), true);
            } catch {
            }

            return new Dictionary<string, ThumbnailCacheItem> ();
        }


        /// <summary>
        /// Runs one thread that works through a priority queue keyed by next check time. mAddedApps
        /// holds every application queued so far and entries are never removed from it, so an
        /// application is queued once per checker and later runs come only from retries.
        /// </summary>
        private class ThumbnailUpdateChecker : IDisposable
        {
            /// <summary>
            /// ScheduleThumbUpdate counts attempts against this limit: the first attempt runs at
            /// once, up to four retries follow, and then the application is dropped.
            /// </summary>
            private const int MAX_ATTEMPTS = 5;
            /// <summary>
            /// Items due within 50 ms are processed at once instead of waiting.
            /// </summary>
            private static readonly TimeSpan closeEnough = TimeSpan.FromMilliseconds (50.0);
            
            private Thread mUpdateThread;
            private volatile bool mIsDisposed;
            private ThumbnailManager mManager;

            /// <summary>
            /// Membership uses the HashSet's equality for RemoteApplication.
            /// </summary>
            private HashSet<RemoteApplication> mAddedApps = new HashSet<RemoteApplication> ();

            private PriorityQueue<DateTime, ThumbnailRefreshInfo> mUpdateCheckQueue = new PriorityQueue<DateTime, ThumbnailRefreshInfo> (false);
            /// <summary>
            /// Set when an item is queued or on Dispose, so the thread wakes to re-read the queue
            /// head or to stop.
            /// </summary>
            private AutoResetEvent mResetThread = new AutoResetEvent (false);

            private enum TimeStampResult {
                SAME,
                DIFFERENT,
                FAIL
            }

            private struct ThumbnailRefreshInfo
            {
                public DateTime NextCheck;
                public RemoteApplication App;
                public ThumbnailCacheItem CacheItem;

                public TimeSpan RefreshInterval;
                public int AttemptCount;
            }



            public ThumbnailUpdateChecker (ThumbnailManager manager)
            {
                this.mManager = manager;
                // The thread starts in the constructor and leaves its loop once mIsDisposed is
                // set.
                mUpdateThread = new Thread (() => UpdateThread ());
                mUpdateThread.Start ();
            }

            /// <summary>
            /// The info is a fresh struct with AttemptCount 0, so ScheduleThumbUpdate gives it the
            /// current time.
            /// </summary>
            public void QueueThumbnailUpdate (RemoteApplication app, ThumbnailCacheItem item)
            {
                lock(this.mAddedApps) {
                    if (this.mAddedApps.Contains (app)) {
                        return;
                    }
                    this.mAddedApps.Add (app);
                }
                ThumbnailRefreshInfo info = default(ThumbnailRefreshInfo);
                info.App = app;
                info.CacheItem = item;
                info.RefreshInterval = ThumbnailManager.MEDIUM_REFRESH;
                info.AttemptCount = 0;
                ScheduleThumbUpdate (info);
                mResetThread.Set ();
            }

            public void Dispose ()
            {
                this.mIsDisposed = true;
                this.mResetThread.Set ();
            }

            /// <summary>
            /// After each wait the loop peeks again, because a wake-up may mean a new, earlier item
            /// or disposal.
            /// </summary>
            private void UpdateThread ()
            {
                while (!this.mIsDisposed) {
                    PriorityNode<DateTime, ThumbnailRefreshInfo> priorityNode = this.mUpdateCheckQueue.Peek ();
                    if (priorityNode == null) {
                        this.mResetThread.WaitOne ();
                    } else {
                        TimeSpan timeSpan = priorityNode.Key - DateTime.Now;
                        if (timeSpan > closeEnough) {
                            this.mResetThread.WaitOne (timeSpan);
                        } else {
                            priorityNode = this.mUpdateCheckQueue.Dequeue ();
                            if (priorityNode != null && !this.mIsDisposed) {
                                ThumbnailRefreshInfo info = priorityNode.Value;
                                bool retry = true;
                                try {
                                    // info is passed by ref, so the interval AttemptRefresh sets
                                    // is kept for the reschedule in finally, even when it throws.
                                    // Example: a download that throws after a DIFFERENT result
                                    // leaves RefreshInterval at 5 seconds, so the retry comes 5
                                    // seconds later.
                                    if (this.AttemptRefresh (ref info)) {
                                        retry = false;
                                    }
                                } catch (Exception e) {
                                    Trace.Debug ("Caught exception while refreshing thumbnail: " + info.App.ThumbnailUrl);
                                    Trace.Debug (e.Message);
                                } finally {
                                    if (retry && !this.mIsDisposed) {
                                        this.ScheduleThumbUpdate (info);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns true when no retry is needed: the timestamp is unchanged, the download
            /// finished, or the checker was disposed. A failed HEAD request drops the cached file
            /// and bitmap, notifies listeners and returns false, so a retry follows in 30 seconds.
            /// The repeated mIsDisposed checks let a disposed checker stop before each slow step.
            /// </summary>
            private bool AttemptRefresh (ref ThumbnailRefreshInfo info)
            {
                RemoteApplication app = info.App;
                ThumbnailCacheItem cache = info.CacheItem;
                if (this.mIsDisposed) {
                    return true;
                }
                string lastModified;
                TimeStampResult timeStampResult = this.CheckCacheTimestamp (app, cache, out lastModified);
                switch (timeStampResult) {
                case TimeStampResult.SAME:
                    return true;
                case TimeStampResult.FAIL:
                    info.RefreshInterval = ThumbnailManager.MEDIUM_REFRESH;
                    this.mManager.RemoveCacheItem (app);
                    this.mManager.HandleThumbnailUpdate (app);
                    return false;
                case TimeStampResult.DIFFERENT:
                    info.RefreshInterval = ThumbnailManager.SHORT_REFRESH;
                    break;
                }
                if (this.mIsDisposed) {
                    return true;
                }
                Directory.CreateDirectory (Util.GetThumbnailFolder () + app.UniqueKey);
                if (this.mIsDisposed) {
                    return true;
                }
                // A checker replaced by ResetRefreshList may still be downloading, so the temp
                // file is written under the manager's lock.
                lock(this.mManager) {
                    using (NoKeepAliveWebClient webClient = new NoKeepAliveWebClient ()) {
                        webClient.DownloadFile (app.ThumbnailUrl, ThumbnailManager.tempThumb);
                    }
                    // Clearing LastModified before the file is overwritten stops
                    // GetThumbnailObject from decoding a half-copied image.
                    lock(cache) {
                        cache.LastModified = null;
                    }
                    File.Copy (ThumbnailManager.tempThumb, cache.ThumbPath, true);
                }
                // The new timestamp makes the file usable again, and dropping the bitmap makes the
                // next read decode the new image.
                lock(cache) {
                    cache.LastModified = lastModified;
                    cache.Thumbnail = null;
                }
                // Saves the index as soon as an image is fresh, then notifies listeners.
                this.mManager.Save ();
                this.mManager.HandleThumbnailUpdate (app);
                return true;
            }

            /// <summary>
            /// Takes info by value and enqueues the changed copy. Trace: AttemptCount 0 schedules
            /// now and stores 1. Each retry schedules now plus RefreshInterval and adds one. A
            /// retry arriving with 5 is dropped, so there are at most five runs.
            /// </summary>
            private void ScheduleThumbUpdate (ThumbnailRefreshInfo info)
            {
                if (info.AttemptCount >= MAX_ATTEMPTS) {
                    return;
                }
                info.NextCheck = ((info.AttemptCount == 0) ? DateTime.Now : (DateTime.Now + info.RefreshInterval));
                info.AttemptCount++;
                this.mUpdateCheckQueue.Enqueue (info.NextCheck, info);
            }

            /// <summary>
            /// A HEAD request with a 1000 ms timeout reads the Last-Modified header. Any exception
            /// or a missing header gives FAIL. Otherwise the string is compared exactly with the
            /// stored value, and a stored null always gives DIFFERENT.
            /// </summary>
            private TimeStampResult CheckCacheTimestamp (RemoteApplication ra, ThumbnailCacheItem cache, out string lastModified)
            {
                lastModified = null;

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create (ra.ThumbnailUrl);
                httpWebRequest.Timeout = 1000;
                httpWebRequest.Method = "HEAD";

                try {
                    using(var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse()) {
                            lastModified = httpWebResponse.Headers[HttpRequestHeader.LastModified];
                    }
                } catch {
                }

                if (lastModified == null) {
                    return TimeStampResult.FAIL;
                }
                if (lastModified.Equals (cache.LastModified)) {
                    return TimeStampResult.SAME;
                }

                return TimeStampResult.DIFFERENT;
            }
        }
    }
}
