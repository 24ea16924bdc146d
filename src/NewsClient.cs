/*
 * Connects to a news server over HPSocket, logs in, and turns incoming messages into login results
 * and lists of IPO or stock news models. NewsConnection adapts the socket base class into
 * connected, broken and message events; NewsClient subscribes to them and keeps IsConnect, IsLogin
 * and LoginUser in step. Callers are expected to Connect, wait for OnConnected, Login, wait for
 * OnLoginResultArrived and only then call QueryHKStock, because Login and QueryHKStock silently do
 * nothing until those flags are set. Query replies arrive later through the news events, not as
 * return values.
 */
using CommonClassLib;
using CommonClassLib.Log;
using HPSocketCS;
using NewsLib.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NewsLib
{
    public class NewsClient
    {
        /// <summary>
        /// Every event here starts with an empty delegate, so raising it needs no null check even
        /// when nothing has subscribed.
        /// </summary>
        protected class NewsConnection : ClientConnectionBase
        {
            public NewsConnection(string ip, int port, bool isZip)
                : base(ip, port, isZip, false, 11)
            {
            }

            private Action<NetInfo> onReceiveMessage = info => { };
            public event Action<NetInfo> OnReceiveMessage
            {
                add { onReceiveMessage += value; }
                remove { onReceiveMessage -= value; }
            }
            private EventHandler onNetBroken = (sender, e) => { };
            /// <summary>
            /// 网络连接中断时被激发
            /// </summary>
            public event EventHandler OnNetBroken
            {
                add { onNetBroken += value; }
                remove { onNetBroken -= value; }
            }

            private EventHandler onConnected = (sender, e) => { };
            /// <summary>
            /// 网络成功连接时被激发
            /// </summary>
            public event EventHandler OnConnected
            {
                add { onConnected += value; }
                remove { onConnected -= value; }
            }

            public override HandleResult OnError(TcpClient sender, SocketOperation enOperation, int errorCode)
            {
                // The error is logged and reported as a broken link before the base class handles
                // it and chooses the HandleResult returned.
                LogManagement.Log("news", Level.ERROR, "net error! operation:{0} errorCode{1}", enOperation.ToString(), errorCode.ToString());
                onNetBroken(this, EventArgs.Empty);
                return base.OnError(sender, enOperation, errorCode);
            }

            public override void ServerDisconnected()
            {
                LogManagement.Log("news", "server broken.");
                base.ServerDisconnected();
                // Raised after the base class has processed the disconnect, so subscribers see the
                // state it leaves behind.
                onNetBroken.Invoke(this, EventArgs.Empty);
            }
            public override void Connect()
            {
                LogManagement.Log("news", "connect invoked.");
                base.Connect();
            }

            public override void ServerConnected()
            {
                LogManagement.Log("news", "server connected.");
                base.ServerConnected();
                onConnected(this, EventArgs.Empty);
            }

            public override void ReConnect()
            {
                LogManagement.Log("news", "reconnecting.");
                base.ReConnect();
            }
            public override void doOneReceivedData(string obj)
            {
                LogManagement.Log("news", "receive obj. length:" + obj.Length);
                NetInfo ni = new NetInfo();
                // Each received string is parsed into one NetInfo and handed to subscribers before
                // this method returns.
                ni.MyReadString(obj);
                onReceiveMessage(ni);
            }
        }
        protected NewsConnection conn;

        private string ip;
        public string IP { get { return this.ip; } protected set { this.ip = value; } }
        private int port;
        public int Port { get { return this.port; } protected set { this.port = value; } }

        /// <summary>
        /// Lists the categories QueryHKStock accepts; the empty string is allowed, and any other
        /// value makes it throw.
        /// </summary>
        protected readonly string[] Support_Category = new[] { string.Empty, "NOW", "RUM", "TA", ".HK", "REC", "IPO" };

        private string loginUser;
        protected string LoginUser { get { return this.loginUser; } set { this.loginUser = value; } }

        protected bool IsZip = false;
        protected bool IsConnect = false;
        protected bool IsLogin = false;

        private Action<List<IPONewsModel>> onIPONewsArrived = (iponews) => { };
        /// <summary>
        /// 首发新股消息到达
        /// </summary>
        public event Action<List<IPONewsModel>> OnIPONewsArrived
        {
            add { onIPONewsArrived += value; }
            remove { onIPONewsArrived -= value; }
        }

        private Action<List<StockNewsModel>> onStockNewsArrived = (hknews) => { };
        /// <summary>
        /// 港股消息到达
        /// </summary>
        public event Action<List<StockNewsModel>> OnStockNewsArrived
        {
            add { onStockNewsArrived += value; }
            remove { onStockNewsArrived -= value; }
        }

        private Action<bool, string> onLoginResultArrived = (arg0, arg1) => { };
        /// <summary>
        /// 到达登录结果
        /// </summary>
        public event Action<bool, string> OnLoginResultArrived
        {
            add { onLoginResultArrived += value; }
            remove { onLoginResultArrived -= value; }
        }

        private EventHandler onConnected = (sender, e) => { };
        public event EventHandler OnConnected
        {
            add { onConnected += value; }
            remove { onConnected -= value; }
        }
        

        public NewsClient(string ip = "192.168.1.79", int port = 8899, bool isZip = false)
        {
            this.IP = ip;
            this.Port = port;
            this.IsZip = isZip;
            conn = new NewsConnection(IP, Port, IsZip);
            // Reconnection is enabled and the handlers are attached before anything calls Connect,
            // so the first connect event is not missed.
            conn.reconnectFlag = true;
            conn.OnReceiveMessage += conn_OnReceiveMessage;
            conn.OnConnected += conn_OnConnected;
            conn.OnNetBroken += conn_OnNetBroken;
        }

        void conn_OnConnected(object sender, EventArgs e)
        {
            IsConnect = true;
            onConnected(this, EventArgs.Empty);
        }

        void conn_OnNetBroken(object sender, EventArgs e)
        {
            // A broken link clears the login as well, so after a reconnect the caller must call
            // Login again before querying.
            IsConnect = false;
            IsLogin = false;
            LoginUser = string.Empty;
        }

        void conn_OnReceiveMessage(NetInfo obj)
        {
            if (obj.code == "LOGIN")
            {
                // Only errorCode "0" counts as success; the stored user comes from the reply's
                // account number, not from the name passed to Login.
                if (obj.errorCode == "0")
                {
                    LoginUser = obj.accountNo;
                    IsLogin = true;

                }
                else
                    IsLogin = false;
                onLoginResultArrived(IsLogin, "登录" + (IsLogin ? "成功" : "失败") + "。");
            }
            if (obj.code == "IPO")
            {
                // The payload holds several XML items joined by "[@@]"; empty pieces are dropped,
                // so "a[@@][@@]b" gives two items, and each becomes a fresh model through its
                // single-argument constructor.
                var splits = obj.infoT.Split(new[] { "[@@]" }, StringSplitOptions.RemoveEmptyEntries);
                var iponews = splits.Select(str => new IPONewsModel(str)).ToList();
                onIPONewsArrived(iponews);
            }
            if (obj.code == "HKStock")
            {
                var splits = obj.infoT.Split(new[] { "[@@]" }, StringSplitOptions.RemoveEmptyEntries);
                var hknews = splits.Select(str => new StockNewsModel(str)).ToList();
                onStockNewsArrived(hknews);
            }
        }

        public void Connect()
        {
            conn.Connect();
        }

        public void Login(string userName, string userPwd)
        {
            // Does nothing when not connected; the password travels in the clientNo field.
            if (!IsConnect) return;
            lock (conn)
            {
                NetInfo ni = new NetInfo();
                ni.code = "LOGIN";
                ni.accountNo = userName;
                ni.clientNo = userPwd;
                conn.sendData(ni);
            }
        }

        public void QueryHKStock(string category, int count, params string[] others)
        {
            if (!IsConnect) return;
            if (!IsLogin) return;
            if (!Support_Category.Contains(category))
                throw new ArgumentException("incorrect param value:[category]=" + category);
            if (count <= 0)
                throw new ArgumentException("incorrect param value:[count]=" + count);
            if (count > 100) count = 100;
            // Builds "category,count,extras" with commas stripped from each extra value so it
            // cannot split fields. For example, category "IPO", count 150 and extras "00700" and
            // "a,b" give "IPO,100,00700,ab"; with no extras, the text ends in a trailing comma.
            string infoT = category + "," + count + "," + string.Join(",", others.Select(p => p.Replace(",", "")));
            NetInfo ni = new NetInfo();
            ni.code = "QUERY";
            // The query carries the account number the server returned at login.
            ni.accountNo = this.LoginUser;
            ni.infoT = infoT;
            conn.sendData(ni);
        }
    }
}
