/*
 * Kinds of fatal failure; the tests show DISCONNECT, TIMEOUT and DECODE.
 */
namespace com.torvinex.network
{
    public enum NetworkErrorType
    {
        UNKNOWN,
        DISCONNECT,
        TIMEOUT,
        DECODE,
    }
}
