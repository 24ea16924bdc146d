/*
 * Holds one client's numeric ID, user name, SubCodes string array and raw TelnoRioServerClient
 * connection.
 */
using CommonClassLib;
using FilterCommom;
using NewsLib.Utils;

namespace NewsLib
{
    public class ClientModel
    {
        public int ClientID { get; set; }

        public string UserName { set; get; }

        public string[] SubCodes { get; set; }

        public TelnoRioServerClient RawClient { get; set; }
    }
}
