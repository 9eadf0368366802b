// Stand-in for Unity Netcode's Unity.Netcode.NetworkTransport, NetworkConfig and Unity.Netcode.Transports.UTP.UnityTransport.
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
    // Holds the port only: NetworkManager listens and connects on 127.0.0.1, whatever address it is given.
    public class UnityTransport : NetworkTransport
    {
        internal ushort Port = 7777;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            Port = port;
        }
    }
}
