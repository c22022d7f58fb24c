/*
 * The kinds of fatal error passed to a NetworkFatalError handler.
 */
namespace com.torvinex.network {
    public enum NetworkErrorType {
        UNKNOWN,
        TIMEOUT,
        DECODE,
        DISCONNECT
    }
}
