/*
 * Checks the licence code directly, without the window: licences are signed with a private key for
 * one PC code and verified with the matching public key, PC codes are derived from identity
 * strings and validated, and the signing key is sealed and reopened with a password. Two keys are
 * made once and shared by all tests, and a fresh random PC code is made per run, so no test rests
 * on fixed data.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;
using ZalneLor;

namespace TorlaVo.Tests
{
    // The License Manager's jobs through the code its window runs: a signing identity, licences
    // for a PC code, and the password-sealed signing backup.
    public class LicenseTests
    {
        /// <summary>
        /// PC code from a random identity and an empty second part; the tests treat it as valid and
        /// derive invalid codes from it.
        /// </summary>
        static readonly string Pc = LicenseCore.CodeForIdentity(Guid.NewGuid().ToString("D"), "");
        // Making a 3072-bit key is slow under Mono, so the tests share two.
        static readonly string Key = NewKey(), OtherKey = NewKey();
        /// <summary>
        /// Exports the new key with its private parameters as XML.
        /// </summary>
        static string NewKey() { using (var rsa = LicenseCore.Rsa()) return rsa.ToXmlString(true); }
        /// <summary>
        /// Loads a private key and exports only its public half, which is what Verify is given.
        /// </summary>
        static string PublicOf(string key) { using (var rsa = LicenseCore.Rsa()) { rsa.FromXmlString(key); return rsa.ToXmlString(false); } }

        [Fact]
        public void SignedLicenceVerifiesOnlyForItsPcAndUnchanged()
        {
            string key = Key, license = LicenseCore.Sign(key, Pc, "Customer", "Order 1");
            Assert.Equal("Customer", LicenseCore.Verify(license, PublicOf(key), Pc).Customer);
            string other = LicenseCore.CodeForIdentity(Guid.NewGuid().ToString("D"), "");
            Assert.Contains("another PC", Assert.Throws<InvalidOperationException>(() => LicenseCore.Verify(license, PublicOf(key), other)).Message);
            // Replaces every occurrence of the four characters at offset 20 with a different four,
            // so the licence text changes whatever those characters were.
            string changed = license.Replace(license.Substring(20, 4), license.Substring(20, 4) == "AAAA" ? "BBBB" : "AAAA");
            Assert.Throws<InvalidDataException>(() => LicenseCore.Verify(changed, PublicOf(key), Pc));
            // A key with its private parts is refused, and so is another identity's key.
            Assert.Throws<InvalidDataException>(() => LicenseCore.Verify(license, key, Pc));
            Assert.Throws<InvalidDataException>(() => LicenseCore.Verify(license, PublicOf(OtherKey), Pc));
        }

        [Fact]
        public void SigningRefusesAnInvalidPcCodeOrCustomer()
        {
            string key = Key;
            // A truncated PC code and a whitespace-only customer are each refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => LicenseCore.Sign(key, Pc.Substring(0, 69), "Customer", ""));
            Assert.Throws<ArgumentException>(() => LicenseCore.Sign(key, Pc, " ", ""));
        }

        [Fact]
        public void PcCodeRules()
        {
            Assert.True(LicenseCore.IsPcCode(Pc));
            // Derivation is deterministic, and the second argument takes part in it.
            Assert.Equal(LicenseCore.CodeForIdentity("a", "b"), LicenseCore.CodeForIdentity("a", "b"));
            Assert.NotEqual(LicenseCore.CodeForIdentity("a", ""), LicenseCore.CodeForIdentity("a", "b"));
            Assert.False(LicenseCore.IsPcCode(Pc.Substring(0, 69)));
            // Swapping the prefix or lowercasing the rest makes an otherwise valid code fail.
            Assert.False(LicenseCore.IsPcCode("MBPC2-" + Pc.Substring(6)));
            Assert.False(LicenseCore.IsPcCode("MBPC1-" + Pc.Substring(6).ToLowerInvariant()));
            // A whitespace-only first part is refused.
            Assert.Throws<ArgumentException>(() => LicenseCore.CodeForIdentity(" ", "firmware"));
        }

        [Fact]
        public void SigningBackupOpensOnlyWithItsPasswordAndUnchanged()
        {
            string key = Key;
            byte[] sealedKey = SigningBackup.Seal(key, "correct horse battery");
            // The sealed bytes must open back to the exact key XML.
            Assert.Equal(key, SigningBackup.Open(sealedKey, "correct horse battery"));
            Assert.Throws<InvalidDataException>(() => SigningBackup.Open(sealedKey, "wrong password here"));
            // Flipping the lowest bit of one byte must make Open fail with the same exception as a
            // wrong password.
            sealedKey[40] ^= 1;
            Assert.Throws<InvalidDataException>(() => SigningBackup.Open(sealedKey, "correct horse battery"));
        }
    }
}
