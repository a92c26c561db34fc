/*
 * Stand-in for Unity Netcode's CustomMessagingManager. It keeps the named-message handlers of one
 * NetworkManager, hands outgoing named messages to that manager, which carries them over loopback
 * TCP, and runs the matching handler for each message that arrives.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    /// <summary>
    /// Sends and receives named messages for one NetworkManager.
    /// </summary>
    public class CustomMessagingManager
    {
        /// <summary>
        /// Called on the main thread with the sender's client id and a reader over exactly the
        /// bytes that were sent.
        /// </summary>
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Sets the handler for a name, replacing any earlier one.
        /// </summary>
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            handlers.Remove(name);
        }

        /// <summary>
        /// Sends the writer's bytes, copied now, to a client. The host may send to any connected
        /// client or to itself (delivered on its next Update); a client only to the host.
        /// Throws InvalidOperationException when not listening or the target is not allowed.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            // TCP is reliable and ordered for every delivery kind, so delivery is not looked at.
            manager.SendNamed(name, clientId, writer.ToArray());
        }

        /// <summary>
        /// Runs the handler for <paramref name="name"/>, if any, over
        /// <paramref name="length"/> bytes of <paramref name="buffer"/> at <paramref name="offset"/>.
        /// </summary>
        internal void Deliver(string name, ulong senderClientId, byte[] buffer, int offset, int length)
        {
            // Netcode drops a named message nobody listens for.
            if (!handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) return;
            using (var reader = new FastBufferReader(buffer, Allocator.None, length, offset))
            {
                try
                {
                    handler(senderClientId, reader);
                }
                catch (Exception e)
                {
                    // Netcode logs a handler's exception and goes on with the next message.
                    Console.Error.WriteLine($"[Netcode] Handler for '{name}' threw: {e}");
                }
            }
        }
    }
}
