/*
 * Finds servers on the local network by broadcasting UDP discovery queries from each non-loopback
 * IPv4 interface and parsing the replies into RemoteApplication objects. StartDiscovery launches
 * one background thread running DoDiscovery. StopDiscovery only clears a flag, which that thread
 * checks under the shared mutex between steps. Each interface sends both a fixed-layout binary
 * query and a JSON query, and each reply is parsed in the format its version bytes indicate.
 * ServerFound and DiscoveryComplete are raised on the discovery thread while the mutex is held.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using Android.Content;
using Android.App;
using Android.Runtime;

using System.Timers;
using Json = System.Json;
using System.Collections.Concurrent;
using ZALVEBEX.Utils;
using Java.Net;
using Java.Util;

namespace ZALVEBEX
{
	public class DiscoveryClient
	{
		public DiscoveryClient () {
			IsDiscoveryInProgress = false;
		}

		private void OnServerFound (RemoteApplication ra) {
			if (ServerFound != null) {
				ServerFound (ra);
			}
		}

		private void OnDiscoveryComplete (DiscoveryCompleteEventArgs e) {
			if (DiscoveryComplete != null) {
				DiscoveryComplete (this, e);
			}
		}

		//############### PUBLIC #################//

		///<summary> A bool that indicates whether or not discovery is currently running in another thread. </summary>
		public bool IsDiscoveryInProgress;
        
		/// <summary>
		/// The object that will be used as a mutex for this class. This allows clients to manipulate this value
		/// manually and also be confident that doing so will not interfere with this classes implementation.
		/// </summary>
		private readonly object mutex = new object();

		///<summary> Begin searching for compatible servers. Discovery will report to clients via OnDiscovery </summary>
		public void StartDiscovery (DiscoverableServices discoverableServices) {
			// A call made while a run is in progress is ignored, so only one run starts per flag
			// cycle.
			lock (mutex) {
				if (!IsDiscoveryInProgress) {
					IsDiscoveryInProgress = true;
				
					new System.Threading.Thread (delegate () {
						DoDiscovery (discoverableServices);
					}).Start ();
				}
			}
		}

		///<summary> Halts an asynchronous discovery in progress </summary>
		public void StopDiscovery () {
			// The thread sees the cleared flag only at its next check, which can come up to two
			// seconds later while it waits for replies. It then returns without raising
			// DiscoveryComplete.
			lock (mutex) {
				IsDiscoveryInProgress = false;
			}
		}

		public event DiscoveryCompleteHandler DiscoveryComplete = delegate {};

		/// <summary>
		/// Because lock is reentrant, a handler running on the discovery thread may call
		/// StopDiscovery or StartDiscovery without deadlocking.
		/// </summary>
		public event Action<RemoteApplication> ServerFound = delegate {};

		//############### PRIVATE #################//

		private static int activeDiscoveryThreadId = 0; //The thread that did the most recent discovery. Ensures found applications are only relayed on the discovery the user cares about.

		private void DoDiscovery (DiscoverableServices findService) {       //Searches for any applications on the local network. Report in discovery method.

			int threadId;

			lock (mutex) {
				// Each run takes a fresh id from the static counter. A run superseded by a
				// Stop/Start pair keeps its old id, so its later replies and its completion are
				// dropped.
				activeDiscoveryThreadId++;

				threadId = activeDiscoveryThreadId;
			}
			
			var ips = new List<IPAddress> ();

			PlatformGenerateIpList (ips); // gets from ifconfig

			// With no usable IPv4 address the run ends at once with NETWORK_UNAVAILABLE, unless it
			// was stopped meanwhile.
			if (ips.Count == 0) {
				lock (mutex) {
					if (IsDiscoveryInProgress) {
						OnDiscoveryComplete (new DiscoveryCompleteEventArgs (DiscoveryState.NETWORK_UNAVAILABLE));
						IsDiscoveryInProgress = false;
					}
				}
				return;
			}

			ushort bitmask = (ushort)findService;
			var v02Query = GenerateV02Query (findService);
			var v01Query = GenerateV01Query (bitmask);

			bool sendSuccess = false;
			// The list is shared across interfaces, so a server reachable through two interfaces
			// is reported once.
			var serversFound = new List<IPAddress> ();

			foreach (IPAddress address in ips) {
				lock (mutex) {
					if (!IsDiscoveryInProgress)
						return;
				}

				//Setup socket
				System.Net.Sockets.Socket sock = new System.Net.Sockets.Socket (AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				// Queries go to the limited broadcast address on port 5001 from an ephemeral port
				// on this interface's own address.
				IPEndPoint broadcastEndpoint = new IPEndPoint (IPAddress.Broadcast, 5001);
				IPEndPoint localEndpoint = new IPEndPoint (address, 0);

				//Make and transmit requests
				try {
					sock.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);       //Bind global socket to address
					sock.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
					sock.Bind (localEndpoint);

					// Both query versions go out so that servers speaking either format reply. A
					// bind or send failure skips only this interface.
					sock.SendTo (v01Query, broadcastEndpoint);
					sock.SendTo (v02Query, broadcastEndpoint);
				} catch (Exception e) {
                    
					Trace.Debug (e.StackTrace);
					sock.Close ();
					continue;
				}
                
				// Set once any interface sends; at the end it chooses between DISCOVERY_COMPLETE
				// and NETWORK_FAILURE.
				sendSuccess = true;
				
				//Wait for and process responses to request.
				var msg = new byte[MAX_MESSAGE_LENGTH];

				// Poll waits up to 2,000,000 microseconds, which is two seconds. An interface is
				// finished once two seconds pass with no packet, so every reply restarts the wait.
				while (sock.Poll (2000000, SelectMode.SelectRead)) {
					lock (mutex) {
						if (!IsDiscoveryInProgress) {
							sock.Close ();
							return;
						}
					}
					EndPoint recv_addr = new IPEndPoint (IPAddress.Any, 0);
                    
					// Clearing means bytes past the end of a short reply read as zero, not as
					// leftovers from the previous reply.
					Array.Clear (msg, 0, msg.Length);
					sock.ReceiveFrom (msg, msg.Length, SocketFlags.None, ref recv_addr);

					// Bytes 0-1 hold a big-endian header. A packet that does not start with
					// RESPONSE_HEADER is skipped.
					if ((msg [0] << 8 | msg [1]) != RESPONSE_HEADER)
						continue;

					var remoteIp = ((IPEndPoint)recv_addr).Address;

					lock (mutex) {

						if (!IsDiscoveryInProgress) {
							sock.Close ();
							return;
						}

						// The address is recorded before parsing. If a server answers both
						// queries, only its first reply is used, even when that reply fails to
						// parse.
						if (threadId != activeDiscoveryThreadId || serversFound.Contains (remoteIp)) {
							continue;
						}

						serversFound.Add (remoteIp);

						RemoteApplication appFound = null;

						// Version bytes 0x00 0x01 select the fixed binary layout; any other
						// version is read as JSON.
						if (msg [2] == 0x00 && msg [3] == 0x01) {
							
							appFound = ParseV01Response (findService, remoteIp, msg);
						} else {
							appFound = ParseV02Response (findService, remoteIp, msg);
						}

						if (appFound != null) {
							OnServerFound (appFound);
						}
					}
				}
				
				sock.Close ();
			} // end ip loop
			
			lock (mutex) {
				if (threadId == activeDiscoveryThreadId) {
					if (!IsDiscoveryInProgress)
						return;

					if (sendSuccess) {
						OnDiscoveryComplete (new DiscoveryCompleteEventArgs (DiscoveryState.DISCOVERY_COMPLETE));
					} else {
						OnDiscoveryComplete (new DiscoveryCompleteEventArgs (DiscoveryState.NETWORK_FAILURE));
					}
					IsDiscoveryInProgress = false;
				}
			}
		}
		/// <summary>
		/// Reads 6 header bytes, a big-endian payload length in bytes 4-5, then UTF-8 JSON holding
		/// devicename and a services array of objects with name and port. Returns null when no
		/// listed service matches the requested flags or when reading the JSON throws.
		/// </summary>
		RemoteApplication ParseV02Response (DiscoverableServices findService,IPAddress serverIp, byte[] buff) {
		
			ushort bLen = (ushort)((buff [4] << 8) | buff [5]);
		
			// With the 1024-byte buffer the length can be at most 1018; anything larger returns
			// null.
			if (bLen > (buff.Length - 6))
				return null;
			try {
				var jsonString = Encoding.UTF8.GetString (buff, 6, bLen);
			
				var JsonData = Json.JsonValue.Parse (jsonString) as Json.JsonObject;
			
				var aboutServices = JsonData [JSON_SERVICE_ARRAY] as Json.JsonArray;
			
				var devName = (string)JsonData ["devicename"];

				bool hasDiscoveryService = false;
				Json.JsonObject airApplication = null;
				Json.JsonObject airPlusApplication = null;

				// The air, bmwair and vxdair names all fill one slot, so the last of them in the
				// array supplies the remote-display port.
				foreach (var service in aboutServices) {
				
					var obj = service as Json.JsonObject;
				
					if (null != obj) {
					
						Json.JsonValue name = null;

						if (obj.TryGetValue ("name", out name) && name.JsonType == Json.JsonType.String) {

							switch ((string)name) {

							case SERVICE_AIR:
							case SERVICE_AIR_IXVIVAN:
								{
									airApplication = obj;
									if (findService.HasFlag (DiscoverableServices.REMOTEVIEWER) || findService.HasFlag (DiscoverableServices.REMOTEVIEWER_IXVIVAN)) {
										hasDiscoveryService = true;
									}
                                    
									break;
								}
							case SERVICE_VXD_AIR:
								{
									airApplication = obj;
									if (findService.HasFlag (DiscoverableServices.REMOTEVIEWER_VXDAIR)) {
										hasDiscoveryService = true;
									}
									break;
								}
							case SERVICE_AIRPLUS:
								{
									airPlusApplication = obj;
									if (findService.HasFlag (DiscoverableServices.TABLETTARGET)) {
										hasDiscoveryService = true;
									}
									break;
								}
							}
						}
					}
				}

				if (!hasDiscoveryService) {
					return null;
				}

				ushort AirPort = 0;
			
				if (airApplication != null) {
					AirPort = (ushort)airApplication ["port"];
				}
				ushort AirPlusPort = 0;
				if (airPlusApplication != null) {
					AirPlusPort = (ushort)airPlusApplication ["port"];
				}       
            
				String thumbnail = null;

				// A thumbnailport on the air entry replaces the air+ port as the HTTP port and
				// turns on the air thumbnail.
				if ((null != airApplication) && airApplication.ContainsKey ("thumbnailport")) {
					AirPlusPort = (ushort)airApplication ["thumbnailport"];
					thumbnail = RemoteApplication.AIR_THUMBNAIL_FILENAME;
				}
				// The constructor takes the HTTP port before the remote-display port. The air+ or
				// thumbnail port therefore becomes HttpPort and the air port becomes
				// RemoteDisplayPort.
				return new RemoteApplication (devName, serverIp, AirPlusPort, AirPort, thumbnail);
            
			} catch (Exception e) {
				Trace.Debug (e.Message);
				return null;
			}
		}

		/// <summary>
		/// Reads service flags from bytes 4-5 and big-endian air+ and air ports from bytes 6-7 and
		/// 8-9. Bytes 10-11 give the name length in UTF-16 units, and the name follows from byte 12
		/// as little-endian UTF-16.
		/// </summary>
		RemoteApplication ParseV01Response (DiscoverableServices findService, IPAddress serverIp, byte[] buff) {

			var serviceFlag = (DiscoverableServices)((buff [4] << 8) | buff [5]);

			if ((serviceFlag & findService) == 0)
				return null;

			ushort airPlusPort = (ushort)((buff [6] << 8) | buff [7]);
			ushort airPort = (ushort)((buff [8] << 8) | buff [9]);

			ushort nameLength = (ushort)((buff [10] << 8) | buff [11]);
            
			// For example, a length of 5 covers bytes 12-21. With the 1024-byte buffer, any length
			// over 506 returns null.
			if ((nameLength * 2) > (buff.Length - 12)) {
				return null;
			}

			var devName = Encoding.Unicode.GetString (buff, 12, nameLength * 2);

			String thumbnail = serviceFlag.HasFlag (DiscoverableServices.REMOTEVIEWERTHUMB) ? RemoteApplication.AIR_THUMBNAIL_FILENAME : null;

			return new RemoteApplication (devName, serverIp, airPlusPort, airPort, thumbnail);
		}
		/// Constructs the bytes of the water fire query.
		byte[] GenerateV01Query (ushort bitmask) {
			// Six bytes: header high and low, version major and minor, then the bitmask high byte
			// and low byte.
			return new byte[V01_QUERY_LENGTH]{ (QUERY_HEADER >> 8) & 0xFF, QUERY_HEADER & 0xFF, DISCOVERY_VERSION_MAJOR, DISCOVERY_VERSION_MINOR, (byte)(bitmask >> 8), (byte)bitmask };
		}

		/// <summary>
		/// Lists one service name per requested flag in a JSON object. The object is prefixed with
		/// the header and version bytes and its UTF-8 byte length, stored big-endian in bytes 4-5.
		/// </summary>
		byte[] GenerateV02Query (DiscoverableServices findService) {
		
			var q = new Json.JsonObject ();

			var sa = new Json.JsonArray ();
		
			if (findService.HasFlag (DiscoverableServices.REMOTEVIEWER)) {
				sa.Add (SERVICE_AIR);
			}
			if (findService.HasFlag (DiscoverableServices.TABLETTARGET)) {
				sa.Add (SERVICE_AIRPLUS);
			}
			if (findService.HasFlag (DiscoverableServices.REMOTEVIEWER_IXVIVAN)) {
				sa.Add (SERVICE_AIR_IXVIVAN);
			}
			if (findService.HasFlag (DiscoverableServices.REMOTEVIEWER_VXDAIR)) {
				sa.Add (SERVICE_VXD_AIR);
			}
            
			q.Add (JSON_SERVICE_ARRAY, sa);
		
			var qb = Encoding.UTF8.GetBytes (q.ToString ());
		
			var buff = new byte[6 + qb.Length];
		
			buff [0] = (QUERY_HEADER >> 8) & 0xFF;
			buff [1] = QUERY_HEADER & 0xFF;
			buff [2] = DISCOVERY_VERSION_MAJOR;    
			buff [3] = DISCOVERY_VERSION_MINOR;
			buff [4] = (byte)(qb.Length >> 8);
			buff [5] = (byte)qb.Length;
		
			System.Array.Copy (qb, 0, buff, 6, qb.Length);
		
			return buff;
		}

		/* fire water Discovery packet header defines */
		const int V01_QUERY_LENGTH = 6;
	
		const int MAX_MESSAGE_LENGTH = 1024;
	
		const int QUERY_HEADER = 0xFEED;        //Discovery query header ( sent by us )

		const int RESPONSE_HEADER = 0xACDC;     //Discovery query response ( sent by soure )

		const byte DISCOVERY_VERSION_MAJOR = 0x00;        //Version We send queries in
		const byte DISCOVERY_VERSION_MINOR = 0x02;

		const string JSON_SERVICE_ARRAY = "services";

		const string SERVICE_AIR = "air";
		const string SERVICE_AIRPLUS = "air+";
		const string SERVICE_AIR_IXVIVAN = "bmwair";

		const string SERVICE_VXD_AIR = "vxdair";

		/// <summary>
		/// Keeps each address whose runtime type is exactly Inet4Address, whose text parses as an
		/// IPAddress and which is not loopback, so IPv6 addresses are skipped.
		/// </summary>
		static void PlatformGenerateIpList (List<IPAddress> ips) {
			IEnumeration nifs = NetworkInterface.NetworkInterfaces;
			if (null != nifs) {
				while (nifs.HasMoreElements) {

					var nif = nifs.NextElement ().JavaCast<NetworkInterface> ();

					IEnumeration ife = nif.InetAddresses;

					if (null != ife) {
						while (ife.HasMoreElements) {

							var ifa = ife.NextElement ().JavaCast<InetAddress> ();

							IPAddress parsedAddress;

							if (ifa.GetType () == typeof(Inet4Address) && (IPAddress.TryParse (ifa.HostAddress, out parsedAddress)) && (!IPAddress.IsLoopback (parsedAddress))) {
								ips.Add (parsedAddress);
							}
						}
					}
				}
			}
		}

		class IPClassTester {
			//Class A Network judgement
			private const string CLASS_A = "255.0.0.0";
			//Class B Network judgement
			private const string CLASS_B = "255.255.0.0";
			//Class C Network judgement
			private const string CLASS_C = "255.255.255.0";
			//undefine
			private const string UNDEFINED = "0.0.0.0";

			public static IPAddress ReturnSubnetmask (string ipaddress) {
				uint IP = ReturnFirstOctet (ipaddress);
				string subnetmask;

				if (IP >= 0 && IP <= 127) {
					//class A
					subnetmask = CLASS_A;
				} else if (IP >= 128 && IP <= 191) {
					//class B
					subnetmask = CLASS_B;
				} else if (IP >= 192 && IP <= 223) {
					//class c
					subnetmask = CLASS_C;
				} else {
					subnetmask = UNDEFINED;
				}
				return IPAddress.Parse (subnetmask);
			}

			public static uint ReturnFirstOctet (string ipAddress) {
                

				IPAddress parsedAddress;
				if (IPAddress.TryParse (ipAddress, out parsedAddress)) {
					return parsedAddress.GetAddressBytes () [0];
				}
				return 255;
			}

			public static IPAddress GetBroadcastAddress (IPAddress address, IPAddress subnetMask) {
				byte[] ipAdressBytes = address.GetAddressBytes ();
				byte[] subnetMaskBytes = subnetMask.GetAddressBytes ();

				if (ipAdressBytes.Length != subnetMaskBytes.Length) {
                
					throw new ArgumentException ("Lengths of IP address and subnet mask do not match.");
				}
				byte[] broadcastAddress = new byte[ipAdressBytes.Length];
				for (int i = 0; i < broadcastAddress.Length; i++) {
					broadcastAddress [i] = (byte)(ipAdressBytes [i] | (subnetMaskBytes [i] ^ 255));
				}
				return new IPAddress (broadcastAddress);
			}
		}
		
		/// <summary>
		/// Same computation as IPClassTester.GetBroadcastAddress, but mismatched lengths return
		/// IPAddress.None instead of throwing.
		/// </summary>
		static IPAddress GetBroadcastAddress (IPAddress address, IPAddress subnetMask) {
			byte[] ipAdressBytes = address.GetAddressBytes ();
			byte[] subnetMaskBytes = subnetMask.GetAddressBytes ();

			if (ipAdressBytes.Length != subnetMaskBytes.Length) {
				return IPAddress.None;
			}
			byte[] broadcastAddress = new byte[ipAdressBytes.Length];
			for (int i = 0; i < broadcastAddress.Length; i++) {
				broadcastAddress [i] = (byte)(ipAdressBytes [i] | (subnetMaskBytes [i] ^ 255));
			}
			return new IPAddress (broadcastAddress);
		}
	}
}
