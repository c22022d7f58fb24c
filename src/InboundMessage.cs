namespace com.torvinex.network {
    class InboundMessage {
        public NetworkResponse Message { get; private set; }

        /// <summary>
        /// The call this message answers; null for a server push
        /// </summary>
        public NetworkCall AssociatedCall { get; set; }

        public InboundMessage(NetworkResponse message) {
            Message = message;
        }
    }
}
