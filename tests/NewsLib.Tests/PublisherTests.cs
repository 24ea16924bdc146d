/*
 * Runs a TcpPublisher on a free loopback port and checks three things: its start and stop, its
 * rejection of a wrong login, and how client queries reach the registered providers. The query
 * test seeds the .db files and points the providers at a port where no feed answers. Its answers
 * can therefore come only from the held items. Answers arrive on client events, so each one is
 * passed to the test thread through a BlockingCollection and taken with a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using NewsLib.Common;
using NewsLib.Provider;
using Xunit;

namespace NewsLib.Tests
{
    public class PublisherTests
    {
        [Fact]
        public void PublisherStartsAndStopsOnLoopback()
        {
            int port = Loopback.FreePort();
            var publisher = new TcpPublisher("127.0.0.1", port);
            Assert.True(publisher.Start());
            // A connection that succeeds shows the listener is open after Start.
            using (var probe = new TcpClient())
                probe.Connect("127.0.0.1", port);
            Assert.True(publisher.Stop());
            // After Stop the port refuses connections.
            Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", port));
        }

        [Fact]
        public void WrongLoginIsClosedThenClientReconnectsAndLogsIn()
        {
            int port = Loopback.FreePort();
            var publisher = new TcpPublisher("127.0.0.1", port);
            publisher.Start();
            var client = new NewsClient("127.0.0.1", port);
            // Interlocked is used because OnConnected fires again on each reconnect, possibly on
            // another thread.
            int connects = 0;
            var logins = new BlockingCollection<bool>();
            // The first LOGIN's password differs from the user, so the publisher closes the link.
            client.OnConnected += (sender, e) => client.Login("amy", Interlocked.Increment(ref connects) == 1 ? "secret" : "amy");
            client.OnLoginResultArrived += (isLogin, text) => logins.Add(isLogin);
            client.Connect();

            bool isLoggedIn;
            // The long timeout covers the closed first link and the client's reconnect before the
            // successful login.
            Assert.True(logins.TryTake(out isLoggedIn, 15000));
            Assert.True(isLoggedIn);
            // Exactly two connects: the rejected one and the one that logs in.
            Assert.Equal(2, connects);
            publisher.Stop();
        }

        [Fact]
        public void QueriesReachTheProvidersAndTheirAnswersArrive()
        {
            string dataDir = Loopback.DataDir();
            // NOW 1 to 3 are held, so a two-item query should return 3 and 2, newest first.
            File.WriteAllLines(dataDir + "HKStock.db", new[] { 1, 2, 3 }.Select(n => Loopback.NewsId("NOW", n) + "@@@" + Loopback.News("NOW", n)));
            File.WriteAllLines(dataDir + "IPO.db", new[] { "ipo1@@@" + Loopback.Ipo("a", "02501", "2025-06-18"), "ipo2@@@" + Loopback.Ipo("b", "08166", "2030-05-12") });
            HK_StockNews stockNews;
            HK_IPO ipo;
            int port;
            // No feed answers on this port.
            TcpPublisher publisher = Loopback.StartNews("http://127.0.0.1:" + Loopback.FreePort() + "/", dataDir, out stockNews, out ipo, out port);
            try
            {
                // The query handlers are attached after login, so only query answers reach the
                // collections.
                var client = Loopback.LoggedInClient(port, "bob");
                var stockAnswers = new BlockingCollection<List<StockNewsModel>>();
                var ipoAnswers = new BlockingCollection<List<IPONewsModel>>();
                client.OnStockNewsArrived += stockAnswers.Add;
                client.OnIPONewsArrived += ipoAnswers.Add;
                List<StockNewsModel> news;
                List<IPONewsModel> listings;

                client.QueryHKStock("NOW", 2);
                Assert.True(stockAnswers.TryTake(out news, 10000));
                Assert.Equal(new[] { Loopback.NewsId("NOW", 3), Loopback.NewsId("NOW", 2) }, news.Select(n => n.ID));

                client.QueryHKStock("IPO", 5);
                Assert.True(ipoAnswers.TryTake(out listings, 10000));
                // Each listing's stock code is read as the five characters that follow the
                // "<Code>" tag in its content.
                Assert.Equal(new[] { "02501", "08166" }, listings.Select(n => n.Content.Substring(n.Content.IndexOf("<Code>") + 6, 5)));

                // Nothing held in RUM and the feed is down: the answer is an empty list.
                client.QueryHKStock("RUM", 5);
                Assert.True(stockAnswers.TryTake(out news, 10000));
                Assert.Empty(news);

                // An unknown category and a zero count throw on the client, so these calls send
                // nothing to the publisher.
                Assert.Throws<ArgumentException>(() => client.QueryHKStock("XX", 1));
                Assert.Throws<ArgumentException>(() => client.QueryHKStock("NOW", 0));
            }
            finally
            {
                // Stops the publisher and both providers even when an assertion fails.
                Loopback.StopNews(publisher, stockNews, ipo);
            }
        }
    }
}
