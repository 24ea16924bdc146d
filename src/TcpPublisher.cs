/*
 * Runs a TCP server that checks each client's LOGIN request, records accepted connections in a
 * dictionary keyed by connection ID, answers QUERY requests from those clients with provider news,
 * and pushes every news batch raised by NewsController to every recorded client. The nested server
 * subclass turns the network library's receive and close callbacks into events, and the
 * constructor subscribes the publisher's handlers to them. ClientsBuffer is shared by the request
 * handler, the close handler, the news handler and Stop, so each read or write of it happens under
 * a lock on the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonClassLib;
using CommonClassLib.Log;
using FilterCommom;
using HPSocketCS;
using NewsLib.Common;

namespace NewsLib
{
    public class TcpPublisher
    {
        private TcpServerBase server;
        private bool IsLog = false;
        private bool IsZipMessge = false;
        private bool IsEncodeMessage = false;
      
        /// <summary>
        /// Keyed by the connection ID as int, which is also stored as ClientID. One account name
        /// may appear under several IDs, because a repeated name is only logged, so each of those
        /// connections receives pushes.
        /// </summary>
        private Dictionary<int, ClientModel> ClientsBuffer = new Dictionary<int, ClientModel>();

        /// <summary>
        /// Subscribing to the static NewsController event here means news is fanned out as soon as
        /// the object exists, and the static event keeps this instance referenced.
        /// </summary>
        public TcpPublisher(string ip = "192.168.1.79", int port = 8899, bool isLog = false, bool zipMsg = false, bool encodeMsg = false)
        {
          
            IsLog = isLog;
            IsZipMessge = zipMsg;
            IsEncodeMessage = encodeMsg;
            server = new TcpServerBase(ip, port, IsLog);
            server.OnClientRequested += server_OnClientRequested;
            server.OnClientClosed += server_OnClientClosed;

            NewsController.OnNewsArrived += NewsController_OnNewsArrived;
        }

        /// <summary>
        /// Parses the raw text into a NetInfo and branches on its code. Only a successful LOGIN or
        /// a QUERY from a recorded client returns early. Anything else falls through to the bottom,
        /// where the connection is closed and its ID removed. For example, LOGIN with accountNo "A"
        /// and clientNo "B" breaks out and gets closed.
        /// </summary>
        private void server_OnClientRequested(TelnoRioServerClient client, string data)
        {
            NetInfo requestInfo = new NetInfo();

            requestInfo.MyReadString(data);

            switch (requestInfo.code)
            {
                case "LOGIN":
                    //1、接入的tcp服务器仅允许接收来客户端的身份认证请求；
                    //  2、获取客户端的身份信息（名称）并检查当前列表中是否已经存在由客户端提供的无法，
                    //  若没有该用户，则建立客户端到用户到映射关系并存储到
                    //  3、回复客户端身份认证应答；
                    if (requestInfo.accountNo == requestInfo.clientNo)
                    {
                        //获取用户
                        int clientID = client.ConnId.ToInt32();

                        // The only identity check is accountNo equal to clientNo. SubCodes stays
                        // empty because the news handler sends every group to every client.
                        ClientModel newsClient = new ClientModel() { ClientID = clientID, RawClient = client, SubCodes = new string[0], UserName = requestInfo.accountNo };

                        lock (ClientsBuffer)
                        {
                            // For a new ID, a client already logged in under the same UserName
                            // only causes a warning. The new connection is still added.
                            if (!ClientsBuffer.ContainsKey(clientID))
                            {
                                //ID不重复后，判断是否有相同到账号；
                                ClientModel existedClient = ClientsBuffer.Values.FirstOrDefault(c => c.UserName == newsClient.UserName);
                                if (existedClient != null)
                                {
                                    LogManagement.Log("publisher", Level.Warn, "userName:{0} already existed! client_existed:{1} client_new:{2}", newsClient.UserName,
                                        existedClient.RawClient.IpAddress + ":" + existedClient.RawClient.Port + "_" + existedClient.RawClient.ConnId.ToInt32(),
                                        newsClient.RawClient.IpAddress + ":" + newsClient.RawClient.Port + "_" + newsClient.RawClient.ConnId.ToInt32());
                                }
                                //不存在此ID
                                //这是一个新的客户端；
                                ClientsBuffer.Add(clientID, newsClient);
                            }
                            else
                            {
                                // The existing entry is left in place, and the break below leads
                                // to the closing code. That code removes this ID from the buffer,
                                // so neither the old nor the new entry remains.
                                ClientModel existedClient = ClientsBuffer[clientID];
                                //id存在 这是一个错误的行为，因为不论是新的或者旧的，ID是唯一的；
                                LogManagement.Log("publisher", Level.Error, "duplicate clientID:{0}! client_existed:{1} client_new:{2}", clientID.ToString(),
                                    existedClient.RawClient.IpAddress + ":" + existedClient.RawClient.Port + "_" + existedClient.RawClient.ConnId.ToInt32(),
                                    newsClient.RawClient.IpAddress + ":" + newsClient.RawClient.Port + "_" + newsClient.RawClient.ConnId.ToInt32());

                                //这里的机制采用了采用新来的ID[此时旧ID已经被原有的客户端关闭]作为KEY，客户端计算出此新ID给服务器认证
                                //服务器认证后，移除旧客户端，关闭新客户端
                                //经过上述的操作，一个合法的认证客户端即通过认证；

                                break;
                            }
                        }

                        // The success reply echoes the parsed request with errorCode "0". The
                        // return then skips the closing code.
                        requestInfo.errorCode = "0";
                        server.SendData(requestInfo.MyToString(), client);

                        return;
                    }

                    break;
                case "QUERY":
                    ClientModel queryClient = null;
                    lock (ClientsBuffer)
                        queryClient = ClientsBuffer.Values.FirstOrDefault(c => c.ClientID == client.ConnId.ToInt32());
                    if (queryClient != null)
                    {
                        // Any infoT containing "IPO" anywhere selects the IPO provider, and
                        // anything else selects HKStock. The full infoT is still passed on as the
                        // filter. A null infoT throws here, and doReceivedOneData catches and logs
                        // it without closing the connection.
                        string provider = requestInfo.infoT.Contains("IPO") ? "IPO" : "HKStock";
                        List<NewsBase> news = NewsController.GetProviderNews(provider, requestInfo.infoT);
                        // The reply uses the provider name as its code, in the same format as
                        // pushed news.
                        SendNews(queryClient, provider, news.ToArray());
                        return;
                    }
                    break;
                default:

                    break;
            }

            //如果到这里，说明是一个错误的访问；
            bool closed = server.CloseOneClientConnect(client);
            // Removal here and in server_OnClientClosed can both run for one connection.
            // Dictionary.Remove on a missing key just returns false, so the overlap is harmless.
            if (closed)
            {
                lock (ClientsBuffer)
                    ClientsBuffer.Remove(client.ConnId.ToInt32());
                LogManagement.Log("publisher", Level.Warn, "client:{0} closed!", client.IpAddress + ":" + client.Port + "_" + client.ConnId.ToInt32());
            }
            else
            {
                LogManagement.Log("publisher", Level.Error, "close client:{0} failed!", client.IpAddress + ":" + client.Port + "_" + client.ConnId.ToInt32());
            }
        }

        /// <summary>
        /// Raised from OnClose, so it also covers disconnects the client starts. The ContainsKey
        /// guard ignores IDs that were never recorded or were already removed.
        /// </summary>
        private void server_OnClientClosed(int id)
        {
            lock (ClientsBuffer)
            {
                if (ClientsBuffer.ContainsKey(id))
                {
                    ClientModel client = ClientsBuffer[id];
                    ClientsBuffer.Remove(id);
                    LogManagement.Log("publisher", Level.Warn, "client:{0} closed!", client.RawClient.IpAddress + ":" + client.RawClient.Port + "_" + client.RawClient.ConnId.ToInt32());
                }
            }
        }

        public bool Start()
        {
            var started = server.Start();
            if (started)
                LogManagement.Log("publisher", "tcp server started.");
            else
                LogManagement.Log("publisher", Level.Error, "ip:[{0}] port:[{1}] start failed.", new[] { server.listenIp, server.listenPort.ToString() });
            return started;
        }

        /// <summary>
        /// The buffer is cleared only when shutdown succeeds. On failure the entries stay, and
        /// later news would still be sent to them.
        /// </summary>
        public bool Stop()
        {
            var ret = server.ShutDown();
            if (ret)
            {
                lock (ClientsBuffer)
                {
                    ClientsBuffer.Clear();
                }
                LogManagement.Log("publisher", "tcp server stopped.");
            }
            else
                LogManagement.Log("publisher", Level.Error, "ip:[{0}] port:[{1}] stop failed.", new[] { server.listenIp, server.listenPort.ToString() });
            return ret;
        }

        private void SendNews(ClientModel client, string function, params NewsBase[] models)
        {
            // Joins the Content of all models with "[@@]". For example, contents "a" and "b"
            // become "a[@@]b", and an empty array sends an empty infoT.
            var msg = string.Join("[@@]", models.Select(m => m.Content));
            // accountNo and clientNo are both the user name, which matches the rule LOGIN checks.
            NetInfo netInfo = new NetInfo()
            {
                accountNo = client.UserName,
                clientNo = client.UserName,
                code = function,
                infoT = msg
            };

            server.SendData(netInfo.MyToString(), client.RawClient);
        }

        private void NewsController_OnNewsArrived(string function, List<NewsBase> models)
        {
            //获取全部的客户端； 原机制是维护所有客户端相对于function组的关系，也就是function订阅与客户端的关系，但是系统启动时会需要大量的重建操作，
            //增大系统的负担，采纳此简单的订阅模式，订阅模式，所有的客户端都订阅所有的组；
            List<ClientModel> clients;
            // Copies the clients under the lock and sends outside it, so slow sends do not block
            // logins or closes. A client closed after the copy still gets a send attempt.
            lock (ClientsBuffer)
                clients = ClientsBuffer.Values.ToList();

            if (clients.Count > 0)
                clients.ForEach(c => SendNews(c, function, models.ToArray()));

        }


        //tcp服务端类：抽象此类到一个公共的类对象，将输出事件反馈该上层；
        protected class TcpServerBase : TELNORIOMarketTcpServerBase
        {
            /// <summary>
            /// Starting with a no-op delegate means the field is never null when invoked. The no-op
            /// stays in the invocation list even after every subscriber is removed.
            /// </summary>
            private Action<TelnoRioServerClient, string> clientRequested = (c, data) =>
            {
            };
            private Action<int> clientClosed = id =>
            {
            };


            public TcpServerBase(String ip, int port, bool isLog)
                : base(ip, port, isLog, 11)
            {

            }

            /// <summary>
            /// Delegates are immutable, so the accessor reads the current value, builds the
            /// combined delegate, and stores it only if the field is unchanged. If another thread
            /// changed the field in between, CompareExchange returns that other value, and the loop
            /// retries with it.
            /// </summary>
            public event Action<TelnoRioServerClient, string> OnClientRequested
            {

                add
                {
                    Action<TelnoRioServerClient, string> current, original;
                    do
                    {
                        current = clientRequested;
                        var newValue = (Action<TelnoRioServerClient, string>)Delegate.Combine(current, value);
                        original = System.Threading.Interlocked.CompareExchange(ref clientRequested, newValue, current);
                    } while (current != original);
                }
                remove
                {
                    Action<TelnoRioServerClient, string> current, original;

                    do
                    {
                        current = clientRequested;
                        var newValue = (Action<TelnoRioServerClient, string>)Delegate.Remove(current, value);
                        original = System.Threading.Interlocked.CompareExchange(ref clientRequested, newValue, current);
                    } while (current != original);
                }
            }

            /// <summary>
            /// Uses the same compare-and-swap retry as OnClientRequested, applied to the close
            /// notification.
            /// </summary>
            public event Action<int> OnClientClosed
            {
                add
                {
                    Action<int> current, original;
                    do
                    {
                        current = clientClosed;
                        var newValue = (Action<int>)Delegate.Combine(current, value);
                        original = System.Threading.Interlocked.CompareExchange(ref clientClosed, newValue, current);
                    } while (current != original);
                }
                remove
                {
                    Action<int> current, original;
                    do
                    {
                        current = clientClosed;
                        var newValue = (Action<int>)Delegate.Remove(current, value);
                        original = System.Threading.Interlocked.CompareExchange(ref clientClosed, newValue, current);
                    } while (current != original);
                }
            }

            /// <summary>
            /// Logs only the message length before sending, and the library's result after.
            /// </summary>
            public override bool SendData(string data, TelnoRioServerClient client)
            {

                LogManagement.Log("publisher", Level.Trace, "send a message to [{0}]. \r\n msgLength:{1}", client.IpAddress + ":" + client.Port + "_" + client.ConnId.ToInt32(), data.Length.ToString());

                var res = base.SendData(data, client);

                LogManagement.Log("publisher", Level.Trace, "send result:{0}", res.ToString());

                return res;
            }

            /// <summary>
            /// Notifies the publisher before the base close handling runs, so the ID is dropped
            /// from ClientsBuffer first.
            /// </summary>
            public override HandleResult OnClose(IntPtr connId)
            {
                LogManagement.Log("publisher", Level.Trace, "on closed! id:{0}", connId.ToInt32().ToString());

                clientClosed(connId.ToInt32());

                return base.OnClose(connId);
            }

            /// <summary>
            /// Only adds trace logging. Acceptance itself is left to the base class, so no client
            /// is recorded until it sends LOGIN.
            /// </summary>
            public override HandleResult OnAccept(IntPtr connId, IntPtr pClient)
            {
                LogManagement.Log("publisher", Level.Trace, "on client connected! id:{0} client:{1}", connId.ToInt32().ToString(), pClient.ToInt32().ToString());

                return base.OnAccept(connId, pClient);
            }

            public override HandleResult OnError(IntPtr connId, SocketOperation enOperation, int errorCode)
            {
                LogManagement.Log("publisher", Level.Trace, "on error! id:{0} operation:{1} errorCode:{2}", connId.ToInt32().ToString(), enOperation.ToString(), errorCode.ToString());

                return base.OnError(connId, enOperation, errorCode);
            }

            //接收到客户端消息后，通知接收的事件；
            public override void doReceivedOneData(TelnoRioServerClient client, string data)
            {

                LogManagement.Log("publisher", Level.Trace, "got a message from [{0}] \r\n msg:{1}", client.IpAddress + ":" + client.Port + "_" + client.ConnId.ToInt32(), data);


                // Catching here keeps a handler exception, such as a malformed request, from
                // reaching the network library. The error is logged with the full message and
                // stack trace, and the connection stays open.
                try
                {
                    clientRequested(client, data);
                }
                catch (Exception ex)
                {
                    LogManagement.Log("publisher", Level.Error, "error! [{0}] \r\n data:{1} \r\n message:{2} \r\n track:{3}", client.IpAddress + ":" + client.Port + "_" + client.ConnId.ToInt32(), data
                        , ex.Message, ex.StackTrace);
                }

            }
        }
    }
}
