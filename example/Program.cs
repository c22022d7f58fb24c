// The start: does the host's and a game's part. It connects, sends each payload, runs the engine's
// frames until every answer has come or a fatal error, then disconnects.
// Run: dotnet run --project example -- [--ssl] HOST PORT [PAYLOAD ...]
using System;
using System.Text;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;
using UnityEngine;

namespace Example {
    /// <summary>
    /// Program is the game's side of the connection, its logger and the listener for every answer.
    /// answers counts the responses, and fatal is set by OnFatalError; together they end the wait
    /// loop in Main.
    /// </summary>
    class Program : NetworkListener, INetworkLoggable, INetworkResponseListener {
        int answers;
        bool fatal;

        static void Main(string[] args) {
            Program game = new Program();
            NetworkConfiguration config = new NetworkConfiguration();
            // "--ssl" counts only as the first argument and is sliced off, so the host and port
            // stay at args[0] and args[1]. For example, "--ssl h 443 a" becomes "h 443 a".
            config.useSsl = args[0] == "--ssl";
            if (config.useSsl) {
                args = args[1..];
            }
            config.host = args[0];
            config.port = int.Parse(args[1]);
            config.logger = game;

            INetwork network = DalneTec.Create(config);
            network.NetworkListener = game;
            network.OnFatalError = error => {
                Console.WriteLine("fatal error: " + error);
                game.fatal = true;
            };
            network.OnPushMessageReceived += push => Console.WriteLine("push " + push.header.tokenid + ": " + Encoding.UTF8.GetString(push.payload));
            network.Connect();
            // Payloads start at args[2]. Each one goes out as its own "echo" call, and Program is
            // the listener for its answer.
            for (int i = 2; i < args.Length; i++) {
                network.Send(new ClientServerMessageHeader { service = "echo" }, Encoding.UTF8.GetBytes(args[i]), game);
            }
            // The loop waits for args.Length - 2 answers or a fatal error. With no payloads, 0 < 0
            // is false, so it disconnects at once. Each pass runs one engine frame, then sleeps 10
            // ms.
            while (game.answers < args.Length - 2 && !game.fatal) {
                MonoBehaviour.RunFrame();
                Thread.Sleep(10);
            }
            network.Disconnect();
            network.Dispose();
        }

        public void OnNetworkConnected() {
            Console.WriteLine("connected");
        }

        public void OnNetworkDisconnected() {
            Console.WriteLine("disconnected");
        }

        /// <summary>
        /// Returning 0 makes the call use the configuration's responseTimeout.
        /// </summary>
        public int TimeoutMilliseconds { get { return 0; } }

        public void OnNetworkResponse(NetworkResponse response) {
            answers++;
            Console.WriteLine("answer " + response.header.tokenid + ": " + Encoding.UTF8.GetString(response.payload));
        }

        public void LogNetwork(string message) {
            Console.WriteLine("[network] " + message);
        }

        public void LogNetworkError(string message) {
            Console.Error.WriteLine("[network error] " + message);
        }
    }
}
