/*
 * The connection stages: not connected, connecting, connected.
 */
namespace com.torvinex.network {
    public enum NetworkState {
        NotConnected,
        Connecting,
        Connected
    }
}
