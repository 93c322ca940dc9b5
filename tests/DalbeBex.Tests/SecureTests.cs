using System;
using Xunit;

namespace DalbeBex.Tests
{
    public class SecureTests
    {
        [Fact]
        public void EncryptThenDecryptRoundTripsWithAFreshSaltEachTime()
        {
            string first = Secure.Encrypt("dalbebex-host");
            string second = Secure.Encrypt("dalbebex-host");

            Assert.NotEqual(first, second);
            Assert.Equal("dalbebex-host", Secure.Decrypt(first));
            Assert.Equal("dalbebex-host", Secure.Decrypt(second));
            Assert.Throws<FormatException>(() => Secure.Decrypt("not base64!"));
        }
    }
}
