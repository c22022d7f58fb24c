/*
 * An answer or a push: its parsed header, its payload bytes, and the network it came from.
 */
using com.torvinex.network.proto;

namespace com.torvinex.network {
    public class NetworkResponse {
        public ServerClientMessageHeader header;
        public byte[] payload;
        public INetwork network;
    }
}
