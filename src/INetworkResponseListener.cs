namespace com.torvinex.network {
    public interface INetworkResponseListener {
        /// <summary>
        /// 0 or less uses the configuration's responseTimeout
        /// </summary>
        int TimeoutMilliseconds { get; }

        void OnNetworkResponse(NetworkResponse response);
    }
}
