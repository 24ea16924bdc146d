// Stand-in for the outside library CommonClassLib's NetInfo (not to be had here): the message that
// NewsClient and TcpPublisher exchange, written into one string and read back.
namespace CommonClassLib
{
    public class NetInfo
    {
        private const char Separator = '\u001F';

        public string code;
        public string accountNo;
        public string clientNo;
        public string errorCode;
        public string infoT;

        /// <summary>
        /// infoT stays the last field, so it comes back unchanged whatever it holds.
        /// </summary>
        public string MyToString()
        {
            return string.Join(Separator, code, accountNo, clientNo, errorCode, infoT);
        }

        public void MyReadString(string s)
        {
            string[] fields = s.Split(Separator, 5);
            code = fields[0];
            accountNo = fields.Length > 1 ? fields[1] : string.Empty;
            clientNo = fields.Length > 2 ? fields[2] : string.Empty;
            errorCode = fields.Length > 3 ? fields[3] : string.Empty;
            infoT = fields.Length > 4 ? fields[4] : string.Empty;
        }
    }
}
