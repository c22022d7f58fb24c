/*
 * Runs a request/response client over a framed TCP or SSL socket inside a Unity MonoBehaviour,
 * with only one request in flight at a time. Send queues NetworkCall objects in outbound. The
 * ConnectionTask coroutine, started by Connect, opens a NetworkConnection. On each frame it moves
 * a queued call into currentCall and sends it, then pops one received frame, decodes it and
 * matches it to currentCall by token id. Matched replies go to the call's listener and others to
 * push handlers. Timeouts, decode failures and gateway retry or redirect replies close the
 * connection and requeue the in-flight call, and the coroutine reconnects up to Config.retryCount
 * times before reporting a fatal error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using com.torvinex.network.proto;
using UnityEngine;

namespace com.torvinex.network {
    /// <summary>
    /// Raised with the time of the last ordinary response each time CloseForRetry drops the
    /// connection.
    /// </summary>
    public
        delegate void NetworkCloseForRetry(DateTime lastReceiveUtcTime);

    public
        delegate void NetworkConnectedAfterRetry(DateTime lastReceiveUtcTime);

    public class DalneTec : MonoBehaviour, INetwork {

        /// <summary>
        /// While true, ConnectionTask skips its checks each frame and holds off the next attempt,
        /// but the connection's async reads keep filling its queue.
        /// </summary>
        public bool Paused { get; protected set; }

        /// <summary>
        /// Invoked once with the last error type, after every connection attempt has failed.
        /// </summary>
        public NetworkFatalError OnFatalError { protected get; set; }
        public event NetworkCloseForRetry OnNetworkCloseForRetry;
        public event NetworkConnectedAfterRetry OnNetworkConnectedAfterRetry;

        /// <summary>
        /// Invoked when packet data is sent
        /// </summary>
        public Action<byte[]> OnSend { protected get; set; }

        /// <summary>
        /// server push messages goes through this callback
        /// </summary>
        public event Action<NetworkResponse> OnPushMessageReceived;

        /// <summary>
        /// Must be set before Connect; a gateway redirect overwrites host, port and useSsl in this
        /// same object.
        /// </summary>
        public NetworkConfiguration Config { get; protected set; }

        // impl
        List<NetworkCall> outbound = new List<NetworkCall>();
        /// <summary>
        /// Decoded responses waiting for ProcessInboundMessages, each possibly tied to the call
        /// that was in flight.
        /// </summary>
        List<InboundMessage> inbound = new List<InboundMessage>();

        /// <summary>
        /// The one call that has been sent and awaits its response; HandleSendingTask sends nothing
        /// else while it is set.
        /// </summary>
        NetworkCall currentCall = null;

        string errorMessage;
        /// <summary>
        /// Set after the first OnNetworkConnected, so later connections count as reconnections;
        /// Connect clears it.
        /// </summary>
        bool sentConnectedEvent = false;
        /// <summary>
        /// Set by InitConnection when a connection is reopened after a first one connected, and
        /// cleared once OnNetworkConnectedAfterRetry has fired.
        /// </summary>
        bool sendReconnectEvent = false;

        /// <summary>
        /// Drives the keep-alive ping; Disconnect resets it to MinValue.
        /// </summary>
        DateTime lastSendUtcTime = DateTime.MinValue;
        /// <summary>
        /// Updated only for ordinary responses, not for gateway retry or redirect replies, and
        /// passed to both retry events.
        /// </summary>
        DateTime lastReceiveUtcTime = DateTime.MinValue;
        internal NetworkConnection connection;


        /// <summary>
        /// Static, so ids keep rising across all instances; each call and ping takes the next
        /// value, and generated token ids include it.
        /// </summary>
        static int incrementalID = 0;

        /// <summary>
        /// The component lives on a new GameObject so the Unity lifecycle (Awake, coroutines,
        /// OnDestroy) drives the connection.
        /// </summary>
        public static DalneTec Create(NetworkConfiguration config) {
            GameObject networkObject = new GameObject("Network");
            DalneTec network = networkObject.AddComponent<DalneTec>();
            network.Config = config;
            return network;
        }

        void Awake() {
            // Keeps the network object alive across scene loads.
            DontDestroyOnLoad(gameObject);
        }

        public void Connect() {
            // Both event flags are cleared so the next successful connection is reported as a
            // first connection.
            sentConnectedEvent = false;
            sendReconnectEvent = false;
            if (Config == null) {
                throw new Exception("Attempted to start connection with null NetworkConfiguration");
            }
            // A second Connect while connecting or connected does nothing; otherwise any earlier
            // loop and connect coroutine on this object are stopped before a fresh ConnectionTask
            // starts.
            if (State == NetworkState.NotConnected) {
                StopAllCoroutines();
                StartCoroutine(ConnectionTask());
            }
        }

        /// <summary>
        /// Only queues the call; HandleSendingTask sends it later, once connected and with no other
        /// call in flight.
        /// </summary>
        public INetworkCall Send(ClientServerMessageHeader header, byte[] payload, INetworkResponseListener messageListener) {
            incrementalID++;
            var message = new NetworkCall(payload, header, messageListener, this, incrementalID);
            outbound.Add(message);
            return message;
        }

        internal void CancelCall(NetworkCall call) {
            // Only a call still waiting in outbound is removed; an in-flight call stays current,
            // and its Cancelled status keeps CloseForRetry from requeuing it and ProcessResponse
            // from delivering to it.
            if (call != null && outbound.Remove(call)) {
                Log("--- Cancelled: " + call.GetTokenName());
            }
        }

        /// <summary>
        /// Stops the loop, closes the socket and drops queued, in-flight and undelivered messages
        /// without notifying their listeners, then tells the listener.
        /// </summary>
        public void Disconnect() {
            StopAllCoroutines();
            Close();
            // Close may have just copied the connection's error here; clearing it keeps a later
            // session from reporting it.
            errorMessage = null;
            currentCall = null;
            outbound.Clear();
            inbound.Clear();
            lastSendUtcTime = DateTime.MinValue;
            if(this.NetworkListener != null) { this.NetworkListener.OnNetworkDisconnected(); }
        }

        public void Dispose() {
            // Unity's overloaded bool check skips Destroy when the object is already destroyed.
            if (this) {
                Destroy(gameObject);
            }
        }

        protected void OnDestroy() {
            // Closes the socket when the object is destroyed; queued calls are left untouched.
            Close();
        }

        public void Pause() {
            Paused = true;
        }

        public void Resume() {
            Paused = false;
        }

        private void Close() {
            if (connection != null) {
                connection.Close();
                if (!string.IsNullOrEmpty(connection.ErrorMessage)) {
                    errorMessage = connection.ErrorMessage;
                }
                connection = null;
            }
        }

        /// <summary>
        /// Waiting calls plus the in-flight one, e.g. two queued and one awaiting its reply gives
        /// 3.
        /// </summary>
        public int NumberOfRequestsInQueue { get { return outbound.Count + (currentCall == null ? 0 : 1); } }

        /**
        Connection state and response listener main loop
         */
        IEnumerator ConnectionTask() {
            NetworkErrorType error = NetworkErrorType.UNKNOWN;
            // retries counts attempts; with retryCount 2 and no processed message, three
            // connection attempts are made before the fatal error. A processed message sets
            // retries back to 0, so a working session regains its retry budget.
            for (int retries = 0; retries <= Config.retryCount; retries++) {
                // The connect counts as a send, so the keep-alive timer starts from this attempt.
                BumpLastSendTime();
                InitConnection();
                // The inner loop ends once the connection closes, whether by CloseForRetry, a
                // socket error or a failed connect.
                while (State != NetworkState.NotConnected) {
                    if (Paused) { yield return null; continue; }
                    DateTime utcNow = DateTime.UtcNow;
                    // Milliseconds since the connection last started, connected or read bytes;
                    // both the connect timeout and the clock check use it.
                    double time = (utcNow - connection.LastActivityUtcTime).TotalMilliseconds;

                    // Checked first: a negative gap beyond the tolerance means the clock moved
                    // backward, so the connection is restarted rather than trusting these timings.
                    if (time + Config.timeTravelTolerance < 0) {
                        Log("!!! Time gone backward! " + time + "ms. Restarting to avoid confusion.");
                        CloseForRetry();
                    } else if (connection.State != NetworkState.Connected && time > Config.connectionTimeout) {
                        Log("!!! Waited too long (" + time + "ms) for connection to be established.");
                        error = NetworkErrorType.TIMEOUT;
                        CloseForRetry();
                    } else if (currentCall != null && currentCall.ExpiryTime < utcNow) {
                        Log("!!! Waited too long (" + time + "ms) for response.");
                        error = NetworkErrorType.TIMEOUT;
                        CloseForRetry();
                    } else if (connection.State == NetworkState.Connected) {
                        // if connection opens after timeout 
                        if (!sentConnectedEvent) {
                            sentConnectedEvent = true;
                            // send out on first connection only
                            if(this.NetworkListener != null) { this.NetworkListener.OnNetworkConnected(); }
                        } else if (sendReconnectEvent) {
                            // send out on reconnection only
                            if (OnNetworkConnectedAfterRetry != null) {
                                OnNetworkConnectedAfterRetry(lastReceiveUtcTime);
                            }

                            sendReconnectEvent = false;
                        }
                        // A ping is queued only when keep-alive is on and nothing is pending; e.g.
                        // keepAliveTimer 30000 queues one after 30 s with no send, and sending the
                        // ping restarts that timer.
                        if (Config.keepAliveTimer > 0 && currentCall == null && outbound.Count == 0) {
                            if ((DateTime.UtcNow - lastSendUtcTime).TotalMilliseconds > Config.keepAliveTimer) {
                                outbound.Add(CreatePingCall());
                            }
                        }

                        // Sends at most one call per frame, and only when none is in flight.
                        HandleSendingTask();

                        // One received frame is decoded per frame; false means no connection or
                        // undecodable bytes, handled as a broken stream.
                        if (TryHandleReceivingTask()) {
                            if (ProcessInboundMessages()) {
                                // if the server accepted the attempt, reset retry counter
                                retries = 0;
                            }
                        } else {
                            error = NetworkErrorType.DECODE;
                            CloseForRetry();
                        }
                    }
                    yield return null;
                }

                // A connection error message turns the reported error into DISCONNECT.
                if (string.IsNullOrEmpty(errorMessage)) {
                    Log("Disconnected: " + error);
                } else {
                    Log("Disconnected: " + errorMessage);
                    error = NetworkErrorType.DISCONNECT;
                }

                // retries < retryCount means we are going to retry and we dont need to send the event yet
                if (retries < Config.retryCount) {
                    // No wait follows the final attempt; retryWaitTime is in milliseconds, e.g.
                    // 2000 becomes a 2 s wait.
                    yield return new WaitForSeconds(Config.retryWaitTime / 1000f);
                }
                // A paused app starts neither the next attempt nor the fatal report until resumed.
                while (Paused) {
                    yield return null;
                }
            }

            // Reached only after all attempts failed; the listener hears of the disconnect before
            // the fatal error callback runs.
            if(this.NetworkListener != null) { this.NetworkListener.OnNetworkDisconnected(); }
            if (OnFatalError != null) {
                OnFatalError(error);
            }
        }

        /// <summary>
        /// Each NetworkConnection can connect only once, so the old one is closed and a new one
        /// built for every attempt.
        /// </summary>
        private void InitConnection() {
            // initialize and connect new tcp connection
            Close();
            connection = new NetworkConnection(Config.host, Config.port, Config.useSsl, Config.connectionTimeout, Config.soReadTimeout, Config.soWriteTimeout);
            connection.Logger = Config.logger;
            // A connection opened after a first successful one is reported as a reconnect.
            if (sentConnectedEvent) {
                sendReconnectEvent = true;
            }
            // The connect runs as a coroutine on this object, so StopAllCoroutines in Connect or
            // Disconnect also stops it.
            StartCoroutine(connection.Connect());
        }

        // impl : INetworkConnection

        public NetworkState State {
            // A missing connection reads as NotConnected, which is what ends ConnectionTask's
            // inner loop.
            get { return connection == null ? NetworkState.NotConnected : connection.State; }
        }


        /// <summary>
        /// Blocks the calling thread, pumping sends and receives every 100 ms until all queued and
        /// in-flight calls have been answered, the connection drops or secondsGiven passes. Only a
        /// full drain returns true, and responses stay in inbound unless processResponses is set.
        /// </summary>
        public bool FlushCallsBlocking(float secondsGiven, bool processResponses = false) {
            bool success = false;
            DateTime startTime = DateTime.UtcNow;
            while (State == NetworkState.Connected && ((DateTime.UtcNow - startTime).TotalSeconds < secondsGiven)) {
                // pump outbound queue
                HandleSendingTask();

                // pump inbound queue
                if (!TryHandleReceivingTask()) {
                    // A decode failure is handled as in the main loop, which also requeues the
                    // in-flight call.
                    CloseForRetry();
                    break;
                }
                if (outbound.Count == 0 && currentCall == null) {
                    success = true;
                    break;
                }

                // do not spinlock cpu
                Thread.Sleep(100);
            }

            // Runs even after a failed or timed-out flush, delivering whatever was decoded.
            if(processResponses) {
                ProcessInboundMessages();
            }

            return success;
        }

        /// <summary>
        /// The in-flight call goes back to the head of outbound, marked Queued, so it is resent
        /// first after the reconnect; a cancelled one is dropped. The closed connection ends
        /// ConnectionTask's inner loop and moves it to the next attempt.
        /// </summary>
        private void CloseForRetry() {
            Close();
            if (currentCall != null && currentCall.Status != NetworkCallStatus.Cancelled) {
                currentCall.ResetStatus();
                outbound.Insert(0, currentCall);
            }
            currentCall = null;
            if (OnNetworkCloseForRetry != null) {
                OnNetworkCloseForRetry(lastReceiveUtcTime);
            }
        }

        /**
        sends a new request
         */
        void HandleSendingTask() {
            // Reads the connection's raw state field; the guard keeps a single call in flight and
            // sends only on a connected socket.
            if (currentCall == null && outbound.Count > 0 && connection != null && connection.state == NetworkState.Connected) {
                currentCall = outbound[0];
                outbound.RemoveAt(0);
                BumpLastSendTime();
                // Also fixes the call's token id, Sent status and expiry time.
                byte[] framedBytes = currentCall.PrepareToSend(Config.responseTimeout);
                if (framedBytes != null) {
                    Log(">>> Send: " + currentCall.GetTokenName() + " size: " + framedBytes.Length);
                    if(OnSend != null) {
                        OnSend(framedBytes);
                    }
                    // The write is asynchronous; a write error closes the connection and shows up
                    // later as NotConnected.
                    connection.Send(framedBytes);
                }
            }
        }

        private void BumpLastSendTime() {
            lastSendUtcTime = DateTime.UtcNow;
        }

        private NetworkCall CreatePingCall() {
            ClientServerMessageHeader header = new ClientServerMessageHeader();
            // A fixed token id lets the server's reply free currentCall like any response; with a
            // null listener nothing is delivered.
            header.service = "ping";
            header.tokenid = "ping";
            incrementalID++;
            return new NetworkCall(new byte[0], header, null, this, incrementalID);
        }

        /// <summary>
        /// An empty receive queue returns true; false comes only from a missing connection or a
        /// decode exception.
        /// </summary>
        bool TryHandleReceivingTask() {
            if (connection == null) { return false; }
            byte[] data = connection.PopReceivedMessage();
            if (data != null) {
                NetworkResponse message = null;
                try {
                    message = DecodeMessageData(data);
                } catch (Exception e) {
                    Log("--- Decode message failed. length: " + data.Length + " error: " + e.ToString());
                    return false;
                }
                if (message != null) {
                    Log("<<< Received: " + message.header.tokenid + " @ " + message.header.timestamp + " size: " + message.payload.Length);
                    // Gateway status replies are consumed here and never reach inbound or a
                    // listener.
                    switch (message.header.status) {
                        case GatewayStatus.GW_WAIT_AND_RETRY:
                            Log("--- GatewayStatus.GW_WAIT_AND_RETRY, closing connection temporially");
                            CloseForRetry();
                            return true;
                        case GatewayStatus.GW_REDIRECT:
                            Log("--- GatewayStatus.GW_REDIRECT, updating host to: " + message.header.redirectHost + ":" + message.header.redirectPort);
                            if (!string.IsNullOrEmpty(message.header.redirectHost)) {
                                // The redirect overwrites the shared Config, so every later
                                // attempt and Connect uses it; an empty host or zero port keeps
                                // the current value.
                                Config.host = message.header.redirectHost;
                            }
                            if (message.header.redirectPort != 0) {
                                Config.port = message.header.redirectPort;
                            }
                            // e.g. a redirect to port 443 without SSL turns SSL on; a redirect
                            // away from 443 leaves useSsl as it was.
                            if (!Config.useSsl && Config.port == 443) {
                                Config.useSsl = true;
                            }
                            CloseForRetry();
                            return true;
                    }
                    lastReceiveUtcTime = DateTime.UtcNow;
                    var inboundMessage = new InboundMessage(message);
                    // Only a reply with currentCall's token id frees the in-flight slot; any other
                    // message is treated as a push message.
                    if(currentCall != null && currentCall.IsExpectedResponse(message)) {
                        inboundMessage.AssociatedCall = currentCall;
                        currentCall = null;
                    }
                    inbound.Add(inboundMessage);
                }
            }
            return true;
        }

        /// <summary>
        /// Process inbound messages returns true if successful
        /// </summary>
        private bool ProcessInboundMessages() {
            // True when at least one message was dispatched, which the main loop takes as proof
            // that the server accepted the session.
            bool success = false;
            while (inbound.Count > 0) {
                var inboundMessage = inbound[0];
                inbound.RemoveAt(0);
                success = true;

                if (inboundMessage.AssociatedCall != null) { 
                    inboundMessage.AssociatedCall.ProcessResponse(inboundMessage.Message);
                } else if (OnPushMessageReceived == null) {
                    // LogError throws when no logger is configured, so an unhandled push message
                    // then raises an exception out of this method and leaves the rest of inbound
                    // queued.
                    LogError("Could not find message with token id: " + inboundMessage.Message.header.tokenid + ". No server push message handlers registered.");
                } else {
                    OnPushMessageReceived(inboundMessage.Message);
                }
            }
            return success;
        }

        /**
        Decode length framed message as follows:
        
        <message size 4 bytes> <header size 4 bytes> <header bytes> <payload bytes>
         */
        NetworkResponse DecodeMessageData(byte[] data) {
            //---- message
            byte[] messageSize = new byte[NetworkConnection.FRAME_LENGTH_SIZE];
            // The connection has already stripped the outer size prefix, so these four bytes hold
            // the header length written by PrepareToSend; a frame under four bytes makes BlockCopy
            // throw, which the caller logs as a decode failure.
            Buffer.BlockCopy(data, 0, messageSize, 0, messageSize.Length);

            //---- header
            int headerLength = NetworkUtils.byteArrayToInt(messageSize);
            // Keeps the header inside the remaining bytes; e.g. a 20-byte frame with header length
            // 10 gives header bytes 4 to 13 and a 6-byte payload.
            if (headerLength < 0 || headerLength > data.Length - messageSize.Length) {
                throw new Exception("Invalid header length: " + headerLength);
            }
            byte[] headerBytes = new byte[headerLength];
            // payload
            byte[] payload = new byte[data.Length - messageSize.Length - headerBytes.Length];

            Buffer.BlockCopy(data, messageSize.Length, headerBytes, 0, headerBytes.Length);
            Buffer.BlockCopy(data, messageSize.Length + headerBytes.Length, payload, 0, payload.Length);

            NetworkResponse response = new NetworkResponse();
            response.header = Config.headerExternalizer.Parse<ServerClientMessageHeader>(headerBytes);
            // The header's compressed flag decides whether the payload is replaced by its
            // decompressed bytes.
            if (response.header.compressed) {
                payload = NetworkUtils.Decompress(payload);
            }
            response.payload = payload;
            response.network = this;
            return response;
        }

        private void Log(string message) {
            if (Config.logger != null) { Config.logger.LogNetwork(message); }
        }

        private void LogError(string message) {
            if (Config.logger != null) {
                Config.logger.LogNetworkError(message);
            } else {
                // Without a logger, an error is raised as an exception instead of being dropped.
                throw new Exception(message);
            }
        }

        public NetworkListener NetworkListener { private get; set; }

        public ConnectionInfo ConnectionInfo {
            get {
                // Callers always get an object; with no connection it reports NotConnected and
                // MinValue times.
                return connection == null ? NOT_CONNECTED_INFO : connection;
            }
        }

        public class NotConnectedInfo : ConnectionInfo {
            public DateTime LastSendTime {
                get {
                    return DateTime.MinValue;
                }
            }

            public DateTime LastReceiveTime {
                get {
                    return DateTime.MinValue;
                }
            }

            public NetworkState State {
                get {
                    return NetworkState.NotConnected;
                }
            }
        }

        NotConnectedInfo NOT_CONNECTED_INFO = new NotConnectedInfo();
    }
}
