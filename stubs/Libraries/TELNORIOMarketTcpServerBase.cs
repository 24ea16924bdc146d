// Stand-in for the outside library FilterCommom (not to be had here): a TCP server on
// System.Net.Sockets that receives and sends framed messages, one thread for each connection.
// The isLog and int arguments of the constructor are taken and not used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommonClassLib;
using HandleResult = HPSocketCS.HandleResult;
using SocketOperation = HPSocketCS.SocketOperation;

namespace FilterCommom
{
    public class TelnoRioServerClient
    {
        public IntPtr ConnId { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
    }

    public class TELNORIOMarketTcpServerBase
    {
        private TcpListener listener;
        private int lastConnId;
        private readonly Dictionary<IntPtr, NetworkStream> connections = new Dictionary<IntPtr, NetworkStream>();

        public string listenIp;
        public int listenPort;

        public TELNORIOMarketTcpServerBase(string ip, int port, bool isLog, int unusedNumber)
        {
            listenIp = ip;
            listenPort = port;
        }

        public bool Start()
        {
            try
            {
                listener = new TcpListener(IPAddress.Parse(listenIp), listenPort);
                listener.Start();
            }
            catch (Exception)
            {
                listener = null;
                return false;
            }
            var current = listener;
            new Thread(() => AcceptLoop(current)) { IsBackground = true }.Start();
            return true;
        }

        public bool ShutDown()
        {
            if (listener == null)
                return false;
            listener.Stop();
            listener = null;
            List<IntPtr> open;
            lock (connections)
                open = connections.Keys.ToList();
            open.ForEach(connId => CloseOneClientConnect(new TelnoRioServerClient() { ConnId = connId }));
            return true;
        }

        public bool CloseOneClientConnect(TelnoRioServerClient client)
        {
            NetworkStream connection;
            lock (connections)
            {
                if (!connections.TryGetValue(client.ConnId, out connection))
                    return false;
                // The connection's own thread sees the end of the stream and reports OnClose.
                connection.Socket.Shutdown(SocketShutdown.Both);
            }
            return true;
        }

        public virtual bool SendData(string data, TelnoRioServerClient client)
        {
            NetworkStream connection;
            lock (connections)
            {
                if (!connections.TryGetValue(client.ConnId, out connection))
                    return false;
            }
            try
            {
                Framing.Write(connection, data);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                OnError(client.ConnId, SocketOperation.Send, Framing.ErrorCode(ex));
                return false;
            }
        }

        public virtual HandleResult OnAccept(IntPtr connId, IntPtr pClient)
        {
            return HandleResult.Ok;
        }

        public virtual HandleResult OnClose(IntPtr connId)
        {
            return HandleResult.Ok;
        }

        public virtual HandleResult OnError(IntPtr connId, SocketOperation enOperation, int errorCode)
        {
            return HandleResult.Ok;
        }

        public virtual void doReceivedOneData(TelnoRioServerClient client, string data)
        {
        }

        private void AcceptLoop(TcpListener current)
        {
            while (true)
            {
                TcpClient connection;
                try
                {
                    connection = current.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                var endPoint = (IPEndPoint)connection.Client.RemoteEndPoint;
                var client = new TelnoRioServerClient()
                {
                    ConnId = new IntPtr(Interlocked.Increment(ref lastConnId)),
                    IpAddress = endPoint.Address.ToString(),
                    Port = endPoint.Port
                };
                var stream = connection.GetStream();
                lock (connections)
                    connections.Add(client.ConnId, stream);
                OnAccept(client.ConnId, connection.Client.Handle);
                new Thread(() => ReceiveLoop(client, stream)) { IsBackground = true }.Start();
            }
        }

        private void ReceiveLoop(TelnoRioServerClient client, NetworkStream stream)
        {
            try
            {
                string message;
                while ((message = Framing.Read(stream)) != null)
                    doReceivedOneData(client, message);
            }
            catch (IOException ex)
            {
                OnError(client.ConnId, SocketOperation.Receive, Framing.ErrorCode(ex));
            }
            lock (connections)
            {
                connections.Remove(client.ConnId);
                stream.Socket.Dispose();
            }
            OnClose(client.ConnId);
        }
    }
}
