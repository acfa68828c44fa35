using System;
using System.Net;
using ZALVEBEX.Utils;

namespace ZALVEBEX
{
	/// <summary>
	/// An abstraction of a discoverable host server. This class holds information used to identify the host service,
	/// and exposes access to said information via properties so that clients do not interact directly with the host
	/// servers property class. See <see cref="DiscoveryInfo"/> for an explanation of the fields in this host.
	/// </summary>
	[Serializable]
	public class RemoteApplication {
		public const string AIR_THUMBNAIL_FILENAME = "thumbnail_air.png";

		[Serializable]
		protected class DiscoveryInfo
		{
			public string devname;
			[NonSerialized]
			public IPAddress ip;
			public ushort hport;
			public ushort rport;
			public string thumbnail;
		}

		/// <summary>
		/// Holds what the user entered; when present, its host string takes priority over the
		/// discovered address.
		/// </summary>
		[Serializable]
		protected class UserInfo
		{
			public string hoststring;
		}

		protected DiscoveryInfo dInfo = new DiscoveryInfo();
		protected UserInfo uInfo;

		public virtual string DeviceName {
			get {
				if (dInfo == null)
					return null;

				return dInfo.devname;
			}
		}

		/// <summary>
		/// The host string given by the user first, then the discovered address, else null.
		/// </summary>
		public virtual string HostString {

			get {
				if (uInfo != null && uInfo.hoststring != null)
					return uInfo.hoststring;

				if (Address != null)
					return Address.ToString ();

				return null;
			}
		}
		
		public IPAddress Address {
			get {
				if (dInfo == null)
					return null;

				return dInfo.ip;
			}
		}

		/// <summary>
		/// Defaults to port 80 when no discovery info exists.
		/// </summary>
		public ushort HttpPort {
			get {
				if (dInfo == null)
					return 80;
				return dInfo.hport;
			}
		}

		public virtual ushort RemoteDisplayPort {
			get {
				if (dInfo == null)
					return 0;

				return dInfo.rport;
			}
		}

		public virtual string ThumbnailFilename {
			get {
				if (dInfo == null)
					return null;

				return dInfo.thumbnail;
			}
		}

		public Uri ThumbnailUrl
		{
			get 
			{
				if (ThumbnailFilename == null)
					return null;

				try {
					return new Uri (Util.GetServerUrl (HostString, HttpPort, ThumbnailFilename));
				}catch
				{
					return null;
				}
			}
		}

		public bool IsDemoApplication { get; private set; }

		/// <summary>
		/// Identified by address alone, so one server found again under a new name keeps its key.
		/// </summary>
		public virtual string UniqueKey {
			get {
				if (Address == null)
					return null;

				return Address.ToString ();
			}
		}

		public RemoteApplication SetDemoFlag () {
			IsDemoApplication = true;
			return this;
		}

		public RemoteApplication () { }

		public RemoteApplication (string name, IPAddress address, ushort hport, ushort rport, String thumb = null) {
			dInfo = new DiscoveryInfo();
			dInfo.devname = name;
			dInfo.ip = address;

			dInfo.hport = hport;
			dInfo.rport = rport;
			dInfo.thumbnail = thumb;
		}

		public virtual bool Matches(RemoteApplication ra) {
			if (ra == null)
				return false;

			// An instance with no address matches nothing.
			return Address != null && Address.Equals(ra.Address);
		}

		/// <summary>
		/// Shares the other instance's DiscoveryInfo object instead of copying its fields.
		/// </summary>
		public virtual void CopyDiscoveryInfo (RemoteApplication update) {
			dInfo = update.dInfo;
		}

		internal void RemoveUserInfo () {
			uInfo = null;
		}
	}
}
