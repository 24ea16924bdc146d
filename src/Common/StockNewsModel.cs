/*
 * Parses a stock news item from XML, taking the first Category, Date and Related_Stocks elements
 * into properties. Reloaded items come through NewsBase with a given ID, while received items read
 * their ID from the ID element and are marked fresh. ID_Long turns the textual ID into a number
 * through CreateID.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace NewsLib.Common
{
    public class StockNewsModel : NewsBase
    {
        public StockNewsModel(string id, string content)
            : base(id, content)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(content);
            // Each lookup takes the first matching element; when an element is missing, the
            // indexer yields null and reading InnerText makes the constructor throw.
            this.Category = xmlDoc.GetElementsByTagName("Category")[0].InnerText;
            this.Time = DateTime.Parse(xmlDoc.GetElementsByTagName("Date")[0].InnerText);
            this.RelatedStockStr = xmlDoc.GetElementsByTagName("Related_Stocks")[0].InnerText;
        }

        public StockNewsModel(string content)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(content);
            this.IsFresh = true;
            this.ID = xmlDoc.GetElementsByTagName("ID")[0].InnerText;
            this.Content = content;
            this.Category = xmlDoc.GetElementsByTagName("Category")[0].InnerText;
            this.Time = DateTime.Parse(xmlDoc.GetElementsByTagName("Date")[0].InnerText);
            this.RelatedStockStr = xmlDoc.GetElementsByTagName("Related_Stocks")[0].InnerText;
        }


        /// <summary>
        /// 新闻的唯一标识
        /// </summary>
        public long ID_Long
        {
            get 
            {
                // Recomputed on every read, so an unparsable ID reads as 0 and logs a warning each
                // time.
                return CreateID(ID);
            }
        }
        /// <summary>
        /// 新闻发送的时间
        /// </summary>
        public DateTime Time { get; set; }
        /// <summary>
        /// 新闻所属的分类
        /// </summary>
        public string Category { get; private set; }
        /// <summary>
        /// 相关的股票，该字段为Json格式
        /// </summary>
        public string RelatedStockStr { get; private set; }
        /// <summary>
        /// 将一个代表id的字符串转换为long类型的数字
        /// </summary>
        /// <param name="idStr"></param>
        /// <returns></returns>
        public static long CreateID(string idStr)
        {
            try
            {
                StringBuilder strb = new StringBuilder(idStr);
                //清除时间“.”之前的字符
                int indexDot = idStr.LastIndexOf('.') + 1;
                strb.Remove(0, indexDot);
                strb.Replace("_", "");
                return long.Parse(strb.ToString());
            }
            catch (Exception)
            {
                // Any failure, such as letters left after trimming, a value beyond long's range or
                // a null idStr, is logged as a warning and mapped to 0.
                CommonClassLib.Log.LogManagement.Log("HKStock", CommonClassLib.Log.Level.WARN, "wrong id format! idStr:{0}", idStr);
                return 0;
            }
        }
    }
}
