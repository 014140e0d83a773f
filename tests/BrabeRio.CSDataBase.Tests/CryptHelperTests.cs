/*
 * These tests check CryptHelper's MD5 helpers against the digest of "abc" in three forms: Md5
 * gives upper-case hex, Md5Bytes gives the raw bytes, and GetMD5HashFromFile gives lower-case hex
 * and closes its stream. A read failure surfaces as an Exception with a fixed message prefix.
 */
using System;
using System.IO;
using System.Text;
using BrabeRio.CSDataBase.Common;
using Xunit;

namespace BrabeRio.CSDataBase.Tests
{
    public class CryptHelperTests
    {
        [Fact]
        public void Md5OfTextBytesAndStream()
        {
            var bytes = Encoding.UTF8.GetBytes("abc");
            var stream = new MemoryStream(bytes);

            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", CryptHelper.Md5("abc"));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", CryptHelper.Md5(bytes));
            Assert.Equal(Convert.FromHexString("900150983CD24FB0D6963F7D28E17F72"), CryptHelper.Md5Bytes("abc"));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", CryptHelper.GetMD5HashFromFile(stream));
            Assert.False(stream.CanRead);
        }

        [Fact]
        public void StreamFailureIsReported()
        {
            var stream = new MemoryStream();
            // Closing the stream first makes the read inside the helper fail.
            stream.Close();

            var error = Assert.Throws<Exception>(() => CryptHelper.GetMD5HashFromFile(stream));
            Assert.StartsWith("GetMD5HashFromFile() fail,error:", error.Message);
        }
    }
}
