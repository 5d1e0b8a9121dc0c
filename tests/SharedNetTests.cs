using System.Security.Cryptography;
using System.Text;
using RenteRix.Shared.Net;
using Xunit;

namespace IFighter.Launcher.Tests
{
    public class LaunchUrlTests
    {
        internal const string Token = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        internal const string Link = "ifighter://start?token=" + Token + "&host=127.0.0.1&port=7000";

        [Fact]
        public void GoodLinkGivesTokenHostAndPort()
        {
            Assert.True(LaunchUrl.TryParse(Link, out string token, out string host, out int port));
            Assert.Equal(Token, token);
            Assert.Equal("127.0.0.1", host);
            Assert.Equal(7000, port);
        }

        /// <summary>
        /// The refused cases, in order: a token with uppercase hex, a 16-digit token, the action
        /// stop, port 70000, which is above 65535, and a host that holds an encoded space.
        /// </summary>
        [Theory]
        [InlineData("ifighter://start?token=0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef&port=7000")]
        [InlineData("ifighter://start?token=0123456789abcdef&port=7000")]
        [InlineData("ifighter://stop?token=" + Token + "&port=7000")]
        [InlineData("ifighter://start?token=" + Token + "&port=70000")]
        [InlineData("ifighter://start?token=" + Token + "&host=a%20b&port=7000")]
        public void BadLinkIsRefused(string url)
        {
            Assert.False(LaunchUrl.TryParse(url, out _, out _, out _));
        }
    }

    public class PatchManifestTests
    {
        const string Hash = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
        const string Good = "{\"version\": \"1.2.3\", \"url\": \"https://game.example/download/files.txt\", \"sha256\": \"" + Hash + "\", \"size\": 1234}";

        [Fact]
        public void GoodManifestIsRead()
        {
            Assert.True(PatchManifest.TryParse(Good, out PatchManifest m));
            Assert.Equal("1.2.3", m.Version);
            Assert.Equal("https://game.example/download/files.txt", m.Url);
            Assert.Equal(Hash, m.Sha256);
            Assert.Equal(1234, m.Size);
        }

        /// <summary>
        /// Each pair swaps one field of Good for a bad value: a version that is not all numbers, a
        /// hash of 8 digits instead of 64, and size 0.
        /// </summary>
        [Theory]
        [InlineData("\"1.2.3\"", "\"1.2.x\"")]
        [InlineData(Hash, "00112233")]
        [InlineData("1234", "0")]
        public void BadFieldIsRefused(string field, string bad)
        {
            Assert.False(PatchManifest.TryParse(Good.Replace(field, bad), out PatchManifest m));
            // A refused manifest also leaves the out value null.
            Assert.Null(m);
        }

        [Fact]
        public void VersionsCompareByNumber()
        {
            Assert.True(PatchManifest.CompareVersions("1.10", "1.9") > 0);
            Assert.Equal(0, PatchManifest.CompareVersions("1.2", "1.2.0.0"));
            Assert.True(PatchManifest.CompareVersions("1.x", "0.1") < 0);
        }

        [Fact]
        public void OnlyListedHttpsHostsAreTrusted()
        {
            // Only https on game.example itself passes; plain http, a subdomain and a user part in
            // the address are all refused, and a loopback http address passes only when the second
            // argument is true.
            Assert.True(PatchManifest.IsTrustedUrl("https://game.example/download/patch.json", false));
            Assert.False(PatchManifest.IsTrustedUrl("http://game.example/download/patch.json", false));
            Assert.False(PatchManifest.IsTrustedUrl("https://cdn.game.example/download/patch.json", false));
            Assert.False(PatchManifest.IsTrustedUrl("https://user@game.example/download/patch.json", false));
            Assert.False(PatchManifest.IsTrustedUrl("http://127.0.0.1:7080/download/patch.json", false));
            Assert.True(PatchManifest.IsTrustedUrl("http://127.0.0.1:7080/download/patch.json", true));
        }

        [Fact]
        public void SignatureFromAnotherKeyIsRefused()
        {
            PatchManifest.TryParse(Good, out PatchManifest m);
            using (RSA other = RSA.Create())
            {
                // This signature is made with a freshly created key over the files-purpose signed
                // text, using SHA-256 and PKCS#1 padding; the check must still refuse it.
                m.Signature = System.Convert.ToBase64String(other.SignData(Encoding.UTF8.GetBytes(m.SignedText(PatchManifest.FilesPurpose)),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            Assert.False(m.HasValidSignature(PatchManifest.FilesPurpose));
        }
    }
}
