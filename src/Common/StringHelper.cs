/*
 * Provides the escaping that keeps news text on one stored line, plus a hash-based text key.
 * ReplaceToSave swaps CR, LF and tab for marker strings and ReplaceToRestore swaps them back.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace NewsLib.Common
{
    public static class StringHelper
    {
        /// <summary>
        /// Each byte becomes its decimal digits with no padding, so bytes 10 and 255 give "10255"
        /// and the hash text is between 16 and 48 characters long.
        /// </summary>
        private static Func<byte, string> funcSelect = b => b.ToString();

        /// <summary>
        /// 替换正文里的不能保存的字符
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static string ReplaceToSave(string content)
        {
            return content.Replace("\r", "@\\@r@").Replace("\n", "@\\@n@").Replace("\t", "@\\@t@");
       
        }

        /// <summary>
        /// 将不能保存的字符还原
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static string ReplaceToRestore(string content)
        {
            return content.Replace("@\\@r@", "\r").Replace("@\\@n@", "\n").Replace("@\\@t@", "\t");
       
        }

        /// <summary>
        /// 计算对象的Hash值
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string GetMD5(string str)
        {
            byte[] content = Encoding.UTF8.GetBytes(str);
            using MD5 md5 = new MD5CryptoServiceProvider();
            byte[] sresult = md5.ComputeHash(content);
            return string.Join("", sresult.Select(funcSelect).ToArray());
        }
    }
}
