using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using NewsLib.Provider;
using Xunit;

namespace NewsLib.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void ControllerAnnouncesFreshNewsOnceToLoggedInClientsAndBeats()
        {
            string feedDir = Loopback.DataDir();
            string dataDir = Loopback.DataDir();
            var news = new List<string> { Loopback.News("NOW", 1), Loopback.News("RUM", 1), Loopback.News("TA", 1) };
            var ipos = new[] { Loopback.Ipo("a", "02501", "2025-06-18"), Loopback.Ipo("b", "08166", "2030-05-12") };
            string url;
            HttpListener feed = Loopback.StartFeed(feedDir, news, ipos, out url);
            var beats = new ConcurrentQueue<string>();
            Action<IProvider, bool> onBeat = (provider, status) => beats.Enqueue(provider.Key + " " + status);
            NewsController.OnProviderBeat += onBeat;
            HK_StockNews stockNews;
            HK_IPO ipo;
            int port;
            TcpPublisher publisher = Loopback.StartNews(url, dataDir, out stockNews, out ipo, out port);
            try
            {
                // Logging in before Start means the first pass already has a logged-in client to
                // push to.
                var client = Loopback.LoggedInClient(port, "carl");
                var pushed = new ConcurrentQueue<string>();
                client.OnStockNewsArrived += list => list.ForEach(n => pushed.Enqueue(n.ID));
                client.OnIPONewsArrived += list => list.ForEach(n => pushed.Enqueue(n.ID));
                NewsController.Start();
                // Five is the three news items plus both IPOs: the one listed in 2025 as well as
                // the upcoming one.
                Assert.True(Loopback.WaitUntil(() => pushed.Count == 5, 30));

                news.Add(Loopback.News("NOW", 2));
                Loopback.WriteFeed(feedDir, news, ipos);
                Assert.True(Loopback.WaitUntil(() => pushed.Contains(Loopback.NewsId("NOW", 2)), 30));
                // Two more passes announce nothing again.
                int passes = beats.Count(b => b.StartsWith("HKStock"));
                // Counting from the beats seen so far, two more HKStock beats mean at least one
                // whole pass started after NOW 2 was pushed.
                Assert.True(Loopback.WaitUntil(() => beats.Count(b => b.StartsWith("HKStock")) >= passes + 2, 30));
                // Six distinct IDs and six pushes in all mean every item arrived exactly once.
                Assert.Equal(6, pushed.Distinct().Count());
                Assert.Equal(6, pushed.Count);
                Assert.Contains("HKStock True", beats);
                Assert.Contains("IPO True", beats);
                // The stores hold one line per item, four news items and two IPOs, matching what
                // was pushed.
                Assert.Equal(4, File.ReadAllLines(dataDir + "HKStock.db").Length);
                Assert.Equal(2, File.ReadAllLines(dataDir + "IPO.db").Length);

                Assert.Equal(4, NewsController.GetProviderNews("HKStock").Count);
                Assert.Equal(6, NewsController.GetAllNews().Count);
                Assert.Empty(NewsController.GetProviderNews("Nobody"));

                // With the feed down the beat says false and the provider logs the error.
                feed.Stop();
                string log = Path.Combine("log", "HKStock.log");
                int logged = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
                // Only beats after this count are searched, so the True beats from before the feed
                // stopped are not matched.
                passes = beats.Count;
                Assert.True(Loopback.WaitUntil(() => beats.Skip(passes).Contains("HKStock False"), 30));
                // Only log lines written after the stop are searched. Both spellings are accepted
                // because Error and ERROR share one enum value, and either name may be printed.
                Assert.Contains(File.ReadAllLines(log).Skip(logged), line => line.Contains("[Error]") || line.Contains("[ERROR]"));
            }
            finally
            {
                // The controller is static, so without this the handler and both providers would
                // outlive the test.
                NewsController.OnProviderBeat -= onBeat;
                Loopback.StopNews(publisher, stockNews, ipo);
            }
        }

        [Fact]
        public void APassGoesOnPollingWhenAProviderFailsToSave()
        {
            string feedDir = Loopback.DataDir();
            string dataDir = Loopback.DataDir();
            // IPO.db is a folder, so every save of the IPO provider throws.
            Directory.CreateDirectory(dataDir + "IPO.db");
            var beats = new ConcurrentQueue<string>();
            Action<IProvider, bool> onBeat = (provider, status) => beats.Enqueue(provider.Key);
            NewsController.OnProviderBeat += onBeat;
            string url;
            HK_StockNews stockNews;
            HK_IPO ipo;
            int port;
            using (HttpListener feed = Loopback.StartFeed(feedDir, new[] { Loopback.News("NOW", 1) }, new[] { Loopback.Ipo("a", "02501", "2025-06-18") }, out url))
            {
                TcpPublisher publisher = Loopback.StartNews(url, dataDir, out stockNews, out ipo, out port);
                try
                {
                    NewsController.Start();
                    // HKStock.db existing shows that the stock provider saved, while the IPO item
                    // is held in memory even though its save threw.
                    Assert.True(Loopback.WaitUntil(() => File.Exists(dataDir + "HKStock.db") && ipo.GetRecently().Count == 1, 30));
                    int passes = beats.Count(b => b == "HKStock");
                    // Two more stock beats after that show that passes keep running although every
                    // IPO save fails.
                    Assert.True(Loopback.WaitUntil(() => beats.Count(b => b == "HKStock") >= passes + 2, 30));
                    // After the later passes the IPO item is still held only once.
                    Assert.Single(ipo.GetRecently());
                }
                finally
                {
                    NewsController.OnProviderBeat -= onBeat;
                    Directory.Delete(dataDir + "IPO.db");
                    Loopback.StopNews(publisher, stockNews, ipo);
                }
            }
        }
    }
}
