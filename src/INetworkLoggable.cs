/*
 * Receives the library's log lines, kept apart as ordinary messages and errors.
 */
namespace com.torvinex.network {
    public interface INetworkLoggable {
        void LogNetwork(string message);

        void LogNetworkError(string message);
    }
}
