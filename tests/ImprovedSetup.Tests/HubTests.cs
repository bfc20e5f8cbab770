/*
 * Tests the setup's HTTP client and downloader against a real HubServer on loopback. Each test
 * builds a new server on a port the OS picks, and the central API setting is pointed at that
 * server before the client is created. The tests write static Session fields and the application
 * settings. The collection attribute stops xUnit from running them alongside the registry tests.
 */
using ImprovedSetup.Core.Common.CommonTypes.ConnectivityErrorType;
using ImprovedSetup.Core.Logger.WindowsLogger;
using ImprovedSetup.Core.Session;
using ImprovedSetup.Utilities.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ImprovedSetup.Tests
{
    /// <summary>
    /// The versioning, thumbprint and download requests, through HubHttpClient and HttpClientFileDownloader
    /// against the stand-in of stubs/HubServer on a free loopback port.
    /// </summary>
    [Collection("Registry and session")]
    public class HubTests : IDisposable
    {
        /// <summary>
        /// The installer served from the data folder; its thumbprint file sits beside it, named
        /// with the installer's MD5.
        /// </summary>
        private const string InstallerName = "jallatia-installer-x64.msi";

        /// <summary>
        /// Holds institutions.json and the served files; the server and the expected values both
        /// read from it.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        private readonly string prefix;
        private readonly HubServer.HubServer server;
        private readonly Session session = new Session(null);
        private readonly HubHttpClient hubClient;

        public HubTests()
        {
            // Binding port 0 makes the OS pick a free port, which the finder releases at once for
            // HttpListener to bind.
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            prefix = "http://127.0.0.1:" + ((IPEndPoint)portFinder.LocalEndpoint).Port + "/";
            portFinder.Stop();

            server = new HubServer.HubServer(prefix, DataFolder);
            server.Start();
            // CentralApiConfig reads this setting on every access, so the client's requests go to
            // this test's server.
            Properties.Settings.Default["CentralApiUrl"] = prefix;
            hubClient = new HubHttpClient(LoggerFactory.Create(), session);
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends the server's accept loop.
            server.Dispose();
        }

        /// <summary>
        /// Lowercase hex without dashes, the same form the server's Md5 produces for comparison.
        /// </summary>
        private static string InstallerMd5()
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(Path.Combine(DataFolder, InstallerName)))).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Expected thumbprint: the trimmed text of the file named installer name, MD5 and
        /// ".fingerprint-sha1".
        /// </summary>
        private static string FingerprintFileContent(string md5)
        {
            return File.ReadAllText(Path.Combine(DataFolder, InstallerName + "." + md5 + ".fingerprint-sha1")).Trim();
        }

        [Fact]
        public async Task VersioningDataOfAKnownInstitutionComesFromItsHub()
        {
            Session.InstitutionID = "demo";

            UpgradeResponseWrapper response = await hubClient.GetVersioningData();

            Assert.True(response.InstitutionIdExists);
            var appManager = response.Response.ResponseData.AppManager;
            Assert.Equal("1.4.0", appManager.MinimumVersion);
            Assert.Equal("1.4.2", appManager.LatestVersion);
            Assert.Equal(prefix + InstallerName, appManager.Links.Link64);
            // The client is expected to look up the institution as well and store its URL in the
            // session.
            Assert.Equal(prefix + "hub/demo/", Session.NewBaseURL);
        }

        [Fact]
        public async Task VersioningDataFailsWithTheReasonOfTheFailure()
        {
            // Presetting ConnectionLost shows that the call itself wrote the later value.
            session.ConnectivityErrorType = ConnectivityErrorType.ConnectionLost;
            // An ID missing from institutions.json draws the server's failure answer, which the
            // client is expected to report as NoConnection and null.
            Session.InstitutionID = "unknown";
            Assert.Null(await hubClient.GetVersioningData());
            Assert.Equal(ConnectivityErrorType.NoConnection, session.ConnectivityErrorType);

            // The nohub entry is also expected to give null, but with InvalidInstituitonId.
            Session.InstitutionID = "nohub";
            Assert.Null(await hubClient.GetVersioningData());
            Assert.Equal(ConnectivityErrorType.InvalidInstituitonId, session.ConnectivityErrorType);

            // A null ID gives a wrapper, not null, with InstitutionIdExists false.
            Session.InstitutionID = null;
            Assert.False((await hubClient.GetVersioningData()).InstitutionIdExists);
        }

        [Fact]
        public async Task ThumbprintComesFromTheCdnForTheFilesHash()
        {
            string md5 = InstallerMd5();
            // The CDN variant is given a download URL pointing at the installer on this server.
            Session.JallaTiaMSIDownloadUrl = prefix + InstallerName;

            Assert.Equal(FingerprintFileContent(md5), await hubClient.RetrieveThumbprintFromCDN(md5));
            // No served file has this hash, so FindThumbprint returns null and the client is
            // expected to return null.
            Assert.Null(await hubClient.RetrieveThumbprintFromCDN("00000000000000000000000000000000"));
        }

        [Fact]
        public async Task ThumbprintComesFromTheCentralApiForTheFilesHash()
        {
            string md5 = InstallerMd5();

            // The central API variant gets the same answer without any download URL being set.
            Assert.Equal(FingerprintFileContent(md5), await hubClient.RetrieveThumbprintForFile(md5));
            Assert.Null(await hubClient.RetrieveThumbprintForFile("00000000000000000000000000000000"));
        }

        [Fact]
        public async Task DownloadArrivesWholeWithRisingProgress()
        {
            // GetTempFileName creates an empty file, so the download writes over an existing file.
            string destination = Path.GetTempFileName();
            byte[] expected = File.ReadAllBytes(Path.Combine(DataFolder, InstallerName));
            var progress = new List<double>();
            bool completed = false;
            using (var downloader = new HttpClientFileDownloader())
            {
                downloader.ProgressChanged += (sender, e) =>
                {
                    // Each progress report must state the full file size.
                    Assert.Equal(expected.Length, e.TotalFileSize);
                    progress.Add(e.ProgressPercentage.Value);
                };
                downloader.DownloadCompleted += () => completed = true;

                await downloader.StartDownload(prefix + InstallerName, destination);
            }

            Assert.Equal(expected, File.ReadAllBytes(destination));
            Assert.True(completed);
            Assert.NotEmpty(progress);
            // Comparing against a sorted copy checks that progress never falls.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.True(progress.Last() <= 100);
            File.Delete(destination);
        }

        [Fact]
        public async Task DownloadCancelledDuringTheBodyStopsAndDoesNotComplete()
        {
            bool completed = false;
            using (var tokenSource = new CancellationTokenSource())
            using (var downloader = new HttpClientFileDownloader(prefix + InstallerName, Path.GetTempFileName(), "JallaTia"))
            {
                // Cancelling on the first progress report stops the download partway through the
                // body. ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
                downloader.ProgressChanged += (sender, e) => tokenSource.Cancel();
                downloader.DownloadCompleted += () => completed = true;

                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => downloader.StartDownload(tokenSource.Token));
            }
            Assert.False(completed);
        }

        [Fact]
        public async Task DownloadOfAMissingFileThrowsAndDoesNotComplete()
        {
            bool completed = false;
            using (var downloader = new HttpClientFileDownloader())
            {
                downloader.DownloadCompleted += () => completed = true;

                // The server's 404 for a missing file is expected to surface as an
                // HttpRequestException whose message contains the status code.
                var exception = await Assert.ThrowsAsync<HttpRequestException>(() => downloader.StartDownload(prefix + "missing.msi", Path.GetTempFileName()));
                Assert.Contains("404", exception.Message);
            }
            Assert.False(completed);
        }
    }
}
