/*
 * Reply status in field 3; tests show retry resending and redirect moving.
 */
namespace com.torvinex.network.proto
{
    public enum GatewayStatus
    {
        GW_OK = 0,
        GW_WAIT_AND_RETRY = 1,
        GW_REDIRECT = 2,
    }
}
