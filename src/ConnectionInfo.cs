/*
 * A read-only view of the connection state and the last send and receive times.
 */
using System;

namespace com.torvinex.network {
    public interface ConnectionInfo {
        DateTime LastSendTime { get; }

        DateTime LastReceiveTime { get; }

        NetworkState State { get; }
    }
}
