/*
 * Holds the settings shared by the client, its engine and every command: the client certificate,
 * the proxy, the heartbeat delay and a rotating list of server URIs. Commands read CurrentServer
 * when they build a request, and NextServer moves on to the next URI, wrapping back to the first.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace JALVIVIK.WWH.Client
{
    public class SessionContext
    {
        private X509Certificate certificate;
        private System.Net.WebProxy proxy;
        public HeartbeatDelay HeartbeatDelay;
        private Uri currentServer;
        private List<Uri> serverList;
        private int currentServerIndex;

        /// <summary>
        /// The list is kept by reference, not copied. With an empty list CurrentServer stays null,
        /// and a null list throws NullReferenceException.
        /// </summary>
        public SessionContext(X509Certificate certificate, System.Net.WebProxy proxy, List<Uri> serverList)
        {
            this.certificate = certificate;
            this.proxy = proxy;
            this.serverList = serverList;
            if (serverList.Count > 0)
            {
                currentServer = serverList[0];
            }
        }

        public X509Certificate Certificate
        {
            get { return certificate;  }
        }

        public System.Net.WebProxy Proxy
        {
            get { return proxy; }
        }

        public Uri CurrentServer
        {
            get { return currentServer; }
        }

        /// <summary>
        /// With three servers, index 2 wraps to 0. On an empty list the index becomes 1 and the
        /// indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public void NextServer()
        {
            if(serverList.Count == currentServerIndex + 1)
            {
                currentServerIndex = 0;
            }
            else
            {
                currentServerIndex++;
            }
            currentServer = serverList[currentServerIndex];
        }
    }
}
