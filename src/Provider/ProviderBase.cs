/*
 * Common base for providers, holding the in-memory item list, an HTTP helper and an optional
 * line-based file store. Items carry a fresh flag: GetRecently reads the fresh items, Save appends
 * them to the store file and clears the flag, and Restore loads the file into the buffer at start.
 * Subclasses supply the key, which also names the file, as well as the query methods and the item
 * type through CreateNewsModel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NewsLib.Common;
using NewsLib.Utils;

namespace NewsLib.Provider
{
    public abstract class ProviderBase : IProvider
    {
        #region Local

        private bool status;
        private String baseUrl;
        private Http httpHelper;
        private bool isLocalSave;
        private String localDBPath;
        /// <summary>
        /// Save, GetRecently and GetLast lock on this list before reading or changing it, and
        /// subclasses share it as their lock object.
        /// </summary>
        protected List<NewsBase> Buffer = new List<NewsBase>();

        #endregion

        #region Public

        public abstract String Key { get; }

        public abstract void DoQuery();

        public abstract List<NewsBase> QueryWithReturn(String filter);

        #endregion

        #region Others

        public ProviderBase(String sourceUrl, String dbPath = "")
        {
            this.BaseUrl = sourceUrl;
            this.HttpHelper = new Http();
            // A null or empty path turns local saving off, and LocalDBPath then stays null.
            if (String.IsNullOrEmpty(dbPath))
                this.IsLocalSave = false;
            else
            {
                this.LocalDBPath = dbPath;
                this.IsLocalSave = true;
            }
        }

        protected String PrepareUrl(String[] paramNames, String[] values)
        {
            if (paramNames == null || values == null)
                return this.BaseUrl;
            if (paramNames.Length == 0 || values.Length == 0)
                return this.BaseUrl;
            if (paramNames.Length != values.Length)
                return this.BaseUrl;
            var builder = new StringBuilder();
            builder.Append("?");
            for (int i = 0; i < paramNames.Length; i++)
            {
                builder.Append(paramNames[i]);
                builder.Append("=");
                // Values are appended as given, without URL escaping.
                builder.Append(values[i]);
                builder.Append("&");
            }
            // This drops the trailing &; for example, names {a,b} with values {1,2} give
            // BaseUrl?a=1&b=2.
            builder.Length -= 1;
            return BaseUrl + builder.ToString();
        }

        public bool Status { get => status;  protected set => status=value; }
        protected String BaseUrl { get => baseUrl;  set => baseUrl=value; }
        protected Http HttpHelper { get => httpHelper;  set => httpHelper=value; }
        protected bool IsLocalSave { get => isLocalSave;  set => isLocalSave=value; }
        protected String LocalDBPath { get => localDBPath;  set => localDBPath=value; }

        public virtual int Restore()
        {
            // With no db path this is a no-op, and Save writes nothing.
            if (!IsLocalSave) return 0;

            // Key is appended straight to the path, so LocalDBPath needs its own trailing
            // separator; for example, data/ plus IPO gives data/IPO.db.
            var dbpath = LocalDBPath + Key + ".db";
            if (!File.Exists(dbpath)) return 0;

            var num = 0;

            foreach (var line in File.ReadLines(dbpath))
            {
                if (String.IsNullOrWhiteSpace(line)) continue;
                // Each line is read as id@@@content. Only the first two parts are used, and a line
                // with no separator throws.
                var parts = line.Split(new String[] { "@@@" }, StringSplitOptions.None);
                var id = parts[0];
                var restoreContent = parts[1];

                var model = CreateNewsModel(id, restoreContent);
                Buffer.Add(model);
                num++;
            }
            return num;
        }

        protected virtual NewsBase CreateNewsModel(String id,String restoreContent)
        {
            return new NewsBase(id, restoreContent);
        }

        public virtual int Save()
        {
            var list = default(List<NewsBase>);
            lock (Buffer)
            {
                // With local saving off, nothing is written, but the fresh items are still counted
                // and unflagged, so the return value is the number handled, not the number
                // written.
                list = Buffer.Where(n => n.IsFresh).ToList();
                var dbpath = LocalDBPath + Key + ".db";
                if (list.Count > 0 && IsLocalSave)
                    File.AppendAllLines(dbpath, list.Select(n => n.ToString()));
                // Flags are cleared under the lock, after the write, so an overlapping Save cannot
                // append the same items again; if the append throws, they stay fresh and are tried
                // again.
                list.ForEach(n => n.IsFresh = false);
            }
            return list.Count;
        }

        public virtual List<NewsBase> GetRecently()
        {
            List<NewsBase> result;
            lock (Buffer)
            {
                // The result is a copy, so callers can iterate while the buffer keeps changing;
                // the fresh flags are left untouched.
                result = Buffer.Where(n => n.IsFresh).ToList();
            }
            return result;
        }

        public virtual List<NewsBase> GetLast(int lastCount)//取得指定数量最新的n条记录
        {
            lock (Buffer)
            {
                if (lastCount > Buffer.Count) return Buffer.ToList();
                // Returns the tail of the list: for example, 150 items with lastCount 100 skip 50.
                // A count of zero or less gives an empty list.
                return Buffer.Skip(Buffer.Count - lastCount).ToList();
            }
        }
        #endregion
    }
}
