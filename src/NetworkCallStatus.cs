/*
 * The stages of a call: queued, sent, received, or cancelled.
 */
namespace com.torvinex.network {
    public enum NetworkCallStatus {
        Queued,
        Sent,
        Received,
        Cancelled
    }
}
