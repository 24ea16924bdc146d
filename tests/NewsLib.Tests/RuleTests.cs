/*
 * Checks model and provider rules that need no network: how stock news IDs become numbers, the
 * form of a saved line, IPO listing times and IDs, and how query strings are built. A private
 * ProviderBase subclass reaches the protected URL builder.
 */
using System;
using System.Collections.Generic;
using NewsLib.Common;
using NewsLib.Provider;
using Xunit;

namespace NewsLib.Tests
{
    public class RuleTests
    {
        [Fact]
        public void StockNewsIdsBecomeNumbersAndBadOnesZero()
        {
            // The date and the counter after the underscore join into one number: 20261201 and
            // 0001 give 202612010001.
            Assert.Equal(202612010001L, StockNewsModel.CreateID("NOW.20261201_0001"));
            Assert.Equal(0L, StockNewsModel.CreateID("NOW.latest"));
            Assert.Equal(0L, StockNewsModel.CreateID(null));
        }

        [Fact]
        public void SavedLineRestoresLineBreaksAndTabs()
        {
            string content = Loopback.News("TA", 3).Replace("news 3", "first\r\nsecond\tthird");
            string line = new StockNewsModel(content).ToString();
            // A saved line must hold no line break, because the store keeps one item per line.
            Assert.DoesNotContain("\n", line);

            string[] parts = line.Split(new[] { "@@@" }, StringSplitOptions.None);
            // The two-part constructor restores a saved item, which is why it is not fresh.
            var restored = new StockNewsModel(parts[0], parts[1]);
            Assert.Equal(content, restored.Content);
            Assert.Equal("TA", restored.Category);
            Assert.False(restored.IsFresh);
        }

        [Fact]
        public void IpoListsAtHalfPastNineOnItsDate()
        {
            var listing = new IPONewsModel(Loopback.Ipo("a", "02501", "2025-06-18"));
            Assert.Equal(new DateTime(2025, 6, 18, 9, 30, 0), listing.ListingTime);
            // A 2025 listing time has passed, so it is not upcoming.
            Assert.False(listing.IsUpComing);
            // Two models built from the same record get the same ID.
            Assert.Equal(listing.ID, new IPONewsModel(Loopback.Ipo("a", "02501", "2025-06-18")).ID);
        }

        [Fact]
        public void PrepareUrlJoinsMatchingNamesAndValues()
        {
            var provider = new UrlProvider("http://127.0.0.1/news");
            Assert.Equal("http://127.0.0.1/news?a=1&b=2", provider.Url(new[] { "a", "b" }, new[] { "1", "2" }));
            // Names and values of different lengths add no query string.
            Assert.Equal("http://127.0.0.1/news", provider.Url(new[] { "a", "b" }, new[] { "1" }));
            Assert.Equal("http://127.0.0.1/news", provider.Url(new string[0], new string[0]));
            Assert.Equal("http://127.0.0.1/news", provider.Url(null, new[] { "1" }));
        }

        /// <summary>
        /// Exposes PrepareUrl from ProviderBase so the test can call it.
        /// </summary>
        private class UrlProvider : ProviderBase
        {
            public UrlProvider(string url) : base(url) { }
            public override string Key { get { return "Url"; } }
            public override void DoQuery() { }
            public override List<NewsBase> QueryWithReturn(string filter) { return new List<NewsBase>(); }
            public string Url(string[] names, string[] values) { return PrepareUrl(names, values); }
        }
    }
}
