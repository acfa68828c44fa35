/*
 * Represents a remote application added by hand, identified by an entered host string and
 * remote-display port rather than a discovered IP address. Its entered name, kept in an extended
 * user-info record, takes priority over the discovered device name.
 */
using System;

namespace ZALVEBEX {
	[Serializable]
	public class AirApplication :RemoteApplication {
	
		public override string DeviceName {
			get {
				if (auInfo != null && auInfo.enteredDeviceName != null && auInfo.enteredDeviceName.Length > 0)
					return auInfo.enteredDeviceName;

				return dInfo.devname;
			}
		}

	
		public override string UniqueKey {
			get {
				// Joins host and port, so host "lab-pc" with port 7000 gives the key
				// "lab-pc_7000".
				return HostString + "_" + RemoteDisplayPort;
			}
		}

		public AirApplication (string name, string hoststring, ushort port) {
			dInfo = new DiscoveryInfo();
			var ui = new AirUserInfo ();

			uInfo = ui;

			ui.enteredDeviceName = name;
			ui.hoststring = hoststring;

			dInfo.rport = port;
			dInfo.thumbnail = RemoteApplication.AIR_THUMBNAIL_FILENAME;
			dInfo.hport = 80;
		}

		public AirApplication (RemoteApplication ra) {
			base.CopyDiscoveryInfo (ra);
		}

		/// <summary>
		/// Null whenever uInfo is a plain UserInfo, as after CreateUserInfo, so DeviceName then
		/// falls back to the discovered name.
		/// </summary>
		AirUserInfo auInfo => uInfo as AirUserInfo;

		[Serializable]
		protected class AirUserInfo :RemoteApplication.UserInfo
		{
			public string enteredDeviceName;
		}

		public override bool Matches(RemoteApplication ra) {

            AirApplication ar = ra as AirApplication;
            if (ar == null) return false;

            return (ar.HostString == HostString && ar.RemoteDisplayPort == RemoteDisplayPort);
		}

		public override void CopyDiscoveryInfo (RemoteApplication update) {
			if (update is AirApplication) {
				base.CopyDiscoveryInfo (update);
			}
		}

		
		/// <summary>
		/// Drops any entered name. The host comes from the argument, else the discovered IP, else a
		/// placeholder.
		/// </summary>
		internal void CreateUserInfo (string host = null) {
			uInfo = new RemoteApplication.UserInfo ();

			if (host != null) {
				uInfo.hoststring = host;
				return;
			}

			if (dInfo.ip != null) {
				uInfo.hoststring = dInfo.ip.ToString();
				return;
			}

			uInfo.hoststring = "???";
		}



	}
}
