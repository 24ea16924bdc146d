using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace NewsLib.Utils
{
    /// <summary>
    /// Fetches a URL and decodes the body; the background form reports through OnAsyncResponseArrived.
    /// </summary>
    public class Http
    {
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Responses of one Http are handed on one at a time, so a provider's handler never runs twice at once.
        /// </summary>
        private readonly object responseLock = new object();

        public event Action<bool, string> OnAsyncResponseArrived = (isSuccess, data) => { };

        public void GetAsync(string url, string encoding)
        {
            Task.Run(() =>
            {
                string resp;
                bool isSuccess = Get(url, out resp, encoding);
                lock (responseLock)
                {
                    OnAsyncResponseArrived(isSuccess, resp);
                }
            });
        }

        /// <summary>
        /// On failure resp holds the error's text.
        /// </summary>
        public bool Get(string url, out string resp, string encoding)
        {
            try
            {
                byte[] body = client.GetByteArrayAsync(url).GetAwaiter().GetResult();
                resp = Encoding.GetEncoding(encoding).GetString(body);
                return true;
            }
            catch (Exception ex)
            {
                resp = ex.Message;
                return false;
            }
        }
    }
}
