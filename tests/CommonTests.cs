/*
 * xUnit checks that unpadded URL-safe Base64 decodes to the expected UTF-8 text and that a file's
 * MD5 comes back as lowercase hex.
 */
using System;
using System.IO;
using Xunit;

namespace ELDERA.Plugin.SELDEBEX.Tests
{
    public class CommonTests
    {
        [Fact]
        public void UrlSafeBase64WithoutPaddingDecodesToUtf8()
        {
            // The input has 11 characters, so it needs padding to 12, and it contains both '-' and
            // '_' to exercise the character swap.
            Assert.Equal("密??密", CA.Common.Common.FromUrlSafeBase64String("5a-GPz_lr4Y"));
        }

        [Fact]
        public void Md5OfAFileIsLowercaseHex()
        {
            String path = Path.GetTempFileName();
            File.WriteAllText(path, "hello");
            Assert.Equal("5d41402abc4b2a76b9719d911017c592", CA.Common.Common.GetMD5HashFromFile(path));
        }
    }
}
