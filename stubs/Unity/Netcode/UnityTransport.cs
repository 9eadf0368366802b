// Stand-in for Unity Netcode's Unity.Netcode.NetworkTransport and Unity.Netcode.Transports.UTP.UnityTransport.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
    }
}

namespace Unity.Netcode.Transports.UTP
{
    // Holds the endpoint only; NetworkManager carries the bytes, always over 127.0.0.1 at ConnectionData.Port.
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }
    }
}
