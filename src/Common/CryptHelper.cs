/*
 * Computes MD5 digests of UTF-8 text, byte arrays and streams. The string-returning helpers format
 * the 16-byte digest as 32 uppercase hex characters. The stream helper formats it in lowercase and
 * closes the stream it was given. Md5Bytes returns the raw digest with no formatting.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BrabeRio.CSDataBase.Common
{
    public class CryptHelper
    {
        #region MD5加密
        /// <summary>
        /// MD5加密，返回大写结果
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string Md5(string text)
        {
            return Md5(text, Encoding.UTF8);
        }

        /// <summary>
        /// MD5加密，返回大写结果
        /// 支持大文件的MD5加密
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string Md5(byte[] bytes)
        {
            return Md5FromBytes(bytes, Encoding.UTF8);
        }

        /// <summary>
        /// MD5加密，返回大写结果
        /// </summary>
        /// <param name="text"></param>
        /// <param name="enc"></param>
        /// <returns></returns>
        private static string Md5(string text, Encoding enc)
        {
            // The text is encoded before hashing, and public callers always pass UTF-8, so equal
            // strings give equal digests. Null text makes GetBytes throw.
            byte[] buffer = enc.GetBytes(text);
            using (var md5Provider = new MD5CryptoServiceProvider())
            {
                byte[] computeBuffer = md5Provider.ComputeHash(buffer);
                // BitConverter.ToString gives dash-separated uppercase pairs: for example, bytes
                // 0x0A,0xFF become "0A-FF", and removing the dashes gives "0AFF".
                string md5 = BitConverter.ToString(computeBuffer);

                return md5.Replace("-", "");
            }
        }
        /// <summary>
        /// MD5加密，返回大写结果
        /// 支持大文件的MD5加密
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="enc"></param>
        /// <returns></returns>
        private static string Md5FromBytes(byte[] bytes, Encoding enc)
        {
            using (var md5Provider = new MD5CryptoServiceProvider())
            {
                // Hashes the whole array in memory, unlike GetMD5HashFromFile, which reads from a
                // stream.
                byte[] computeBuffer = md5Provider.ComputeHash(bytes);
                string md5 = BitConverter.ToString(computeBuffer);
                return md5.Replace("-", "");
            }
        }

        /// <summary>
        /// MD5加密字符串，返回byte数组
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static byte[] Md5Bytes(string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            using (var md5Provider = new MD5CryptoServiceProvider())
            {
                // Returns the 16 raw digest bytes; callers that need text must format them
                // themselves.
                return md5Provider.ComputeHash(buffer);
            }
        }

        public static string GetMD5HashFromFile(Stream fileStream)
        {
            try
            {
                using var md5 = new MD5CryptoServiceProvider();
                // ComputeHash reads from the stream's current position to its end.
                byte[] retVal = md5.ComputeHash(fileStream);
                // The caller's stream is closed here, so it cannot be reused after this call.
                fileStream.Close();

                var sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // "x2" gives two lowercase digits per byte, so 0x0A becomes "0a"; this output
                    // differs in case from Md5's.
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                fileStream?.Close();
                // The stream is closed on failure too, then a new Exception is thrown that carries
                // only the original message text.
                throw new Exception("GetMD5HashFromFile() fail,error:" + ex.Message);
            }
        }
        #endregion
    }
}
