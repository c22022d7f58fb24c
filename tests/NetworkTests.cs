/*
 * Runs DalneTec against an in-process GameGateway on a free loopback port, with a fresh fixture
 * for each test. A test queues or sends echo calls, pumps engine frames until a condition holds,
 * then checks what the Recorder and the gateway each saw. The tests cover queuing before
 * connecting, matching answers to calls by tokenid, split frame lengths, gzip answers, cancelling,
 * pushes, pings, blocking flush, pause and resume, disconnect and dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;
using Gateway;
using UnityEngine;
using Xunit;

namespace Tests {
    /// <summary>
    /// The Recorder counts connect and disconnect callbacks and keeps every response and error log
    /// line. Ordinary log lines are dropped. A TimeoutMilliseconds of 0 leaves the response timeout
    /// to the configuration.
    /// </summary>
    public class Recorder : NetworkListener, INetworkLoggable, INetworkResponseListener {
        public int connected, disconnected;
        public List<NetworkResponse> responses = new List<NetworkResponse>();
        public List<string> errors = new List<string>();

        public void OnNetworkConnected() { connected++; }
        public void OnNetworkDisconnected() { disconnected++; }
        public int TimeoutMilliseconds { get { return 0; } }
        public void OnNetworkResponse(NetworkResponse response) { responses.Add(response); }
        public void LogNetwork(string message) { }
        public void LogNetworkError(string message) { errors.Add(message); }
    }

    /// <summary>
    /// Joins DalneTec to an in-process stand-in gateway as the example does, pumping the engine's frames.
    /// </summary>
    public abstract class GatewayFixture : IDisposable {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which gateway.Port reports once the
        /// listener has started.
        /// </summary>
        protected GameGateway gateway = new GameGateway(0);
        protected Recorder recorder = new Recorder();
        protected NetworkConfiguration config;
        protected INetwork network;

        protected GatewayFixture() {
            // Start must come first. Before it, gateway.Port would read 0.
            gateway.Start();
            // Short timeouts and a short retry wait keep failing tests quick. A keepAliveTimer of
            // 0 keeps pings out of gateway.Requests except where a test turns them on.
            config = new NetworkConfiguration { host = "127.0.0.1", port = gateway.Port, logger = recorder, connectionTimeout = 2000, responseTimeout = 2000, retryWaitTime = 50, keepAliveTimer = 0 };
        }

        /// <summary>
        /// Create reads config, so a test must change config before calling it. For example,
        /// useCompression is set before Connect.
        /// </summary>
        protected INetwork Create() {
            network = DalneTec.Create(config);
            network.NetworkListener = recorder;
            return network;
        }

        protected void Connect() {
            // Connect creates the network only if none exists. A network made earlier, with OnSend
            // hooked or calls queued, is kept.
            if (network == null) { Create(); }
            network.Connect();
            Pump(() => recorder.connected > 0);
        }

        protected INetworkCall Send(string payload) {
            return network.Send(new ClientServerMessageHeader { service = "echo" }, Encoding.UTF8.GetBytes(payload), recorder);
        }

        /// <summary>
        /// Checks done before each frame, so a condition that already holds runs no frames. If done
        /// is still false after the given seconds (5 by default), the test fails.
        /// </summary>
        protected static void Pump(Func<bool> done, double seconds = 5) {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done()) {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                MonoBehaviour.RunFrame();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Gives time for something that must not happen, such as a held or cancelled call reaching
        /// the gateway.
        /// </summary>
        protected static void PumpFor(double seconds) {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            Pump(() => DateTime.UtcNow > end);
        }

        protected static string Text(NetworkResponse response) {
            return Encoding.UTF8.GetString(response.payload);
        }

        /// <summary>
        /// The network is disposed before the gateway is stopped. Stop also closes every stream the
        /// gateway still holds.
        /// </summary>
        public void Dispose() {
            if (network != null) { network.Dispose(); }
            gateway.Stop();
        }
    }

    public class NetworkTests : GatewayFixture {
        [Fact]
        public void ConnectsAndMatchesEachAnswerToItsCall() {
            var sent = new List<byte[]>();
            // Collects the raw bytes of each frame the network writes.
            Create().OnSend = sent.Add;
            Send("one");
            Send("two");
            // Both calls are queued, because nothing is connected yet.
            Assert.Equal(2, network.NumberOfRequestsInQueue);
            Connect();
            Pump(() => recorder.responses.Count == 2);

            Assert.Equal(1, recorder.connected);
            Assert.Equal(NetworkState.Connected, network.ConnectionInfo.State);
            Assert.Equal(0, network.NumberOfRequestsInQueue);
            Assert.Equal(new[] { "one", "two" }, recorder.responses.Select(Text));
            // The tokenids, in the order the gateway read them, must match the responses in order,
            // and each call gets its own tokenid.
            Assert.Equal(gateway.Requests.Select(r => r.tokenid), recorder.responses.Select(r => r.header.tokenid));
            Assert.NotEqual(recorder.responses[0].header.tokenid, recorder.responses[1].header.tokenid);
            // The first four bytes give the length of the rest of the frame, and the frame ends
            // with the payload: "one" is its last 3 bytes.
            Assert.Equal(sent[0].Length - 4, NetworkUtils.byteArrayToInt(sent[0]));
            Assert.Equal("one", Encoding.UTF8.GetString(sent[0][^3..]));
        }

        [Fact]
        public void ReadsAFrameLengthThatArrivesInPieces() {
            // The gateway writes 2 length bytes, waits 50 ms, then writes the rest, so the reader
            // must wait for all 4 bytes.
            gateway.splitLength = true;
            Connect();
            Send("split");
            Pump(() => recorder.responses.Count == 1);
            Assert.Equal("split", Text(recorder.responses[0]));
        }

        [Fact]
        public void UnpacksCompressedAnswers() {
            // With compression on, requests set supportsCompression and the gateway gzips its
            // echo. The header says compressed, yet the text reads plain, so the payload was
            // unpacked.
            config.useCompression = true;
            Connect();
            Send("packed payload");
            Pump(() => recorder.responses.Count == 1);
            Assert.True(gateway.Requests[0].supportsCompression);
            Assert.True(recorder.responses[0].header.compressed);
            Assert.Equal("packed payload", Text(recorder.responses[0]));
        }

        [Fact]
        public void CancelledCallIsNeverSent() {
            Create();
            Send("kept");
            INetworkCall cancelled = Send("cancelled");
            // Cancelling before connecting takes the call out of the queue at once, leaving 1
            // queued.
            cancelled.Cancel();
            Assert.Equal(1, network.NumberOfRequestsInQueue);
            Connect();
            Pump(() => recorder.responses.Count == 1);
            // Waits a further 0.2 s, so a late send of the cancelled call would show in
            // gateway.Requests.
            PumpFor(0.2);
            Assert.Single(gateway.Requests);
            Assert.Equal("kept", Text(recorder.responses.Single()));
            Assert.Equal(NetworkCallStatus.Cancelled, cancelled.Status);
        }

        [Fact]
        public void PushGoesToItsHandlerElseToTheLogger() {
            var pushes = new List<NetworkResponse>();
            Action<NetworkResponse> handler = pushes.Add;
            Connect();
            // The handler is added only after connecting, and the first echo is awaited before any
            // push.
            network.OnPushMessageReceived += handler;
            Send("first");
            Pump(() => recorder.responses.Count == 1);
            gateway.Push(Encoding.UTF8.GetBytes("news"));
            Pump(() => pushes.Count == 1);
            Assert.Equal("news", Text(pushes[0]));

            network.OnPushMessageReceived -= handler;
            // The gateway names its pushes "push-" + ++pushes, so this is push-2. With no handler,
            // it shows up only as an error log line naming that tokenid, never as a response.
            gateway.Push(Encoding.UTF8.GetBytes("more"));
            Pump(() => recorder.errors.Count == 1);
            Assert.Contains("push-2", recorder.errors[0]);
            Assert.Single(recorder.responses);
        }

        [Fact]
        public void PingsWhenIdle() {
            // With a 200 ms keep-alive, a "ping" request must reach the gateway. The gateway
            // echoes it, and its answer must cause no error.
            config.keepAliveTimer = 200;
            Connect();
            Pump(() => gateway.Requests.Any(r => r.service == "ping"));
            PumpFor(0.1);
            Assert.Empty(recorder.errors);
        }

        [Fact]
        public void FlushCallsBlockingWorksWithoutFrames() {
            Connect();
            Send("flushed");
            // Nothing pumps frames here, so FlushCallsBlocking must send and read by itself and
            // deliver the answer before returning true.
            Assert.True(network.FlushCallsBlocking(5, true));
            Assert.Equal("flushed", Text(recorder.responses.Single()));
        }

        [Fact]
        public void PauseResumeDisconnectAndDispose() {
            Connect();
            // While paused, the call is held: the gateway sees nothing for 0.2 s, then Resume lets
            // the call go out.
            network.Pause();
            Send("held");
            PumpFor(0.2);
            Assert.Empty(gateway.Requests);
            network.Resume();
            Pump(() => recorder.responses.Count == 1);

            network.Pause();
            Send("dropped");
            // Disconnecting while a call is held drops it from the queue, calls
            // OnNetworkDisconnected once and leaves the state NotConnected.
            network.Disconnect();
            Assert.Equal(1, recorder.disconnected);
            Assert.Equal(0, network.NumberOfRequestsInQueue);
            Assert.Equal(NetworkState.NotConnected, network.ConnectionInfo.State);

            network.Dispose();
            // After Dispose, the network's UnityEngine.Object conversion to bool gives false, so
            // it counts as destroyed.
            Assert.False(network as DalneTec);
        }
    }
}
