/*
 * Wraps one TCP connection, optionally over SSL, that is opened once and afterwards only closed.
 * Connect is a Unity coroutine that runs the blocking TCP connect on a worker thread, then builds
 * the stream and, for SSL, starts an asynchronous handshake. OnStreamReady marks it Connected and
 * starts a chain of asynchronous reads that split the stream into length-prefixed frames and queue
 * each frame body. The owner polls State, LastActivityUtcTime and PopReceivedMessage and writes
 * with Send. Read, write, connect and handshake failures go through OnError to Close, which sets
 * NotConnected and empties the queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

namespace com.torvinex.network {
    /**
    Opens a socket connection that can only be used once  
    uses async write and reads
    
    When state == Connected, you can send, read with pop method
    once connection is error out or gets ended from sender
     */
    class NetworkConnection : ConnectionInfo {
        /// <summary>
        /// Size of the length prefix in front of every frame, one int.
        /// </summary>
        public const int FRAME_LENGTH_SIZE = 4;
        /// <summary>
        /// Public field read directly by DalneTec; assigning it bypasses OnStateChange, which only
        /// the State setter calls.
        /// </summary>
        public NetworkState state;

        private string host;
        private int port;
        private bool useSsl;

        private int _connectTimeout;
        private int _readTimeout;
        private int _writeTimeout;

        private TcpClient tcpClient;
        private Stream stream;
        /// <summary>
        /// Set by the first Connect, so a second Connect on the same instance throws.
        /// </summary>
        private bool used;
        public INetworkLoggable Logger;
        /// <summary>
        /// Filled by read callbacks and drained by PopReceivedMessage, always under lock(this).
        /// </summary>
        private Queue<byte[]> ReceivedQueue = new Queue<byte[]>();

        // ConnectionInfo
        public NetworkState State {
            get { return state; }
            set {
                state = value;
                if (OnStateChange != null) {
                    OnStateChange(value);
                }
            }
        }
        /// <summary>
        /// Bumped when connecting starts, after the connect, when the stream is ready and on every
        /// read that returns bytes; DalneTec measures timeouts from it.
        /// </summary>
        public DateTime LastActivityUtcTime { get; private set; }
        public string ErrorMessage { get; private set; }
        /// <summary>
        /// Send and receive times use local time, unlike LastActivityUtcTime.
        /// </summary>
        public DateTime LastSendTime { get; private set; }
        public DateTime LastReceiveTime { get; private set; }

        public Action<NetworkState> OnStateChange;

        /**
        -1 = infinite wait
         */
        public NetworkConnection(string host, int port, bool useSsl, int connectTimeout = 20 * 1000, int readTimeout = 20 * 1000, int writeTimeout = 20 * 1000) {
            this.host = host;
            this.port = port;
            this.useSsl = useSsl;
            _connectTimeout = connectTimeout;
            _readTimeout = readTimeout;
            _writeTimeout = writeTimeout;
        }

        /// <summary>
        /// The worker thread does the blocking connect so frames keep running; this loop polls it
        /// once per frame.
        /// </summary>
        public IEnumerator Connect() {
            if (used) {
                throw new Exception("Already used to connect.");
            }
            used = true;

            ErrorMessage = null;
            tcpClient = new TcpClient();
            State = NetworkState.Connecting;
            BumpLastActivityTime();
            if (Logger != null) { Logger.LogNetwork("Connecting " + host + ":" + port + "  ssl:" + useSsl); }
            Thread thread = new Thread(ThreadedTCPConnect);
            thread.Start();
            // block until ops is done
            while (thread.IsAlive) {
                yield return null;
            }
            // Runs on the coroutine side once the thread ends, where the outcome is checked.
            OnConnectComplete();
        }

        /// <summary>
        /// Runs on a worker thread; a failure is only recorded in ErrorMessage, which
        /// OnConnectComplete reads.
        /// </summary>
        private void ThreadedTCPConnect() {
            try {
                tcpClient.Connect(host, port);
            } catch (Exception e) {
                lock (this) {
                    ErrorMessage = e.Message + "\n " + e.StackTrace;
                }
            }
        }

        /**
        Return a non-null value if there are messages received
         */
        public byte[] PopReceivedMessage() {
            byte[] result = null;
            lock (this) {
                if (ReceivedQueue.Count > 0) {
                    result = ReceivedQueue.Dequeue();
                }
            }
            return result;
        }

        /**
        Raw send
         */
        public void Send(byte[] payload) {
            // Throws rather than queuing when not connected, so callers check State first.
            if (State != NetworkState.Connected) {
                throw new Exception("Not connected to send payload");
            }

            try {
                LastSendTime = DateTime.Now;
                // The write completes on a callback, where a failure closes the connection; the
                // null check covers a Close that already cleared the stream.
                stream.BeginWrite(payload, 0, payload.Length, result => {
                    try {
                        if (stream != null) { stream.EndWrite(result); }
                    } catch (Exception e) {
                        OnError(e);
                    }
                }, null);
            } catch (Exception e) {
                OnError(e);
            }
        }

        private void OnConnectComplete() {
            // Success needs a connected client and no error from the connect thread; otherwise
            // OnError closes without a new message, leaving any thread error in ErrorMessage.
            if (tcpClient != null && tcpClient.Connected && string.IsNullOrEmpty(ErrorMessage)) {
                BumpLastActivityTime();
                try {
                    if (useSsl) {
                        if (Logger != null) { Logger.LogNetwork("Connected. Starting SSL stream"); }
                        SslStream secureStream = new SslStream(tcpClient.GetStream(), false, ValidateServerCertificate, null);
                        stream = secureStream;
                        // The handshake passes the host name as the target server and runs
                        // asynchronously.
                        secureStream.BeginAuthenticateAsClient(host, null, System.Security.Authentication.SslProtocols.None, false, streamResult => {
                            try {
                                secureStream.EndAuthenticateAsClient(streamResult);
                                // A Close during the handshake leaves the state NotConnected, so
                                // the stream is not started.
                                if (streamResult.IsCompleted && State == NetworkState.Connecting) {
                                    OnStreamReady();
                                } else {
                                    if (Logger != null) { Logger.LogNetwork("SSL failed " + streamResult.AsyncState); }
                                    OnError();
                                }
                            } catch (Exception e) {
                                if (Logger != null) { Logger.LogNetwork("SSL failed2 " + e.StackTrace); }
                                OnError(e);
                            }
                        }, null);
                    } else {
                        if (Logger != null) { Logger.LogNetwork("Connected. No SSL."); }
                        stream = tcpClient.GetStream();
                        OnStreamReady();
                    }
                } catch (Exception e) {
                    OnError(e);
                }
            } else {
                OnError();
            }
        }

        private void OnStreamReady() {
            if (Logger != null) { Logger.LogNetwork("stream ready"); }
            try {
                // Applies the configured millisecond timeouts to the stream.
                stream.WriteTimeout = _writeTimeout;
                stream.ReadTimeout = _readTimeout;
                lock (this) {
                    BumpLastActivityTime();
                    State = NetworkState.Connected;
                }
                // Starts the read chain; each completed frame restarts it with a fresh 4-byte
                // buffer.
                ReadMessageHeader(new byte[FRAME_LENGTH_SIZE], 0);
            } catch (Exception e) {
                OnError(e);
            }
        }

        /**
        Reads message frame header and retrieves the body size
        to start reading the body until

        throws Exception if not connected
         */
        private void ReadMessageHeader(byte[] buffer, int bytesRead) {
            // Asks only for the prefix bytes still missing; e.g. if 3 of 4 arrive, the next call
            // reads the last 1 at offset 3.
            stream.BeginRead(buffer, bytesRead, FRAME_LENGTH_SIZE - bytesRead, result => {
                // A closed connection ends the chain quietly, without touching the disposed
                // stream.
                if (State != NetworkState.Connected) {
                    return;
                }
                LastReceiveTime = DateTime.Now;
                int c;
                try {
                    c = stream.EndRead(result);
                } catch (Exception e) {
                    OnError(e);
                    return;
                }

                // EndRead returning 0 means the remote side ended the stream, so the connection is
                // closed.
                if (c == 0) {
                    OnError();
                    return;
                }
                BumpLastActivityTime();
                if (bytesRead + c < FRAME_LENGTH_SIZE) {
                    ReadMessageHeader(buffer, bytesRead + c);
                    return;
                }
                int messageSize = NetworkUtils.byteArrayToInt(buffer);
                if (messageSize < 0) {
                    OnError(new InvalidDataException("Invalid frame length: " + messageSize));
                    return;
                }
                byte[] body;
                // A huge frame size can fail to allocate; that failure closes the connection
                // instead of escaping the callback.
                try {
                    body = new byte[messageSize];
                } catch (Exception e) {
                    OnError(e);
                    return;
                }
                ReadMessageBodyRecursive(body, 0);
            }, null);
        }

        /**
        Recursively reads the body of the message.
        Once completed, pushes it onto the queue and 
        calls ReadMessageHeader to process the next message
         */
        private void ReadMessageBodyRecursive(byte[] buffer, int bytesRead) {
            int expectedSize = buffer.Length;
            // Each pass asks for the rest of the body and recurses until the buffer is full.
            stream.BeginRead(buffer, bytesRead, expectedSize - bytesRead, result => {
                LastReceiveTime = DateTime.Now;
                if (State != NetworkState.Connected) {
                    return;
                }
                int c = 0;
                try {
                    c = stream.EndRead(result);
                    bytesRead += c;
                    if (c > 0) { 
                        BumpLastActivityTime();
                    }
                } catch (Exception e) {
                    OnError(e);
                    return;
                }

                if (c == 0) {
                    OnError();
                    return;
                }

                if (bytesRead < expectedSize) {
                    ReadMessageBodyRecursive(buffer, bytesRead);
                } else {
                    // Only complete bodies are queued, so PopReceivedMessage never returns a
                    // partial frame.
                    lock (this) {
                        ReceivedQueue.Enqueue(buffer);
                    }
                    // start reading the next message
                    ReadMessageHeader(new byte[FRAME_LENGTH_SIZE], 0);
                }
            }, null);
        }

        private void BumpLastActivityTime() {
            LastActivityUtcTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Keeps the exception's text for the owner; calls without an exception leave ErrorMessage
        /// as it was.
        /// </summary>
        private void OnError(Exception e = null) {
            if (e != null) {
                ErrorMessage = e.Message + "\n " + e.StackTrace;
            }
            Close();
        }

        /// <summary>
        /// Runs from the owner or from any callback; setting NotConnected first makes pending read
        /// callbacks stop at their state check, and disposal errors are ignored.
        /// </summary>
        public void Close() {
            lock (this) {
                ReceivedQueue.Clear();
                State = NetworkState.NotConnected;
            }

            try {
                if (stream != null) {
                    stream.Dispose();
                }
            } catch (Exception) {
                // ignored
            }

            try {
                if (tcpClient != null) {
                    tcpClient.Close();
                }
            } catch (Exception) {
                // ignored
            }

            stream = null;
            tcpClient = null;
        }

        /// <summary>
        /// Accepts the server certificate only when the platform reports no policy errors.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors) {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
