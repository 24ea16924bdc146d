/*
 * Keeps a set of news providers and polls them on one background thread. Registering restores a
 * provider's stored items and unregistering saves them. Start launches a loop that, after each
 * pause of Interval milliseconds, takes a snapshot of the set. For each provider it reports any
 * fresh items through OnNewsArrived, saves them, sends new requests and reports status through
 * OnProviderBeat. The query methods look up the same providers by key, and every access to the set
 * is under a lock on it, so providers can be added or removed while the loop runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommonClassLib;
using Log = CommonClassLib.Log;
using NewsLib.Common;
using NewsLib.Provider;

namespace NewsLib
{
    public static class NewsController
    {
        /// <summary>
        /// Pause in milliseconds after each full pass over the providers, so a new pass starts 5 s
        /// after the previous one ended.
        /// </summary>
        private static int Interval = 5000;
        private static HashSet<IProvider> Providers = new HashSet<IProvider>();
        private static Thread workThread;
        /// <summary>
        /// Both events start with an empty handler, so Invoke works with no subscribers; the loop
        /// raises them on the worker thread, not on the thread that called Start.
        /// </summary>
        public static event Action<string,List<NewsBase>> OnNewsArrived = (key, newses) => { };
        public static event Action<IProvider,bool> OnProviderBeat = (provider, status) => { };

        public static void RegisterProvider(IProvider provider)
        {
            // Restore runs before the provider joins the set, so its stored items are already in
            // its buffer when the loop first polls it.
            var num = provider.Restore();
            lock (Providers)
            {
                Providers.Add(provider);
            }
            Log.LogManagement.Log("provider", "{0} registered. restore:{1}",new string[] {provider.Key,num.ToString()});
        }

        public static void UnRegisterProvider(IProvider provider)
        {
            var num = 0;
            lock (Providers)
            {
                if (Providers.Contains(provider))
                {
                    // Saved before removal, so its fresh items are written while the provider is
                    // still registered.
                    num = provider.Save();
                    Providers.Remove(provider);
                    Log.LogManagement.Log("provider", "{0} unregistered. save:{1}", new string[] { provider.Key, num.ToString() });
                }
            }
        }

        public static void Start()
        {
            // Only the first call creates the thread; later calls return at once, and the loop has
            // no exit.
            if (workThread != null) return;

            workThread = new Thread(() =>
            {
                while (true)
                {
                    List<IProvider> list;
                    // Copying the set lets providers be registered or removed during a pass
                    // without holding the lock while providers do their work.
                    lock (Providers) { list = Providers.ToList(); }
                    Log.LogManagement.Log("provider", "loop started. providers:{0}", new string[] { list.Count.ToString() });
                    list.ForEach(p =>
                    {
                        // A provider that throws is logged and skipped for this pass, so the
                        // loop goes on polling the others.
                        try
                        {
                            var newses = p.GetRecently();
                            if (newses.Count > 0)
                            {
                                OnNewsArrived.Invoke(p.Key, newses);
                                Log.LogManagement.Log("provider", "{0} notifyed.", new string[] { p.Key });
                            }
                            // GetRecently must come before Save: Save clears the fresh flags that
                            // GetRecently filters on, so swapping them would drop every
                            // notification.
                            var num = p.Save();
                            Log.LogManagement.Log("provider", "{0} saved {1} to db.", new string[] { p.Key, num.ToString() });
                            // In HK_IPO these requests are asynchronous, so the status reported
                            // next reflects earlier responses, and new items appear as fresh in a
                            // later pass.
                            p.DoQuery();
                            Log.LogManagement.Log("provider", "{0} requested.", new string[] { p.Key });
                            OnProviderBeat.Invoke(p,p.Status);
                        }
                        catch (Exception ex)
                        {
                            Log.LogManagement.Log("provider", Log.Level.Error, "{0} failed: {1}", new string[] { p.Key, ex.ToString() });
                        }
                    });
                    Thread.Sleep(Interval);
                }
            });
            workThread.Name = "NewsController_WorkThread";
            // A background thread, so the endless loop does not keep the process alive.
            workThread.IsBackground = true;
            workThread.Start();
        }

        public static List<NewsBase> GetAllNews()
        {
            List<IProvider> list;
            lock (Providers) { list = Providers.ToList(); }
            var modelList = new List<NewsBase>();
            // Up to 100 items per provider, joined in set order; for example, providers holding
            // 150 and 40 items give 100 + 40 = 140.
            list.ForEach(p =>
            {
                modelList.AddRange(p.GetLast(100));
            });

            return modelList;
        }

        public static List<NewsBase> GetProviderNews(string providerKey)
        {
            IProvider provider = null;
            lock (Providers) { provider = Providers.FirstOrDefault(p => p.Key == providerKey); }
            // An unknown key gives an empty list rather than null.
            if (provider == null) return new List<NewsBase>();
            return provider.GetLast(100);
        }

        public static List<NewsBase> GetProviderNews(string providerKey,string querysParamStr)
        {
            IProvider provider = null;
            lock (Providers) { provider = Providers.FirstOrDefault(p => p.Key == providerKey); }
            if (provider == null) return new List<NewsBase>();
            return provider.QueryWithReturn(querysParamStr);
        }
    }
}
