// Stands in for the MELNOTRA.Shared.Common.Analytics library: an analytics service that writes to
// the log what it would send instead of sending it.
using Android.Util;

namespace MELNOTRA.Shared.Common.Analytics
{
    public class AnalyticsManager
    {
        public enum Action
        {
            NumberInFavorites,
            NumberInDiscovery
        }

        public enum Screens
        {
            DiscoveryView
        }
    }

    public class GoogleAnalyticsManager
    {
        private const string TAG = "Analytics";
        private static readonly GoogleAnalyticsManager instance = new GoogleAnalyticsManager();

        public static GoogleAnalyticsManager Instance
        {
            get { return instance; }
        }

        public string GoogleKey { get; set; }

        public void SetScreenName(AnalyticsManager.Screens screen)
        {
            Log.Info(TAG, string.Format("{0}: screen view {1}", GoogleKey, screen));
        }

        public void SendUsageData(int value, AnalyticsManager.Action action)
        {
            Log.Info(TAG, string.Format("{0}: event {1} = {2}", GoogleKey, action, value));
        }
    }
}
