// Stand-in for the outside library CommonClassLib's ClientConnectionBase (not to be had here): a TCP
// client on System.Net.Sockets that sends and receives framed messages and reconnects by itself.
// The isZip, bool and int arguments of the constructor are taken and not used.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CommonClassLib.Log;
using HPSocketCS;

namespace CommonClassLib
{
    public class ClientConnectionBase
    {
        private const int ReconnectPause = 1000;

        private readonly string ip;
        private readonly int port;
        private readonly HPSocketCS.TcpClient sender = new HPSocketCS.TcpClient();
        private NetworkStream stream;

        public bool reconnectFlag;

        public ClientConnectionBase(string ip, int port, bool isZip, bool unused, int unusedNumber)
        {
            this.ip = ip;
            this.port = port;
        }

        public virtual void Connect()
        {
            var socket = new System.Net.Sockets.TcpClient();
            try
            {
                socket.Connect(ip, port);
            }
            catch (SocketException ex)
            {
                socket.Dispose();
                OnError(sender, SocketOperation.Connect, (int)ex.SocketErrorCode);
                ScheduleReconnect();
                return;
            }
            var current = socket.GetStream();
            stream = current;
            ServerConnected();
            new Thread(() => ReceiveLoop(current)) { IsBackground = true }.Start();
        }

        public virtual void ReConnect()
        {
            Connect();
        }

        public virtual void ServerConnected()
        {
        }

        public virtual void ServerDisconnected()
        {
        }

        public virtual HandleResult OnError(HPSocketCS.TcpClient sender, SocketOperation enOperation, int errorCode)
        {
            return HandleResult.Ok;
        }

        public virtual void doOneReceivedData(string obj)
        {
        }

        public bool sendData(NetInfo info)
        {
            try
            {
                Framing.Write(stream, info.MyToString());
                return true;
            }
            catch (Exception ex)
            {
                // Also lands here before the first connect, while there is no stream.
                OnError(sender, SocketOperation.Send, Framing.ErrorCode(ex));
                return false;
            }
        }

        private void ReceiveLoop(NetworkStream current)
        {
            try
            {
                string message;
                while ((message = Framing.Read(current)) != null)
                {
                    try
                    {
                        doOneReceivedData(message);
                    }
                    catch (Exception ex)
                    {
                        // A message that the receiver cannot handle is logged and the link stays.
                        LogManagement.Log("connection", Level.Error, ex.ToString());
                    }
                }
                ServerDisconnected();
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                OnError(sender, SocketOperation.Receive, Framing.ErrorCode(ex));
            }
            current.Socket.Dispose();
            ScheduleReconnect();
        }

        private void ScheduleReconnect()
        {
            if (reconnectFlag)
                Task.Delay(ReconnectPause).ContinueWith(t => ReConnect());
        }
    }
}
