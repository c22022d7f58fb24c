/*
 * Settings for a network: the endpoint, TLS, compression, timeouts, retries and keep-alive.
 */
namespace com.torvinex.network {
    /// <summary>
    /// Times are in milliseconds.
    /// </summary>
    public class NetworkConfiguration {
        public string host;
        public int port;
        public bool useSsl;
        public bool useCompression;
        /// <summary>
        /// 20 * 1000 = 20,000 ms, so the connection, socket and response timeouts each default to
        /// 20 seconds.
        /// </summary>
        public int connectionTimeout = 20 * 1000;
        public int soReadTimeout = 20 * 1000;
        public int soWriteTimeout = 20 * 1000;
        public int responseTimeout = 20 * 1000;
        public int retryCount = 3;
        public int retryWaitTime = 1000;
        // 0 sends no pings
        public int keepAliveTimer = 30 * 1000;
        public int timeTravelTolerance = 1000;
        public INetworkLoggable logger;
        /// <summary>
        /// A working externalizer is ready by default; the tests read theirs from a fresh
        /// configuration.
        /// </summary>
        public HeaderExternalizer headerExternalizer = new HeaderExternalizer();
    }
}
