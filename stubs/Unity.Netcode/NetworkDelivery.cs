/*
 * Stand-in for Unity Netcode's NetworkDelivery. The real transport picks a UDP channel from it;
 * here every message goes over one TCP stream per peer, which is already reliable and ordered, so
 * the value is accepted and ignored.
 */
namespace Unity.Netcode
{
    /// <summary>
    /// How a message would be delivered. Every kind is reliable and in order over TCP.
    /// </summary>
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }
}
