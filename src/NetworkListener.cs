/*
 * Callbacks for when the connection comes up and when it goes down.
 */
namespace com.torvinex.network {
    public interface NetworkListener {
        void OnNetworkConnected();

        void OnNetworkDisconnected();
    }
}
