/*
 * The handler type for a fatal error; it is given the error's kind.
 */
namespace com.torvinex.network {
    public
        delegate void NetworkFatalError(NetworkErrorType error);
}
