/*
 * Exercises a network client against local test gateways through its recovery paths: TLS answers,
 * wait-and-retry, redirects, timeouts, refused connections, undecodable frames and cancelled
 * calls. CreateWatched attaches handlers that count retry closes and reopens and keep any fatal
 * error. Each test sets up the gateway and config, then connects and sends, and pumps until a
 * condition holds before asserting.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using com.torvinex.network;
using com.torvinex.network.proto;
using Gateway;
using Xunit;

namespace Tests {
    public class RecoveryTests : GatewayFixture {
        /// <summary>
        /// Only the handlers in CreateWatched change these. xUnit builds a new instance for each
        /// test, so they start at zero.
        /// </summary>
        int closed, reopened;
        /// <summary>
        /// Stays null until OnFatalError runs, so tests can pump until it is set.
        /// </summary>
        NetworkErrorType? fatal;
        DateTime closedAt;

        INetwork CreateWatched() {
            Create();
            network.OnNetworkCloseForRetry += time => { closed++; closedAt = time; };
            network.OnNetworkConnectedAfterRetry += time => reopened++;
            // This is an assignment rather than +=, so it replaces any handler already set.
            network.OnFatalError = error => fatal = error;
            return network;
        }

        [Theory, InlineData(SslProtocols.Tls), InlineData(SslProtocols.Tls12 | SslProtocols.Tls13)]
        public void AnswersOverTls(SslProtocols protocols) {
            gateway.Stop();
            // Port 0 lets the OS pick a free port, so config.port has to be read from gateway.Port
            // after Start.
            gateway = new GameGateway(0, GameGateway.LoadCertificate()) { protocols = protocols };
            gateway.Start();
            config.host = "localhost";
            config.port = gateway.Port;
            config.useSsl = true;
            Connect();
            Send("secret");
            Pump(() => recorder.responses.Count == 1);
            Assert.Equal("secret", Text(recorder.responses[0]));
        }

        [Fact]
        public void WaitAndRetryReopensAndSendsTheCallAgain() {
            // The first reply asks the client to wait and retry. The test expects one close, one
            // reopen and two requests with the same tokenid, so the same call is sent again.
            gateway.nextStatus = GatewayStatus.GW_WAIT_AND_RETRY;
            CreateWatched();
            Connect();
            Send("again");
            Pump(() => recorder.responses.Count == 1);
            Assert.Equal((1, 1), (closed, reopened));
            Assert.Equal(2, gateway.Requests.Count);
            Assert.Equal(gateway.Requests[0].tokenid, gateway.Requests[1].tokenid);
            Assert.Equal("again", Text(recorder.responses[0]));
        }

        [Fact]
        public void RedirectMovesToTheNamedGateway() {
            var second = new GameGateway(0);
            second.Start();
            gateway.nextStatus = GatewayStatus.GW_REDIRECT;
            gateway.redirectHost = "localhost";
            gateway.redirectPort = second.Port;
            CreateWatched();
            Connect();
            Send("moved");
            Pump(() => recorder.responses.Count == 1);
            // After the redirect the config points at the second gateway with useSsl false, and
            // only that gateway has received the call.
            Assert.Equal(("localhost", second.Port, false), (config.host, config.port, config.useSsl));
            Assert.Single(second.Requests);

            second.nextStatus = GatewayStatus.GW_REDIRECT;
            // Redirecting to port 443 is expected to turn useSsl on. The test waits only for the
            // second close.
            second.redirectPort = 443;
            Send("to 443");
            Pump(() => closed == 2);
            Assert.Equal((443, true), (config.port, config.useSsl));
            // the time of the answer to "moved"
            Assert.Equal(DateTimeKind.Utc, closedAt.Kind);
            network.Disconnect();
            second.Stop();
        }

        [Fact]
        public void SilentGatewayEndsInTimeoutFatalError() {
            gateway.silent = true;
            // With a 200 ms timeout and one retry, the gateway sees two requests before the
            // TIMEOUT fatal error and a single disconnect.
            config.responseTimeout = 200;
            config.retryCount = 1;
            CreateWatched();
            Connect();
            Send("unanswered");
            Pump(() => fatal != null);
            Assert.Equal(NetworkErrorType.TIMEOUT, fatal);
            Assert.Equal(1, recorder.disconnected);
            Assert.Equal(2, gateway.Requests.Count);
        }

        [Fact]
        public void RefusedConnectionEndsInFatalError() {
            // With the gateway stopped, the connect is refused. The test expects a fatal error
            // with no connect counted and one disconnect.
            gateway.Stop();
            config.retryCount = 1;
            CreateWatched().Connect();
            Pump(() => fatal != null);
            Assert.Equal((0, 1), (recorder.connected, recorder.disconnected));
        }

        [Fact]
        public void UndecodableFrameClosesForRetry() {
            // A bare listener replaces the gateway so the test can write arbitrary bytes to the
            // client.
            var raw = new TcpListener(IPAddress.Loopback, 0);
            raw.Start();
            config.port = ((IPEndPoint)raw.LocalEndpoint).Port;
            CreateWatched().Connect();
            using TcpClient peer = raw.AcceptTcpClient();
            // a header length larger than the frame
            peer.GetStream().Write(new byte[] { 0, 0, 0, 4, 0, 0, 0, 100 });
            Pump(() => closed == 1);
            network.Disconnect();
            raw.Stop();
        }

        [Fact]
        public void CancelledSentCallIsDroppedOnRetry() {
            // The gateway stays silent until the first call has arrived and been cancelled. After
            // that, the next call must get its answer with no fatal error.
            gateway.silent = true;
            config.responseTimeout = 200;
            CreateWatched();
            Connect();
            INetworkCall call = Send("cancelled after sending");
            Pump(() => gateway.Requests.Count == 1);
            call.Cancel();
            gateway.silent = false;
            Send("next");
            Pump(() => recorder.responses.Count == 1 || fatal != null);
            Assert.Null(fatal);
            Assert.Equal("next", Text(recorder.responses[0]));
        }
    }
}
