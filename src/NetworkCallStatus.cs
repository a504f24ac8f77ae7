/*
 * Status values a network call reports: queued, sent, received or cancelled.
 */
namespace com.torvinex.network
{
    public enum NetworkCallStatus
    {
        Queued,
        Sent,
        Received,
        Cancelled,
    }
}
