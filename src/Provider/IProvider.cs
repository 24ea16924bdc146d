using System.Collections.Generic;
using NewsLib.Common;

namespace NewsLib.Provider
{
    /// <summary>
    /// Each provider keeps its own news cache: Restore fills it at startup and Save writes it back
    /// to a local file.
    /// </summary>
    public interface IProvider
    {
        string Key { get; }
        /// <summary>
        /// 获取新闻状态；
        /// </summary>
        bool Status { get; }
        /// <summary>
        /// 初始化操作；返回恢复的新闻数量；
        /// </summary>
        int Restore();
        /// <summary>
        /// 查询新闻；
        /// </summary>
        void DoQuery();
        /// <summary>
        /// 获取当前市场上最新的三组新闻（9个）；
        /// </summary>
        List<NewsBase> GetRecently();
        List<NewsBase> GetLast(int count);

        /// <summary>
        /// Unlike DoQuery, this returns the matching news, and each implementation decides how
        /// filter is read.
        /// </summary>
        List<NewsBase> QueryWithReturn(string filter);
        /// <summary>
        /// 将缓存的新闻保存到本地文件；
        /// </summary>
        int Save();
    }
}
