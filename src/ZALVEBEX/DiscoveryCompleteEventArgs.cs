/*
 * Event data carrying the DiscoveryState reported when a discovery completes.
 */
using System;

namespace ZALVEBEX {
  public class DiscoveryCompleteEventArgs : EventArgs {
    public DiscoveryState State;
    public DiscoveryCompleteEventArgs(DiscoveryState state)
      : base() {
      this.State = state;
    }
  }
}
