/*
 * Loads a string-keyed preference dictionary from a binary file into a static field shared by
 * every instance, and lets subclasses check it and save it back. Each constructor reloads the
 * file, replacing the shared dictionary, and then calls the subclass's ValidateDictionary.
 */
using System;
using System.Collections.Generic;


using System.IO;
using System.Runtime.Serialization.Formatters.Binary;



namespace ZALVEBEX.Utils
{
    public abstract class PreferenceManager
    {
        private static string prefFilePath = Util.GetPrivateApplicationFolder () + "/prefs.bin";
        protected static Dictionary<string, object> prefs;

        /// <summary>
        /// ValidateDictionary runs from the base constructor, before the body of a derived
        /// constructor.
        /// </summary>
        protected PreferenceManager ()
        {
            prefs = Load ();
            ValidateDictionary ();
        }

        protected abstract void ValidateDictionary ();

        /// <summary>
        /// Serialization errors are only traced, and the dictionary in memory stays unchanged.
        /// </summary>
        protected void Save ()
        {
            lock(prefs) {
                try {
                    using (Stream stream = File.Create(prefFilePath)) {
                        BinaryFormatter binaryFormatter = new BinaryFormatter ();
                        binaryFormatter.Serialize (stream, prefs);
                        stream.Close ();
                    }
                } catch (Exception e) {
                    Trace.Debug ("Save preferences fail: " + e.Message);
                }
            }
        }

        /// <summary>
        /// A missing file, a read error, or content of another type each give a new empty
        /// dictionary.
        /// </summary>
        protected Dictionary<string, object> Load ()
        {
            Dictionary<string, object> result = null;

            if (File.Exists (prefFilePath)) {
                try {
                    using (Stream stream = File.OpenRead(prefFilePath)) {
                        BinaryFormatter binaryFormatter = new BinaryFormatter ();
                        result = (binaryFormatter.Deserialize (stream) as Dictionary<string, object>);
                        stream.Close ();
                    }
                } catch (Exception e) {
                    Trace.Debug ("Load preferences fail: " + e.Message);
                }
            }

            if (result == null) {
                result = new Dictionary<string, object> ();
            }
            return result;
        }
    }
}
