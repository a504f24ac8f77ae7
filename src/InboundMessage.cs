/*
 * Pairs a received NetworkResponse with the NetworkCall it answers. The constructor sets only the
 * response and leaves AssociatedCall null.
 */
namespace com.torvinex.network
{
    class InboundMessage
    {
        public NetworkResponse Message;
        public NetworkCall AssociatedCall;

        public InboundMessage(NetworkResponse response)
        {
            Message = response;
        }
    }
}
