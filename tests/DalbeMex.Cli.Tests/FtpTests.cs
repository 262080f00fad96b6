/*
 * Runs the FTP download verbs against a real local FTP server over a folder built for each test:
 * remote holds a.mp3, b.txt and sub/c.txt, and a.mp3 gets a fixed UTC modification time. Each test
 * starts its own FtpServer on a free port, runs a verb through _Run as the anonymous user, and
 * disposes the server before checking what landed under the test root. Times are compared in UTC
 * while the child runs in Asia/Tokyo, so any local conversion of the remote time would show up as
 * a nine-hour offset. The FTPS test first builds a throwaway CA and a server certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace DalbeMex.Cli.Tests
{
    public class FtpTests : IDisposable
    {
        // The remote time must come down unchanged whatever the local time zone.
        private static readonly Dictionary<string, string> s_tokyo = new() { ["TZ"] = "Asia/Tokyo" };
        /// <summary>
        /// The time has no fractional seconds, so a time reported to the second can match it
        /// exactly.
        /// </summary>
        private static readonly DateTime s_remoteTime = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        private readonly string m_root = Directory.CreateTempSubdirectory("dalbemex").FullName;
        private readonly string m_remote;

        public FtpTests()
        {
            m_remote = Path.Combine(m_root, "remote");
            Directory.CreateDirectory(Path.Combine(m_remote, "sub"));
            File.WriteAllText(Path.Combine(m_remote, "a.mp3"), "a");
            File.WriteAllText(Path.Combine(m_remote, "b.txt"), "b");
            File.WriteAllText(Path.Combine(m_remote, "sub", "c.txt"), "c");
            // Only a.mp3 gets the fixed time; the assertions check just that file's time.
            File.SetLastWriteTimeUtc(Path.Combine(m_remote, "a.mp3"), s_remoteTime);
        }

        public void Dispose()
        {
            Directory.Delete(m_root, true);
        }

        [Fact]
        public void DownloadFtpDirectory_TakesTheFolderFilesWithTheirTimesInAnyTimeZone_NotItsSubfolder()
        {
            using (var server = new FtpServer(m_remote))
            {
                _Run(server, s_tokyo, out _, "download-ftp-directory", "--remote-directory-path", "/",
                    "--local-directory-path", "local");
            }

            var local = Path.Combine(m_root, "local");
            // GetFileSystemEntries lists folders too, so a missing 'sub' entry shows that the
            // subfolder was not copied.
            Assert.Equal(["a.mp3", "b.txt"], Directory.GetFileSystemEntries(local).Select(Path.GetFileName).Order());
            Assert.Equal(s_remoteTime, File.GetLastWriteTimeUtc(Path.Combine(local, "a.mp3")));
        }

        [Theory]
        [InlineData("--filter", "*.mp3")]
        [InlineData("--regex-filter", "mp3")]
        public void DownloadFtpDirectory_WithAFilter_TakesOnlyMatchingFiles(string option, string pattern)
        {
            using (var server = new FtpServer(m_remote))
            {
                _Run(server, [], out _, "download-ftp-directory", "--remote-directory-path", "/",
                    "--local-directory-path", "local", option, pattern);
            }

            // Both filters leave only a.mp3: the wildcard must cover the whole name, while the
            // regex 'mp3' matches anywhere and still excludes b.txt.
            Assert.Equal(["a.mp3"], Directory.GetFiles(Path.Combine(m_root, "local")).Select(Path.GetFileName));
        }

        [Fact]
        public void DownloadFtpFile_LandsAtTheLocalPathWithTheRemoteTime_InAnyTimeZone()
        {
            using (var server = new FtpServer(m_remote))
            {
                // The local path names a new file, so the remote file is saved under a different
                // name.
                _Run(server, s_tokyo, out _, "download-ftp-file", "--remote-file-path", "/a.mp3",
                    "--local-file-path", "renamed.mp3");
            }

            var local = Path.Combine(m_root, "renamed.mp3");
            Assert.Equal("a", File.ReadAllText(local));
            Assert.Equal(s_remoteTime, File.GetLastWriteTimeUtc(local));
        }

        [Fact]
        public void DownloadFtpFile_OverExplicitFtps_NeedsACertificateTheSystemTrusts_ElseExitsWith1()
        {
            var caPath = Path.Combine(m_root, "ca.pem");
            var certificatePath = Path.Combine(m_root, "server.pem");
            var keyPath = Path.Combine(m_root, "server.key");
            _MakeCertificates(caPath, certificatePath, keyPath);

            using (var server = new FtpServer(m_remote, certificatePath, keyPath))
            {
                string[] options = ["--remote-file-path", "/b.txt", "--local-file-path", "b.txt", "--encryption-mode", "Explicit"];

                // Without extra trust the TLS handshake must fail: the output names
                // AuthenticationException, the exit code is 1 and no local file is written.
                Assert.Contains("AuthenticationException", _Run(server, [], out var exitCode, "download-ftp-file", options));
                Assert.Equal(1, exitCode);
                Assert.False(File.Exists(Path.Combine(m_root, "b.txt")));

                // On Linux, .NET validates through OpenSSL, which reads SSL_CERT_FILE. Pointing it
                // at the test CA makes the same command succeed.
                _Run(server, new Dictionary<string, string> { ["SSL_CERT_FILE"] = caPath }, out exitCode, "download-ftp-file",
                    options);
                Assert.Equal(0, exitCode);
                Assert.Equal("b", File.ReadAllText(Path.Combine(m_root, "b.txt")));
            }
        }

        /// <summary>
        /// Runs an FTP verb against the server as the anonymous user.
        /// </summary>
        private string _Run(FtpServer server, Dictionary<string, string> environment, out int exitCode, string verb,
            params string[] options)
        {
            // Host, port and anonymous credentials come first, and the verb's own options are
            // spread in after them.
            string[] args = [verb, "--host", "127.0.0.1", "--port", server.Port.ToString(), "--username", "anonymous",
                "--password", "x", .. options];
            return Cli.Run(m_root, environment, out exitCode, args);
        }

        /// <summary>
        /// A test CA, and a certificate for 127.0.0.1 that it signs, written as PEM files.
        /// </summary>
        private static void _MakeCertificates(string caPath, string certificatePath, string keyPath)
        {
            var now = DateTimeOffset.UtcNow;
            using (var caKey = RSA.Create(2048))
            using (var key = RSA.Create(2048))
            {
                var caRequest = new CertificateRequest("CN=DalbeMex Test CA", caKey, HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);
                // The critical basic-constraints extension marks this certificate as a CA, and key
                // usage lets it sign certificates.
                caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
                using (var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(1)))
                {
                    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                    var names = new SubjectAlternativeNameBuilder();
                    // The loopback IP in the subject alternative name is what host checking
                    // compares against when the client connects to 127.0.0.1.
                    names.AddIpAddress(IPAddress.Loopback);
                    request.CertificateExtensions.Add(names.Build());
                    // The leaf expires after 23 hours, inside the CA's one-day window; Create
                    // rejects a certificate that would outlive its issuer. The four bytes are its
                    // serial number.
                    using (var certificate = request.Create(ca, now.AddDays(-1), now.AddHours(23), [1, 2, 3, 4]))
                    {
                        File.WriteAllText(caPath, ca.ExportCertificatePem());
                        File.WriteAllText(certificatePath, certificate.ExportCertificatePem());
                        // The private key is written as PKCS#8 PEM for the server to load next to
                        // its certificate.
                        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
                    }
                }
            }
        }
    }
}
