// Stand-in for Unity Netcode's Unity.Netcode.CustomMessagingManager and NetworkDelivery.
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableFragmentedSequenced
    }

    // Named messages over the NetworkManager's TCP stream, which is reliable and ordered for every delivery.
    // Handlers stay registered across Shutdown and restart; a message with no handler is dropped.
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            handlers.Remove(name);
        }

        // An id that is not a connected peer (on a client: anything but the server) is skipped.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            manager.Send(messageName, clientId, messageStream.ToArray());
        }

        internal void Invoke(string name, ulong senderClientId, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
            {
                using var reader = new FastBufferReader(payload);
                handler(senderClientId, reader);
            }
        }
    }
}
