// A plain stand-in for the game gateway, which can't be had here. It listens on 127.0.0.1, reads the
// frames that NetworkCall.PrepareToSend writes, and answers every request, "ping" included, with the
// request's tokenid, the current timestamp and the request's payload echoed (gzipped when the request
// supportsCompression). For the tests it can also push, answer once with another GatewayStatus, not
// answer at all, serve other TLS versions and write each frame's length in two pieces. With "tls" it
// serves TLS 1.0 with the certificate for localhost beside this file (the client then needs
// OPENSSL_CONF and SSL_CERT_FILE set as the README says).
// Run: dotnet run --project stubs/Gateway -- PORT [tls]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;

namespace Gateway {
    public class GameGateway {
        TcpListener listener;
        X509Certificate2 certificate;
        List<Stream> clients = new List<Stream>();
        HeaderExternalizer externalizer = new HeaderExternalizer();
        int pushes;
        List<ClientServerMessageHeader> requests = new List<ClientServerMessageHeader>();
        // the status of the next answer only; then GW_OK again
        public GatewayStatus nextStatus;
        public string redirectHost = "";
        public int redirectPort;
        public bool silent;
        public SslProtocols protocols = SslProtocols.Tls;
        // writes each frame's first two bytes apart from the rest, as TCP may deliver them
        public bool splitLength;

        // with a certificate it serves TLS (1.0 unless protocols says otherwise)
        public GameGateway(int port, X509Certificate2 certificate = null) {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.certificate = certificate;
        }

        public static X509Certificate2 LoadCertificate() {
            string folder = AppContext.BaseDirectory;
            return X509Certificate2.CreateFromPemFile(Path.Combine(folder, "localhost.crt"), Path.Combine(folder, "localhost.key"));
        }

        // a copy of the requests read so far
        public List<ClientServerMessageHeader> Requests {
            get {
                lock (requests) {
                    return new List<ClientServerMessageHeader>(requests);
                }
            }
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static void Main(string[] args) {
            GameGateway gateway = new GameGateway(int.Parse(args[0]), args.Length > 1 && args[1] == "tls" ? LoadCertificate() : null);
            gateway.Start();
            Console.WriteLine("Gateway listening on 127.0.0.1:" + gateway.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start() {
            listener.Start();
            new Thread(() => {
                try {
                    while (true) {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                } catch (SocketException) {
                    // stopped
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() {
            listener.Stop();
            lock (clients) {
                clients.ForEach(client => client.Dispose());
            }
        }

        /// <summary>
        /// Sends the payload to every connected client, under a tokenid no call has.
        /// </summary>
        public void Push(byte[] payload) {
            lock (clients) {
                foreach (Stream client in clients) {
                    Answer(client, new ServerClientMessageHeader { tokenid = "push-" + ++pushes }, payload);
                }
            }
        }

        void Serve(TcpClient client) {
            Stream stream = client.GetStream();
            try {
                if (certificate != null) {
                    SslStream secureStream = new SslStream(stream);
                    secureStream.AuthenticateAsServer(certificate, false, protocols, false);
                    stream = secureStream;
                }
                lock (clients) {
                    clients.Add(stream);
                }
                byte[] frameLength = new byte[4];
                while (true) {
                    stream.ReadExactly(frameLength);
                    byte[] body = new byte[NetworkUtils.byteArrayToInt(frameLength)];
                    stream.ReadExactly(body);
                    int headerLength = NetworkUtils.byteArrayToInt(body);
                    ClientServerMessageHeader request = externalizer.Parse<ClientServerMessageHeader>(body[4..(4 + headerLength)]);
                    byte[] payload = body[(4 + headerLength)..];
                    lock (requests) {
                        requests.Add(request);
                    }
                    if (silent) {
                        continue;
                    }
                    var answer = new ServerClientMessageHeader { tokenid = request.tokenid, status = nextStatus, redirectHost = redirectHost, redirectPort = redirectPort };
                    nextStatus = GatewayStatus.GW_OK;
                    if (request.supportsCompression) {
                        answer.compressed = true;
                        payload = Gzip(payload);
                    }
                    Answer(stream, answer, payload);
                }
            } catch (Exception) {
                // the client went away
            } finally {
                lock (clients) {
                    clients.Remove(stream);
                }
                client.Close();
            }
        }

        void Answer(Stream stream, ServerClientMessageHeader answer, byte[] payload) {
            answer.timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            byte[] header = externalizer.GetBytes(answer);
            byte[] frame = [.. NetworkUtils.intToByteArray(4 + header.Length + payload.Length), .. NetworkUtils.intToByteArray(header.Length), .. header, .. payload];
            lock (stream) {
                if (splitLength) {
                    stream.Write(frame[..2]);
                    stream.Flush();
                    Thread.Sleep(50);
                    frame = frame[2..];
                }
                stream.Write(frame);
            }
        }

        static byte[] Gzip(byte[] data) {
            MemoryStream packed = new MemoryStream();
            using (GZipStream gzip = new GZipStream(packed, CompressionMode.Compress)) {
                gzip.Write(data);
            }
            return packed.ToArray();
        }
    }
}
