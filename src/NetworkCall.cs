using System;
using com.torvinex.network.proto;

namespace com.torvinex.network {
    /// <summary>
    /// One request. It keeps its token id, used to match the response, and its expiry while in
    /// flight.
    /// </summary>
    class NetworkCall : INetworkCall {
        byte[] payload;
        ClientServerMessageHeader header;
        INetworkResponseListener responseListener;
        DalneTec network;

        public NetworkCallStatus Status { get; private set; }

        int uid;
        public DateTime ExpiryTime { get; private set; }

        public NetworkCall(byte[] payload, ClientServerMessageHeader header, INetworkResponseListener responseListener, DalneTec network, int uid) {
            this.payload = payload;
            this.header = header;
            this.responseListener = responseListener;
            this.network = network;
            this.uid = uid;
        }

        /// <summary>
        /// Determines the time out and new token id for this request. 
        /// Serializes this request to be sent over the socket. 
        /// </summary>
        /// <param name="defaultTimeOutMs">if  responseListener is non-null available define the timeout time in listener, this value is used</param>
        /// <returns></returns>
        public byte[] PrepareToSend(int defaultTimeOutMs) {
            // The token id is fixed before framing so the response can be matched. Once set it
            // stays, so a resent call keeps the same id.
            EnsureTokenName();

            Status = NetworkCallStatus.Sent;
            int timeout = responseListener != null ? responseListener.TimeoutMilliseconds : defaultTimeOutMs;
            // A positive listener timeout wins; zero or less falls back. For example, a listener
            // value of 0 with a default of 5000 gives 5 s.
            ExpiryTime = DateTime.UtcNow.AddMilliseconds(timeout > 0 ? timeout : defaultTimeOutMs);

            NetworkConfiguration c = network.Config;
            header.supportsCompression = c.useCompression;
            byte[] headerBytes = c.headerExternalizer.GetBytes(header);

            //--- header
            byte[] headerSize = NetworkUtils.intToByteArray(headerBytes.Length);

            //--- message
            int messageSize = headerSize.Length + headerBytes.Length + payload.Length;
            byte[] messageSizeBytes = NetworkUtils.intToByteArray(messageSize);
            
            //--- complete message
            byte[] buffer = new byte[messageSizeBytes.Length + messageSize];

            int pos = 0;
            // message lenenth delimiter
            Buffer.BlockCopy(messageSizeBytes, 0, buffer, pos, messageSizeBytes.Length);
            pos += messageSizeBytes.Length;
            // header lenenth delimiter
            Buffer.BlockCopy(headerSize, 0, buffer, pos, headerSize.Length);
            pos += headerSize.Length;

            // header bytes
            Buffer.BlockCopy(headerBytes, 0, buffer, pos, headerBytes.Length);
            pos += headerBytes.Length;
            
            // payload bytes
            Buffer.BlockCopy(payload, 0, buffer, pos, payload.Length);

            return buffer;
        }

        private void EnsureTokenName() {
            if (string.IsNullOrEmpty(header.tokenid)) {
                string prefix = responseListener != null ? responseListener.GetType().FullName : "unknown";
                // uid plus ticks keeps ids distinct across calls that share a listener type.
                header.tokenid = prefix + "-" + uid + "-" + DateTime.UtcNow.Ticks;
            }
        }

        /// <summary>
        /// Gets the name (token id) associated with this request
        /// </summary>
        /// <returns></returns>
        public string GetTokenName() {
            EnsureTokenName();
            return header.tokenid;
        }

        /// <summary>
        /// Returns false if i dont know you
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public bool IsExpectedResponse(NetworkResponse response) {
            return header.tokenid == response.header.tokenid;
        }

        /// <summary>
        /// Notifies the main thread that we have a response 
        /// </summary>
        /// <param name="response"></param>
        public void ProcessResponse(NetworkResponse response) {
            // A cancelled call ignores its response.
            if (Status != NetworkCallStatus.Cancelled && response != null) {
                Status = NetworkCallStatus.Received;
                if (responseListener != null) {
                    responseListener.OnNetworkResponse(response);
                }
            }
        }

        public void ResetStatus() {
            Status = NetworkCallStatus.Queued;
        }

        public void Cancel() {
            Status = NetworkCallStatus.Cancelled;
            // Unity's null check skips a network whose object has been destroyed.
            if (network) {
                network.CancelCall(this);
            }
        }

    }
}
