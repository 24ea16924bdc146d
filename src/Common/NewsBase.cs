/*
 * Holds an item's ID, text and freshness, and serializes it as one "ID@@@content" line with CR, LF
 * and tab escaped; the two-argument constructor reverses that escaping when an item is reloaded
 * from such text.
 */
namespace NewsLib.Common
{
    public class NewsBase
    {
        public NewsBase(string id, string content)
        {
            this.ID = id;
            this.Content = StringHelper.ReplaceToRestore(content);
            this.IsFresh = false;
        }
        protected NewsBase() { }
        public string ID { get; set; }
        
        /// <summary>
        /// 新闻正文
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// 是否为新消息
        /// </summary>
        public bool IsFresh { get; set; }

        public override string ToString()
        {
            return this.ID.ToString() + "@@@" + StringHelper.ReplaceToSave(this.Content);
        }
    }
}
