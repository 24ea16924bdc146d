/*
 * Builds a new-share listing item from an XML document whose ListingDate element gives the day,
 * turning it into a listing moment that IsUpComing compares with the local clock. The two-argument
 * constructor reloads a stored item through NewsBase, while the one-argument form takes freshly
 * received XML and keys it by its MD5 text.
 */
using System;
using System.Xml;

namespace NewsLib.Common
{
    public class IPONewsModel : NewsBase
    {
        public IPONewsModel(string id, string content)
            :base(id, content)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(content);
            this.ListingTime = CreateListingTime(xmlDoc.GetElementsByTagName("ListingDate")[0]);
        }
        public IPONewsModel(string content)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(content);
            // The ID is derived from the whole content, so identical XML always yields the same
            // ID.
            this.ID = StringHelper.GetMD5(content);
            this.Content = content;
            this.IsFresh = true;
            this.ListingTime = CreateListingTime(xmlDoc.GetElementsByTagName("ListingDate")[0]);
        }

        protected DateTime CreateListingTime(XmlNode node)
        {
            // A bare date parses to midnight, so the result is 09:30 that day; any time of day in
            // the text is shifted by the same 9 hours 30 minutes.
            DateTime listingTime = DateTime.Parse(node.InnerText);
            listingTime = listingTime.AddHours(9);
            return listingTime.AddMinutes(30);
        }
        /// <summary>
        /// 新股上市时间
        /// </summary>
        public DateTime ListingTime { get; private set; }

        /// <summary>
        /// 是否是未来的还没有上市的股票
        /// </summary>
        public bool IsUpComing
        {
            get { return this.ListingTime > System.DateTime.Now; }
        }
    }
}
