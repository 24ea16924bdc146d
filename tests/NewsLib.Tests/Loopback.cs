using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NewsLib.Provider;
using Xunit;

// NewsController is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NewsLib.Tests
{
    /// <summary>
    /// What the tests share: free loopback ports, data folders, news XML, the feeds' stand-in and a
    /// logged-in client.
    /// </summary>
    public static class Loopback
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// A new folder, with the trailing separator that the providers expect.
        /// </summary>
        public static string DataDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "newslib-" + Guid.NewGuid().ToString("N"))).FullName + Path.DirectorySeparatorChar;
        }

        public static string NewsId(string category, int n)
        {
            return category + ".20261201_" + n.ToString("0000");
        }

        public static string News(string category, int n)
        {
            return "<NewsItem><ID>" + NewsId(category, n) + "</ID><Category>" + category + "</Category><Date>"
                + new DateTime(2026, 12, 1).AddMinutes(n).ToString("yyyy-MM-dd HH:mm:ss") + "</Date><Related_Stocks>[\"00700\"]</Related_Stocks><Title>news " + n + "</Title></NewsItem>";
        }

        public static string Ipo(string type, string code, string listingDate)
        {
            return "<IPO><Type>" + type + "</Type><Code>" + code + "</Code><Name>n" + code + "</Name><ListingDate>" + listingDate + "</ListingDate></IPO>";
        }

        /// <summary>
        /// Starts the feeds' stand-in on a free port, serving news.xml and ipo.xml that the test writes.
        /// </summary>
        public static HttpListener StartFeed(string feedDir, IEnumerable<string> news, IEnumerable<string> ipos, out string url)
        {
            WriteFeed(feedDir, news, ipos);
            url = "http://127.0.0.1:" + FreePort() + "/";
            return NewsFeed.Program.Start(url, feedDir);
        }

        public static void WriteFeed(string feedDir, IEnumerable<string> news, IEnumerable<string> ipos)
        {
            File.WriteAllText(feedDir + "news.xml", "<NewsItems>" + string.Concat(news) + "</NewsItems>");
            File.WriteAllText(feedDir + "ipo.xml", "<IPOs>" + string.Concat(ipos) + "</IPOs>");
        }

        /// <summary>
        /// Registers both providers on the feed at url and starts a publisher on a free port.
        /// </summary>
        public static TcpPublisher StartNews(string url, string dataDir, out HK_StockNews stockNews, out HK_IPO ipo, out int port)
        {
            stockNews = new HK_StockNews(url + "news", dataDir);
            ipo = new HK_IPO(url + "ipo", dataDir);
            NewsController.RegisterProvider(stockNews);
            NewsController.RegisterProvider(ipo);
            port = FreePort();
            var publisher = new TcpPublisher("127.0.0.1", port);
            publisher.Start();
            return publisher;
        }

        public static void StopNews(TcpPublisher publisher, HK_StockNews stockNews, HK_IPO ipo)
        {
            NewsController.UnRegisterProvider(stockNews);
            NewsController.UnRegisterProvider(ipo);
            publisher.Stop();
        }

        /// <summary>
        /// Connects a NewsClient that logs in as soon as it is connected, and waits for the login.
        /// </summary>
        public static NewsClient LoggedInClient(int port, string user)
        {
            var client = new NewsClient("127.0.0.1", port);
            var logins = new BlockingCollection<bool>();
            client.OnConnected += (sender, e) => client.Login(user, user);
            client.OnLoginResultArrived += (isLogin, text) => logins.Add(isLogin);
            client.Connect();
            bool isLoggedIn;
            Assert.True(logins.TryTake(out isLoggedIn, 10000) && isLoggedIn);
            return client;
        }
    }
}
