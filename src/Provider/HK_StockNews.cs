/*
 * Fetches Hong Kong stock news as XML over HTTP, turns each NewsItem element into a
 * StockNewsModel, and stores new items both in the inherited Buffer and in CategoryBuffer, a
 * per-category index sorted by ID_Long that also detects duplicates. DoQuery sends asynchronous
 * requests for items after the newest cached ID of each category, and the responses come back
 * through HttpHelper_OnAsyncResponseArrived into ToBuffer. QueryWithReturn pages through cached
 * items and, when the cache runs short, fetches older items synchronously and saves. Restore
 * reloads the base store and then rebuilds CategoryBuffer from it.
 */
using CommonClassLib.Log;
using NewsLib.Common;
using NewsLib.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace NewsLib.Provider
{
    public class HK_StockNews : ProviderBase
    {
        public override string Key
        {
            get
            {
                return "HKStock";
            }
        }

        /// <summary>
        /// Each category's SortedList is keyed by ID_Long, so the last entry is the highest ID and
        /// an ID is kept at most once per category.
        /// </summary>
        protected Dictionary<string, SortedList<long, StockNewsModel>> CategoryBuffer = new Dictionary<string, SortedList<long, StockNewsModel>>();

        /// <summary>
        /// Positions here match the paramValues arrays: index 3 (newstype) takes the category, 4
        /// the reference ID, 5 the direction, and 6 the maximum count.
        /// </summary>
        string[] queryParamNames = new string[] { "broker", "source", "real", "newstype", "id", "oper", "max", "type", "language", "encoding" };

        public HK_StockNews(string url, string dbPath = "")
            : base(url, dbPath)
        {
            HttpHelper.OnAsyncResponseArrived += HttpHelper_OnAsyncResponseArrived;
        }

        public override int Restore()
        {
            int ret = base.Restore();
            lock (Buffer)
            {
                // Rebuilds the category index from the restored items; a repeated ID keeps its
                // first copy.
                Buffer.ForEach(n => { SaveToCategory(n); });
            }

            return ret;
        }

        /// <summary>
        /// 返回为true表示加入了新的新闻，false则表示新闻重复
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        bool SaveToCategory(NewsBase n)
        {
            StockNewsModel finalStock = n as StockNewsModel;
            SortedList<long, StockNewsModel> cat;
            lock (CategoryBuffer)
            {
                if (!CategoryBuffer.ContainsKey(finalStock.Category))
                    CategoryBuffer.Add(finalStock.Category, new SortedList<long, StockNewsModel>());
                cat = CategoryBuffer[finalStock.Category];
                // Returns true only when the ID was not yet in this category, so callers can tell
                // new items from repeats.
                if (!cat.ContainsKey(finalStock.ID_Long))
                {
                    cat.Add(finalStock.ID_Long, finalStock);
                    return true;
                }
            }

            return false;
        }

        void HttpHelper_OnAsyncResponseArrived(bool isSuccess, string data)
        {
            // Status follows the success flag of the latest asynchronous response.
            Status = isSuccess;
            if (!isSuccess)
            {
                LogManagement.Log(Key, Level.Error, data);
            }
            else
                ToBuffer(data);
        }

        protected List<StockNewsModel> ToBuffer(string data)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(data);
            XmlNodeList nList = doc.GetElementsByTagName("NewsItem");
            List<StockNewsModel> newList = new List<StockNewsModel>(nList.Count);

            for (int i = 0; i < nList.Count; i++)
            {
                XmlNode node = nList[i];
                // NewsItem elements without child nodes are skipped.
                if (node.ChildNodes.Count == 0)
                {
                    continue;
                }
                StockNewsModel finalStock = new StockNewsModel(node.OuterXml);
                bool isNewMsg = SaveToCategory(finalStock);
                // Only items new to CategoryBuffer reach Buffer and the returned list, so
                // overlapping responses add nothing twice.
                if (isNewMsg)
                {
                    lock (Buffer)
                    {
                        Buffer.Add(finalStock);
                    }
                    newList.Add(finalStock);
                }
            }

            return newList;
        }

        protected override NewsBase CreateNewsModel(string id, string restoreContent)
        {
            return new StockNewsModel(id, restoreContent);
        }

        public override void DoQuery()
        {
            Dictionary<string, string> _latestIDs;
            lock (CategoryBuffer)
            {
                // Last() gives the highest ID_Long in each category; its string ID becomes the
                // AFTER anchor.
                _latestIDs = CategoryBuffer.ToDictionary(k => k.Key, k => k.Value.Last().Value.ID);
            }

            string[] paramValues = new string[] { "DAIF", "AAFN", "2", "", "", "", "100", "1", "chn", "utf8" };
            // With an empty cache, one request goes out with no category, ID or direction, asking
            // for up to 100 items.
            if (_latestIDs.Count > 0)
            {
                _latestIDs.ToList().ForEach(keyAndID =>
                {
                    paramValues[3] = keyAndID.Key;
                    paramValues[4] = keyAndID.Value;
                    paramValues[5] = "AFTER";
                    string req = PrepareUrl(queryParamNames, paramValues);
                    HttpHelper.GetAsync(req, "utf-8");
                });
            }
            else
            {
                string req = PrepareUrl(queryParamNames, paramValues);
                HttpHelper.GetAsync(req, "utf-8");
            }
        }

        public override List<NewsBase> QueryWithReturn(string filter)
        {
            //filter param: category,num,id
            var queryParams = filter.Split(',');
            string category = queryParams[0];
            // For example "X,20" leaves beforeID and beforeTime at their maximum values, so the 20
            // highest IDs in category X are returned; num is capped at 100.
            int num = int.Parse(queryParams[1]);
            string beforeIDStr = queryParams.Length > 2 ? queryParams[2].Trim() : "";
            string beforeTimeStr = queryParams.Length > 3 ? queryParams[3].Trim() : "";
            if (num > 100)
                num = 100;

            long beforeID = !string.IsNullOrEmpty(beforeIDStr) ? StockNewsModel.CreateID(queryParams[2]) : long.MaxValue;
            DateTime beforeTime = !string.IsNullOrEmpty(beforeTimeStr) ? DateTime.ParseExact(beforeTimeStr, "yyyy-MM-dd HH:mm:ss", null) : DateTime.MaxValue;
            bool hasTimeFilter = !string.IsNullOrEmpty(beforeTimeStr);
            List<NewsBase> res;
            lock (CategoryBuffer)
            {
                if (!CategoryBuffer.ContainsKey(category))
                    res = new List<NewsBase>();
                else
                    res = CategoryBuffer[category].Values.OrderByDescending(n => n.Time).Where(n => n.Time <= beforeTime).OrderByDescending(n => n.ID_Long).Where(n => hasTimeFilter ? (n.ID_Long != beforeID) : (n.ID_Long < beforeID)).Take(num).Select(n => (NewsBase)n).ToList();
            }
            int realNums = res.Count;
            if (realNums == num)
                return res;
            // The next request is anchored at the oldest local hit, or at the caller's ID when
            // there are none.
            string qBeforeID = realNums == 0 ? beforeIDStr : res[realNums - 1].ID;
            int leftNums = num - realNums;//不够的数目
            // For example, with num 20 and 12 local hits, leftNums is 8; with a time filter, 100
            // items are requested and then filtered by time and cut to 8.
            string[] paramValues = new string[] { "DAIF", "AAFN", "2", category, qBeforeID, "BEFORE", hasTimeFilter ? "100" : leftNums.ToString(), "1", "chn", "utf8" };
            string req = PrepareUrl(queryParamNames, paramValues);
            LogManagement.Log(Key, "QueryWithReturn url:{0}", req);
            string resp;
            // On a failed request the partial local result is returned.
            if (HttpHelper.Get(req, out resp, "utf-8") == false)
            {
                return res;
            }
            // ToBuffer returns only newly cached items, so items already in the local result are
            // not appended again.
            List<StockNewsModel> newList = ToBuffer(resp);
            Save();
            // Fetched items are older than the local hits, so they follow them.
            if (hasTimeFilter)
                res.AddRange(newList.Where(n => n.Time <= beforeTime).OrderByDescending(n => n.Time).Take(leftNums));
            else
                res.AddRange(newList);
            return res;
        }
    }
}
