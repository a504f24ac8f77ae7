/*
 * Type of OnFatalError; it receives the kind of failure.
 */
namespace com.torvinex.network
{
    public delegate void NetworkFatalError(NetworkErrorType errorType);
}
