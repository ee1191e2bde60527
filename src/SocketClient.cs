/*
 * Client-side wrapper that either adopts an already-connected socket or stores an address and port
 * for a later connection. Connect creates the TCP socket lazily and reports failure as false
 * rather than throwing, and Dispose closes the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace Communication
{
    public class SocketClient : SocketBase
    {
        IPAddress _ip;
        int _port;

        public SocketClient(Socket socket)
        {
            _socket = socket;
            // Sets a 64 KiB send buffer for the adopted socket.
            _socket.SendBufferSize = 65536;
        }

        public SocketClient(IPAddress ip, int port)
        {
            this._ip = ip;
            this._port = port;
        }

        public bool Connect()
        {
            try
            {
                // A socket passed to the constructor is kept; only the address-based path creates
                // one here.
                if (this._socket == null)
                {
                    this._socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                }
                IPEndPoint ipEnd = new IPEndPoint(_ip, _port);
                _socket.Connect(ipEnd);
                return true;
            }
            catch(Exception e)
            {
                // The exception is dropped and the caller sees only false.
                return false;
            }
        }

        public void Dispose()
        {
            _socket.Close();
        }
    }
}
