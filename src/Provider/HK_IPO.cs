/*
 * Provider for IPO listings that fetches XML over HTTP and keeps its items in upcoming and listed
 * lists alongside the shared buffer. DoQuery sends two asynchronous requests that differ only in
 * the type parameter. One handler parses each response, drops IPO entries whose ID is already
 * held, and puts the new ones at the front of the buffer. Restore rebuilds the two lists from
 * stored items, and QueryWithReturn serves the front of the buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NewsLib.Common;
using System.Xml;
using CommonClassLib.Log;

namespace NewsLib.Provider
{
    public class HK_IPO : ProviderBase
    {
        #region Local

        protected DateTime LastUpdateTime = DateTime.Now;
        protected List<IPONewsModel> UpComing = new List<IPONewsModel>();
        protected List<IPONewsModel> Listed = new List<IPONewsModel>();

        #endregion

        #region OverrideToBase

        public override string Key
        {
            get
            {
                return "IPO";
            }
        }

        #endregion

        #region Others

        public HK_IPO(string url, string dbPath = "") : base(url, dbPath)
        {
            // Every response, successful or not, comes back through this one handler.
            this.HttpHelper.OnAsyncResponseArrived += HttpHelper_OnAsyncResponseArrived;
        }

        protected override NewsBase CreateNewsModel(string id, string restoreContent)
        {
            return new IPONewsModel(id, restoreContent);
        }

        #endregion

        #region OverrideProviderBase

        public override int Restore()
        {
            var num = base.Restore();
            lock (Buffer)
            {
                // The cast holds because CreateNewsModel makes every restored item an
                // IPONewsModel; both lists end up with the latest ListingTime first.
                var ipoNews = Buffer.Select(n => (IPONewsModel)n).OrderByDescending(o => o.ListingTime);
                UpComing = ipoNews.Where(i => i.IsUpComing).ToList();
                Listed = ipoNews.Where(i => !i.IsUpComing).ToList();
            }
            return num;
        }

        public override void DoQuery()
        {
            var args = "broker,language,encoding,type,max,format".Split(',');
            var q = "TORRARIA,chn,utf8,,100,1".Split(',');
            // The type field is set to b and then a, giving for example
            // BaseUrl?broker=TORRARIA&language=chn&encoding=utf8&type=b&max=100&format=1.
            q[3] = "b";
            var url_b = PrepareUrl(args, q);
            q[3] = "a";
            var url_a = PrepareUrl(args, q);
            HttpHelper.GetAsync(url_b, "utf-8");
            HttpHelper.GetAsync(url_a, "utf-8");
        }

        private void HttpHelper_OnAsyncResponseArrived(bool isSuccess, string data)
        {
            // This is set on every response, so Status holds the outcome of whichever of the two
            // requests finished last.
            Status = isSuccess;
            if (!isSuccess)
            {
                LogManagement.Log("IPO", CommonClassLib.Log.Level.Warning, data);
                return;
            }
            var doc = new XmlDocument();
            // With no resolver, DTDs and external entities named in the response are not fetched.
            doc.XmlResolver = null;
            doc.LoadXml(data);

            var nodes = doc.GetElementsByTagName("IPO");
            var listed = new List<IPONewsModel>();
            var upComing = new List<IPONewsModel>();
            for (var i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                if (node.ChildNodes.Count == 0) continue;
                var model = new IPONewsModel(node.OuterXml);
                // New entries are checked by ID against both held lists, so items already known
                // are not added again.
                if (UpComing.Any(n => n.ID == model.ID)) continue;
                if (Listed.Any(n => n.ID == model.ID)) continue;
                if (model.IsUpComing) upComing.Add(model); else listed.Add(model);
                
            }
            lock (Buffer)
            {
                // Listed items go in first and upcoming ones in front of them, so the buffer
                // starts with the new upcoming items, then the new listed ones, then older
                // entries.
                Buffer.InsertRange(0, listed);
                Buffer.InsertRange(0, upComing);
                UpComing.InsertRange(0, upComing);
                Listed.InsertRange(0, listed);
            }
        }

        public override List<NewsBase> QueryWithReturn(string filter)
        {
            // Only the second comma-separated field, the count, is used; a non-numeric value throws,
            // and counts outside 1..100 become 100.
            var f = filter.Split(',');
            var cnt = int.Parse(f[1]);
            if (cnt > 100 || cnt < 1) cnt = 100;
            lock(Buffer)
            {
                return Buffer.Take(cnt).ToList();
            }
        }

        #endregion
    }
}
