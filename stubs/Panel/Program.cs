// Stands in for a remote display panel started from the command line: serves with the given
// options until the process is ended.
using System;
using System.Threading;

namespace Panel
{
	static class Program
	{
		static int Main (string[] args)
		{
			PanelServer panel;
			try {
				panel = new PanelServer (args);
			} catch (ArgumentException e) {
				Console.Error.WriteLine (e.Message);
				Console.Error.WriteLine ("usage: " + PanelServer.Usage);
				return 2;
			}
			try {
				panel.Start ();
			} catch (System.Net.Sockets.SocketException e) {
				Console.Error.WriteLine ("cannot listen: " + e.Message);
				return 1;
			}
			Thread.Sleep (Timeout.Infinite);
			return 0;
		}
	}
}
