using System;
using System.IO;
using System.Linq;
using NewsLib.Provider;

namespace NewsLib.Example
{
    /// <summary>
    /// Starts NewsLib: the two providers, NewsController, a TcpPublisher and a NewsClient that logs
    /// in and prints what arrives. Arguments: feed base URL, publisher address, port, data folder,
    /// user name. Each line typed is a query "category,count[,beforeID[,beforeTime]]"; an empty
    /// line ends.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string feedUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            string ip = args.Length > 1 ? args[1] : "127.0.0.1";
            int port = args.Length > 2 ? int.Parse(args[2]) : 8899;
            // The providers join the folder and the file name directly, so it ends with a separator.
            string dataDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args.Length > 3 ? args[3] : "data")) + Path.DirectorySeparatorChar;
            string user = args.Length > 4 ? args[4] : "demo";

            Directory.CreateDirectory(dataDir);
            var stockNews = new HK_StockNews(feedUrl + "news", dataDir);
            var ipo = new HK_IPO(feedUrl + "ipo", dataDir);
            NewsController.RegisterProvider(stockNews);
            NewsController.RegisterProvider(ipo);
            NewsController.OnProviderBeat += (provider, status) => Console.WriteLine("beat: {0} {1}", provider.Key, status);
            NewsController.Start();

            var publisher = new TcpPublisher(ip, port);
            Console.WriteLine("publisher {0}:{1} started: {2}", ip, port, publisher.Start());

            var client = new NewsClient(ip, port);
            client.OnConnected += (sender, e) => client.Login(user, user);
            client.OnLoginResultArrived += (isLogin, text) => Console.WriteLine("login: {0} {1}", isLogin, text);
            client.OnStockNewsArrived += news => news.ForEach(n => Console.WriteLine("stock news: {0} {1} {2:yyyy-MM-dd HH:mm:ss}", n.ID, n.Category, n.Time));
            client.OnIPONewsArrived += news => news.ForEach(n => Console.WriteLine("IPO: {0} {1:yyyy-MM-dd HH:mm} {2}", n.ID, n.ListingTime, n.IsUpComing ? "upcoming" : "listed"));
            client.Connect();

            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                var fields = line.Split(',');
                // A count that is missing or not a number is sent as 0, which QueryHKStock refuses.
                int count;
                int.TryParse(fields.Length > 1 ? fields[1] : string.Empty, out count);
                try
                {
                    client.QueryHKStock(fields[0], count, fields.Skip(2).ToArray());
                }
                catch (ArgumentException ex)
                {
                    Console.WriteLine("ArgumentException: " + ex.Message);
                }
            }

            NewsController.UnRegisterProvider(stockNews);
            NewsController.UnRegisterProvider(ipo);
            publisher.Stop();
        }
    }
}
