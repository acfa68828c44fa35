using System;
using System.IO;
using Xunit;
using ZALVEBEX.Utils;

// The Android stand-in and the app's managers keep process-wide state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The app's managers keep the data folder they first see, so the whole run uses this one.
    /// </summary>
    static class TestData
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "rv-tests-" + Guid.NewGuid().ToString("N"));

        public static void Use()
        {
            Android.App.Application.DataDir = Dir;
        }

        /// <summary>
        /// Links the two managers as the app's OnCreate does, with no favourites left.
        /// </summary>
        public static void UseManagers()
        {
            Use();
            AirFavoritesManager.Instance.Discovery = AirDiscoveryManager.Instance;
            AirDiscoveryManager.Instance.Favorites = AirFavoritesManager.Instance;
            RemoveFavorites();
        }

        public static void RemoveFavorites()
        {
            foreach (var app in AirFavoritesManager.Instance.GetSnapshot())
                AirFavoritesManager.Instance.RemoveFromFavorites(app);
        }
    }
}
