/*
 * Runs either a file-receiving server or an uploader over the Communication sockets, and both
 * follow one exchange. The uploader sends a command int, the file's name as a string and then the
 * file's bytes, and reads back a reply string. The server runs Listen on a background thread,
 * handles each accepted socket in ProcessRequest and logs where each connection came from. The
 * uploader opens a fresh connection for each file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Communication;

namespace Example
{
    /// <summary>
    /// Plays the caller's part: "server PORT OUTDIR" saves each uploaded file under OUTDIR until
    /// Enter is pressed; "upload PORT FILE..." sends each FILE to that server on this machine.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "server")
            {
                // int.Parse throws FormatException when the port is not a number, and in server
                // mode any arguments after the third are ignored.
                Serve(int.Parse(args[1]), args[2]);
                return 0;
            }
            if (args.Length >= 3 && args[0] == "upload")
            {
                for (int i = 2; i < args.Length; i++)
                {
                    Upload(int.Parse(args[1]), args[i]);
                }
                return 0;
            }
            Console.WriteLine("usage: server PORT OUTDIR | upload PORT FILE...");
            return 1;
        }

        static void Serve(int port, string outDir)
        {
            SocketBase.Logger = Console.WriteLine;
            var server = new SocketServer(port);
            // Listen blocks, so it runs on its own thread while this one waits for Enter; the
            // first delegate serves each accepted socket and the second logs its remote end.
            var listening = new Thread(() => server.Listen(
                socket => ProcessRequest(socket, outDir),
                socket => Console.WriteLine("connection from {0}", socket.RemoteEndPoint)));
            // A background thread does not keep the process alive once Main returns.
            listening.IsBackground = true;
            listening.Start();
            Console.WriteLine("listening on port {0}, saving to {1}; press Enter to stop", port, outDir);
            Console.ReadLine();
            // Disposing the server is what lets Listen return, so Join comes after it.
            server.Dispose();
            listening.Join();
        }

        static void ProcessRequest(Socket socket, string outDir)
        {
            using (var client = new SocketClient(socket))
            {
                // Any other command code is read and ignored, and the socket is closed when the
                // using block ends.
                if (client.ReadInt() == Protocol.UPLOAD_FILE)
                {
                    string name = client.ReadString();
                    // GetFileName drops any directory part of the sent name, so the file is
                    // written directly under outDir and replaces a file of the same name there.
                    string target = Path.Combine(outDir, Path.GetFileName(name));
                    client.ReadFile(target);
                    // The reply, for example "a.txt 1024", tells the sender the name and the
                    // length that was actually saved.
                    client.WriteString(name + " " + new FileInfo(target).Length);
                }
            }
        }

        static void Upload(int port, string file)
        {
            using (var client = new SocketClient(IPAddress.Loopback, port))
            {
                // Connect returns false rather than throwing when nothing listens on the port.
                if (!client.Connect())
                {
                    Console.WriteLine("could not connect to port {0}", port);
                    return;
                }
                // These writes must match ProcessRequest's reads in order: the command, then the
                // name, then the file, and after that the reply is read back.
                client.WriteInt(Protocol.UPLOAD_FILE);
                client.WriteString(Path.GetFileName(file));
                client.WriteFile(file, (total, current) => Console.WriteLine("{0}/{1}", current, total));
                Console.WriteLine(client.ReadString());
            }
        }
    }
}
