/*
 * Tests WindowsUpdates catalog parsing, checking and downloading against an in-memory
 * HttpMessageHandler, so no network is used. Catalog builds a latest.json body whose product,
 * version, size and SHA-256 each test can vary. Server records each request URI and answers
 * through the supplied function.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using RelayDesk.Services;

namespace RelayDesk.Tests;

public class WindowsUpdatesTests
{
    static byte[] Catalog(string version = "9.1.0", string product = "zalderen-multi-accounts", int size = 2048, string? sha = null) =>
        Encoding.UTF8.GetBytes($$"""{"product":"{{product}}","architecture":"win-x64","version":"{{version}}","changes":["Faster inbox"],"size":{{size}},"sha256":"{{sha ?? new string('a', 64)}}"}""");

    [Fact]
    public void CatalogGivesANewerReleaseOnly()
    {
        var release = WindowsUpdates.ParseCatalog(Catalog(), new Version(1, 0, 0));
        Assert.Equal((new Version(9, 1, 0), 2048), (release!.Version, release.Size));
        // A catalog version equal to the current version gives null rather than a release.
        Assert.Null(WindowsUpdates.ParseCatalog(Catalog("1.0.0"), new Version(1, 0, 0)));
    }

    /// <summary>
    /// Each case breaks one field: a version part with a leading zero, another product name, or a
    /// size of 10. Each must throw InvalidDataException rather than return null.
    /// </summary>
    [Theory]
    [InlineData("9.01.0", "zalderen-multi-accounts", 2048)]
    [InlineData("9.1.0", "other-product", 2048)]
    [InlineData("9.1.0", "zalderen-multi-accounts", 10)]
    public void UnverifiableCatalogIsRefused(string version, string product, int size) =>
        Assert.Throws<InvalidDataException>(() => WindowsUpdates.ParseCatalog(Catalog(version, product, size), new Version(1, 0, 0)));

    sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Uri> Requests { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!);
            return Task.FromResult(answer(request));
        }
    }

    [Fact]
    public async Task CheckAndDownloadVerifyTheInstaller()
    {
        using var folder = new TestFolder();
        var installer = RandomNumberGenerator.GetBytes(4096);
        var sha = Convert.ToHexString(SHA256.HashData(installer));
        // Paths ending in latest.json get a catalog carrying the installer's real length and
        // SHA-256; every other path gets the installer bytes.
        var server = new Server(request => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(request.RequestUri!.AbsolutePath.EndsWith("latest.json") ? Catalog(size: installer.Length, sha: sha) : installer)
        });
        using var updates = new WindowsUpdates(folder.Path, new Uri("https://updates.test/releases/"), server);

        var release = await updates.CheckAsync(CancellationToken.None);
        var file = await updates.DownloadAsync(release!, new Progress<double>(), CancellationToken.None);

        Assert.Equal(installer, File.ReadAllBytes(file));
        // The last request must be the base URI plus the release's FileName, so the download is
        // resolved against the releases folder.
        Assert.Equal("https://updates.test/releases/" + release!.FileName, server.Requests[^1].AbsoluteUri);
    }

    [Theory]
    [InlineData(4096, false)]
    [InlineData(4000, true)]
    public async Task DownloadThatDoesNotMatchTheCatalogIsRemoved(int servedBytes, bool declaredLength)
    {
        using var folder = new TestFolder();
        var server = new Server(_ =>
        {
            var content = new ByteArrayContent(new byte[servedBytes]);
            if (!declaredLength) content.Headers.ContentLength = null;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        });
        using var updates = new WindowsUpdates(folder.Path, new Uri("https://updates.test/releases/"), server);
        var release = WindowsUpdates.ParseCatalog(Catalog(size: 4096), new Version(1, 0, 0))!;

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(release, new Progress<double>(), CancellationToken.None));
        Assert.Empty(Directory.GetFiles(folder.Path, "*", SearchOption.AllDirectories));
    }
}
