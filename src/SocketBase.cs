/*
 * Implements length-prefixed framing over a TCP socket held in a protected field that subclasses
 * assign. Each string, binary blob or file goes out as a four-byte length from BitConverter, in
 * host byte order, followed by the raw bytes. The reading side mirrors this: ReadInt fetches the
 * prefix, then ReadString or ReadFile pulls that many bytes, looping because one Receive may
 * return fewer bytes than asked. Both peers must pair writes and reads in the same order, since
 * nothing in the stream marks which kind of value comes next.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;

namespace Communication
{
    public class SocketBase : IDisposable
    {
        /// <summary>
        /// Called with the whole file size and the running count of bytes already sent.
        /// </summary>
        public delegate void Sending(int total, int current);

        /// <summary>
        /// 1,024,000 bytes, not 1,048,576, and it sizes the chunk buffers of ReadString, ReadFile
        /// and WriteFile.
        /// </summary>
        public const int ONE_M = 1024000;
        protected Socket _socket;

        /// <summary>
        /// Static, so one sink serves every instance; leaving it null turns logging off.
        /// </summary>
        public static Action<string> Logger;

        /// <summary>
        /// The string.Format call runs only when a Logger is set.
        /// </summary>
        protected static void Log(string text, params object[] args)
        {
            if (Logger != null)
            {
                Logger(string.Format(text, args));
            }
        }

        /// <summary>
        /// Uses the same wire layout as WriteBinary: a four-byte length, then the payload.
        /// </summary>
        public void SendWithHeader(byte[] bytes)
        {
            _socket.Send(BitConverter.GetBytes(bytes.Length));
            this.Send(bytes);
        }
        public void Send(byte[] bytes)
        {
            _socket.Send(bytes);
        }
        public void Send(byte[] bytes, int offset, int length)
        {
            _socket.Send(bytes, offset, length, SocketFlags.None);
        }

        /// <summary>
        /// Receives until all four bytes arrived; if the peer closes early, any missing bytes stay
        /// zero in the result.
        /// </summary>
        public int ReadInt()
        {
            var lengthBytes = new byte[4];
            int total = 0;
            while (total < lengthBytes.Length)
            {
                int received = _socket.Receive(lengthBytes, total, lengthBytes.Length - total, SocketFlags.None);
                if (received <= 0)
                {
                    break;
                }
                total += received;
            }
            // Decodes in host byte order, matching BitConverter.GetBytes on the writing side.
            return BitConverter.ToInt32(lengthBytes, 0);
        }

        public string ReadString()
        {
            var length = ReadInt();
            // A zero length skips the receive loop and yields an empty string.
            if (length < 0)
            {
                throw new InvalidDataException("Invalid string length: " + length);
            }

            using (var resultStream = new MemoryStream())
            {
                // For a 10-byte string this allocates 10 bytes, while a 5,000,000-byte string
                // reuses one 1,024,000-byte buffer over at least five receives.
                var buffer = new byte[Math.Min(length, ONE_M)];
                int remaining = length;
                while (remaining > 0)
                {
                    // Asking for no more than the bytes still owed leaves the next frame's bytes
                    // on the socket.
                    int received = _socket.Receive(buffer, 0, Math.Min(remaining, buffer.Length), SocketFlags.None);
                    if (received <= 0)
                    {
                        // If the peer closes early, the bytes received so far are decoded as the
                        // result.
                        break;
                    }
                    resultStream.Write(buffer, 0, received);
                    remaining -= received;
                }

                // GetBuffer exposes the stream's backing array, which can be longer than the
                // written data, so decoding is bounded by Length.
                return UTF8Encoding.UTF8.GetString(resultStream.GetBuffer(), 0, (int)resultStream.Length);
            }
        }

        /// <summary>
        /// Replaces targetFile with the next length-prefixed file body; stops once length bytes
        /// arrived or the connection ends.
        /// </summary>
        public void ReadFile(string targetFile)
        {
            int length = ReadInt();
            var receivedBytes = new Byte[ONE_M];
            // Deleting first means a shorter incoming body cannot leave the old file's tail bytes
            // behind.
            if (File.Exists(targetFile))
            {
                File.Delete(targetFile);
            }

            using (var fs = File.Open(targetFile, FileMode.OpenOrCreate))
            {
                int total = 0;
                // A zero or negative length skips receiving entirely and leaves an empty file.
                Int32 receivedLength = length > 0 ? _socket.Receive(receivedBytes, 0, Math.Min(length - total, ONE_M), SocketFlags.None) : 0;
                while (receivedLength > 0)
                {
                    fs.Write(receivedBytes, 0, receivedLength);
                    total += receivedLength;
                    if (total % ONE_M * 100 == 0)
                    {
                        Log("已接收到客户端数据{0}", total);
                    }

                    // No receive asks for more than the bytes still owed, so the bytes after the
                    // file stay on the socket.
                    if (total >= length)
                    {
                        Log("共接收到客户端数据{0}", total);
                        break;
                    }

                    receivedLength = _socket.Receive(receivedBytes, 0, Math.Min(length - total, ONE_M), SocketFlags.None);
                }
            }
        }

        public void WriteInt(int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Send(bytes);
        }

        public void WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteInt(bytes.Length);
            Send(bytes);
        }
        public void WriteBinary(byte[] bytes)
        {
            this.WriteInt(bytes.Length);
            Send(bytes);
        }
        
        public void WriteFile(string fileName, Sending sending)
        {
            byte[] bytes = new byte[ONE_M];
            using (FileStream stream = File.OpenRead(fileName))
            {
                // The prefix is a 32-bit int, matching what ReadInt expects on the other side.
                int fileLength = (int)stream.Length;
                WriteInt(fileLength);
                Int32 length = stream.Read(bytes, 0, bytes.Length);
                int total = 0;
                while (length > 0)
                {
                    _socket.Send(bytes, 0, length, SocketFlags.None);
                    total += length;
                    length = stream.Read(bytes, 0, bytes.Length);
                    //try to notify
                    if (sending != null)
                    {
                        // Runs after each chunk goes out; a 2,500,000-byte file reports 1,024,000,
                        // then 2,048,000, then 2,500,000.
                        sending(fileLength, total);
                    }
                }
            }
        }

        public virtual void Dispose()
        {
            // The check covers a client built from an address that never connected, so it has no
            // socket.
            if (_socket != null)
            {
                _socket.Close();
            }
        }
    }
}
