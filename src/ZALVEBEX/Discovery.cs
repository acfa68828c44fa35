using System;

namespace ZALVEBEX
{
	public enum DiscoveryState
	{
		DISCOVERY_COMPLETE,
		NETWORK_UNAVAILABLE,
		NETWORK_FAILURE,
		INTERNAL_FAILURE
	}

	/// <summary>
	/// Services a discovery query asks for. The v01 query and reply carry these flags in 16 bits.
	/// </summary>
	[Flags]
	public enum DiscoverableServices : ushort
	{
		REMOTEVIEWER = 0x0001,
		TABLETTARGET = 0x0002,
		REMOTEVIEWERTHUMB = 0x0004,
		REMOTEVIEWER_IXVIVAN = 0x0008,
		REMOTEVIEWER_VXDAIR = 0x0010
	}

	public delegate void DiscoveryCompleteHandler (object sender, DiscoveryCompleteEventArgs e);
}
