/*
 * Checks the update client against a local HTTPS UpdateServer.Server. The steps are fetching and
 * parsing the manifest, downloading the package and verifying it. The tests also cover the
 * refusals when the served hash or the manifest size disagree, the manifest parser's rules and
 * numeric version comparison. Serve sets the process-wide certificate callback to accept only that
 * server's certificate, and Dispose stops the server and clears the callback again.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Belrevex.Tools;
using Xunit;

namespace Tools.Tests
{
    public class UpdaterTests : IDisposable
    {
        readonly string dir = T.TempDir();
        UpdateServer.Server server;

        /// <summary>The update-server stand-in on a free port, trusted by this process only.</summary>
        UpdateServer.Server Serve(byte[] package, bool wrongHash)
        {
            string pkg = Path.Combine(dir, "paket.exe");
            File.WriteAllBytes(pkg, package);
            // Port 0 leaves the choice to the system; Check reads the real port back from Port.
            server = new UpdateServer.Server(pkg, "26.14", "127.0.0.1", 0, wrongHash, dir);
            string thumb = server.Certificate.GetCertHashString();
            // The err argument is ignored, so the thumbprint alone decides whether a certificate
            // passes.
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, err) => cert != null && cert.GetCertHashString() == thumb;
            return server;
        }

        public void Dispose()
        {
            if (server != null) server.Stop();
            ServicePointManager.ServerCertificateValidationCallback = null;
        }

        static Manifest Check(UpdateServer.Server s)
        {
            // Get and FetchFile are reached through T.Call, which rethrows the inner exception so
            // Assert.Throws sees the real one.
            byte[] raw = (byte[])T.Call(typeof(Updater), "Get", "https://127.0.0.1:" + s.Port + "/guncelleme/stable.json?t=1", 8000);
            return UpdateCore.Parse(raw);
        }

        static void Fetch(Manifest m, string target)
        {
            T.Call(typeof(Updater), "FetchFile", m, target, (Action<long>)(done => { }));
        }

        [Fact]
        public void CheckDownloadVerify_GetsTheServedPackage()
        {
            byte[] pkg = Encoding.ASCII.GetBytes(new string('k', 200000));
            Manifest m = Check(Serve(pkg, false));
            Assert.Equal("26.14", m.Version);
            // A result above 0 means the served version is newer than the one compared against.
            Assert.True(UpdateCore.CompareVersions(m.Version, "26.13") > 0);

            string target = Path.Combine(dir, "BelvaTor_V26_14_Kurulum.exe");
            Fetch(m, target);
            Assert.Equal(pkg, File.ReadAllBytes(target));
            Assert.True((bool)T.Call(typeof(Updater), "VerifyFile", target, m));
        }

        [Fact]
        public void Download_NotMatchingTheManifest_IsRefusedAndLeavesNoFile()
        {
            Manifest m = Check(Serve(new byte[5000], true));
            string target = Path.Combine(dir, "BelvaTor_V26_14_Kurulum.exe");
            Exception ex = Assert.Throws<Exception>(() => Fetch(m, target));
            Assert.Equal("indirilen dosya doğrulanamadı", ex.Message);
            // Neither the target nor its .part file may remain after the refused download.
            Assert.False(File.Exists(target) || File.Exists(target + ".part"));

            // A manifest that understates the size is refused as soon as more bytes arrive.
            m.Size = 4000;
            // The manifest now expects 4000 bytes while 5000 are served, so the size check fails
            // before the hash is reached.
            ex = Assert.Throws<Exception>(() => Fetch(m, target));
            Assert.Equal("indirilen dosya boyutu farklı", ex.Message);
            Assert.False(File.Exists(target) || File.Exists(target + ".part"));
        }

        [Fact]
        public void Parse_ReadsAManifest_AndThrowsOnABadOne()
        {
            string h = new string('a', 64);
            Manifest m = UpdateCore.Parse(Encoding.UTF8.GetBytes("\uFEFF{\"product\":\"BelvaTor\",\"channel\":\"stable\",\"version\":\"26.14\",\"sha256\":\"" + h +
                "\",\"size\":1234,\"notes\":\"n\",\"date\":\"2025-01-02\",\"url\":\"https://h/guncelleme/p.exe\"}"));
            Assert.Equal(new object[] { "BelvaTor", "stable", "26.14", h, 1234L, "n", "2025-01-02", "https://h/guncelleme/p.exe" },
                new object[] { m.Product, m.Channel, m.Version, m.Sha256, m.Size, m.Notes, m.Date, m.Url });

            // Each bad input breaks one rule: not JSON, not an object, no sha256, size 0, an http
            // url, and a version with path characters.
            foreach (string bad in new[] {
                "<html>bakım</html>",
                "[1,2]",
                "{\"version\":\"26.14\",\"size\":1,\"url\":\"https://h/p\"}",
                "{\"version\":\"26.14\",\"sha256\":\"" + h + "\",\"size\":0,\"url\":\"https://h/p\"}",
                "{\"version\":\"26.14\",\"sha256\":\"" + h + "\",\"size\":1,\"url\":\"http://h/p\"}",
                "{\"version\":\"../x\",\"sha256\":\"" + h + "\",\"size\":1,\"url\":\"https://h/p\"}" })
                Assert.Throws<Exception>(() => UpdateCore.Parse(Encoding.UTF8.GetBytes(bad)));
        }

        [Theory]
        [InlineData("26.13", "26.9", 1)]
        [InlineData("9.4", "9.4.0", 0)]
        [InlineData("9.4.2", "10", -1)]
        [InlineData("26.13", "26.13", 0)]
        public void CompareVersions_ComparesPartsAsNumbers(string a, string b, int sign)
        {
            // Parts compare as numbers, so 26.13 beats 26.9, 9.4 equals 9.4.0, and 9.4.2 is below
            // 10.
            Assert.Equal(sign, Math.Sign(UpdateCore.CompareVersions(a, b)));
        }
    }
}
