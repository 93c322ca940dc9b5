/*
 * Checks that Secure.Encrypt gives a different text each time for the same input, that
 * Secure.Decrypt restores each of them, and that decrypting text that is not Base64 throws
 * FormatException.
 */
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
            // A value longer than one 16-byte block comes back whole.
            Assert.Equal("db-primary.reports.example.org", Secure.Decrypt(Secure.Encrypt("db-primary.reports.example.org")));
            Assert.Throws<FormatException>(() => Secure.Decrypt("not base64!"));
        }
    }
}
