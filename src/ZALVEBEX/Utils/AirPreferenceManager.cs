/*
 * Keeps the app's settings in the inherited prefs dictionary as one shared instance. Each key has
 * a default of a fixed type. ValidateDictionary adds any key that is missing and resets any value
 * whose type does not match its default. The typed properties then read and write through Get and
 * Set, both under a lock on prefs, and Set saves through the inherited Save after every change.
 * Reads cast the stored object straight to the property's type, which is safe only because
 * validation has already forced every key in defaults to its default's type.
 */
using System;
using System.Collections.Generic;

namespace ZALVEBEX.Utils
{
    /// <summary>
    /// The app's settings. Every setter saves at once.
    /// </summary>
    public class AirPreferenceManager : PreferenceManager
    {
        /// <summary>
        /// These strings are the keys in both prefs and defaults. If one is renamed, a value saved
        /// under the old name is no longer read, and the setting falls back to its default.
        /// </summary>
        private const string FIRST_USE = "FirstUse";
        private const string ALLOW_ANALYTICS = "AllowAnalytics";
        private const string SHOW_DIAGNOSIS = "ShowDiagnosis";
        private const string TOUCH_FEEDBACK = "TouchFeedback";
        private const string BEEP_WHEN_TOUCH = "BeepWhenTouch";
        private const string WAKE_LOCK = "WakeLock";
        private const string VIEW_ONLY_ENABLED = "ViewOnlyEnabled";
        private const string SHOW_STATUSBAR = "ShowStatusbar";
        private const string SHOW_SCREENCAP = "ShowScreencap";
        private const string RETRY_TIMEOUT = "RetryTimeout";

        /// <summary>
        /// Static, because the base constructor validates before this class's instance fields are
        /// set.
        /// </summary>
        private static readonly Dictionary<string, object> defaults = new Dictionary<string, object> {
            { FIRST_USE, true },
            { ALLOW_ANALYTICS, false },
            { SHOW_DIAGNOSIS, false },
            { TOUCH_FEEDBACK, true },
            { BEEP_WHEN_TOUCH, false },
            { WAKE_LOCK, true },
            { VIEW_ONLY_ENABLED, false },
            { SHOW_STATUSBAR, false },
            { SHOW_SCREENCAP, true },
            { RETRY_TIMEOUT, 10 },
        };

        private static AirPreferenceManager instance = null;
        private static readonly object instanceLock = new object ();

        /// <summary>
        /// The instance is created on first use while instanceLock is held, so two threads asking
        /// at the same moment get the same object, and the base constructor runs only once.
        /// </summary>
        public static AirPreferenceManager Instance {
            get {
                lock(instanceLock) {
                    if (instance == null) {
                        instance = new AirPreferenceManager ();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Private, so that Instance is the only way to obtain the manager.
        /// </summary>
        private AirPreferenceManager ()
        {
        }

        /// <summary>
        /// A missing key, or a value of another type than its default, takes the default.
        /// </summary>
        protected override void ValidateDictionary ()
        {
            lock(prefs) {
                foreach (var entry in defaults) {
                    object value;
                    // The type check is exact equality, so a stored value passes only if its type
                    // is exactly the default's type. For example, a RetryTimeout stored as the
                    // long 10 is not an int, so it is reset to the int 10. A null value is also
                    // reset.
                    if (!prefs.TryGetValue (entry.Key, out value) || value == null || value.GetType () != entry.Value.GetType ()) {
                        prefs [entry.Key] = entry.Value;
                    }
                }
            }
        }

        private T Get<T> (string key)
        {
            lock(prefs) {
                // An absent key throws KeyNotFoundException, and a value of another type throws
                // InvalidCastException. For the keys in defaults, validation prevents both.
                return (T)prefs [key];
            }
        }

        private void Set (string key, object value)
        {
            lock(prefs) {
                prefs [key] = value;
                // Save runs before the lock is released, so a Get or Set on another thread waits
                // until this write has been saved.
                Save ();
            }
        }

        public bool FirstUse {
            get { return Get<bool> (FIRST_USE); }
            set { Set (FIRST_USE, value); }
        }

        public bool AllowAnalytics {
            get { return Get<bool> (ALLOW_ANALYTICS); }
            set { Set (ALLOW_ANALYTICS, value); }
        }

        public bool ShowDiagnosis {
            get { return Get<bool> (SHOW_DIAGNOSIS); }
            set { Set (SHOW_DIAGNOSIS, value); }
        }

        public bool TouchFeedback {
            get { return Get<bool> (TOUCH_FEEDBACK); }
            set { Set (TOUCH_FEEDBACK, value); }
        }

        public bool BeepWhenTouch {
            get { return Get<bool> (BEEP_WHEN_TOUCH); }
            set { Set (BEEP_WHEN_TOUCH, value); }
        }

        public bool WakeLock {
            get { return Get<bool> (WAKE_LOCK); }
            set { Set (WAKE_LOCK, value); }
        }

        public bool ViewOnlyEnabled {
            get { return Get<bool> (VIEW_ONLY_ENABLED); }
            set { Set (VIEW_ONLY_ENABLED, value); }
        }

        public bool ShowStatusbar {
            get { return Get<bool> (SHOW_STATUSBAR); }
            set { Set (SHOW_STATUSBAR, value); }
        }

        public bool ShowScreencap {
            get { return Get<bool> (SHOW_SCREENCAP); }
            set { Set (SHOW_SCREENCAP, value); }
        }

        /// <summary>
        /// Seconds to wait for a connection.
        /// </summary>
        public int RetryTimeout {
            // There is no range check, so any int, including zero or a negative number, is stored
            // as given.
            get { return Get<int> (RETRY_TIMEOUT); }
            set { Set (RETRY_TIMEOUT, value); }
        }
    }
}
