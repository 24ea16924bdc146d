// Part of the stand-ins for CommonClassLib and FilterCommom: both ends of the TCP link frame each
// message the same way, a 4-byte big-endian length, then the message in UTF-8.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace CommonClassLib
{
    internal static class Framing
    {
        public static void Write(Stream stream, string message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message);
            byte[] frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            lock (stream)
            {
                stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>
        /// Returns null when the other end closed the link between two messages.
        /// </summary>
        public static string Read(Stream stream)
        {
            byte[] header = new byte[4];
            if (stream.ReadAtLeast(header, 4, false) < 4)
                return null;
            byte[] body = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
            stream.ReadExactly(body);
            return Encoding.UTF8.GetString(body);
        }

        /// <summary>
        /// The socket's error code behind a failed send or receive, or 0.
        /// </summary>
        public static int ErrorCode(Exception ex)
        {
            var socketError = (ex as SocketException) ?? (ex.InnerException as SocketException);
            return socketError == null ? 0 : (int)socketError.SocketErrorCode;
        }
    }
}
