/*
 * Tests SocketServer and SocketClient over real loopback connections, each test with its own free
 * port and its own temporary directory. Serve runs Listen on a background thread. Connect retries
 * until the server accepts. Connection pairs a client with the server's end of the same
 * connection, which it takes from the processRequest delegate. Everything a test opens is
 * collected in _open and disposed after that test, together with the temporary directory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communication;
using Xunit;

namespace Communication.Tests
{
    /// <summary>
    /// Real loopback connections through SocketServer and SocketClient. All tests stay in this one
    /// class, so xunit runs them one at a time and the static SocketBase.Logger is read by one only.
    /// </summary>
    public class SocketTests : IDisposable
    {
        /// <summary>
        /// Every server and client a test opens, disposed in Dispose, including clients whose
        /// connect attempt failed.
        /// </summary>
        readonly List<IDisposable> _open = new List<IDisposable>();
        readonly string _dir = Directory.CreateTempSubdirectory("communication-tests").FullName;

        public void Dispose()
        {
            // Resetting the static logger keeps a later test from writing into this test's queue.
            SocketBase.Logger = null;
            _open.ForEach(d => d.Dispose());
            Directory.Delete(_dir, true);
        }

        static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port, which is released at once so
            // SocketServer can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts Listen on its own thread, as a caller does; the server is disposed after the test.
        /// </summary>
        (SocketServer server, Thread listening) Serve(int port, Action<Socket> processRequest, Action<Socket> newRequest)
        {
            var server = new SocketServer(port);
            _open.Add(server);
            var listening = new Thread(() => server.Listen(processRequest, newRequest)) { IsBackground = true };
            listening.Start();
            return (server, listening);
        }

        /// <summary>
        /// Connects once the server's thread is listening, and throws if Connect never turns true;
        /// a refused try never reaches Accept.
        /// </summary>
        SocketClient Connect(int port)
        {
            // There are up to 100 tries 50 ms apart, so it waits about five seconds before giving
            // up.
            for (int tries = 0; tries < 100; tries++)
            {
                var client = new SocketClient(IPAddress.Loopback, port);
                _open.Add(client);
                if (client.Connect())
                {
                    return client;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("nothing listens on port " + port);
        }

        /// <summary>
        /// A client and the server's end of its connection, wrapped as a processRequest wraps it.
        /// The server's end gives up reading after ten seconds rather than hang a broken test.
        /// </summary>
        (SocketClient client, SocketClient accepted) Connection()
        {
            var accepted = new TaskCompletionSource<Socket>();
            int port = FreePort();
            // Instead of serving the socket, processRequest passes it out through the
            // TaskCompletionSource, and newRequest is null.
            Serve(port, socket => accepted.SetResult(socket), null);
            var client = Connect(port);
            Assert.True(accepted.Task.Wait(5000));
            // This timeout applies only to the server's end, so a test whose client never writes
            // fails instead of hanging.
            accepted.Task.Result.ReceiveTimeout = 10000;
            var server = new SocketClient(accepted.Task.Result);
            _open.Add(server);
            return (client, server);
        }

        string TempFile(string name, int length, int seed)
        {
            var bytes = new byte[length];
            // A fixed seed gives the same bytes on every run, and different seeds keep the source
            // and target files distinct.
            new Random(seed).NextBytes(bytes);
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void ListenServesEachConnectionInTurnAndLogsWhatFails()
        {
            var log = new ConcurrentQueue<string>();
            SocketBase.Logger = log.Enqueue;
            var calls = new ConcurrentQueue<string>();
            int port = FreePort();
            var (server, listening) = Serve(port,
                socket => { calls.Enqueue("process"); throw new InvalidOperationException("bad request"); },
                socket => calls.Enqueue("new"));

            Connect(port);
            Connect(port);
            // SpinUntil keeps polling for up to 5000 ms, since both delegates run on the listening
            // thread.
            Assert.True(SpinWait.SpinUntil(() => calls.Count == 4, 5000));
            // Each connection sees newRequest before processRequest, and the second connection is
            // still served after the first processRequest threw.
            Assert.Equal(new[] { "new", "process", "new", "process" }, calls);
            // The thrown exception's message reaches the Logger once for each connection.
            Assert.True(SpinWait.SpinUntil(() => log.Count(l => l.Contains("bad request")) == 2, 5000));

            server.Dispose();
            // Listen returns within five seconds after the server is disposed.
            Assert.True(listening.Join(5000));

            int nullPort = FreePort();
            // With both delegates null the server still accepts the connection and writes the
            // exact log line checked below.
            Serve(nullPort, null, null);
            Connect(nullPort);
            Assert.True(SpinWait.SpinUntil(() => log.Contains("处理代理为空"), 5000));
        }

        [Fact]
        public void ConnectIsTrueOnlyWhereAServerListens()
        {
            int port = FreePort();
            var nobody = new SocketClient(IPAddress.Loopback, port);
            _open.Add(nobody);
            // Connect returns false when nothing listens on the port.
            Assert.False(nobody.Connect());

            Serve(port, null, null);
            Connect(port);
        }

        [Fact]
        public void CommandCodeComesBackFromReadInt()
        {
            var (client, server) = Connection();
            client.WriteInt(Protocol.UPLOAD_FILE);
            Assert.Equal(Protocol.UPLOAD_FILE, server.ReadInt());

            // A length whose four bytes arrive in two segments is still read whole.
            var split = BitConverter.GetBytes(70000);
            // The 200 ms pause lets the first two bytes arrive on their own; the test relies on
            // ReadInt decoding BitConverter's byte order.
            var sent = Task.Run(() => { client.Send(split, 0, 2); Thread.Sleep(200); client.Send(split, 2, 2); });
            Assert.Equal(70000, server.ReadInt());
            sent.Wait();
        }

        [Fact]
        public void StringsRoundTripAndANegativeLengthThrows()
        {
            var (client, server) = Connection();
            client.WriteString("上传 Grüße");
            client.WriteString("");
            // ReadString takes this -1 as its length and throws.
            client.WriteInt(-1);

            Assert.Equal("上传 Grüße", server.ReadString());
            Assert.Equal("", server.ReadString());
            Assert.Throws<InvalidDataException>(() => server.ReadString());
        }

        [Fact]
        public void ByteBlocksAreReadBackWhole()
        {
            var (client, server) = Connection();
            var block = File.ReadAllBytes(TempFile("block", 5000, 1));
            // Bytes sent by WriteBinary read back as a string, and a block sent by SendWithHeader
            // is read by ReadFile, so both use the same length-prefixed layout.
            client.WriteBinary(Encoding.UTF8.GetBytes("二进制"));
            client.SendWithHeader(block);

            Assert.Equal("二进制", server.ReadString());
            string target = Path.Combine(_dir, "received");
            server.ReadFile(target);
            Assert.Equal(block, File.ReadAllBytes(target));
        }

        [Fact]
        public async Task FileLongerThanOneChunkReplacesALongerTarget()
        {
            var (client, server) = Connection();
            // At ONE_M + 12345 bytes, the file cannot fit in a single block of ONE_M bytes.
            int length = SocketBase.ONE_M + 12345;
            string source = TempFile("source", length, 2);
            // The target starts at twice ONE_M bytes, so the comparison shows ReadFile leaves none
            // of the old content after the new end.
            string target = TempFile("target", SocketBase.ONE_M * 2, 3);
            var progress = new ConcurrentQueue<(int total, int current)>();

            // WriteFile runs on its own task so that both ends work at once and neither has to
            // wait on the other.
            var sent = Task.Run(() => client.WriteFile(source, (total, current) => progress.Enqueue((total, current))));
            server.ReadFile(target);
            await sent.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
            // The last progress call reports the full length as both total and current.
            Assert.Equal((length, length), progress.Last());
        }

        [Fact]
        public async Task ReadFileStopsAtTheFilesLengthSoWhatFollowsStillReads()
        {
            var (client, server) = Connection();
            string source = TempFile("source", 300000, 4);
            string empty = TempFile("empty", 0, 5);
            var sent = Task.Run(() =>
            {
                client.WriteFile(source, null);
                client.WriteString("after the file");
                client.WriteFile(empty, null);
                client.WriteString("after the empty file");
            });

            string target = Path.Combine(_dir, "target");
            // ReadFile reads only the file's bytes, so the string written next is still there to
            // be read.
            server.ReadFile(target);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
            Assert.Equal("after the file", server.ReadString());
            // A zero-length file leaves the target empty, and the string after it is read
            // normally.
            server.ReadFile(target);
            Assert.Empty(File.ReadAllBytes(target));
            Assert.Equal("after the empty file", server.ReadString());
            await sent.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }
}
