/*
 * Tests the stock news and IPO providers against a local HTTP feed that Loopback serves from files
 * on disk, and the NewsController that loads and saves their held items. Each test polls with
 * DoQuery, then waits with Loopback.WaitUntil for the expected count, because the tests only read
 * results through these waits. A test then rewrites the feed files and polls again to check that
 * known items are not added twice. The later tests pass a data folder, so registering a provider
 * restores its .db file and unregistering writes it back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using NewsLib.Common;
using NewsLib.Provider;
using Xunit;

namespace NewsLib.Tests
{
    public class ProviderTests
    {
        [Fact]
        public void StockNewsPollingAddsEachNewItemOncePerCategory()
        {
            string feedDir = Loopback.DataDir();
            // NOW 1 and RUM 1 share their number; each counts in its own category.
            var news = new List<string> { Loopback.News("NOW", 1), Loopback.News("NOW", 2), Loopback.News("RUM", 1), Loopback.News("TA", 1) };
            string url;
            // The IPO list is empty here, so only the news endpoint carries items.
            using (HttpListener feed = Loopback.StartFeed(feedDir, news, new string[0], out url))
            {
                var stockNews = new HK_StockNews(url + "news");
                stockNews.DoQuery();
                // Four distinct items are expected, so NOW 1 and RUM 1 are not merged even though
                // they share a number.
                Assert.True(Loopback.WaitUntil(() => stockNews.GetRecently().Count == 4));

                news.Add(Loopback.News("RUM", 2));
                // The feed files are rewritten in place, so the next poll of the same URL sees
                // five items, four of them already known.
                Loopback.WriteFeed(feedDir, news, new string[0]);
                stockNews.DoQuery();
                // The count rises by one, so the second poll adds only RUM 2.
                Assert.True(Loopback.WaitUntil(() => stockNews.GetRecently().Count == 5));
                // The pause gives any late duplicate a chance to arrive before the count is
                // checked again.
                Thread.Sleep(500);
                Assert.Equal(5, stockNews.GetRecently().Count);
                Assert.True(stockNews.Status);
            }
        }

        [Fact]
        public void IpoPollingAddsUpcomingAndListedRecordsOnce()
        {
            string feedDir = Loopback.DataDir();
            // The first and third records list in 2025 and the second in 2030, so only 02588
            // should count as upcoming.
            var ipos = new List<string> { Loopback.Ipo("a", "02501", "2025-06-18"), Loopback.Ipo("a", "02588", "2030-03-08"), Loopback.Ipo("b", "08123", "2025-11-20") };
            string url;
            using (HttpListener feed = Loopback.StartFeed(feedDir, new string[0], ipos, out url))
            {
                var ipo = new HK_IPO(url + "ipo");
                ipo.DoQuery();
                Assert.True(Loopback.WaitUntil(() => ipo.GetRecently().Count == 3));
                Assert.Single(ipo.GetRecently().Cast<IPONewsModel>(), n => n.IsUpComing);

                ipos.Add(Loopback.Ipo("b", "08166", "2030-05-12"));
                Loopback.WriteFeed(feedDir, new string[0], ipos);
                ipo.DoQuery();
                Assert.True(Loopback.WaitUntil(() => ipo.GetRecently().Count == 4));
                Thread.Sleep(500);
                // A page size of 100 is above the four held records, so all four come back.
                Assert.Equal(4, ipo.QueryWithReturn("IPO,100").Count);
            }
        }

        [Fact]
        public void FreshNewsIsSavedOnceAndRestoredAtTheNextStart()
        {
            string feedDir = Loopback.DataDir();
            string dataDir = Loopback.DataDir();
            string url;
            using (HttpListener feed = Loopback.StartFeed(feedDir, new[] { Loopback.News("NOW", 1), Loopback.News("TA", 1) },
                new[] { Loopback.Ipo("a", "02501", "2025-06-18"), Loopback.Ipo("b", "08166", "2030-05-12") }, out url))
            {
                var stockNews = new HK_StockNews(url + "news", dataDir);
                var ipo = new HK_IPO(url + "ipo", dataDir);
                stockNews.DoQuery();
                ipo.DoQuery();
                Assert.True(Loopback.WaitUntil(() => stockNews.GetRecently().Count == 2 && ipo.GetRecently().Count == 2));
                // Registering and then unregistering writes each provider's fresh items to its .db
                // file in the data folder.
                NewsController.RegisterProvider(stockNews);
                NewsController.RegisterProvider(ipo);
                NewsController.UnRegisterProvider(stockNews);
                NewsController.UnRegisterProvider(ipo);
                // One line per item: the two news items give two lines.
                Assert.Equal(2, File.ReadAllLines(dataDir + "HKStock.db").Length);
                Assert.Equal(2, File.ReadAllLines(dataDir + "IPO.db").Length);

                // The next start restores them as held, not fresh, and the feed's copies are known.
                stockNews = new HK_StockNews(url + "news", dataDir);
                ipo = new HK_IPO(url + "ipo", dataDir);
                NewsController.RegisterProvider(stockNews);
                NewsController.RegisterProvider(ipo);
                // Registration alone loads the saved lines, before any poll.
                Assert.Equal(2, NewsController.GetProviderNews("HKStock").Count);
                Assert.Equal(2, NewsController.GetProviderNews("IPO").Count);
                stockNews.DoQuery();
                ipo.DoQuery();
                // A fixed wait stands in for WaitUntil, because the expected count stays at zero
                // and there is no change to wait for.
                Thread.Sleep(1000);
                Assert.Empty(stockNews.GetRecently());
                Assert.Empty(ipo.GetRecently());
                NewsController.UnRegisterProvider(stockNews);
                NewsController.UnRegisterProvider(ipo);
                // Unregistering again leaves two lines, so restored items are not written a second
                // time.
                Assert.Equal(2, File.ReadAllLines(dataDir + "HKStock.db").Length);
                Assert.Equal(2, File.ReadAllLines(dataDir + "IPO.db").Length);
            }
        }

        [Fact]
        public void HistoryQueryFillsAShortPageFromTheFeedBeforeTheOldestHeldItem()
        {
            string feedDir = Loopback.DataDir();
            string dataDir = Loopback.DataDir();
            // Each saved line is the item's ID, then "@@@", then its content, the same form the
            // provider reads back.
            File.WriteAllLines(dataDir + "HKStock.db", new[] { 8, 9, 10 }.Select(n => Loopback.NewsId("NOW", n) + "@@@" + Loopback.News("NOW", n)));
            // NOW has only ten items in the feed, and RUM has 120 with none held.
            var news = Enumerable.Range(1, 10).Select(n => Loopback.News("NOW", n)).Concat(Enumerable.Range(1, 120).Select(n => Loopback.News("RUM", n)));
            string url;
            using (HttpListener feed = Loopback.StartFeed(feedDir, news, new string[0], out url))
            {
                var stockNews = new HK_StockNews(url + "news", dataDir);
                NewsController.RegisterProvider(stockNews);
                try
                {
                    // Only NOW 8 to 10 are held, so the five-item page takes 7 and 6 from the
                    // feed, the items just before the oldest held one.
                    var page = NewsController.GetProviderNews("HKStock", "NOW,5");
                    // The last four digits of the numeric ID are compared, which here is the
                    // item's number, newest first.
                    Assert.Equal(new[] { 10, 9, 8, 7, 6 }, page.Select(n => (int)(((StockNewsModel)n).ID_Long % 10000)));
                    // The two fetched items are written to the file at once: three seeded lines
                    // plus two gives five.
                    Assert.Equal(5, File.ReadAllLines(dataDir + "HKStock.db").Length);

                    // Held items before an ID, or at or before a time.
                    Assert.Equal(new[] { Loopback.NewsId("NOW", 8), Loopback.NewsId("NOW", 7) },
                        NewsController.GetProviderNews("HKStock", "NOW,2," + Loopback.NewsId("NOW", 9)).Select(n => n.ID));
                    // The ID field is left empty and a time is given, and item 7 is included, so a
                    // time bound keeps items at or before it.
                    Assert.Equal(new[] { Loopback.NewsId("NOW", 7), Loopback.NewsId("NOW", 6) },
                        NewsController.GetProviderNews("HKStock", "NOW,2,,2026-12-01 00:07:00").Select(n => n.ID));
                    // None held: the feed's newest page is fetched, and only its items at or before the time count.
                    Assert.Equal(new[] { Loopback.NewsId("RUM", 30), Loopback.NewsId("RUM", 29) },
                        NewsController.GetProviderNews("HKStock", "RUM,2,,2026-12-01 00:30:00").Select(n => n.ID));

                    // 150 is asked for and the feed holds 120, yet 100 come back, so one page is
                    // capped at 100 items.
                    Assert.Equal(100, NewsController.GetProviderNews("HKStock", "RUM,150").Count);
                }
                finally
                {
                    // Registration goes through static NewsController calls, so it is undone even
                    // when an assertion fails.
                    NewsController.UnRegisterProvider(stockNews);
                }
            }
        }
    }
}
