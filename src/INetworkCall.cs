/*
 * A handle to a call: its current status and a way to cancel it.
 */
namespace com.torvinex.network {
    public interface INetworkCall {
        NetworkCallStatus Status { get; }

        void Cancel();
    }
}
