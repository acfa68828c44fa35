/*
 * Android application object that connects the singleton managers to each other at startup and
 * owns one shared GeniusProtocol connection for the whole app. CreateGeniusProtocol builds the
 * connection once, StartGeniusProtocol registers a listener and starts communication only on the
 * first start, and StopGeniusProtocol removes a listener and halts communication.
 * DestroyGeniusProtocol tears the connection down and clears it so a later create can build a new
 * one. The isGeniusProtocolStarted flag links these four calls.
 */
using System;
using Android.App;
using Android.Runtime;

using ZALVEBEX.Utils;
using RemoteViewer;
using RemoteViewer.Protocol;

using MELNOTRA.Shared.Common.Analytics;

namespace RemoteViewer
{
    [Application(
        Icon = "@drawable/mobile_icon_trial", 
        Theme = "@android:style/Theme.NoTitleBar.Fullscreen", 
        Enabled = true
        )]

	public class RemoteViewerApplication : Application
	{
		/// <summary>
		/// Assigned in OnCreate, so it is null until Android has created the application.
		/// </summary>
		public static RemoteViewerApplication Instance;
		public AirFavoritesManager favoriteManager;
		public AirPreferenceManager preferenceManager;
		public AirDiscoveryManager discoveryManager;
        public GoogleAnalyticsManager analyticsManager;
		public RemoteViewer.Protocol.GeniusProtocol GeniusProtocol		{ get; private set;	}
		public bool WarningDialogAccepted;

		private bool isGeniusProtocolStarted;

        public int PreferredWidth { get; set; }
        public int PreferredHeight { get; set; }

        /// <summary>
        /// Android's runtime calls this JNI constructor to create the managed object.
        /// </summary>
        public RemoteViewerApplication (IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public override void OnCreate()
        {
            Instance = this;
            this.favoriteManager = AirFavoritesManager.Instance;
            this.discoveryManager = AirDiscoveryManager.Instance;
            // The favorites and discovery managers hold references to each other, so both are
            // fetched before either link is set.
            this.favoriteManager.Discovery = this.discoveryManager;
            this.discoveryManager.Favorites = this.favoriteManager;
            this.preferenceManager = AirPreferenceManager.Instance;
            this.analyticsManager = GoogleAnalyticsManager.Instance;
            this.analyticsManager.GoogleKey = "UA-XXXXXXXX-X";

            this.WarningDialogAccepted = false;
        }

        /// <summary>
        /// Does nothing while a protocol already exists, so a new host or port has no effect until
        /// DestroyGeniusProtocol is called.
        /// </summary>
        public void CreateGeniusProtocol(string hostAddress, int port)
        {
            if (this.GeniusProtocol == null) {

                /* Swap the width/height if the device is not held in the landscape orientation. */ 
                if (PreferredHeight > PreferredWidth) {
                    // Ensures width is the larger side, so a portrait 720x1280 request becomes
                    // 1280x720.
                    int temp = PreferredHeight;
                    PreferredHeight = PreferredWidth;
                    PreferredWidth = temp;
                }

                /* The width and height should only be applied when a connection is being made */ 
                this.GeniusProtocol = new GeniusProtocol(null, 0, 1000, 5000);
                this.GeniusProtocol.RequestTimeoutMS = 5000;
                // RetryTimeout is taken as seconds, so 10 becomes 10000 ms; OnCreate must already
                // have set preferenceManager.
                this.GeniusProtocol.ConnectTimeoutMS = preferenceManager.RetryTimeout * 1000;
                this.GeniusProtocol.HostAddress = hostAddress;
                this.GeniusProtocol.Port = port;
                this.GeniusProtocol.PreferredWidth = PreferredWidth;
                this.GeniusProtocol.PreferredHeight = PreferredHeight;
            }
        }

        public void StartGeniusProtocol(IProtocolListener listenerToAdd)
        {
            if (this.GeniusProtocol != null) {
                this.GeniusProtocol.AddProtocolListener(listenerToAdd);

                // The flag makes a second listener's start only register it, without restarting
                // communication.
                if (!this.isGeniusProtocolStarted) {
                    this.isGeniusProtocolStarted = true;
                    this.GeniusProtocol.StartCommunication();
                }
            }
        }

        public void StopGeniusProtocol(IProtocolListener listenerToRemove)
        {
            if (this.GeniusProtocol != null) {
                this.GeniusProtocol.RemoveProtocolListener(listenerToRemove);

                // Communication stops whenever it is running, even if other listeners are still
                // registered.
                if (this.isGeniusProtocolStarted) {
                    this.GeniusProtocol.StopCommunication();
                    this.isGeniusProtocolStarted = false;
                }
            }
        }

        public void DestroyGeniusProtocol()
        {
            if (this.GeniusProtocol != null) {
                this.GeniusProtocol.StopCommunication();
                this.GeniusProtocol.AbortConnection();
                // Resetting the flag lets the next StartGeniusProtocol call start communication on
                // a newly created protocol.
                this.isGeniusProtocolStarted = false;
                this.GeniusProtocol = null;
            }
        }
	}
}
