// Stand-in for the two HTTP news feeds that HK_StockNews and HK_IPO poll (not to be had here): serves
// the NewsItem elements of news.xml at /news and the IPO elements of ipo.xml at /ipo, from a data
// folder read again on every request. Arguments: the listen prefix and the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace NewsFeed
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            string dataDir = args.Length > 1 ? args[1] : Path.Combine("stubs", "NewsFeed", "data");
            Start(prefix, dataDir);
            Console.WriteLine("news feed: {0}news and {0}ipo from {1}", prefix, dataDir);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix, string dataDir)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        // Stopped or closed.
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(c =>
                    {
                        // A request that meets the listener's stop, or a data file half rewritten, fails alone.
                        try
                        {
                            Serve(context, dataDir);
                        }
                        catch (Exception)
                        {
                            context.Response.Abort();
                        }
                    });
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListenerContext context, string dataDir)
        {
            var query = context.Request.QueryString;
            int max;
            if (!int.TryParse(query["max"], out max)) max = 100;
            IEnumerable<XElement> items;
            switch (context.Request.Url.AbsolutePath.Trim('/'))
            {
                case "news":
                    items = StockNews(XDocument.Load(Path.Combine(dataDir, "news.xml")), query["newstype"], query["id"], query["oper"]);
                    break;
                case "ipo":
                    items = XDocument.Load(Path.Combine(dataDir, "ipo.xml")).Descendants("IPO").Where(i => (string)i.Element("Type") == query["type"]);
                    break;
                default:
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
            }
            byte[] body = Encoding.UTF8.GetBytes(new XElement("Response", items.Take(max)).ToString(SaveOptions.DisableFormatting));
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.Close(body, false);
        }

        private static IEnumerable<XElement> StockNews(XDocument doc, string category, string id, string oper)
        {
            var items = doc.Descendants("NewsItem");
            if (!string.IsNullOrEmpty(category))
                items = items.Where(i => (string)i.Element("Category") == category);
            if (!string.IsNullOrEmpty(id))
            {
                long anchor = Number(id);
                items = items.Where(i => oper == "BEFORE" ? Number((string)i.Element("ID")) < anchor : Number((string)i.Element("ID")) > anchor);
            }
            return items.OrderByDescending(i => Number((string)i.Element("ID")));
        }

        /// <summary>
        /// The part of an ID after its last '.', without '_': "NOW.20261201_0001" gives 202612010001.
        /// </summary>
        private static long Number(string id)
        {
            return long.Parse(id.Substring(id.LastIndexOf('.') + 1).Replace("_", ""));
        }
    }
}
