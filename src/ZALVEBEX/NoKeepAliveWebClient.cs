/*
 * A WebClient whose HTTP requests close the connection after each response and use a shared
 * timeout in milliseconds, ten seconds by default. The timeout is read as each request is created.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Net.Sockets;
namespace ZALVEBEX
{
    [DesignerCategory("")]
    public class NoKeepAliveWebClient: WebClient
    {

        private int mTimeout;
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            if (request is HttpWebRequest)
            {
                (request as HttpWebRequest).KeepAlive = false;
            }
            request.Timeout = mTimeout;
            return request;
        }

		public int Timeout {
			get => mTimeout;
			set => mTimeout = value;
		}

		public NoKeepAliveWebClient () : this(10000) { 
		}
		public NoKeepAliveWebClient (int timeout)
        {
            mTimeout = timeout;
        }
    }
}
