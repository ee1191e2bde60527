/*
 * Runs a blocking accept loop on a TCP listener bound to every IPv4 interface at the given port.
 * Each accepted socket goes first to newRequest and then to processRequest on the listening
 * thread, so the next Accept waits until processRequest returns. Dispose sets the quit flag before
 * closing the listener, which makes the pending Accept throw and lets the loop end quietly.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace Communication
{
    public class SocketServer : SocketBase
    {
        /// <summary>
        /// Set only by Dispose; the accept loop reads it to decide whether to continue.
        /// </summary>
        bool _isQuit;
        int _port;
        public int Port { get { return _port; } }
        public SocketServer(int port)
        {
            _port = port;
            if (_socket == null)
            {
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
        }

        public override void Dispose()
        {
            // Setting the flag before closing the socket is what lets the loop treat the resulting
            // Accept failure as shutdown.
            _isQuit = true;
            base.Dispose();
        }

        public void Listen(Action<Socket> processRequest, Action<Socket> newRequest)
        {
            IPEndPoint myaddr = new IPEndPoint(IPAddress.Any, Port);
         
            _socket.Bind(myaddr);
            // Up to 1024 pending connections may queue while processRequest is busy with the
            // current one.
            _socket.Listen(1024);
            
            while (!_isQuit)
            {
                try
                {
                    // Exceptions here are logged, but for the one from closing the listener in
                    // Dispose, and the loop rechecks _isQuit.
                    Socket clientSocket = _socket.Accept();
                    // Each accepted client gets a 64 KiB receive buffer.
                    clientSocket.ReceiveBufferSize = 65536;
                    if (newRequest != null)
                    {
                        newRequest(clientSocket);
                    }

                    if (processRequest != null)
                    {
                        Log("准备处理...");
                        try
                        {
                            processRequest(clientSocket);
                        }
                        catch (Exception ex)
                        {
                            // A failing handler is logged and the loop keeps accepting, so one
                            // client's error does not stop the server.
                            Log(ex.ToString());
                        }
                    }
                    else
                    {
                        Log("处理代理为空");
                    }
                }
                catch (Exception ex)
                {
                    if (!_isQuit)
                    {
                        Log(ex.ToString());
                    }
                }
            }
        }
    }
}
